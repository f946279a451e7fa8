// Stand-in for the Projektanker.Icons.Avalonia.FontAwesome package (not served by any registry here):
// maps the Font Awesome names this program uses to plain Unicode symbols, as no icon font is served.
namespace Projektanker.Icons.Avalonia.FontAwesome;

public sealed class FontAwesomeIconProvider : IIconProvider
{
    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
    {
        ["fa-arrows-rotate"] = "⟳",
        ["fa-book-open"] = "¶",
        ["fa-check"] = "✓",
        ["fa-circle-half-stroke"] = "◐",
        ["fa-cloud-arrow-down"] = "⇩",
        ["fa-code-branch"] = "⎇",
        ["fa-copy"] = "❐",
        ["fa-file-lines"] = "☰",
        ["fa-folder"] = "▭",
        ["fa-folder-open"] = "▱",
        ["fa-gear"] = "⚙",
        ["fa-magnifying-glass"] = "⌕",
        ["fa-magnifying-glass-minus"] = "−",
        ["fa-magnifying-glass-plus"] = "+",
        ["fa-moon"] = "☾",
        ["fa-robot"] = "☺",
        ["fa-rotate-left"] = "↺",
        ["fa-square"] = "☐",
        ["fa-square-check"] = "☑",
        ["fa-sun"] = "☀",
        ["fa-volume-high"] = "♪",
        ["fa-xmark"] = "✕",
    };

    /// <summary>The style prefix (fa-solid, fa-regular) is dropped; the name picks the symbol.</summary>
    public string? GetGlyph(string value) =>
        value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => Glyphs.GetValueOrDefault(n)).LastOrDefault(g => g != null);
}
