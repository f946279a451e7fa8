/*
 * Turns markdown into a Checklist by walking Markdig's top-level blocks once. The first level-1
 * heading becomes the title, and list items, including lists inside block quotes, become checklist
 * items. Other top-level blocks are held as details and added to the last item when the next list
 * starts or the document ends. Each item records where its check mark and content sit in the
 * source text, which ChecklistDocument uses to edit the markdown in place. Inline content is
 * flattened into styled spans, with Windows file paths in plain text split out as link spans.
 */
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Yaml;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System.Text.RegularExpressions;
using VelroRo.Markdone.App.Models;

namespace VelroRo.Markdone.App.Services;

public static class ChecklistParser
{
    public static Checklist ParseFile(string path) => Parse(File.ReadAllText(path), path);

    public static Checklist Parse(string markdown, string? filePath = null)
    {
        var document = global::Markdig.Markdown.Parse(markdown, Pipeline);

        string? title = null;
        var items = new List<ChecklistItem>();
        var details = new List<ChecklistDetail>();

        // Replaces the last item with a copy that also holds the pending details. Details found
        // before the first item are dropped, because there is no item to take them.
        void Flush()
        {
            if (details.Count > 0 && items.Count > 0)
            {
                var last = items[^1];
                items[^1] = WithDetails(last, [.. last.Details, .. details]);
            }
            details.Clear();
        }

        foreach (var block in document)
        {
            switch (block)
            {
                // Only the first level-1 heading becomes the title; later ones fall to the next
                // case and become heading details.
                case HeadingBlock { Level: 1 } h when title is null:
                    title = ToPlainText(h.Inline);
                    break;

                case HeadingBlock h:
                    details.Add(new HeadingDetail(ToPlainText(h.Inline), h.Level));
                    break;

                // Flushing first gives pending details to the item before this list, not to the
                // first item of it.
                case ListBlock l:
                    Flush();
                    items.AddRange(ParseItems(l, markdown));
                    break;

                // Only lists inside a quote become items; quoted paragraphs and other text are
                // dropped.
                case QuoteBlock q:
                    Flush();
                    foreach (var list in QuotedLists(q))
                        items.AddRange(ParseItems(list, markdown));
                    break;

                // Info is the fence's info string; indented code blocks have none, so it is null.
                case CodeBlock code:
                    details.Add(new CodeDetail(GetCode(code), (code as FencedCodeBlock)?.Info));
                    break;

                case ParagraphBlock p:
                    details.Add(new TextDetail(ParseSpans(p.Inline)));
                    break;
            }
        }
        // Gives details after the last list to the last item. Blocks of other types, such as
        // thematic breaks, match no case and are skipped.
        Flush();

        return new Checklist
        {
            Title = title ?? (filePath is null ? "Checklist" : Path.GetFileNameWithoutExtension(filePath)),
            FilePath = filePath,
            Items = items
        };
    }

    private static List<ChecklistItem> ParseItems(ListBlock list, string markdown)
    {
        var items = new List<ChecklistItem>();

        foreach (var entry in list.OfType<ListItemBlock>())
        {
            var content = new List<MarkdownSpan>();
            var details = new List<ChecklistDetail>();
            bool isTask = false, isChecked = false;
            // -1 means no offset is known; for such an item SetChecked inserts "[x] " at
            // ContentOffset.
            int checkMark = -1, contentOffset = -1;
            bool firstParagraph = true;

            foreach (var child in entry)
            {
                switch (child)
                {
                    // The first paragraph is the item itself; later paragraphs are details.
                    case ParagraphBlock p when firstParagraph:
                        firstParagraph = false;
                        // For a task this points at the "[", and for a plain item such as "- Buy
                        // milk" at the "B"; an item with no paragraph keeps -1.
                        contentOffset = p.Span.Start;

                        // A box is recognised only as the very first inline of the first
                        // paragraph.
                        if (p.Inline?.FirstChild is TaskList task)
                        {
                            isTask = true;
                            isChecked = task.Checked;
                            checkMark = FindCheckMark(markdown, task.Span.Start);
                        }

                        // ParseSpans skips the TaskList inline, so the box itself does not appear
                        // in the item text.
                        content.AddRange(ParseSpans(p.Inline));
                        break;

                    case ParagraphBlock p:
                        details.Add(new TextDetail(ParseSpans(p.Inline)));
                        break;

                    // Nested items get their own source offsets, so they can be checked like
                    // top-level ones.
                    case ListBlock l:
                        details.Add(new ListDetail(ParseItems(l, markdown)));
                        break;

                    case QuoteBlock q:
                        foreach (var nested in QuotedLists(q))
                            details.Add(new ListDetail(ParseItems(nested, markdown)));
                        break;

                    case CodeBlock code:
                        details.Add(new CodeDetail(GetCode(code), (code as FencedCodeBlock)?.Info));
                        break;

                    case HeadingBlock h:
                        details.Add(new HeadingDetail(ToPlainText(h.Inline), h.Level));
                        break;
                }
            }

            items.Add(new ChecklistItem
            {
                Content = content,
                Details = details,
                IsTask = isTask,
                Checked = isChecked,
                CheckMarkOffset = checkMark,
                ContentOffset = contentOffset
            });
        }

        return items;
    }

    /// <summary>
    /// Copies every field and swaps in the new detail list, so the offsets stay valid.
    /// </summary>
    private static ChecklistItem WithDetails(ChecklistItem item, IReadOnlyList<ChecklistDetail> details) =>
        new()
        {
            Content = item.Content,
            Details = details,
            IsTask = item.IsTask,
            Checked = item.Checked,
            CheckMarkOffset = item.CheckMarkOffset,
            ContentOffset = item.ContentOffset
        };

    /// <summary>
    /// Searches containers depth-first but does not descend into a list it finds, since ParseItems
    /// handles that list's nested lists itself.
    /// </summary>
    private static IEnumerable<ListBlock> QuotedLists(ContainerBlock container)
    {
        foreach (var block in container)
        {
            if (block is ListBlock list)
                yield return list;
            else if (block is ContainerBlock nested)
                foreach (var found in QuotedLists(nested))
                    yield return found;
        }
    }

    /// <summary>Offset of the mark inside the task-list brackets starting near <paramref name="spanStart"/>, or -1.</summary>
    private static int FindCheckMark(string markdown, int spanStart)
    {
        // Tries the span start and the next two positions. In "- [x] a" the "[" is at 2, so the
        // result is 3, the mark's index.
        for (int offset = spanStart; offset < markdown.Length && offset <= spanStart + 2; offset++)
        {
            if (markdown[offset] == '[' &&
                offset + 2 < markdown.Length &&
                markdown[offset + 2] == ']' &&
                markdown[offset + 1] is ' ' or 'x' or 'X')
                return offset + 1;
        }
        return -1;
    }

    /// <summary>
    /// Matches a drive path such as C:\Work\file.txt, or a root of one or two backslashes followed
    /// by two names, then at least one more backslash-separated segment.
    /// </summary>
    private static readonly Regex FilePathPattern = new(
        @"(?:[a-zA-Z]:|\\{1,2}[\w.]+\\[\w.$]+)\\(?:[\w.-]+\\)*[\w.-]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static List<MarkdownSpan> ParseSpans(ContainerInline? inlines)
    {
        var spans = new List<MarkdownSpan>();
        if (inlines is not null)
            AppendSpans(inlines, spans, bold: false, italic: false, strikethrough: false);
        return spans;
    }

    private static void AppendSpans(ContainerInline container, List<MarkdownSpan> spans, bool bold, bool italic, bool strikethrough)
    {
        foreach (var child in container)
        {
            switch (child)
            {
                // The box state is already recorded from the TaskList inline, so it adds no text.
                case TaskList:
                    break;

                case LiteralInline literal:
                    AppendText(literal.Content.ToString(), spans, bold, italic, strikethrough);
                    break;

                case EmphasisInline emphasis:
                    // Styles add up as the recursion goes deeper: two * or _ delimiters set bold,
                    // one sets italic, and two ~ set strikethrough. A single ~, ^, ++ or ==
                    // (subscript, superscript, inserted, marked) sets none of these, so that text
                    // stays plain.
                    AppendSpans(emphasis, spans,
                        bold || (emphasis.DelimiterChar is '*' or '_') && emphasis.DelimiterCount >= 2,
                        italic || (emphasis.DelimiterChar is '*' or '_') && emphasis.DelimiterCount == 1,
                        strikethrough || emphasis.DelimiterChar == '~' && emphasis.DelimiterCount >= 2);
                    break;

                case CodeInline code:
                    spans.Add(new CodeSpan(code.Content ?? string.Empty));
                    break;

                case LinkInline { IsImage: true } image:
                    spans.Add(new ImageSpan(image.Url ?? string.Empty, ToPlainText(image)));
                    break;

                case LinkInline link:
                    var text = ToPlainText(link);
                    // A link with no text uses its URL as the label.
                    spans.Add(new LinkSpan(string.IsNullOrEmpty(text) ? link.Url ?? string.Empty : text, link.Url ?? string.Empty));
                    break;

                case AutolinkInline autolink:
                    spans.Add(new LinkSpan(autolink.Url, autolink.Url));
                    break;

                // A line break becomes a space, so wrapped lines join into one run of text.
                case LineBreakInline:
                    AppendText(" ", spans, bold, italic, strikethrough);
                    break;

                // Other container inlines are flattened in place and keep the current style.
                case ContainerInline nested:
                    AppendSpans(nested, spans, bold, italic, strikethrough);
                    break;

                default:
                    // Leaf inlines not handled above fall back to their ToString text; empty
                    // results are dropped.
                    var text2 = child.ToString();
                    if (!string.IsNullOrEmpty(text2))
                        AppendText(text2!, spans, bold, italic, strikethrough);
                    break;
            }
        }
    }

    /// <summary>Splits plain text apart at file paths (e.g. C:\Work\file.txt) so the path can be rendered as a link.</summary>
    private static void AppendText(string text, List<MarkdownSpan> spans, bool bold, bool italic, bool strikethrough)
    {
        // "see C:\a\b.txt now" gives the text "see ", a link for C:\a\b.txt, then the text " now";
        // path links carry no bold, italic or strike.
        int position = 0;
        foreach (Match match in FilePathPattern.Matches(text))
        {
            if (match.Index > position)
                spans.Add(new TextSpan(text[position..match.Index], bold, italic, strikethrough));
            // Markdown escaping turns a written "\\" into one backslash, so ToPath adds the second
            // one back for the link target while the label stays as it was matched.
            spans.Add(new LinkSpan(match.Value, ToPath(match.Value)));
            position = match.Index + match.Length;
        }

        if (position < text.Length)
            spans.Add(new TextSpan(text[position..], bold, italic, strikethrough));
    }

    /// <summary>A path starting with a single backslash is taken as a network path and gets its second backslash back.</summary>
    private static string ToPath(string matched) =>
        matched.StartsWith('\\') && !matched.StartsWith("\\\\") ? "\\" + matched : matched;

    private static string GetCode(CodeBlock code) => code.Lines.ToString();

    /// <summary>
    /// Reuses span flattening, so headings, image alt text and link labels lose their styling but
    /// keep their text.
    /// </summary>
    private static string ToPlainText(ContainerInline? inlines) =>
        inlines is null ? string.Empty : ParseSpans(inlines).ToPlainText();

    /// <summary>
    /// Built once and shared. UseTaskLists is what produces the TaskList inlines ParseItems looks
    /// for; without it "[ ]" would be plain text and no item would be a task.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseYamlFrontMatter()
        .UseTaskLists()
        .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough | EmphasisExtraOptions.Subscript | EmphasisExtraOptions.Superscript | EmphasisExtraOptions.Inserted | EmphasisExtraOptions.Marked)
        .UseAutoLinks()
        .UsePipeTables()
        .Build();
}
