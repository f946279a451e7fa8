/*
 * Entry point: a --health argument prints one JSON status line and exits, and otherwise the file
 * arguments are validated and the process joins a single-instance guard keyed by the settings
 * directory before the Avalonia desktop lifetime starts. When the guard returns null, the process
 * exits with 0 and opens no window. A guard timeout is written to stderr, to the app log and, on
 * Windows, to a message box, and the process then exits with 1. The guard stays alive until the UI
 * lifetime returns.
 */
using System.Runtime.InteropServices;
using VelroRo.UiAutomation;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.FontAwesome;
using Avalonia;

namespace VelroRo.Markdone.App;
using System.Text.Json;
using Services;

internal static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(IntPtr window, string text, string caption, uint type);

    [STAThread]
    public static int Main(string[] args)
    {
        StartupTiming.Mark("managed Main");
        // The health probe returns before any settings, logging or single-instance work, so it
        // answers even while another instance holds the guard.
        if (Array.Exists(args, a => a.Equals("--health", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine(JsonSerializer.Serialize(new { status = "Healthy", version = AppInfo.Version, symbol = "markdone" }));
            return 0;
        }
        // Validate file arguments before the single-instance handshake: the first process wins
        // and a mistyped `markdone.exe missing.md` should print the error, not be eaten by the guard.
        IReadOnlyList<string> fileArgs = SingleInstance.FileArguments(args);
        SingleInstance? instance;
        try
        {
            instance = SingleInstance.Start(
                SingleInstance.KeyFor(SettingsStore.ResolveDirectory()),
                Array.Exists(args, a => a.Equals("--updated", StringComparison.OrdinalIgnoreCase)),
                fileArgs);
        }
        catch (TimeoutException timeout)
        {
            // A locked crash-log directory should not hide the reason this instance stayed open.
            Console.Error.WriteLine(timeout.Message);
            try
            {
                // Logging is set up only here, from freshly loaded settings, because the normal UI
                // startup path has not run yet.
                var settingsStore = new SettingsStore();
                AppLog.Initialize(settingsStore.Load(), settingsStore.Directory);
                AppLog.For("app").Error("{Message}", timeout.Message);
                AppLog.Shutdown();
            }
            catch (Exception logFailure)
            {
                Console.Error.WriteLine("Could not write the startup error log: " + logFailure.Message);
            }
            if (OperatingSystem.IsWindows())
            {
                // 0x10 is the Win32 MB_ICONERROR style, which shows an error icon with an OK
                // button.
                MessageBoxW(IntPtr.Zero, timeout.Message, "Markdone could not start", 0x00000010);
            }
            return 1;
        }
        if (instance is null)
            return 0;
        var code = BuildAvaloniaApp(args).StartWithClassicDesktopLifetime(args);
        // Dispose runs only after the UI lifetime ends, so the guard is held for the whole
        // session.
        instance.Dispose();
        return code;
    }

    // Avalonia looks up this exact method by reflection during design-time previewing.
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(Array.Empty<string>());

    private static AppBuilder BuildAvaloniaApp(string[] args)
    {
        StartupTiming.Mark("icon fonts start");
        IconProvider.Current.Register<FontAwesomeIconProvider>();
        StartupTiming.Mark("icon fonts complete");
        return AppBuilder.Configure<App>()
            .UsePlatformDetectOrHeadless(args)
            .LogToTrace();
    }
}
