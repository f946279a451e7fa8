using VelroRo.Markdone.App.Models;

namespace VelroRo.Markdone.App.Services;

public sealed class MarkdownDocument
{
    private readonly object _gate = new();
    private readonly IClock _clock;
    private ChecklistDocument _content;
    private DocumentFrontMatter? _frontMatter;
    private string _diskText;
    private DateTime? _lastWriteTime;
    private DateTimeOffset _loadedAt;
    /// <summary>
    /// Renewed by every Replace, never by a tick.
    /// </summary>
    private string _readingVersion = Guid.NewGuid().ToString("N");

    internal MarkdownDocument(string id, DocumentSource source, string filePath, IClock clock)
    {
        Id = id;
        Source = source;
        FilePath = filePath;
        _clock = clock;
        var text = File.ReadAllText(filePath);
        _content = ChecklistDocument.FromText(text, filePath);
        _frontMatter = DocumentFrontMatter.Parse(text);
        _diskText = text;
        _lastWriteTime = ReadWriteTime();
        _loadedAt = clock.UtcNow;
    }

    /// <summary>
    /// Raised on reloads only; checkmark writes change the document itself.
    /// </summary>
    public event EventHandler? Reloaded;

    public string Id { get; }
    public DocumentSource Source { get; }
    public string FilePath { get; }
    public string Title { get { lock (_gate) return _frontMatter?.Title ?? _content.Checklist.Title; } }
    public string Text { get { lock (_gate) return _content.Markdown; } }
    public string ReadingVersion { get { lock (_gate) return _readingVersion; } }

    /// <summary>
    /// Text and version taken under one lock. Reading them apart would let a
    /// write landing between the two reads pair old content with a new version.
    /// </summary>
    public (string Text, string Version) ReadingSnapshot()
    {
        lock (_gate) return (_content.Markdown, _readingVersion);
    }

    /// <summary>
    /// Hands a model projection one complete view of the document. Projecting
    /// field by field re-takes the lock on each read, so a shared format
    /// decides from title and checklist that belong to different versions —
    /// and a reload can land inside that gap.
    /// </summary>
    public T Snapshot<T>(Func<string, string, DocumentSource, string?, ChecklistDocument, T> project)
    {
        // Title and Agent re-take the lock here, which a Monitor allows on the same thread;
        // project itself runs while it is held.
        lock (_gate) return project(Title, FilePath, Source, Agent, _content);
    }

    /// <summary>
    /// Who sent an agent document; ordinary files have no sender.
    /// </summary>
    public string? Agent { get { lock (_gate) return Source == DocumentSource.Agent ? _frontMatter?.Agent : null; } }
    /// <summary>
    /// Front-matter fields count only for agent documents; any other source reads null or false.
    /// </summary>
    public DateTimeOffset? ReceivedAt { get { lock (_gate) return Source == DocumentSource.Agent ? _frontMatter?.ReceivedAt : null; } }
    public bool IsPinned { get { lock (_gate) return Source == DocumentSource.Agent && _frontMatter?.Pinned == true; } }

    /// <summary>
    /// Freshness here is what the user saw, not the bytes on disk. Bumping it
    /// for the user's own tick would trigger a layout procedure while Avalonia
    /// is still raising PointerReleased, which terminates the process — and it
    /// would also undo their own scrolling on the way.
    /// </summary>
    public DateTimeOffset LoadedAt { get { lock (_gate) return _loadedAt; } }

    /// <summary>
    /// Null when the file does not exist on disk.
    /// </summary>
    public DateTime? LastWriteTime { get { lock (_gate) return _lastWriteTime; } }
    public Checklist Checklist { get { lock (_gate) return _content.Checklist; } }
    public bool IsModified { get { lock (_gate) return _content.IsModified; } }

    public (int Checked, int Total) Progress { get { lock (_gate) return _content.Progress(); } }
    public double ScrollPosition { get; set; }

    public bool IsChecked(ChecklistItem item)
    {
        lock (_gate) return _content.IsChecked(item);
    }

    /// <summary>
    /// A file changed on disk is reloaded first and the item ticked where its
    /// own line now stands. <see cref="Reloaded"/> is raised after the lock
    /// releases — observers that re-enter it synchronously, and a lock shared
    /// with them on both threads, would deadlock.
    /// </summary>
    public TickStatus TrySetChecked(ChecklistItem item, bool value)
    {
        var reloaded = false;
        try
        {
            lock (_gate)
            {
                // Only an item from the current checklist is accepted; one held from before a
                // reload is refused.
                if (!_content.Checklist.AllItems.Any(i => ReferenceEquals(i, item))) return TickStatus.Refused;

                // Taken before the disk read, since after Replace the item's offsets describe the
                // old text.
                var anchor = MarkdownDocument.Anchor.Of(_content, item);
                var disk = ReadDisk();
                // A missing file skips the reload check.
                if (disk is not null && disk != _diskText)
                {
                    Replace(disk);
                    reloaded = true;
                    // Both exits come after a reload, so Reloaded still fires from the finally. No
                    // anchor gives Unchanged, a vanished line gives Missing.
                    if (anchor?.Find(_content) is not { } onDisk) return anchor is null ? TickStatus.Unchanged : TickStatus.Missing;
                    item = onDisk;
                }

                var before = _content.Markdown;
                _content.SetChecked(item, value);
                // Ticking an item that already has the value gives Unchanged.
                var changed = _content.Markdown != before;
                // _diskText follows the write, so the next tick does not take its own save for an
                // outside change.
                if (_content.Save()) AfterWrite();
                return changed ? TickStatus.Changed : TickStatus.Unchanged;
            }
        }
        finally
        {
            // Also runs on the early returns above, after the lock is released.
            if (reloaded) Reloaded?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool Reload()
    {
        bool changed;
        lock (_gate)
        {
            // Unlike ReadDisk, a missing file throws here.
            var disk = File.ReadAllText(FilePath);
            changed = disk != _diskText;
            if (changed) Replace(disk);
        }
        if (changed) Reloaded?.Invoke(this, EventArgs.Empty);
        return changed;
    }

    /// <summary>
    /// Agent documents only: writes a pin flag into the shared front matter so
    /// every client sees the same state.
    /// </summary>
    public bool SetPinned(bool pinned)
    {
        lock (_gate)
        {
            if (Source != DocumentSource.Agent || _frontMatter is null) return false;
            // Already in that state: nothing is written.
            if (_frontMatter.Pinned == pinned) return true;

            // Merge into the file on disk, not into what this client happens
            // to remember: when the file changed since the last load or write,
            // its current text is the basis.
            var disk = ReadDisk() ?? _diskText;
            var basis = disk != _diskText ? disk : _content.Markdown;
            var updated = DocumentFrontMatter.WithPinned(basis, pinned);
            // Replace after the write keeps _diskText equal to the file, and renews the reading
            // version and LoadedAt.
            File.WriteAllText(FilePath, updated);
            Replace(updated);
        }
        Reloaded?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void Replace(string text)
    {
        // Nothing published by _content survives the swap, so anything keyed to
        // the old markdown must follow it — including a reading that is open
        // now and would otherwise outlive the document it was parsed from.
        _readingVersion = Guid.NewGuid().ToString("N");
        _content = ChecklistDocument.FromText(text, FilePath);
        _frontMatter = DocumentFrontMatter.Parse(text);
        _diskText = text;
        _lastWriteTime = ReadWriteTime();
        _loadedAt = _clock.UtcNow;
    }

    private void AfterWrite()
    {
        _diskText = _content.Markdown;
        _lastWriteTime = ReadWriteTime();
    }

    private string? ReadDisk()
    {
        try { return File.ReadAllText(FilePath); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Local time; null when the file is gone.
    /// </summary>
    private DateTime? ReadWriteTime() => File.Exists(FilePath) ? File.GetLastWriteTime(FilePath) : null;

    /// <summary>
    /// Where an item stood before a reload. An offset alone may point at other
    /// text afterwards, so the rest of its line is kept to confirm the match.
    /// </summary>
    private sealed record Anchor(bool IsMark, int Offset, string LineTail)
    {
        public static Anchor? Of(ChecklistDocument document, ChecklistItem item)
        {
            var text = document.Markdown;
            if (item.CheckMarkOffset >= 0 && item.CheckMarkOffset < text.Length)
                return new Anchor(true, item.CheckMarkOffset, LineFrom(text, item.CheckMarkOffset + 2));
            if (item.ContentOffset >= 0 && item.ContentOffset <= text.Length)
                return new Anchor(false, item.ContentOffset, LineFrom(text, item.ContentOffset));
            return null;
        }

        public ChecklistItem? Find(ChecklistDocument document)
        {
            var text = document.Markdown;
            if (IsMark)
            {
                // Any of the three marks matches, so an item ticked or unticked elsewhere is still
                // found.
                var holds = Offset >= 1 && Offset + 1 < text.Length
                    && text[Offset - 1] == '[' && text[Offset] is ' ' or 'X' or 'x' && text[Offset + 1] == ']';
                return holds && LineFrom(text, Offset + 2) == LineTail
                    ? document.Checklist.AllItems.FirstOrDefault(i => i.CheckMarkOffset == Offset)
                    : null;
            }
            // Items without a mark are matched by content offset plus their line tail.
            return Offset <= text.Length && LineFrom(text, Offset) == LineTail
                ? document.Checklist.AllItems.FirstOrDefault(i => i.CheckMarkOffset < 0 && i.ContentOffset == Offset)
                : null;
        }

        private static string LineFrom(string text, int start)
        {
            // At or past the end the tail is empty, so an item at the very end matches only an
            // empty tail.
            if (start >= text.Length) return string.Empty;
            var end = text.IndexOfAny(['\r', '\n'], start);
            return end < 0 ? text[start..] : text[start..end];
        }
    }
}
