/*
 * Persists AppSettings as indented JSON in settings.json inside a data directory. That directory
 * is taken from MARKDONE_DATA_DIR when set, or from a Markdone folder under the user's application
 * data otherwise. Load returns defaults when the file is missing or unreadable. Every change goes
 * through Update, which locks on the settings instance, applies the mutation and writes the whole
 * object back. Write errors are discarded silently.
 */
using System.Text.Json;

namespace VelroRo.Markdone.App.Services;

/// <summary>Small persisted per-user preferences. Unknown/corrupt values simply fall back to safe defaults.</summary>
public sealed class AppSettings
{
    public string? Theme { get; set; }
    public int ThemeVersion { get; set; }
    public int FontSize { get; set; } = 14;
    public double ReadingZoom { get; set; } = 1;
    public bool ReadingMode { get; set; } = true;
    public bool SoundEnabled { get; set; } = true;
    public List<string> RecentFiles { get; set; } = new();
    public List<string> OpenDocuments { get; set; } = new();
    public string? ActiveDocument { get; set; }
    public int InboxRetentionDays { get; set; } = 30;
    public bool McpEnabled { get; set; } = true;
    public bool TaskbarAttentionEnabled { get; set; } = true;
    public int McpPort { get; set; } = 5232;
    public string? UpdateChannel { get; set; }
    public string LogLevel { get; set; } = "Information";
    public string? LogDirectory { get; set; }
}

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public SettingsStore() : this(ResolveDirectory()) { }

    public SettingsStore(string directory)
    {
        Directory = directory;
        System.IO.Directory.CreateDirectory(Directory);
    }

    internal static string ResolveDirectory() =>
        System.Environment.GetEnvironmentVariable("MARKDONE_DATA_DIR") is var dir && !string.IsNullOrWhiteSpace(dir) ? dir
            : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Markdone");

    public string Directory { get; }
    public string SettingsFile => Path.Combine(Directory, "settings.json");

    public AppSettings Load()
    {
        try
        {
            // Any read or deserialise failure, including a JSON "null", yields a fresh instance
            // with the property defaults.
            return !File.Exists(SettingsFile) ? new() :
                JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new();
        }
        catch (Exception) { return new(); }
    }

    public void Save(AppSettings settings) => Update(settings, _ => { });

    public void Update(AppSettings settings, Action<AppSettings> update)
    {
        // Locking on the instance serialises concurrent mutations and writes of the same settings
        // object.
        lock (settings)
        {
            update(settings);
            Write(settings);
        }
    }

    private void Write(AppSettings settings)
    {
        try { File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, Json)); }
        catch (Exception) { }
    }

    public void MigrateTheme(AppSettings settings) => Update(settings, current =>
    {
        // Runs once: a Theme saved before version 2 is cleared so the default theme applies, and
        // ThemeVersion records that the reset happened.
        if (current.ThemeVersion >= 2) return;
        current.Theme = null;
        current.ThemeVersion = 2;
    });

    private const int MaxRecentFiles = 10;

    public void Remember(AppSettings settings, string path) => Update(settings, current =>
    {
        // Paths are compared case-insensitively, so reopening "C:\A.md" as "c:\a.md" moves the
        // existing entry to the front instead of duplicating it. The list is then trimmed to the
        // ten newest.
        current.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        current.RecentFiles.Insert(0, path);
        if (current.RecentFiles.Count > MaxRecentFiles)
            current.RecentFiles = [.. current.RecentFiles.Take(MaxRecentFiles)];
    });
}
