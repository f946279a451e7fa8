using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// One inbox document as the document listing shows it.
/// </summary>
/// <param name="Id">
/// The stable key. Inbox documents answer to their bare id (<c>a-0123abcd</c>);
/// any other file addresses by normalised path.
/// </param>
/// <param name="Path">The file on disk.</param>
/// <param name="Title">
/// The front-matter title, or the checklist's own title when the document
/// carries no front-matter title.
/// </param>
/// <param name="Agent">The front-matter agent; <c>null</c> when absent.</param>
/// <param name="ReceivedAt">
/// When it arrived; a document with no front-matter timestamp takes its moment
/// from the file's last write time.
/// </param>
/// <param name="IsPinned">Whether the document is pinned (TS-1-1); pinned documents survive retention.</param>
/// <param name="IsOpen">Whether the store has it open.</param>
/// <param name="Done">Checked items.</param>
/// <param name="Total">Items overall.</param>
public sealed record InboxEntry(
    string Id,
    string Path,
    string Title,
    string? Agent,
    DateTimeOffset ReceivedAt,
    bool IsPinned,
    bool IsOpen,
    int Done,
    int Total);

/// <summary>
/// Every checklist Markdone has open, arrived or summoned.
/// </summary>
/// <remarks>
/// <para>
/// <b>One list, two origins.</b> Documents pushed to the app land in the inbox
/// as <c>a-0123abcd.md</c>, and that id addresses them whether they are open or
/// only on disk. The same list also opens any other file (<see cref="Open"/>),
/// which is then addressed by its normalised path.
/// </para>
/// <para>
/// <b>Watching.</b> A file watcher is started for every open document, so an
/// on-disk edit - another tool rewriting the file while it is open - re-parses
/// it in place (TS-1-3). File events are debounced by <see cref="Debounce"/>.
/// </para>
/// <para>
/// <b>Retention</b> (<see cref="PurgeInbox"/>) removes inbox documents older than
/// the retention window; open and pinned documents are never removed.
/// </para>
/// </remarks>
public sealed partial class DocumentStore : IDisposable
{
	/// <summary>
	/// Days an inbox document is kept by default. <c>0</c> switches the sweep off.
	/// </summary>
	public const int DefaultRetentionDays = 30;

	/// <summary>The longest title or agent label stored in a pushed document's front matter.</summary>
	public const int MaxTitleLength = 200;

	/// <summary>How long file events settle before the document reloads.</summary>
	public static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(150);

	private const int MaxReloadAttempts = 3;

	/// <summary>
	/// Ends in \z rather than $ so a trailing newline cannot slip through, and takes only
	/// lower-case hex, matching the names WriteNewInboxFile produces.
	/// </summary>
	private static readonly Regex InboxId =
		new(@"^a-[0-9a-f]{8}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// Guards _open, _active, _persist, _disposed and each entry's Pending; Changed is always
	/// raised after it is released.
	/// </summary>
	private readonly object _gate = new();
	private readonly string _inboxDirectory;
	private readonly string _inboxKey;
	private readonly IClock _clock;
	private readonly IFileWatcherFactory _watchers;
	private readonly List<Entry> _open = new();
	private Entry? _active;
	private EventHandler<DocumentChange>? _persist;
	private bool _disposed;

	/// <summary>
	/// Creates the store.
	/// </summary>
	/// <param name="inboxDirectory">The inbox folder; resolved to its full path. It need not exist yet.</param>
	/// <param name="clock">The clock; defaults to the real one. Tests hand in a manual clock.</param>
	/// <param name="watchers">
	/// The file watchers; defaults to the conventional implementation. Tests
	/// drive the same reload paths without racing a real filesystem.
	/// </param>
	/// <param name="retentionDays">
	/// The retention window; <c>0</c> keeps documents forever. <see cref="RetentionDays"/>
	/// can be changed later.
	/// </param>
	public DocumentStore(string inboxDirectory, IClock? clock = null, IFileWatcherFactory? watchers = null,
		int retentionDays = DefaultRetentionDays)
	{
		_inboxDirectory = Path.GetFullPath(inboxDirectory);
		// Computed once; IsInInbox compares every candidate folder against this key, normalised
		// the same way.
		_inboxKey = NormalizeDirectory(_inboxDirectory);
		_clock = clock ?? SystemClock.Instance;
		_watchers = watchers ?? FileSystemWatcherFactory.Instance;
		RetentionDays = retentionDays;
	}

	private static ILogger Log => AppLog.For("documents");

	/// <summary>
	/// Days an inbox file may exist before the server removes it; <c>0</c> keeps documents forever.
	/// </summary>
	public int RetentionDays { get; set; }

	/// <summary>Raised outside the store's lock, on whichever thread caused the change.</summary>
	public event EventHandler<DocumentChange>? Changed;

	/// <summary>
	/// Reports a document that arrived from a push, so <see cref="Changed"/>
	/// raises it as <see cref="DocumentChangeKind.Arrived"/>.
	/// </summary>
	public void NotifyArrival(MarkdownDocument document) =>
		Raise([new DocumentChange(DocumentChangeKind.Arrived, document)]);

	/// <summary>The inbox folder under the shared data directory.</summary>
	public static string DefaultInboxDirectory(string dataDirectory) =>
		Path.Combine(dataDirectory, "inbox");

	/// <summary>The folder behind the inbox ids.</summary>
	public string InboxDirectory => _inboxDirectory;

	/// <summary>The open documents in the order they were opened.</summary>
	public IReadOnlyList<MarkdownDocument> OpenDocuments
	{
		get
		{
			lock (_gate)
			{
				// A copy, so callers can iterate it without holding the lock while documents open
				// and close.
				return [.. _open.Select(e => e.Document)];
			}
		}
	}

	/// <summary>The document the preview is showing, or <c>null</c> while the store is empty.</summary>
	public MarkdownDocument? Active
	{
		get
		{
			lock (_gate)
			{
				return _active?.Document;
			}
		}
	}

	/// <summary>
	/// The key a document file answers to: its full path, lower-cased on Windows.
	/// </summary>
	public static string NormalizePath(string path)
	{
		// On Windows, "C:\Docs\File.md" and "c:\docs\file.md" both become "c:\docs\file.md".
		string full = Path.GetFullPath(path);

		// Windows paths are case-insensitive: "File.md" and "file.md" name one file.
		return OperatingSystem.IsWindows() ? full.ToLowerInvariant() : full;
	}

	/// <summary>
	/// Opens a file into the set and, by default, puts it on display. Opening one
	/// already open refocuses it (TS-1-8): never a second copy.
	/// </summary>
	/// <param name="path">The file to open.</param>
	/// <param name="activate">
	/// Whether the preview follows. The startup restore opens quietly - the
	/// preview settles on the session's active document.
	/// </param>
	public MarkdownDocument Open(string path, bool activate = true)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		// Resolved before taking the lock, so a malformed path throws without touching the set.
		string full = Path.GetFullPath(path);
		string id = IdFor(full);
		List<DocumentChange> changes = new();
		MarkdownDocument document;

		lock (_gate)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);

			// Deduplicates by id, so a path and its bare inbox id name the same open document.
			Entry? existing = _open.Find(e => e.Document.Id == id);
			if (existing is not null)
			{
				document = existing.Document;
				if (activate)
				{
					Activate(existing, changes);
				}
			}
			else
			{
				// Source depends only on the folder, but the id also needs the a-xxxxxxxx.md name,
				// so a differently named file in the inbox is Agent-sourced yet keyed by path.
				MarkdownDocument created = new(id, IsInInbox(full) ? DocumentSource.Agent : DocumentSource.File, full, _clock);
				Entry entry = new(created);

				// Kept on the entry so Release can unsubscribe it.
				entry.ReloadedHandler = (_, _) => Raise([new DocumentChange(DocumentChangeKind.Reloaded, created)]);
				created.Reloaded += entry.ReloadedHandler;

				// A watcher that fails to start still leaves the document open, just without hot
				// reload.
				StartWatching(entry);

				_open.Add(entry);
				document = created;
				changes.Add(new DocumentChange(DocumentChangeKind.Opened, created));

				// The first document opened always becomes active, even a quiet open, so Active is
				// non-null whenever anything is open.
				if (activate || _active is null)
				{
					Activate(entry, changes);
				}

				Log.Information("Opened {File} as {Id} ({Source}), {Count} documents open",
					Path.GetFileName(full), id, document.Source, _open.Count);
			}
		}

		// Subscribers run outside the lock, in the order recorded: Opened before Focused.
		Raise(changes);
		return document;
	}

	/// <summary>
	/// Finds an open document by stable key: a bare inbox id, or a file path.
	/// </summary>
	public MarkdownDocument? Find(string idOrPath)
	{
		if (string.IsNullOrWhiteSpace(idOrPath))
		{
			return null;
		}

		lock (_gate)
		{
			// An exact id match is tried first; only then is the key resolved as a path and mapped
			// to its id.
			Entry? entry = _open.Find(e => e.Document.Id == idOrPath);
			if (entry is null && TryFullPath(idOrPath, out string full))
			{
				string id = IdFor(full);
				entry = _open.Find(e => e.Document.Id == id);
			}

			return entry?.Document;
		}
	}

	/// <returns>
	/// <c>false</c> when the key matched nothing open.
	/// </returns>
	public bool Focus(string idOrPath)
	{
		List<DocumentChange> changes = new();
		lock (_gate)
		{
			// Find takes the same lock again; Monitor locks are re-entrant on the same thread.
			MarkdownDocument? document = Find(idOrPath);
			Entry? entry = document is null ? null : _open.Find(e => ReferenceEquals(e.Document, document));
			if (entry is null)
			{
				return false;
			}
			Activate(entry, changes);
		}
		Raise(changes);
		return true;
	}

	/// <summary>
	/// Closes a document. Its file stays put wherever it was: an inbox checklist
	/// waits out the inbox retention, and a freestanding file was never ours to
	/// delete (TS-1.0-2).
	/// </summary>
	/// <returns><c>false</c> when nothing open matched, so the server can report it.</returns>
	public bool Close(string idOrPath)
	{
		List<DocumentChange> changes = new();
		lock (_gate)
		{
			MarkdownDocument? document = Find(idOrPath);
			int index = document is null ? -1 : _open.FindIndex(e => ReferenceEquals(e.Document, document));
			if (index < 0)
			{
				return false;
			}

			Entry entry = _open[index];
			_open.RemoveAt(index);
			entry.Release();
			changes.Add(new DocumentChange(DocumentChangeKind.Closed, entry.Document));

			if (ReferenceEquals(_active, entry))
			{
				// Cleared first, so closing the last document leaves Active null.
				_active = null;
				if (_open.Count > 0)
				{
					// The neighbour takes over: closing the active B in [A, B, C] focuses C at the
					// same index, and closing the active C focuses B.
					Activate(_open[Math.Min(index, _open.Count - 1)], changes);
				}
			}

			Log.Information("Closed {Id}, {Count} documents open", entry.Document.Id, _open.Count);
		}

		Raise(changes);
		return true;
	}

	/// <summary>
	/// Writes a new document into the inbox and opens it. A title and agent
	/// given by the author land in the front matter together with the arrival
	/// time; a title too long for the front matter is shortened there.
	/// </summary>
	public MarkdownDocument Push(string content, string? title = null, string? agent = null, bool activate = true)
	{
		ArgumentNullException.ThrowIfNull(content);

		string primaryTitle = DocumentFrontMatter.Parse(content)?.Title
			?? ChecklistDocument.FromText(content, "Untitled.md").Checklist.Title;

		// An explicit title always wins. Otherwise the document's own title is stored only when it
		// is too long: a 250-character heading is stored as its first 200 characters, and a
		// shorter one stays unstored.
		string? storedTitle = CleanLabel(title, MaxTitleLength)
			?? (primaryTitle.Length > MaxTitleLength ? CleanLabel(primaryTitle, MaxTitleLength) : null);

		DocumentFrontMatter front = new(
			storedTitle,
			CleanLabel(agent, MaxTitleLength),
			_clock.UtcNow,
			false);

		string text = front.Prepend(content);

		// The inbox folder need not exist before the first push; creating one that exists is
		// harmless.
		Directory.CreateDirectory(_inboxDirectory);
		string path = WriteNewInboxFile(text);
		return Open(path, activate);
	}

	/// <summary>All inbox documents, newest first, for the document listing (TS-1.0-2).</summary>
	/// <remarks>
	/// A file the app currently shows is summarised from memory. A file that
	/// cannot be read, raced away or locked down, is skipped: one unreadable
	/// file never hides the rest.
	/// </remarks>
	public IReadOnlyList<InboxEntry> ListInbox()
	{
		if (!Directory.Exists(_inboxDirectory))
		{
			return Array.Empty<InboxEntry>();
		}

		List<InboxEntry> entries = new();
		foreach (string path in Directory.EnumerateFiles(_inboxDirectory, "*.md"))
		{
			try
			{
				string full = Path.GetFullPath(path);
				string id = IdFor(full);
				// Each lookup takes the lock on its own, so an open document's row reflects its
				// in-memory state.
				MarkdownDocument? open = Find(id);

				if (open is not null)
				{
					(int done, int total) = open.Progress;
					entries.Add(new InboxEntry(
						id, path, open.Title, open.Agent, open.ReceivedAt ?? FileTime(path), open.IsPinned, true, done, total));
					continue;
				}

				string text = File.ReadAllText(path);
				DocumentFrontMatter? front = DocumentFrontMatter.Parse(text);
				// Only IO and access failures are skipped below; anything else thrown while
				// parsing propagates.
				ChecklistDocument checklist = ChecklistDocument.FromText(text, path);
				(int closedDone, int closedTotal) = checklist.Progress();

				entries.Add(new InboxEntry(
					id,
					path,
					front?.Title ?? checklist.Checklist.Title,
					front?.Agent,
					front?.ReceivedAt ?? FileTime(path),
					front?.Pinned == true,
					false,
					closedDone,
					closedTotal));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Log.Warning(ex, "Skipping unreadable inbox file {File}", Path.GetFileName(path));
			}
		}

		// OrderBy is stable, so entries with equal times keep the enumeration order.
		List<InboxEntry> sorted = new();
		sorted.AddRange(
			from row in entries
			orderby row.ReceivedAt descending
			select row);
		return sorted;
	}

	/// <summary>
	/// Pins or unpins an inbox document by stable key (TS-1-1). An open document
	/// pins itself; a closed inbox file with front matter is rewritten on the
	/// spot. <c>false</c> when the key matched nothing.
	/// </summary>
	public bool SetPinned(string idOrPath, bool pinned)
	{
		if (Find(idOrPath) is { } open)
		{
			return open.SetPinned(pinned);
		}
		// Closed documents are found on disk by bare id or by a path inside the inbox.
		if (InboxPathFor(idOrPath) is not { } path || !File.Exists(path))
		{
			return false;
		}

		string text = File.ReadAllText(path);
		// A file without front matter is not given one; it cannot be pinned while closed.
		if (DocumentFrontMatter.Parse(text) is null)
		{
			return false;
		}
		string updated = DocumentFrontMatter.WithPinned(text, pinned);
		// An unchanged file is not rewritten, so its write time and any watcher stay quiet.
		if (updated != text)
		{
			File.WriteAllText(path, updated);
		}
		return true;
	}

	/// <summary>
	/// The retention job (TS-1.0-2): removes inbox documents older than the
	/// retention window. Open documents are never removed - they leave through
	/// <see cref="Close"/> - and neither are pinned ones (TS-1-1), whatever
	/// their age. Returns the number removed; 0 while retention is off.
	/// </summary>
	public int PurgeInbox()
	{
		if (RetentionDays <= 0 || !Directory.Exists(_inboxDirectory))
		{
			return 0;
		}
		DateTimeOffset now = _clock.UtcNow;
		// Guards the subtraction below: the span back to year 1 is only several hundred thousand
		// days, so a larger window would fall before DateTimeOffset.MinValue and throw.
		if (RetentionDays >= (now - DateTimeOffset.MinValue).TotalDays)
		{
			return 0; // the window reaches past the beginning of time: nothing can be older than that
		}
		DateTimeOffset cutoff = now - TimeSpan.FromDays(RetentionDays);
		int removed = 0;

		foreach (string path in Directory.EnumerateFiles(_inboxDirectory, "*.md"))
		{
			try
			{
				if (Find(IdFor(Path.GetFullPath(path))) is not null)
				{
					continue; // open documents leave through Close
				}

				// The file time ages a file whose header is gone.
				DocumentFrontMatter? front = DocumentFrontMatter.Parse(File.ReadAllText(path));
				// The boundary is kept: with a 30-day window, a file received exactly 30 days ago
				// survives.
				if (front?.Pinned == true || (front?.ReceivedAt ?? FileTime(path)) >= cutoff)
				{
					continue;
				}

				File.Delete(path);
				removed++;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Log.Warning(ex, "Could not purge inbox file {File}", Path.GetFileName(path));
			}
		}

		if (removed > 0)
		{
			Log.Information("Inbox retention of {Days} days removed {Count} documents", RetentionDays, removed);
		}
		return removed;
	}

	/// <summary>
	/// Records the open set and the document on display into the settings.
	/// </summary>
	public void WriteSession(AppSettings settings)
	{
		lock (_gate)
		{
			// Paths, not ids, are stored, so both origins come back through Open in their opened
			// order.
			settings.OpenDocuments = _open.Select(e => e.Document.FilePath).ToList();
			settings.ActiveDocument = _active?.Document.FilePath;
		}
	}

	/// <summary>
	/// Reopens the last session's documents quietly and settles the preview on
	/// the document that was showing. Paths that no longer exist are skipped:
	/// inbox checklists age out and closed files move (TS-1-12).
	/// </summary>
	/// <returns>How many documents were restored.</returns>
	public int RestoreSession(AppSettings settings)
	{
		int restored = 0;
		foreach (string path in settings.OpenDocuments.Where(p => !string.IsNullOrWhiteSpace(p)))
		{
			try
			{
				if (!File.Exists(path))
				{
					continue;
				}
				// Counted by growth, because reopening a path already open only refocuses it, so
				// duplicates in the settings count once.
				int before = OpenDocuments.Count;
				Open(path, activate: false);
				restored += OpenDocuments.Count - before;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
			{
				// One unreadable file never blocks the rest of the session's restore.
				Log.Warning(ex, "Could not restore {File}", Path.GetFileName(path));
			}
		}

		if (!string.IsNullOrWhiteSpace(settings.ActiveDocument))
		{
			// If the active document could not be restored, Focus finds nothing and the first
			// restored document stays on display.
			Focus(settings.ActiveDocument);
		}

		return restored;
	}

	/// <summary>
	/// Saves the session whenever the open set changes from now on. Marshalling
	/// to the UI thread is the caller's, through <paramref name="dispatch"/>, so
	/// the store stays testable without one. Calling it again replaces the
	/// earlier wiring.
	/// </summary>
	public void PersistSession(SettingsStore store, AppSettings settings, Action<Action>? dispatch = null)
	{
		lock (_gate)
		{
			// Detaching the earlier handler keeps one wiring, so a change is never saved twice.
			if (_persist is not null)
			{
				Changed -= _persist;
			}
			_persist = (_, change) =>
			{
				// Reloads and focus changes are not saved; opens, closes and arrivals are.
				if (change.Kind is DocumentChangeKind.Reloaded or DocumentChangeKind.Focused)
				{
					return;
				}
				if (dispatch is null)
				{
					store.Update(settings, WriteSession);
				}
				else
				{
					dispatch(() => store.Update(settings, WriteSession));
				}
			};
			Changed += _persist;
		}
	}

	/// <summary>Releases every watcher; idempotent.</summary>
	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			foreach (Entry entry in _open)
			{
				entry.Release();
			}
			_open.Clear();
			_active = null;
			// No session save can follow disposal.
			if (_persist is not null)
			{
				Changed -= _persist;
			}
		}
	}

	private void Activate(Entry entry, List<DocumentChange> changes)
	{
		if (ReferenceEquals(_active, entry))
		{
			// Refocusing the active document raises no Focused event.
			return; // already on display: no event
		}
		_active = entry;
		changes.Add(new DocumentChange(DocumentChangeKind.Focused, entry.Document));
	}

	private void StartWatching(Entry entry)
	{
		// The watcher is best-effort: without it the document still works, it just does not hot-reload.
		try
		{
			IFileWatcher watcher = _watchers.Watch(entry.Document.FilePath);
			// Captures the entry; once it is released, OnFileEvent drops its late events.
			watcher.Changed += () => OnFileEvent(entry);
			entry.Watcher = watcher;
		}
		catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
		{
			Log.Warning(ex, "Not watching {File} for changes", Path.GetFileName(entry.Document.FilePath));
		}
	}

	private void OnFileEvent(Entry entry)
	{
		lock (_gate)
		{
			// A released entry never schedules a reload, even for an event already in flight.
			if (entry.Released)
			{
				return;
			}
			// Each event cancels the pending reload and restarts the wait, so events 50 ms apart
			// reload once, 150 ms after the last.
			entry.Pending?.Dispose();
			entry.Pending = _clock.Schedule(Debounce, () => Settle(entry, attempt: 1));
		}
	}

	private void Raise(IEnumerable<DocumentChange> changes)
	{
		foreach (DocumentChange change in changes)
		{
			// Changed is re-read for each change, so a handler added or removed mid-raise affects
			// the later changes.
			Changed?.Invoke(this, change);
		}
	}

	private string IdFor(string fullPath)
	{
		// All three must hold. inbox/a-0123abcd.md gives "a-0123abcd", while inbox/A-0123ABCD.md
		// and inbox/notes.md fall back to the normalised path.
		return IsInInbox(fullPath) &&
			string.Equals(Path.GetExtension(fullPath), ".md", StringComparison.OrdinalIgnoreCase) &&
			InboxId.IsMatch(Path.GetFileNameWithoutExtension(fullPath))
				? Path.GetFileNameWithoutExtension(fullPath)
				: NormalizePath(fullPath);
	}

	private bool IsInInbox(string fullPath)
	{
		// Only files directly in the inbox count; subfolders do not.
		string? directory = Path.GetDirectoryName(fullPath);
		return directory is not null && NormalizeDirectory(directory) == _inboxKey;
	}

	// Id-first: 'a-' plus eight hex is the inbox's own naming.
	private string? InboxPathFor(string idOrPath)
	{
		if (InboxId.IsMatch(idOrPath))
		{
			// Maps to the file name whether or not it exists; callers check.
			return Path.Combine(_inboxDirectory, idOrPath + ".md");
		}
		return TryFullPath(idOrPath, out string full) && IsInInbox(full) ? full : null;
	}

	/// <summary>
	/// Trimming lets "C:\data\inbox\" and "C:\data\inbox" compare equal.
	/// </summary>
	private static string NormalizeDirectory(string directory) =>
		NormalizePath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

	private static bool TryFullPath(string path, out string full)
	{
		try
		{
			full = Path.GetFullPath(path);
			return true;
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
		{
			full = string.Empty;
			return false;
		}
	}

	private static DateTimeOffset FileTime(string path) =>
		new(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);

	/// <summary>A label onto one line, inside its front-matter key's budget.</summary>
	private static string? CleanLabel(string? value, int max)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}
		// Control characters, newlines included, become spaces to keep the front-matter value on
		// one line: "Shopping\nlist" becomes "Shopping list".
		string cleaned = new string(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
		if (cleaned.Length > max)
		{
			// Cut at the budget and then trimmed, so the result can be shorter than max.
			cleaned = cleaned[..max].TrimEnd();
		}
		return cleaned.Length == 0 ? null : cleaned;
	}

	// 'a-' plus eight random hex digits; a name already taken retries with another.
	private string WriteNewInboxFile(string text)
	{
		for (int attempt = 0; attempt < 20; attempt++)
		{
			// ToHexString yields upper case; lower-casing keeps the name inside InboxId's pattern.
			string path = Path.Combine(_inboxDirectory, "a-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant() + ".md");
			try
			{
				using FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
				using StreamWriter writer = new(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
				writer.Write(text);
				return path;
			}
			catch (IOException) when (File.Exists(path))
			{
				// Raced another writer; try another id.
			}
		}

		throw new IOException("Could not find a free document id in the inbox.");
	}

	/// <summary>Everything one open document needs here: its watcher, its pending reload, its reload subscription.</summary>
	private sealed class Entry
	{
		public Entry(MarkdownDocument document) => Document = document;

		public MarkdownDocument Document { get; }

		public IFileWatcher? Watcher { get; set; }

		public IDisposable? Pending { get; set; }

		public EventHandler? ReloadedHandler { get; set; }

		public bool Released { get; private set; }

		public void Release()
		{
			// Set under the store's lock, as OnFileEvent checks it under that lock, so no reload
			// is scheduled after release.
			Released = true;
			Pending?.Dispose();
			Pending = null;
			Watcher?.Dispose();
			Watcher = null;

			// A closed document no longer reports its reloads.
			if (ReloadedHandler is not null)
			{
				Document.Reloaded -= ReloadedHandler;
			}
		}
	}
}
