using System.Text;
using VelroRo.Markdone.App.Models;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// A checklist document: the source markdown held in memory, the checklist parsed from it, the
/// checkbox state, and saving.
/// </summary>
public sealed class ChecklistDocument
{
    /// <summary>
    /// The source of truth for checked state. Item offsets index into this text.
    /// </summary>
    private readonly StringBuilder _markdown;

    private ChecklistDocument(string markdown, Checklist checklist)
    {
        _markdown = new StringBuilder(markdown);
        Checklist = checklist;
    }

    public Checklist Checklist { get; }

    public string? FilePath => Checklist.FilePath;

    public bool IsModified { get; private set; }

    public static ChecklistDocument Open(string path) => FromText(File.ReadAllText(path), path);

    public static ChecklistDocument FromText(string markdown, string? filePath = null) =>
        new(markdown, ChecklistParser.Parse(markdown, filePath));

    /// <summary>
    /// Checks or unchecks an item, editing only the markdown itself. Ticking an untracked item
    /// inserts a <c>[x]</c> box right after its marker.
    /// </summary>
    public void SetChecked(ChecklistItem item, bool value)
    {
        // Changing one character keeps the length, so no other offsets need to shift.
        if (item.CheckMarkOffset >= 0 && item.CheckMarkOffset < _markdown.Length)
        {
            var mark = value ? 'x' : ' ';
            if (_markdown[item.CheckMarkOffset] == mark)
                return;

            _markdown[item.CheckMarkOffset] = mark;
            IsModified = true;
            return;
        }

        // Unticking an item with no box does nothing. A box is only ever inserted for a tick.
        if (!value || item.ContentOffset < 0 || item.ContentOffset > _markdown.Length)
            return;

        _markdown.Insert(item.ContentOffset, "[x] ");
        // Every offset at or after the insert point moves by 4. For an insert at 10, an offset of
        // 20 becomes 24. The item itself is excluded and updated just below.
        ShiftOffsets(item.ContentOffset, "[x] ".Length, except: item);
        // Points at the "x" inside the inserted "[x]".
        item.CheckMarkOffset = item.ContentOffset + 1;
        item.ContentOffset += "[x] ".Length;
        IsModified = true;
    }

    private void ShiftOffsets(int position, int length, ChecklistItem except)
    {
        foreach (var item in Checklist.AllItems)
        {
            if (ReferenceEquals(item, except))
                continue;

            if (item.CheckMarkOffset >= position)
                item.CheckMarkOffset += length;
            if (item.ContentOffset >= position)
                item.ContentOffset += length;
        }
    }

    /// <summary>Writes the markdown back to disk if anything changed.</summary>
    public bool Save()
    {
        // A document made from text without a path is never written.
        if (!IsModified || FilePath is null)
            return false;
        File.WriteAllText(FilePath, _markdown.ToString());
        IsModified = false;
        return true;
    }

    public string Markdown => _markdown.ToString();

    /// <summary>Whether an item is currently checked, judged by its marker in the source.</summary>
    public bool IsChecked(ChecklistItem item) =>
        item.CheckMarkOffset >= 0 &&
        item.CheckMarkOffset < _markdown.Length &&
        _markdown[item.CheckMarkOffset] is 'X' or 'x';

    /// <summary>Checked and total task counts over the whole checklist, judged by the source markers.</summary>
    public (int Checked, int Total) Progress()
    {
        // Materialized so AllTasks is enumerated only once.
        var tasks = Checklist.AllTasks.ToList();
        return (tasks.Count(IsChecked), tasks.Count);
    }

    /// <summary>The file's last-modified time on disk, or <c>null</c> if there is no file.</summary>
    public DateTime? LastWriteTime =>
        FilePath is not null && File.Exists(FilePath) ? File.GetLastWriteTime(FilePath) : null;
}
