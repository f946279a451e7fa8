using System.Reflection;
using Avalonia.Controls.ApplicationLifetimes;
using VelroRo.AutoUpdate;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// Starts the updater when the build carries an update URL (the MSBuild property UpdateUrl,
/// written into the assembly metadata). Without one there is no updater.
/// </summary>
public static class UpdateService
{
    public const string UrlKey = "UpdateUrl";

    public static void Start(IClassicDesktopStyleApplicationLifetime desktop, SettingsStore store, AppSettings settings)
    {
        var url = UrlOf(typeof(UpdateService).Assembly);
        if (url is null)
        {
            AppLog.For("updates").Information("This build carries no update URL; updates are off");
            return;
        }
        var updater = Updater.Current = new Updater(url, AppInfo.Version, ChannelFor(settings.UpdateChannel, AppInfo.Version));
        // A switch from the palette is kept for the next start, as one from Settings is.
        updater.ChannelChanged += (_, _) => store.Update(settings, s => s.UpdateChannel = updater.Channel.ToString());
        AppLog.For("updates").Information("Checking {Url} for {Channel} updates", url, updater.Channel);
        _ = updater.CheckAsync();
    }

    /// <summary>The update URL in the assembly's metadata, or null when it has none.</summary>
    internal static string? UrlOf(Assembly assembly) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == UrlKey && !string.IsNullOrWhiteSpace(a.Value))?.Value;

    /// <summary>The saved channel; without one, a nightly build follows Testing and any other Stable.</summary>
    internal static UpdateChannel ChannelFor(string? saved, string version) =>
        Enum.TryParse<UpdateChannel>(saved, out var channel) ? channel
        : version.Contains("nightly", StringComparison.OrdinalIgnoreCase) ? UpdateChannel.Testing : UpdateChannel.Stable;
}
