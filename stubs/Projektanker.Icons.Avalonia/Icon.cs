// Stand-in for the Projektanker.Icons.Avalonia package (not served by any registry here): an Icon
// control that draws the glyph the registered provider gives for its Value, in the ordinary font.
using System.Globalization;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icon.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

/// <summary>Gives the text drawn for an icon value such as <c>fa-solid fa-robot</c>.</summary>
public interface IIconProvider
{
    /// <summary>The glyph for the value, or null when the provider does not know it.</summary>
    string? GetGlyph(string value);
}

/// <summary>The providers that icons ask for their glyphs.</summary>
public sealed class IconProvider
{
    private readonly List<IIconProvider> _providers = [];

    public static IconProvider Current { get; } = new();

    public IconProvider Register<TProvider>() where TProvider : IIconProvider, new()
    {
        _providers.Add(new TProvider());
        return this;
    }

    internal string? GetGlyph(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : _providers.Select(p => p.GetGlyph(value)).FirstOrDefault(g => g != null);
}

/// <summary>Draws one icon; an unknown value draws nothing.</summary>
public class Icon : TemplatedControl
{
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    static Icon() => AffectsMeasure<Icon>(ValueProperty, FontSizeProperty, ForegroundProperty);

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private FormattedText? Text()
    {
        var glyph = IconProvider.Current.GetGlyph(Value);
        return glyph is null ? null : new FormattedText(glyph, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, FontSize, Foreground);
    }

    protected override Size MeasureOverride(Size availableSize) =>
        Text() is { } text ? new Size(text.WidthIncludingTrailingWhitespace, text.Height) : default;

    public override void Render(DrawingContext context)
    {
        if (Text() is not { } text) return;
        context.DrawText(text, new Point((Bounds.Width - text.WidthIncludingTrailingWhitespace) / 2, (Bounds.Height - text.Height) / 2));
    }
}
