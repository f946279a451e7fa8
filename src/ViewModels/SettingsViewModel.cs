/*
 * Backs the settings screen by linking it to the main window view model, the settings store and
 * live services. Display preferences such as theme, font size and zoom are read and written
 * through the main view model. Its PropertyChanged events are relayed here so the screen stays
 * current. MCP, update, log and retention options are saved through the store's Update on the
 * shared settings object. Each is then applied to the running code: the MCP restart callback, the
 * current updater, the log level or the document store. Port and retention text is checked on
 * every edit, and bad input shows an error without being saved.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.ApplicationLifetimes;
using System.Diagnostics.CodeAnalysis;
using VelroRo.AutoUpdate;
using VelroRo.Markdone.App.Helpers;
using VelroRo.Markdone.App.Mcp;
using VelroRo.Markdone.App.Services;
namespace VelroRo.Markdone.App.ViewModels;
public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    private readonly SettingsStore _store;
    private readonly AppSettings _settings;
    public IReadOnlyList<string> Themes { get; } = ["System", "Light", "Dark"];
    /// <summary>
    /// Range(10, 15) yields 10 through 24, the same bounds the FontSize setter accepts.
    /// </summary>
    public IReadOnlyList<int> FontSizes { get; } = Enumerable.Range(10, 15).ToList();
    public IReadOnlyList<string> Channels { get; } = ["Stable", "Testing"];
    public IReadOnlyList<string> LogLevels { get; } = ["Verbose", "Debug", "Information", "Warning", "Error", "Fatal"];
    /// <summary>
    /// The current zoom is added so a value outside the presets, such as 1.1, still appears.
    /// Distinct drops it again when it equals a preset, and Order sorts the list.
    /// </summary>
    public IReadOnlyList<double> ZoomLevels { get { double[] levels = [0.5, 0.75, 1, 1.25, 1.5, 2, 2.5, ReadingZoom]; return [.. levels.Distinct().Order()]; } }
    public string Version => AppInfo.Version;
    public string Changelog { get; } = LoadChangelog();
    /// <summary>
    /// Setting the theme goes through the main view model's command rather than assigning the
    /// property.
    /// </summary>
    public string ThemeMode { get => _main.ThemeMode; set => _main.SetThemeCommand.Execute(value); }
    public int FontSize { get => _main.FontSize; set { if (value is >= 10 and <= 24) _main.FontSize = value; } }
    /// <summary>
    /// NaN, infinite or out-of-range values are ignored. Accepted values are reported back through
    /// the main view model's PropertyChanged relay.
    /// </summary>
    public double ReadingZoom { get => _main.ReadingZoom; set { if (double.IsFinite(value) && value is >= 0.5 and <= 2.5) _main.ReadingZoom = value; } }
    public bool ReadingMode { get => _main.ReadingMode; set => _main.ReadingMode = value; }
    public bool SoundEnabled { get => _main.SoundEnabled; set => _main.SoundEnabled = value; }
    public string McpStatus => _main.McpStatus.Replace("MCP :", "Running · port ", StringComparison.Ordinal);
    /// <summary>
    /// The command embeds the port resolved from the saved settings, so it is refreshed when the
    /// port changes.
    /// </summary>
    public string McpCommand => $"claude mcp add --transport http markdone http://127.0.0.1:{McpOptions.Resolve(_settings).Port}/mcp";
    public string PortHint => int.TryParse(Environment.GetEnvironmentVariable("MARKDONE_MCP_PORT"), out var value) && value is >= 0 and <= 65_535
        ? $"MARKDONE_MCP_PORT overrides the saved port for this run ({McpOptions.Resolve(_settings).Port})."
        : "Loopback port, 1024–65535. Changes restart the server.";
    public string InboxDirectory => DocumentStore.DefaultInboxDirectory(_store.Directory);
    public string LogDirectory => AppLog.Directory;
    public Func<string, Task>? CopyText { get; set; }
    public Action? RestartMcp { get; set; }
    public SettingsViewModel(MainWindowViewModel main, SettingsStore store, AppSettings settings)
    {
        _main = main;
        _store = store;
        _settings = settings;
        // Assigning the backing fields directly skips OnPortChanged and OnRetentionDaysChanged, so
        // construction neither validates, saves nor restarts the server.
        _port = settings.McpPort.ToString(CultureInfo.InvariantCulture);
        _retentionDays = settings.InboxRetentionDays.ToString(CultureInfo.InvariantCulture);
        // The ZoomLevels list contains the current zoom, so it is rebuilt on every zoom change,
        // besides relaying the property itself.
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.ReadingZoom)) OnPropertyChanged(nameof(ZoomLevels));
            if (e.PropertyName is nameof(MainWindowViewModel.ThemeMode) or nameof(MainWindowViewModel.FontSize) or nameof(MainWindowViewModel.ReadingZoom) or nameof(MainWindowViewModel.ReadingMode) or nameof(MainWindowViewModel.SoundEnabled) or nameof(MainWindowViewModel.McpStatus)) OnPropertyChanged(e.PropertyName);
        };
    }
    public bool McpEnabled
    {
        get => _settings.McpEnabled;
        set
        {
            // The guard avoids a store write and a server restart when the value is unchanged.
            if (value == McpEnabled) return;
            _store.Update(_settings, settings => settings.McpEnabled = value);
            OnPropertyChanged();
            // With no RestartMcp callback set, the change is saved but the running server is left
            // as is.
            RestartMcp?.Invoke();
        }
    }
    public bool TaskbarAttentionEnabled
    {
        get => _settings.TaskbarAttentionEnabled;
        set
        {
            _store.Update(_settings, settings => settings.TaskbarAttentionEnabled = value);
            OnPropertyChanged();
        }
    }
    public string UpdateChannel
    {
        // Order: live updater channel, then the saved value, then a guess from the version string
        // ("1.2-nightly" gives Testing).
        get => Updater.Current?.Channel.ToString() ?? _settings.UpdateChannel ?? (AppInfo.Version.Contains("nightly", StringComparison.OrdinalIgnoreCase) ? "Testing" : "Stable");
        set
        {
            // Names that do not parse as an UpdateChannel are ignored and nothing is saved.
            if (!Enum.TryParse<UpdateChannel>(value, out var channel)) return;
            _store.Update(_settings, settings => settings.UpdateChannel = value);
            var updater = Updater.Current;
            if (updater is not null) updater.Channel = channel;
            OnPropertyChanged();
        }
    }
    public string LogLevel
    {
        get => _settings.LogLevel;
        set
        {
            // Only exact names from LogLevels are accepted, with case-sensitive matching.
            if (!LogLevels.Contains(value)) return;
            _store.Update(_settings, settings => settings.LogLevel = value);
            AppLog.SetLevel(value);
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// The text fields keep raw user input, so invalid text stays visible next to its error message
    /// while the saved value stays unchanged.
    /// </summary>
    [NotNull] [ObservableProperty] private string? _port;
    [NotNull] [ObservableProperty] private string? _portError = string.Empty;
    [NotNull] [ObservableProperty] private string? _retentionDays;
    [NotNull] [ObservableProperty] private string? _retentionError = string.Empty;
    [NotNull] [ObservableProperty] private string? _updateStatus = string.Empty;
    [NotNull] [ObservableProperty] private string? _copyStatus = string.Empty;
    partial void OnPortChanged(string? value)
    {
        // For example, "80" and "abc" fail here and leave the saved port alone, while "8080"
        // passes.
        if (!int.TryParse(value, out var port) || port is < 1024 or > 65_535)
        {
            PortError = "Enter a whole number from 1024 to 65535.";
            return;
        }
        PortError = string.Empty;
        // A valid but unchanged port only clears the error, with no save or restart.
        if (_settings.McpPort == port) return;
        _store.Update(_settings, settings => settings.McpPort = port);
        OnPropertyChanged(nameof(McpCommand));
        RestartMcp?.Invoke();
    }
    partial void OnRetentionDaysChanged(string? value)
    {
        // Zero days is accepted. Negative or non-numeric input only sets the error.
        if (!int.TryParse(value, out var days) || days < 0)
        {
            RetentionError = "Enter a whole number of days, zero or greater.";
            return;
        }
        RetentionError = string.Empty;
        _store.Update(_settings, settings => settings.InboxRetentionDays = days);
        // The live document store gets the new retention as well as the saved settings.
        _main.Documents.RetentionDays = days;
    }
    [RelayCommand]
    private void Back() => _main.ShowSettings = false;
    [RelayCommand]
    private void OpenLogs() => _main.ToggleLogsCommand.Execute(null);
    [RelayCommand]
    private void OpenInbox()
    {
        // The inbox is created first so the open call has an existing folder.
        Directory.CreateDirectory(InboxDirectory);
        Utils.OpenUrl(InboxDirectory);
    }
    [RelayCommand]
    private void OpenLogFolder() => _main.Logs.OpenFolderCommand.Execute(null);
    [RelayCommand]
    private async Task CopyMcpAsync()
    {
        // CopyText is supplied from outside. When it is missing or throws, the status explains why
        // rather than failing the command.
        if (CopyText is null) { CopyStatus = "Clipboard is unavailable."; return; }
        try { await CopyText(McpCommand); CopyStatus = "Copied"; }
        catch (Exception) { CopyStatus = "Could not copy to clipboard."; }
    }
    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        var updater = Updater.Current;
        if (updater is null) { UpdateStatus = "Updater is unavailable."; return; }
        UpdateStatus = "Checking…";
        await updater.CheckAsync();
        // An updater error takes precedence over its state name.
        UpdateStatus = updater.Error ?? updater.State.ToString();
    }
    /// <summary>
    /// UpdateChannel can follow the live updater, which may change outside this view model, so
    /// callers re-raise it here.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(UpdateChannel));
    private static string LoadChangelog()
    {
        using var stream = typeof(SettingsViewModel).Assembly.GetManifestResourceStream("VelroRo.Markdone.App.CHANGELOG.md");
        // When the embedded changelog resource is missing, a fixed message is shown instead.
        if (stream is null) return "Changelog unavailable.";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
