namespace VelroRo.Markdone.App.ViewModels;

using System.Collections.ObjectModel;
using AutoUpdate;
using CommunityToolkit.Mvvm.ComponentModel;
using Models;
using Services;

/// <summary>
/// One thing the palette can do, or one item it can jump to.
/// </summary>
/// <param name="Group">Short label shown at the start of the row, e.g. "Checklist" or "Open".</param>
/// <param name="Icon">Font Awesome class string, shown next to the title.</param>
/// <param name="Title">Primary text; what the filter matches against first.</param>
/// <param name="Hint">Secondary text, grey; usually the item's state or a file path.</param>
/// <param name="Shortcut">Keyboard shortcut already bound to this, if any. Empty when there is none.</param>
/// <param name="Run">What happens when the row is chosen.</param>
public sealed record PaletteItem(string Group, string Icon, string Title, string Hint, string Shortcut, Action Run);

/// <summary>
/// A palette over the open document and the app itself: unchecking a task,
/// reopening a recent file, changing theme, reloading. One query reaches all
/// of them.
/// </summary>
public sealed partial class CommandPaletteViewModel : ViewModelBase {

	/// <summary>
	/// Applies after scoring, so only the best twelve matches are shown.
	/// </summary>
	private const int MaxResults = 12;

	private readonly MainWindowViewModel _main;
	/// <summary>
	/// Rebuilt on every Open, so titles, hints and captured states match the app at that moment.
	/// </summary>
	private readonly List<PaletteItem> _all = [];

	public CommandPaletteViewModel(MainWindowViewModel main) => _main = main;

	[ObservableProperty]
	private bool _isOpen;

	/// <summary>What the user has typed so far. Filters <see cref="Items"/> as it changes.</summary>
	public string Query {
		get => _query;
		// Refilters only when the text actually changes.
		set { if (SetProperty(ref _query, value)) Filter(); }
	}
	private string _query = string.Empty;

	[ObservableProperty]
	private ObservableCollection<PaletteItem> _items = [];

	[ObservableProperty]
	private PaletteItem? _selectedItem;

	public void Open() {
		BuildItems();
		Query = string.Empty;
		// If Query was already empty, the setter above sees no change and skips Filter, so it is
		// called explicitly.
		Filter();
		// Opened last, once Items and the selection are ready.
		IsOpen = true;
	}

	public void Close() => IsOpen = false;

	/// <summary>Move the highlight by one row, stopping at either end.</summary>
	public void MoveSelection(int delta) {
		if (Items.Count == 0) return;
		// With nothing highlighted, current is -1: a delta of +1 selects row 0, and -1 clamps to
		// row 0.
		int current = SelectedItem is null ? -1 : Items.IndexOf(SelectedItem);
		SelectedItem = Items[Math.Clamp(current + delta, 0, Items.Count - 1)];
	}

	/// <summary>Run the highlighted row and close. Enter and a click both land here.</summary>
	public void RunSelected() {
		// Falls back to the top row when nothing is highlighted.
		PaletteItem? target = SelectedItem ?? Items.FirstOrDefault();
		if (target is null) return;
		// Closed before running, so an action that opens something new is not shut right after.
		Close();
		target.Run();
	}

	private void BuildItems() {
		_all.Clear();

		// The open document, ordered the way it reads. Completed ones are included:
		// "uncheck that again" is as much the point as ticking one off.
		foreach (CheckItemViewModel task in _main.Checklist?.AllTasks ?? []) {
			// A task with no plain text has nothing to match, so it gets no row.
			string title = task.Content.ToPlainText();
			if (string.IsNullOrWhiteSpace(title)) continue;

			// Captured when the list is built; choosing the row sets the opposite of the state the
			// row showed.
			bool done = task.IsChecked;
			_all.Add(new(
				Group: "Checklist",
				Icon: done ? "fa-solid fa-square-check" : "fa-regular fa-square",
				Title: title,
				Hint: done ? "done" : "to do",
				Shortcut: string.Empty,
				Run: () => task.IsChecked = !done));
		}

		// Recently opened documents, most recent first.
		foreach (string file in _main.RecentFiles)
			_all.Add(new(
				Group: "Open",
				Icon: "fa-regular fa-file-lines",
				Title: Path.GetFileName(file),
				Hint: file,
				Shortcut: string.Empty,
				Run: () => _main.OpenRecentCommand.Execute(file)));

		// App actions.
		_all.Add(new("App", "fa-solid fa-folder-open",
			"Open document", "pick a markdown file", "Ctrl+O",
			() => _main.OpenCommand.Execute(null)));

		// The hint is the file name as it was when the palette opened.
		_all.Add(new("App", "fa-solid fa-arrows-rotate",
			"Reload from disk", _main.FileName ?? "no file open", "F5",
			() => _main.ReloadCommand.Execute(null)));

		_all.Add(new("App", "fa-solid fa-rotate-left",
			"Uncheck everything", "start the checklist over", string.Empty,
			() => _main.ResetCommand.Execute(null)));

		_all.Add(new("App", "fa-solid fa-circle-half-stroke",
			"Cycle theme", "system → light → dark", "Ctrl+Shift+L",
			() => _main.CycleThemeCommand.Execute(null)));

		// Targeted, not just cycle-to-next: from a palette you want to say what
		// you want, not how far along the cycle it is.
		_all.Add(new("App", ThemeModes.Icon("System"),
			"Theme: system", "follows Windows", string.Empty,
			() => _main.SetThemeCommand.Execute("System")));
		_all.Add(new("App", ThemeModes.Icon("Light"),
			"Theme: light", "remembered for next start", string.Empty,
			() => _main.SetThemeCommand.Execute("Light")));
		_all.Add(new("App", ThemeModes.Icon("Dark"),
			"Theme: dark", "remembered for next start", string.Empty,
			() => _main.SetThemeCommand.Execute("Dark")));

		// The title names the opposite of the current setting.
		_all.Add(new("App", "fa-solid fa-volume-high",
			_main.SoundEnabled ? "Turn the sound off" : "Turn the sound on",
			"played when an item is ticked", string.Empty,
			() => _main.ToggleSoundCommand.Execute(null)));

		// Zoom in a palette says what it does, not which key does it: "Bigger text"
		// beats "Increase font size by one".
		_all.Add(new("App", "fa-solid fa-magnifying-glass-plus",
			"Bigger text", $"{_main.FontSize} px", "Ctrl+ +",
			() => { if (_main.ReadingMode) _main.ZoomReading(1); else _main.ChangeFontSizeCommand.Execute("1"); }));
		// As with "Bigger text", reading mode zooms its own view instead of changing the font
		// size.
		_all.Add(new("App", "fa-solid fa-magnifying-glass-minus",
			"Smaller text", $"{_main.FontSize} px", "Ctrl+ -",
			() => { if (_main.ReadingMode) _main.ZoomReading(-1); else _main.ChangeFontSizeCommand.Execute("-1"); }));

		_all.Add(new("App", "fa-solid fa-book-open",
			_main.ReadingMode ? "Switch to checklist mode" : "Switch to reading mode",
			"read the full document or work through its tasks", string.Empty, () => _main.ToggleReadingModeCommand.Execute(null)));

		// The title flips with ShowLogs, so the same row toggles back.
		_all.Add(new("App", "fa-solid fa-file-lines",
			_main.ShowLogs ? "Back to the checklist" : "Application log", AppLog.Directory,
			"Ctrl+L", () => _main.ToggleLogsCommand.Execute(null)));

		_all.Add(new("App", "fa-solid fa-folder",
			"Open the log folder", AppLog.Directory, string.Empty,
			() => _main.Logs.OpenFolderCommand.Execute(null)));

		_all.Add(new("App", "fa-solid fa-gear", "Settings",
			"Appearance, agents, inbox, updates and logs", string.Empty,
			() => _main.OpenSettingsCommand.Execute(null)));

		// Updates, only when the app was built to carry an update URL. Flipping
		// the channel is offered either way: switching to Stable is how a tester
		// steps back down, and it should never need digging through Settings.
		if (Updater.Current is { } updater) {
			// For example "· stable channel" after the build version.
			string hint = $"{updater.Build.Version} · {updater.Channel.ToString().ToLowerInvariant()} channel";
			// Not awaited; the row returns at once.
			_all.Add(new("App", "fa-solid fa-cloud-arrow-down", "Check for updates", hint,
				string.Empty, () => { _ = updater.CheckAsync(); }));

			// Only two channels, so the row always offers the one not in use.
			UpdateChannel other = updater.Channel == UpdateChannel.Stable ? UpdateChannel.Testing : UpdateChannel.Stable;
			_all.Add(new("App", "fa-solid fa-code-branch",
				"Switch to " + other.ToString().ToLowerInvariant() + " updates",
				other == UpdateChannel.Testing ? "every build from master" : "tagged releases only", string.Empty,
				() => { updater.Channel = other; }));
		}
	}

	private void Filter() {
		string query = Query.Trim();
		// OrderByDescending is stable, so equal scores keep build order: tasks, then recent files,
		// then app actions.
		IEnumerable<PaletteItem> filtered = string.IsNullOrEmpty(query)
			? _all
			: _all
				.Select(item => (Item: item, Score: Score(item, query)))
				.Where(t => t.Score > 0)
				.OrderByDescending(t => t.Score)
				.Select(t => t.Item);

		// Cap the list rather than scroll forever: the point is to find one thing
		// fast, not to browse.
		Items = new(filtered.Take(MaxResults));
		// The top row is preselected so Enter runs the best match.
		SelectedItem = Items.FirstOrDefault();
	}

	/// <summary>
	/// Prefix and substring matches on the title beat matches on the hint, so a
	/// query that names a task wins over one that happens to appear inside a path.
	/// Subsequence matching comes last, so "uchk" still finds "Uncheck".
	/// </summary>
	private static int Score(PaletteItem item, string query)
		=> Math.Max(Score(item.Title, query), Score(item.Hint, query) / 2);

	private static int Score(string text, string query) {
		// The hint score is halved: prefix 150, substring 100, subsequence 50. So a title
		// subsequence (100) ties a hint substring.
		if (text.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 300;
		if (text.Contains(query, StringComparison.OrdinalIgnoreCase)) return 200;

		// Subsequence: every query character appears in order, not necessarily adjacent.
		int matched = 0;
		// Greedy, case-insensitive: each text character advances at most one query character.
		foreach (char c in text) {
			if (matched < query.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(query[matched]))
				matched++;
		}
		// "uchk" matches u, c, h, k in "Uncheck" and scores 100.
		return matched == query.Length ? 100 : 0;
	}
}
