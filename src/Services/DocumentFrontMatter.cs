/*
 * Reads and writes the fenced key-value block at the top of a markdown document, which holds a
 * title, an agent, a receive time and a pin flag. TryRead finds the opening and closing fences,
 * collects the top-level keys and reports the offset just past the block. Parse maps those values
 * to a record and Build renders a new block. Prepend and WithPinned rewrite an existing block
 * through SplitLines, which keeps line terminators, so untouched lines and the text after the
 * block come back unchanged.
 */
using System.Globalization;
using System.Text;
using VelroRo.Markdone.App.Models;

namespace VelroRo.Markdone.App.Services;

public sealed record DocumentFrontMatter(string? Title, string? Agent, DateTimeOffset? ReceivedAt, bool Pinned)
{
    private const string Fence = "---";
    /// <summary>
    /// The Z is a literal, so only UTC times fit; Build converts to UTC before formatting.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'";

    public static DocumentFrontMatter? Parse(string text)
    {
        if (!TryRead(text, out var values, out _)) return null;

        values.TryGetValue("received", out var received);
        values.TryGetValue("pinned", out var pinned);
        // A receive time without an offset is read as UTC, and a pin value that is not a boolean
        // counts as unpinned.
        return new DocumentFrontMatter(
            NullIfBlank(values.GetValueOrDefault("title")),
            NullIfBlank(values.GetValueOrDefault("agent")),
            DateTimeOffset.TryParse(received, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null,
            bool.TryParse(pinned, out var b) && b);
    }

    public string Build()
    {
        var text = new StringBuilder(Fence).Append('\n');
        if (!string.IsNullOrWhiteSpace(Title)) text.Append("title: ").Append(Quote(Title)).Append('\n');
        if (!string.IsNullOrWhiteSpace(Agent)) text.Append("agent: ").Append(Quote(Agent)).Append('\n');
        if (ReceivedAt is { } received)
            text.Append("received: ").Append(received.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture)).Append('\n');
        // Written even when false, so Prepend always replaces any pinned line already in the
        // block.
        text.Append("pinned: ").Append(Pinned ? "true" : "false").Append('\n');
        return text.Append(Fence).Append('\n').ToString();
    }

    /// <summary>
    /// Adds the block to a document that has none; an existing block gets these fields merged into it.
    /// </summary>
    public string Prepend(string content)
    {
        // Without a complete block, the new block and a blank line go in front of the content.
        if (!TryRead(content, out var _, out var end))
            return Build() + "\n" + content;

        // Merge instead of overwriting: an agent block may carry more than these fields.
        var lines = SplitLines(content[..end]);
        // New lines reuse the opening fence's terminator, so CRLF files stay CRLF; "\n" is the
        // fallback.
        var eol = lines[0][lines[0].TrimEnd('\r', '\n').Length..];
        if (eol.Length == 0) eol = "\n";

        // present holds the built key names, such as title and pinned, and matches them
        // case-insensitively.
        var added = SplitLines(Build()).Skip(1).SkipLast(1).Select(l => l.TrimEnd('\n') + eol).ToList();
        var present = added.Select(l => l[..l.IndexOf(':')]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>();
        var nested = false;
        // Lines before any key are kept. An indented, blank, comment or list line follows the
        // decision of the key above it, so a replaced key's nested lines are dropped with it.
        foreach (var line in lines.Skip(1).SkipLast(1))
        {
            // Continuation lines belong to the top-level key they follow.
            if (TopLevelKey(line) is { } key)
                nested = present.Contains(key);
            if (!nested) kept.Add(line);
        }
        // New fields come first, then the surviving old lines, the closing fence and the untouched
        // remainder.
        return lines[0] + string.Concat(added) + string.Concat(kept) + lines[^1] + content[end..];
    }

    /// <summary>The key a block line defines, or null for indented, comment and sequence lines.</summary>
    private static string? TopLevelKey(string line)
    {
        if (line.Length == 0 || char.IsWhiteSpace(line[0]) || line[0] is '#' or '-') return null;
        var colon = line.IndexOf(':');
        return colon > 0 ? line[..colon].Trim() : null;
    }

    /// <summary>Sets pinned in place, keeping every other line of the block untouched.</summary>
    public static string WithPinned(string text, bool pinned)
    {
        // Keep whatever the UI cannot represent instead of dropping it.
        if (!TryRead(text, out var _, out var end)) return text;

        var lines = SplitLines(text[..end]);
        var eol = lines[0][lines[0].TrimEnd('\r', '\n').Length..];
        if (eol.Length == 0) eol = "\n";

        var replacement = "pinned: " + (pinned ? "true" : "false");
        var replaced = false;
        for (var i = 1; i < lines.Count - 1; i++)
        {
            // Only a line that starts at column 0 matches, in any letter case, and only the first
            // such line is rewritten, keeping its terminator.
            if (!lines[i].StartsWith("pinned:", StringComparison.OrdinalIgnoreCase)) continue;
            var body = lines[i][lines[i].TrimEnd('\r', '\n').Length..];
            lines[i] = replacement + body;
            replaced = true;
            break;
        }
        // An agent block without the flag still recognises the mark once it is added.
        if (!replaced) lines.Insert(lines.Count - 1, replacement + eol);
        return string.Concat(lines) + text[end..];
    }

    private static bool TryRead(string text, out Dictionary<string, string> values, out int length)
    {
        values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        length = 0;
        var position = 0;
        // The fence must be the very first line; trailing whitespace after it is tolerated.
        if (!NextLine(text, ref position, out var first) || first.TrimEnd() != Fence) return false;

        while (NextLine(text, ref position, out var line))
        {
            var trimmed = line.TrimEnd();
            // "..." also closes the block; length then points past the closing line's terminator.
            if (trimmed == Fence || trimmed == "...")
            {
                length = position;
                return true;
            }

            var colon = line.IndexOf(':');
            // Testing the colon first skips empty lines before line[0] is read; a later duplicate
            // key overwrites an earlier one.
            if (colon <= 0 || char.IsWhiteSpace(line[0])) continue;
            values[line[..colon].Trim()] = ParseValue(line[(colon + 1)..].Trim());
        }
        return false;
    }

    private static bool NextLine(string text, ref int position, out string line)
    {
        line = string.Empty;
        if (position >= text.Length) return false;
        var end = text.AsSpan(position).IndexOfAny('\r', '\n');
        if (end < 0) { line = text[position..]; position = text.Length; return true; }
        end += position;
        line = text[position..end];
        position = end + 1;
        if (text[end] == '\r' && position < text.Length && text[position] == '\n') position++;
        return true;
    }

    /// <summary>Splits keeping the line terminators, so a merge can copy each line back unchanged.</summary>
    private static List<string> SplitLines(string text)
    {
        var lines = new List<string>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            // A line ends at '\n' or at a lone '\r', as in NextLine, so "a\r\nb\rc" splits into
            // "a\r\n", "b\r" and "c".
            if (text[i] != '\n' && (text[i] != '\r' || (i + 1 < text.Length && text[i + 1] == '\n'))) continue;
            lines.Add(text[start..(i + 1)]);
            start = i + 1;
        }
        if (start < text.Length) lines.Add(text[start..]);
        return lines;
    }

    private static string ParseValue(string raw)
    {
        if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
        {
            var text = new StringBuilder();
            for (var i = 1; i < raw.Length - 1; i++)
            {
                // A backslash right before the closing quote is kept literally; \n and \t become
                // control characters, and any other escaped character stands for itself.
                if (raw[i] == '\\' && i + 1 < raw.Length - 1)
                {
                    var escaped = raw[++i];
                    text.Append(escaped == 'n' ? '\n' : escaped == 't' ? '\t' : escaped);
                }
                else
                    text.Append(raw[i]);
            }
            return text.ToString();
        }
        // YAML single quotes keep backslashes literal and double the quote.
        if (raw.Length >= 2 && raw[0] == '\'' && raw[^1] == '\'')
            return raw[1..^1].Replace("''", "'");
        return raw;
    }

    private static string Quote(string value)
    {
        var text = new StringBuilder("\"");
        foreach (var c in value)
        {
            // Control characters, newlines included, become spaces, so a value always stays on one
            // line.
            if (c is '"' or '\\') text.Append('\\').Append(c);
            else text.Append(char.IsControl(c) ? ' ' : c);
        }
        return text.Append('"').ToString();
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
