using System.Collections;

namespace VelroRo.Markdone.App.Models;

/// <summary>
/// Parsed markdown checklist document.
/// </summary>
public sealed class Checklist
{
    /// <summary>
    /// Full path of the source file.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// Document title.
    /// </summary>
    public string Title { get; init; } = "Checklist";

    /// <summary>
    /// The items at the root level of the document.
    /// </summary>
    public IReadOnlyList<ChecklistItem> Items { get; init; } = Array.Empty<ChecklistItem>();

    /// <summary>
    /// Every item in the document, flattened and at any depth.
    /// </summary>
    public IEnumerable<ChecklistItem> AllItems =>
        Items.SelectMany(Flatten);

    /// <summary>
    /// Every checkable item in the document, at any depth.
    /// </summary>
    public IEnumerable<ChecklistItem> AllTasks =>
        AllItems.Where(item => item.IsCheckable);

    /// <summary>
    /// Walks depth-first in document order, recursing only into ListDetail blocks. Text, code and
    /// heading details hold no items and are skipped.
    /// </summary>
    static IEnumerable<ChecklistItem> Flatten(ChecklistItem item)
    {
        // The parent is yielded before its descendants, so in AllItems and AllTasks an item always
        // comes before everything nested under it.
        yield return item;

        // Items from every nested list are taken in order and flattened in turn, so lists nested
        // at any depth are reached.
        foreach (var nested in item.Details.OfType<ListDetail>().SelectMany(d => d.Items).SelectMany(Flatten))
        {
            yield return nested;
        }
    }
}

/// <summary>
/// A checklist item, which may be a task.
/// </summary>
public sealed class ChecklistItem
{
    /// <summary>
    /// Text content, with inline markdown preserved as spans.
    /// </summary>
    public IReadOnlyList<MarkdownSpan> Content { get; init; } = Array.Empty<MarkdownSpan>();

    /// <summary>
    /// Whether this item is a checkbox (distinct from a plain bullet).
    /// </summary>
    public bool IsTask { get; init; }

    /// <summary>
    /// Whether this item has a position in the source that can be checked off.
    /// </summary>
    public bool IsCheckable => CheckMarkOffset >= 0 || ContentOffset >= 0;

    /// <summary>
    /// Whether the task is checked off.
    /// </summary>
    public bool Checked { get; init; }

    /// <summary>
    /// Nested content attached to this item.
    /// </summary>
    public IReadOnlyList<ChecklistDetail> Details { get; init; } = Array.Empty<ChecklistDetail>();

    /// <summary>
    /// Offset in the original document of the checkmark, or -1 if not a task.
    /// </summary>
    public int CheckMarkOffset { get; internal set; } = -1;

    /// <summary>
    /// Offset in the original document of the start of the content, or -1 if not a task.
    /// </summary>
    public int ContentOffset { get; internal set; } = -1;
}

/// <summary>
/// Block content nested under a checklist item.
/// </summary>
public abstract class ChecklistDetail
{
    /// <summary>
    /// Only derived classes can construct a detail, so the set of detail kinds is the subclasses of
    /// this type.
    /// </summary>
    protected ChecklistDetail()
    {
    }
}

/// <summary>
/// Text content.
/// </summary>
public sealed class TextDetail : ChecklistDetail
{
    public TextDetail(IReadOnlyList<MarkdownSpan> spans) => Spans = spans;

    public IReadOnlyList<MarkdownSpan> Spans { get; }
}

/// <summary>
/// Styled code content.
/// </summary>
public sealed class CodeDetail : ChecklistDetail
{
    public CodeDetail(string text, string language)
    {
        Text = text;
        Language = language;
    }

    public string Text { get; }

    public string Language { get; }
}

/// <summary>
/// A markdown heading.
/// </summary>
public sealed class HeadingDetail : ChecklistDetail
{
    public HeadingDetail(string text, int level)
    {
        Text = text;
        Level = level;
    }

    public string Text { get; }

    /// <summary>
    /// Heading level, 1 to 6.
    /// </summary>
    public int Level { get; }
}

/// <summary>
/// A nested list of checklist items.
/// </summary>
public sealed class ListDetail : ChecklistDetail
{
    /// <summary>
    /// The items stored here are the only ones Flatten descends into.
    /// </summary>
    public ListDetail(IReadOnlyList<ChecklistItem> items) => Items = items;

    public IReadOnlyList<ChecklistItem> Items { get; }
}
