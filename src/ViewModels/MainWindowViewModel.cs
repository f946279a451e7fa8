/*
 * Loads the saved settings once, owns a DocumentStore, and presents that store's active document
 * as either a checklist page or a reading page. The store's Changed events are moved onto the UI
 * thread by OnUiThread and then handled by OnDocumentsChanged. That handler rebuilds Tabs to match
 * the store's open documents and calls ShowDocument whenever the active document differs or has
 * reloaded. Checkbox ticks come back through OnItemChecked, which saves them to the document and
 * then refreshes the progress counts. Preference properties are written back through
 * SettingsStore.Update from their generated change handlers. StartSession has to be called after
 * construction to purge the inbox and restore the previous session.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelroRo.Markdone.App.Helpers;
using VelroRo.Markdone.App.Models;
using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    private readonly SettingsStore _store;
    /// <summary>
    /// This is the single settings instance loaded at construction; every later preference change
    /// mutates it in place through _store.Update.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly DocumentStore _documents;
    /// <summary>
    /// The document currently on screen. Only ShowDocument assigns it, so it can briefly lag behind
    /// _documents.Active until a change event arrives.
    /// </summary>
    private MarkdownDocument? _document;
    /// <summary>
    /// This clock is handed to DocumentTabViewModel.Highlight for arrival highlights, and it
    /// defaults to SystemClock.Instance.
    /// </summary>
    private readonly IClock _highlightClock;
    [ObservableProperty]
    private bool _readingMode;
    [ObservableProperty]
    private double _readingZoom;
    [ObservableProperty]
    private int _readingRevision;

    [RelayCommand]
    private void OpenSettings()
    {
        // Logs are hidden first, so that only one of the two overlay pages is ever visible.
        ShowLogs = false;
        ShowSettings = true;
        Preferences.Refresh();
    }

    /// <summary>
    /// This is raised only for documents that arrive through the store, and only while
    /// TaskbarAttentionEnabled is set.
    /// </summary>
    public event Action? ExternalDocumentReceived;

    public MainWindowViewModel() : this(new SettingsStore())
    {
    }

    [ObservableProperty]
    private string _title = "Markdone";

    [ObservableProperty]
    private ChecklistViewModel? _checklist;

    [ObservableProperty]
    private string? _filePath;

    [ObservableProperty]
    private string? _documentLabel;

    [ObservableProperty]
    private string _status = "No checklist open";

    [ObservableProperty]
    private int _fontSize;

    [ObservableProperty]
    private bool _soundEnabled;

    [ObservableProperty]
    private int _doneCount;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private bool _showLogs;

    public LogsViewModel Logs { get; } = new();

    public ObservableCollection<string> RecentFiles { get; } = new();

    public ObservableCollection<DocumentTabViewModel> Tabs { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(McpFailed), nameof(McpOff))]
    private string _mcpStatus = "MCP starting";

    [ObservableProperty]
    private string _mcpTip = "The local MCP server lets agents show documents in Markdone";

    public MainWindowViewModel(SettingsStore store, IClock? highlightClock = null)
    {
        _highlightClock = highlightClock ?? SystemClock.Instance;
        _store = store;
        // The next four fields are assigned directly rather than through their properties, so the
        // change handlers that write back to the store do not run during construction.
        _settings = store.Load();
        Palette = new CommandPaletteViewModel(this);
        // Values outside the range are pulled into it; for example, a saved size of 30 becomes 24.
        _fontSize = Math.Clamp(_settings.FontSize, MinFontSize, MaxFontSize);
        _soundEnabled = _settings.SoundEnabled;
        _readingMode = _settings.ReadingMode;
        // NaN and infinity fall back to 1, and finite values are clamped; for example, 3.0 becomes
        // 2.5.
        _readingZoom = double.IsFinite(_settings.ReadingZoom) ? Math.Clamp(_settings.ReadingZoom, 0.5, 2.5) : 1;
        foreach (var recent in _settings.RecentFiles)
        {
            RecentFiles.Add(recent);
        }
        _documents = new DocumentStore(DocumentStore.DefaultInboxDirectory(store.Directory), null, null, _settings.InboxRetentionDays);
        Preferences = new SettingsViewModel(this, store, _settings);
        // The store may raise Changed off the UI thread, and the handler touches bound collections
        // and properties, so the call is marshalled first.
        _documents.Changed += (_, change) => OnUiThread(() => OnDocumentsChanged(change));
        var application = Avalonia.Application.Current;
        if (application is not null)
        {
            // IsDarkTheme has no backing field, so its change is announced whenever the
            // application's actual theme variant changes.
            application.ActualThemeVariantChanged += (_, _) => OnPropertyChanged(nameof(IsDarkTheme));
        }
    }

    public SettingsViewModel Preferences { get; }

    public string Version => AppInfo.Version;

    public CommandPaletteViewModel Palette { get; }

    /// <summary>
    /// Tabs changes do not raise this property automatically; SyncTabs raises it after every
    /// rebuild.
    /// </summary>
    public bool HasTabs => Tabs.Count > 0;

    [ObservableProperty]
    private bool _showSettings;

    public const int MinFontSize = 10;
    public const int MaxFontSize = 24;

    /// <summary>The single document store that owns every open document.</summary>
    public DocumentStore Documents => _documents;
    internal AppSettings Settings => _settings;

    /// <summary>Supplies a path chosen through the host's file picker.</summary>
    public Func<Task<string?>>? FilePicker { get; set; }

    public bool HasChecklist => Checklist is not null;

    /// <summary>
    /// ShowChecklist and ShowReading are mutually exclusive through ReadingMode, and both are false
    /// while Logs or Settings is showing. NotifyPages raises them.
    /// </summary>
    public bool ShowChecklist => HasChecklist && !ShowLogs && !ShowSettings && !ReadingMode;

    public bool ShowReading => _document is not null && !ShowLogs && !ShowSettings && ReadingMode;

    public MarkdownDocument? ActiveDocument => _document;

    private enum McpState
    {
        Starting,
        Running,
        Failed,
        Off,
    }

    private McpState _mcpState = McpState.Starting;
    public bool McpFailed => _mcpState is McpState.Failed;
    public bool McpOff => _mcpState is McpState.Off;

    /// <summary>Applying a changed server configuration begins with no decision made yet.</summary>
    public void SetMcpStarting()
    {
        _mcpState = McpState.Starting;
        McpStatus = "MCP starting";
        McpTip = "Applying MCP preferences";
    }

    public void SetMcpRunning(int port)
    {
        _mcpState = McpState.Running;
        McpStatus = $"MCP :{port}";
        McpTip = $"MCP server listening on http://127.0.0.1:{port}/mcp";
    }

    public void SetMcpFailed(string reason)
    {
        _mcpState = McpState.Failed;
        McpStatus = "MCP off - " + reason;
        McpTip = reason + ". Free the port or choose another in Settings. MARKDONE_MCP_PORT overrides the saved port.";
    }

    public void SetMcpDisabled()
    {
        _mcpState = McpState.Off;
        McpStatus = "MCP off";
        McpTip = "The MCP server is switched off. Enable it in Settings.";
    }

    public void OpenFiles(IEnumerable<string> paths, bool highlight = false)
    {
        foreach (var path in paths)
        {
            Open(path, highlight);
        }
    }

    /// <summary>
    /// On the UI thread the action runs at once and synchronously; from any other thread it is
    /// posted and runs later, so callers must not rely on its effects having happened yet.
    /// </summary>
    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }
        Dispatcher.UIThread.Post(action);
    }

    private void UpdateProgress()
    {
        // With no checklist the list is empty, giving 0 of 0, which ProgressText shows as "no
        // tasks" and which keeps ProgressRatio from dividing by zero.
        var tasks = Checklist?.AllTasks.ToList() ?? [];
        TotalCount = tasks.Count;
        DoneCount = tasks.Count(t => t.IsChecked);
    }

    public string? DataDirectory => _store.Directory;
    public bool ShowEmptyState => !HasChecklist && !ShowLogs && !ShowSettings;

    public string ProgressText => TotalCount == 0 ? "no tasks" : $"{DoneCount} / {TotalCount} done";

    /// <summary>
    /// For example, 3 done out of 4 gives 0.75, and IsComplete stays false until DoneCount reaches
    /// 4.
    /// </summary>
    public double ProgressRatio => TotalCount == 0 ? 0 : (double)DoneCount / TotalCount;

    public bool IsComplete => TotalCount > 0 && DoneCount == TotalCount;

    public string? FileName => FilePath is null ? null : Path.GetFileName(FilePath);

    /// <summary>The open document's folder, against which its relative links resolve.</summary>
    public string? DocumentDirectory => FilePath is null ? null : Path.GetDirectoryName(FilePath);

    public string Theme => _settings.Theme;

    /// <summary>The system preference is not a stored value, so it follows the OS live.</summary>
    public bool IsDarkTheme => App.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

    public string ThemeMode => ThemeModes.Normalize(_settings.Theme);

    public string ThemeIcon => ThemeModes.Icon(_settings.Theme);

    /// <summary>
    /// Any mode other than Light or Dark gets the system wording.
    /// </summary>
    public string ThemeTip => ThemeMode switch
    {
        "Light" => "Theme: light — switch to dark (Ctrl+Shift+L)",
        "Dark" => "Theme: dark — switch to system (Ctrl+Shift+L)",
        _ => "Theme: system, follows Windows — switch to light (Ctrl+Shift+L)",
    };

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (FilePicker is null)
        {
            return;
        }
        // A cancelled picker returns null or an empty string, and in either case nothing is
        // opened.
        var path = await FilePicker();
        if (!string.IsNullOrEmpty(path))
        {
            Open(path);
        }
    }

    [RelayCommand]
    private void OpenRecent(string path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            Open(path);
        }
    }

    [RelayCommand]
    private void Reload()
    {
        try
        {
            // With no document the call yields null, which is not false, so nothing happens. A
            // true result leaves Status as it was.
            if (_document?.Reload() == false)
            {
                Status = FileName + " is unchanged on disk";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Could not reload " + FileName + ": " + ex.Message;
        }
    }

    [RelayCommand]
    private void CloseTab()
    {
        // While the settings page is open, the close shortcut closes that page instead of the
        // document behind it.
        if (ShowSettings)
        {
            ShowSettings = false;
            return;
        }
        if (_document is not null)
        {
            _documents.Close(_document.Id);
        }
    }

    [RelayCommand]
    private void NextTab(string step)
    {
        if (Tabs.Count < 2 || _document is null)
        {
            return;
        }
        var current = Tabs.FirstOrDefault(t => t.Id == _document.Id);
        if (current is null)
        {
            return;
        }
        var index = Tabs.IndexOf(current);
        // Adding Count - 1 instead of subtracting 1 keeps the sum non-negative before the modulo;
        // with 3 tabs and index 0, "-1" gives (0 + 2) % 3 = 2. Any other step string moves one tab
        // forward and wraps.
        var target = (index + (step == "-1" ? Tabs.Count - 1 : 1)) % Tabs.Count;
        _documents.Focus(Tabs[target].Id);
    }

    public void StartSession()
    {
        StartupTiming.Mark("inbox purge start");
        // Purging runs before the restore, and PersistSession is set up only after the restored
        // documents are in the store. PersistSession receives the store, the settings and the
        // UI-thread marshaller.
        var purged = _documents.PurgeInbox();
        StartupTiming.Mark("inbox purge complete");
        var restored = _documents.RestoreSession(_settings);
        _documents.PersistSession(_store, _settings, OnUiThread);
        AppLog.For("documents").Information("Session restored with {Restored} documents, {Purged} old inbox documents deleted", restored, purged);
    }

    public void Open(string path, bool highlight = false)
    {
        MarkdownDocument document;
        try
        {
            // Only the four listed exception types are reported in Status; any other exception
            // propagates to the caller.
            document = _documents.Open(path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AppLog.For("checklist").Error(ex, "Opening {File} failed", path);
            Status = "Could not open " + Path.GetFileName(path) + ": " + ex.Message;
            return;
        }
        // The document is shown right away, without waiting for the store's change event, so
        // TotalCount and DoneCount are already current when the log line below records them.
        ShowDocument(document);
        ShowLogs = false;
        ShowSettings = false;
        Status = "Opened " + Path.GetFileName(path);
        AppLog.For("checklist").Information("Opened {File} with {Total} items, {Done} already done", path, TotalCount, DoneCount);
        _store.Remember(_settings, path);
        // RecentFiles is rebuilt from _settings after Remember, so the list shown always matches
        // the stored order.
        RecentFiles.Clear();
        foreach (var recent in _settings.RecentFiles)
        {
            RecentFiles.Add(recent);
        }
        if (highlight)
        {
            _documents.NotifyArrival(document);
        }
    }

    [RelayCommand]
    private void CycleTheme() => SetTheme(ThemeModes.Next(_settings.Theme));

    [RelayCommand]
    private void SetTheme(string mode)
    {
        // "System" is stored as a null Theme. Theme, ThemeMode, ThemeIcon and ThemeTip read
        // _settings directly, so each of them is announced by hand after the update.
        mode = ThemeModes.Normalize(mode);
        _store.Update(_settings, settings =>
        {
            settings.Theme = mode == "System" ? null : mode;
            settings.ThemeVersion = 2;
        });
        App.ApplyTheme(_settings.Theme);
        OnPropertyChanged(nameof(IsDarkTheme));
        OnPropertyChanged(nameof(Theme));
        OnPropertyChanged(nameof(ThemeMode));
        OnPropertyChanged(nameof(ThemeIcon));
        OnPropertyChanged(nameof(ThemeTip));
        AppLog.For("app").Debug("Theme mode set to {Theme}", mode);
    }

    [RelayCommand]
    private void ToggleSound()
    {
        SoundEnabled = !SoundEnabled;
    }

    [RelayCommand]
    private void ToggleLogs()
    {
        ShowSettings = false;
        // Settings is closed first, and the log files are reloaded only when the logs page is
        // being opened, not when it is being closed.
        ShowLogs = !ShowLogs;
        if (ShowLogs)
        {
            Logs.ReloadFilesCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void ChangeFontSize(string delta)
    {
        // A delta that is not an integer is ignored; for example, a size of 22 with "+4" becomes
        // 24 because of the clamp.
        if (int.TryParse(delta, out var value))
        {
            FontSize = Math.Clamp(FontSize + value, MinFontSize, MaxFontSize);
        }
    }

    [RelayCommand]
    private void ToggleReadingMode()
    {
        ReadingMode = !ReadingMode;
    }

    public void ZoomReading(int step)
    {
        // A step of 0 resets the zoom to 100%. Rounding to two decimals stops repeated 0.1 steps
        // from drifting, so 1.0 plus 3 steps is exactly 1.3, and the result is then clamped
        // between 0.5 and 2.5.
        ReadingZoom = step == 0 ? 1 : Math.Clamp(Math.Round(ReadingZoom + step * 0.1, 2), 0.5, 2.5);
    }

    /// <summary>
    /// A tick coming from the reading page is dropped when its version differs from the document's
    /// current ReadingVersion. Otherwise the task is found by its check mark offset. The method
    /// returns the document's stored checked state for that task afterwards, or false when nothing
    /// matched.
    /// </summary>
    public bool SetReadingTask(int offset, bool value, string version)
    {
        if (_document is null || _document.ReadingVersion != version)
        {
            return false;
        }
        var view = Checklist?.AllTasks.FirstOrDefault(t => t.Item.CheckMarkOffset == offset);
        if (view is null)
        {
            return false;
        }
        // Setting IsChecked on the view model is how the tick reaches the document. _document is
        // read again afterwards to report what is actually stored.
        view.IsChecked = value;
        var domain = _document?.Checklist.AllTasks.FirstOrDefault(t => t.CheckMarkOffset == offset);
        return domain is not null && _document!.IsChecked(domain);
    }

    [RelayCommand]
    private void Reset()
    {
        if (Checklist is null)
        {
            return;
        }
        var checklist = Checklist;
        // The list is snapshotted before unchecking begins. If an uncheck causes Checklist to be
        // replaced, for example by a refused save that rebuilds the page, the loop stops, because
        // the remaining items belong to the discarded view.
        foreach (var task in checklist.AllTasks.Where(t => t.IsChecked).ToList())
        {
            task.IsChecked = false;
            if (!ReferenceEquals(Checklist, checklist))
            {
                return;
            }
        }
        Status = "All items unchecked";
    }

    private void OnItemChecked(CheckItemViewModel item, bool value)
    {
        if (_document is not null)
        {
            try
            {
                // TrySetChecked receives the underlying task, not the view model, and its outcome
                // decides whether Status, the tab and the sound are updated.
                switch (_document.TrySetChecked(item.Item, value))
                {
                    case TickStatus.Changed:
                        Status = $"Saved {FileName} at {DateTime.Now:HH:mm:ss}";
                        break;
                    // Rebuilding from the same document reverts the checkbox to what is stored.
                    // ShowDocument already updates progress, and returning also skips the sound.
                    // Any status other than Changed or Refused leaves Status unchanged.
                    case TickStatus.Refused:
                        ShowDocument(_document);
                        Status = FileName + " changed on disk, the tick was not saved - check the item again";
                        return;
                }
                // The tab is refreshed after a save attempt that was not refused.
                Tabs.FirstOrDefault(t => t.Id == _document.Id)?.Refresh();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.For("checklist").Error(ex, "Saving {File} failed", FilePath);
                Status = "Could not save " + FileName + ": " + ex.Message;
            }
        }
        if (SoundEnabled)
        {
            SoundHelper.Play(value ? "check.wav" : "uncheck.wav");
        }
        // Progress is recounted from the view models, so it reflects the checkbox state as
        // displayed.
        UpdateProgress();
    }

    private void OnDocumentsChanged(DocumentChange change)
    {
        // Tabs are synchronised first, so that the tab for an arrived document exists before it is
        // highlighted.
        SyncTabs();
        if (change.Kind == DocumentChangeKind.Arrived)
        {
            Tabs.FirstOrDefault(t => t.Id == change.Document.Id)?.Highlight(_highlightClock, OnUiThread);
            if (_settings.TaskbarAttentionEnabled)
            {
                ExternalDocumentReceived?.Invoke();
            }
        }
        // Only arrived documents that name an agent change Status.
        if (change is { Kind: DocumentChangeKind.Arrived, Document.Agent: { } source })
        {
            Status = "Received " + change.Document.Title + " from " + source;
        }
        var active = _documents.Active;
        // The && binds tighter than ||. The page is rebuilt when the active document is different
        // from the one shown, or when the shown document itself reloaded. A reload of a background
        // document only refreshes its tab.
        if (!ReferenceEquals(active, _document) || change.Kind == DocumentChangeKind.Reloaded && ReferenceEquals(change.Document, active))
        {
            ShowDocument(active);
        }
        else if (change.Kind == DocumentChangeKind.Reloaded)
        {
            Tabs.FirstOrDefault(t => t.Id == change.Document.Id)?.Refresh();
        }
    }

    private void SyncTabs()
    {
        var documents = _documents.OpenDocuments;
        // Removal runs backwards, so that RemoveAt does not shift the tabs still to be checked.
        // Removed tabs are disposed.
        for (var i = Tabs.Count - 1; i >= 0; i--)
        {
            if (documents.All(d => d.Id != Tabs[i].Id))
            {
                Tabs[i].Dispose();
                Tabs.RemoveAt(i);
            }
        }
        // This pass inserts or moves tabs to follow the store's order. For example, tabs [A,B,C]
        // against documents [C,A] become [A,C] after removal and then [C,A] after C is moved to
        // index 0.
        for (var i = 0; i < documents.Count; i++)
        {
            var tab = Tabs.FirstOrDefault(t => t.Id == documents[i].Id);
            if (tab is null)
            {
                // Clicking a tab closes both overlay pages and focuses its document, and the close
                // callback closes it in the store. The resulting change event comes back through
                // OnDocumentsChanged.
                var newTab = new DocumentTabViewModel(documents[i], t =>
                {
                    ShowSettings = false;
                    ShowLogs = false;
                    _documents.Focus(t.Id);
                }, t => _documents.Close(t.Id));
                Tabs.Insert(i, newTab);
            }
            else if (Tabs.IndexOf(tab) != i)
            {
                Tabs.Move(Tabs.IndexOf(tab), i);
            }
        }
        var activeId = _documents.Active?.Id;
        foreach (var tab in Tabs)
        {
            tab.IsActive = tab.Id == activeId;
        }
        OnPropertyChanged(nameof(HasTabs));
    }

    private void ShowDocument(MarkdownDocument? document)
    {
        // Overlay pages are closed only when switching to a different document, so rebuilding the
        // same document, as after a reload, leaves Logs or Settings open.
        if (!ReferenceEquals(_document, document))
        {
            ShowLogs = false;
            ShowSettings = false;
        }
        _document = document;
        if (document is null)
        {
            Checklist = null;
            FilePath = null;
            DocumentLabel = null;
            Title = "Markdone";
            Status = "No checklist open";
        }
        else
        {
            // A fresh ChecklistViewModel is built on every call, which is why Reset compares
            // references to detect a rebuild.
            Checklist = new ChecklistViewModel(document.Checklist.Items, OnItemChecked, document.IsChecked);
            FilePath = document.FilePath;
            Title = document.Title;
            // An agent document with a named agent gets a label such as "Notes · agent"; other
            // agent documents show just their title, and file documents show their file name.
            DocumentLabel = document.Source == DocumentSource.Agent
                ? document.Agent is not null ? document.Title + " · " + document.Agent : document.Title
                : Path.GetFileName(document.FilePath);
            Tabs.FirstOrDefault(t => t.Id == document.Id)?.Refresh();
        }
        UpdateProgress();
        ReadingRevision++;
        OnPropertyChanged(nameof(ActiveDocument));
        NotifyPages();
    }

    public void Dispose()
    {
        // Tabs are disposed before the store that their documents belong to.
        foreach (var tab in Tabs)
        {
            tab.Dispose();
        }
        _documents.Dispose();
    }

    private void NotifyPages()
    {
        OnPropertyChanged(nameof(HasChecklist));
        OnPropertyChanged(nameof(ShowChecklist));
        OnPropertyChanged(nameof(ShowReading));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    private void NotifyProgress()
    {
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(ProgressRatio));
        OnPropertyChanged(nameof(IsComplete));
    }

    partial void OnReadingModeChanged(bool value)
    {
        // Each change is written through the store as it happens; a zoom change also persists on
        // every step.
        _store.Update(_settings, settings => settings.ReadingMode = value);
        NotifyPages();
    }

    partial void OnReadingZoomChanged(double value)
    {
        _store.Update(_settings, settings => settings.ReadingZoom = value);
    }

    partial void OnChecklistChanged(ChecklistViewModel? value)
    {
        NotifyPages();
    }

    partial void OnFilePathChanged(string? value)
    {
        // FileName and DocumentDirectory are computed from FilePath, so they are announced
        // whenever it changes.
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(DocumentDirectory));
    }

    partial void OnFontSizeChanged(int value)
    {
        _store.Update(_settings, settings => settings.FontSize = value);
    }

    partial void OnSoundEnabledChanged(bool value)
    {
        _store.Update(_settings, settings => settings.SoundEnabled = value);
    }

    partial void OnDoneCountChanged(int value)
    {
        // DoneCount and TotalCount both feed ProgressText, ProgressRatio and IsComplete, so a
        // change to either one announces all three.
        NotifyProgress();
    }

    partial void OnTotalCountChanged(int value)
    {
        NotifyProgress();
    }

    partial void OnShowLogsChanged(bool value)
    {
        NotifyPages();
    }

    partial void OnShowSettingsChanged(bool value)
    {
        NotifyPages();
    }
}
