using System.Text;

namespace VelroRo.Markdone.App.Models;

/// <summary>
/// Helpers for working with parsed spans.
/// </summary>
public static class MarkdownSpanExtensions
{
    /// <summary>
    /// The spans flattened to plain text, with formatting stripped.
    /// </summary>
    public static string ToPlainText(this IEnumerable<MarkdownSpan> spans)
    {
        var builder = new StringBuilder();

        foreach (var span in spans)
        {
            // A span of any other type adds no text.
            switch (span)
            {
                case TextSpan text:
                    builder.Append(text.Text);
                    break;
                case CodeSpan code:
                    builder.Append(code.Text);
                    break;
                case LinkSpan link:
                    builder.Append(link.Text);
                    break;
                case ImageSpan image:
                    // Images contribute only their alternate text, and link and image URLs are
                    // dropped.
                    builder.Append(image.AlternateText);
                    break;
            }
        }

        // Only the ends of the joined text are trimmed, so inner whitespace stays. No spans gives
        // an empty string.
        return builder.ToString().Trim();
    }
}
