namespace VelroRo.Markdone.App.Models;

/// <summary>
/// A run of inline markdown formatting.
/// </summary>
public abstract class MarkdownSpan
{
    /// <summary>
    /// Only derived classes can construct a span. ToPlainText recognizes just the four shown kinds.
    /// </summary>
    protected MarkdownSpan()
    {
    }
}

/// <summary>
/// Plain or styled text.
/// </summary>
public sealed class TextSpan : MarkdownSpan
{
    /// <summary>
    /// The style flags are independent, so any combination, such as bold and strikethrough
    /// together, is allowed.
    /// </summary>
    public TextSpan(string text, bool bold = false, bool italic = false, bool strikethrough = false)
    {
        Text = text;
        Bold = bold;
        Italic = italic;
        Strikethrough = strikethrough;
    }

    public string Text { get; }

    public bool Bold { get; }

    public bool Italic { get; }

    public bool Strikethrough { get; }
}

/// <summary>
/// Inline code.
/// </summary>
public sealed class CodeSpan : MarkdownSpan
{
    public CodeSpan(string text) => Text = text;

    public string Text { get; }
}

/// <summary>
/// A hyperlink.
/// </summary>
public sealed class LinkSpan : MarkdownSpan
{
    public LinkSpan(string text, string url)
    {
        Text = text;
        Url = url;
    }

    public string Text { get; }

    public string Url { get; }
}

/// <summary>
/// An inline image.
/// </summary>
public sealed class ImageSpan : MarkdownSpan
{
    public ImageSpan(string url, string alternateText)
    {
        Url = url;
        AlternateText = alternateText;
    }

    public string Url { get; }

    public string AlternateText { get; }
}
