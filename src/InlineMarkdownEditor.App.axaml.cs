/*
 * Bootstraps the desktop application. Initialize loads settings, starts logging, installs a
 * dispatcher handler that logs and swallows unhandled exceptions, and applies the theme. Once the
 * framework is ready, it builds the view model and main window, then defers the remaining startup
 * until after the window opens. That deferred step restores the session, opens command-line files,
 * wires single-instance forwarding, starts the MCP server through a restartable controller, starts
 * updates, and may start a UI automation server with extra actions. The Exit handler shares an
 * exited flag with that step, so nothing starts after closing begins, and then tears everything
 * down in a fixed order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using VelroRo.Markdone.App.Services;
using VelroRo.Markdone.App.ViewModels;
using VelroRo.Markdone.App.Views;
using VelroRo.UiAutomation;

namespace VelroRo.Markdone.App;

public class App : Application
{
    /// <summary>
    /// Created in Initialize; OnFrameworkInitializationCompleted falls back to a fresh store if it
    /// is still null.
    /// </summary>
    private SettingsStore _store;
    /// <summary>
    /// Static so the Exit handler can dispose whichever controller CompleteStartup created; it is
    /// nulled after disposal.
    /// </summary>
    private static Mcp.McpServerController _mcp;

    public override void Initialize()
    {
        StartupTiming.Mark("application XAML start");
        AvaloniaXamlLoader.Load(this);
        StartupTiming.Mark("application XAML complete");
        StartupTiming.Mark("settings start");
        _store = new SettingsStore();
        var settings = _store.Load();
        StartupTiming.Mark("settings complete");
        StartupTiming.Mark("logging start");
        AppLog.Initialize(settings, _store.Directory);
        // Every unhandled UI-thread exception is marked handled, so the app keeps running; WebView
        // errors are logged only as warnings.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            if (WebViewErrors.IsWebViewError(e.Exception))
                AppLog.For("reading").Warning(e.Exception,
                    "Unhandled WebView2 controller error contained by the UI dispatcher");
            else
                AppLog.For("app").Error(e.Exception, "Unhandled exception");
            e.Handled = true;
        };
        StartupTiming.LoggingReady();
        // Migration runs before the theme is applied from settings.Theme.
        _store.MigrateTheme(settings);
        ApplyTheme(settings.Theme);
    }

    public static void ApplyTheme(string theme) => ThemeModes.Apply(theme);

    /// <summary>
    /// Stays -1 until the main window's Opened event records elapsed startup time; the page-stats
    /// action reports it.
    /// </summary>
    public static long WindowVisibleMs { get; private set; } = -1;
    /// <summary>
    /// A single shared slot for the latest page-eval or page-capture: "running" or "capturing"
    /// first, then the result, "captured" or "error: …"; a newer call overwrites an older one.
    /// </summary>
    private static string _pageResult;

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var store = _store ?? new SettingsStore();
            StartupTiming.Mark("view model start");
            var viewModel = new MainWindowViewModel(store);
            StartupTiming.Mark("view model complete");
            StartupTiming.Mark("main window start");
            desktop.MainWindow = new MainWindow { DataContext = viewModel };
            StartupTiming.Mark("main window complete");
            // Assigned only inside the deferred post, so Exit disposes it only if startup got that
            // far.
            UiAutomationServer automation = null;
            // Set by Exit; the deferred post checks it so services are never started once the app
            // has begun closing.
            var exited = false;
            desktop.MainWindow.Opened += (_, _) =>
            {
                WindowVisibleMs = StartupTiming.ElapsedMs;
                AppLog.For("startup").Information("Window visible in {ElapsedMs} ms", WindowVisibleMs);
                // Background priority lets the first frame render before the heavier startup work
                // runs.
                Dispatcher.UIThread.Post(() =>
                {
                    if (!exited)
                        automation = CompleteStartup(desktop, store, viewModel);
                }, DispatcherPriority.Background);
            };
            desktop.Exit += (_, _) =>
            {
                exited = true;
                // Teardown order: single-instance shutdown, automation, a blocking MCP disposal,
                // then the view model; logging is shut down last so earlier steps can still log.
                SingleInstance.Current?.BeginShutdown();
                automation?.Dispose();
                // Blocks synchronously because the Exit event handler cannot await.
                _mcp?.DisposeAsync().AsTask().GetAwaiter().GetResult();
                _mcp = null;
                viewModel.Dispose();
                AppLog.Shutdown();
            };
        }
        base.OnFrameworkInitializationCompleted();
    }

    // Deferring the UI-thread startup work (MCP task scheduling, store
    // reconciliation, update checks, the automation server's port file and log
    // lines) until after the window is first painted keeps all of it out of the
    // visible-startup path.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static UiAutomationServer CompleteStartup(IClassicDesktopStyleApplicationLifetime desktop,
        SettingsStore store, MainWindowViewModel viewModel)
    {
        // Headless launches (--headless) never create a reading viewport.
        var headless = (desktop.Args ?? Array.Empty<string>()).Contains("--headless");
        if (!headless)
            (desktop.MainWindow as MainWindow)?.InitializeReading();
        StartupTiming.Mark("DocumentStore session restore start");
        viewModel.StartSession();
        StartupTiming.Mark("DocumentStore session restore complete");
        // Files from this launch's arguments are opened with false; files forwarded by later
        // launches are opened with true and followed by BringToFront.
        viewModel.OpenFiles(SingleInstance.FileArguments(desktop.Args ?? [], null), false);
        // The callback posts to the dispatcher so that opening and focusing run on the UI thread.
        SingleInstance.Current?.OnRequest(files =>
            Dispatcher.UIThread.Post(() =>
            {
                viewModel.OpenFiles(files, true);
                BringToFront(desktop);
            }));
        // The controller is given a factory; each RestartAsync passes freshly resolved options,
        // and StartMcp builds a new lifetime, or returns null when MCP is switched off.
        var mcp = _mcp = new Mcp.McpServerController(options => StartMcp(desktop, viewModel, options));
        // Preferences can call this to restart MCP after a settings change; it is called once
        // immediately below to perform the first start.
        viewModel.Preferences.RestartMcp = () =>
        {
            viewModel.SetMcpStarting();
            mcp.RestartAsync(Mcp.McpOptions.Resolve(viewModel.Settings));
        };
        viewModel.Preferences.RestartMcp();
        StartupTiming.Mark("UpdateService start");
        UpdateService.Start(desktop, store, viewModel.Settings);
        (desktop.MainWindow as MainWindow)?.AttachUpdater();
        StartupTiming.Mark("UpdateService complete");
        StartupTiming.Mark("automation server start");
        var automation = StartAutomation(desktop, viewModel);
        StartupTiming.Mark("automation server complete");
        return automation;
    }

    /// <summary>
    /// Returns the lifetime at once; the server starts on a pool thread and posts its outcome back
    /// to the UI thread.
    /// </summary>
    private static Mcp.McpServerLifetime StartMcp(IClassicDesktopStyleApplicationLifetime desktop,
        MainWindowViewModel viewModel, Mcp.McpOptions options)
    {
        if (!options.Enabled)
        {
            Dispatcher.UIThread.Post(viewModel.SetMcpDisabled);
            AppLog.For("mcp").Information("MCP server is switched off in settings");
            return null;
        }
        var context = new Mcp.McpContext(viewModel.Documents, () =>
            Dispatcher.UIThread.Post(() => BringToFront(desktop)));
        var lifetime = new Mcp.McpServerLifetime(ct => Mcp.McpServerHost.StartAsync(context, options.Port,
            AppInfo.Version, ct));
        Task.Run(async () =>
        {
            try
            {
                var host = await lifetime.Startup.ConfigureAwait(false);
                // The token is read after startup completes; if this lifetime was cancelled
                // meanwhile by a restart or shutdown, the stale Running state is not shown.
                var token = lifetime.Token;
                Dispatcher.UIThread.Post(() =>
                {
                    if (!token.IsCancellationRequested)
                        viewModel.SetMcpRunning(host.Port);
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // McpStartException messages are shown as they are; any other failure gets a
                // generic text, e.g. port 5000 gives "Port 5000 could not be opened".
                var reason = ex is Mcp.McpStartException ? ex.Message
                    : $"Port {options.Port} could not be opened";
                AppLog.For("mcp").Error(ex,
                    "The MCP server could not start on port {Port}; Markdone continues without it", options.Port);
                Dispatcher.UIThread.Post(() =>
                {
                    // Same cancellation guard as the success path, so a superseded lifetime cannot
                    // overwrite the newer state.
                    if (!lifetime.Token.IsCancellationRequested)
                        viewModel.SetMcpFailed(reason);
                });
            }
        });
        return lifetime;
    }

    /// <summary>
    /// Show covers a hidden window, and a minimized one is restored before Activate brings it
    /// forward.
    /// </summary>
    private static void BringToFront(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var window = desktop.MainWindow;
        if (window == null) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private static UiAutomationServer StartAutomation(IClassicDesktopStyleApplicationLifetime desktop,
        MainWindowViewModel viewModel)
    {
        // Returns null when automation is not enabled, in which case no actions are registered.
        var server = UiAutomationServer.StartIfEnabled(desktop, AppInfo.Name, AppInfo.Version, message =>
            AppLog.For("automation").Information("{Message}", message));
        if (server == null) return null;
        server.Actions["open"] = (_, arg) =>
        {
            if (string.IsNullOrWhiteSpace(arg)) throw new ArgumentException("Pass the path of a markdown file as arg");
            // Relative paths resolve against the settings directory, not the working directory;
            // the reply reports the resulting counts and tab total.
            var path = System.IO.Path.IsPathRooted(arg)
                ? arg : System.IO.Path.Combine(new SettingsStore().Directory, arg);
            viewModel.Open(path);
            return new
            {
                filePath = viewModel.FilePath,
                totalCount = viewModel.TotalCount,
                doneCount = viewModel.DoneCount,
                tabs = viewModel.Tabs.Count
            };
        };
        server.Actions["push"] = (_, arg) =>
        {
            // Pushes a fixed three-item checklist with one item done, titled by arg or "Agent
            // checklist".
            var title = string.IsNullOrWhiteSpace(arg) ? "Agent checklist" : arg;
            var document = viewModel.Documents.Push(
                $"# {title}\n\n- [x] Read the brief\n- [ ] Build it\n- [ ] Report back\n",
                title, "automation", true);
            return new { id = document.Id, filePath = document.FilePath, tabs = viewModel.Tabs.Count };
        };
        AddPageActions(server);
        return server;
    }

    /// <summary>
    /// Started fire-and-forget by page-eval, which returns before the script finishes; callers poll
    /// page-stats to read _pageResult.
    /// </summary>
    private static async Task EvaluatePageAsync(Controls.ReadingViewport page, string script)
    {
        _pageResult = "running";
        try { _pageResult = await page.EvaluateAsync(script); }
        catch (Exception ex) { _pageResult = "error: " + ex.Message; }
    }

    /// <summary>
    /// Same pattern as EvaluatePageAsync, with "captured" as the success value instead of the
    /// script result.
    /// </summary>
    private static async Task CapturePageAsync(Controls.ReadingViewport page, string path)
    {
        _pageResult = "capturing";
        try
        {
            await page.CaptureAsync(path);
            _pageResult = "captured";
        }
        catch (Exception ex) { _pageResult = "error: " + ex.Message; }
    }

    private static void AddPageActions(UiAutomationServer server)
    {
        server.Actions["palette-stats"] = (window, _) => (window as MainWindow)?.PaletteState;
        server.Actions["page-eval"] = (window, arg) =>
        {
            // Throws when the window has no reading viewport, as in headless launches where
            // InitializeReading is skipped.
            var page = (window as MainWindow)?.Reading
                ?? throw new InvalidOperationException("Reading viewport is unavailable; start with --visible.");
            // Evaluates "1" when no script is passed.
            _ = EvaluatePageAsync(page, arg ?? "1");
            return new { started = true };
        };
        server.Actions["page-capture"] = (window, arg) =>
        {
            var page = (window as MainWindow)?.Reading
                ?? throw new InvalidOperationException("Reading viewport is unavailable; start with --visible.");
            // The path is required; a missing arg throws before any capture starts.
            _ = CapturePageAsync(page, arg ?? throw new ArgumentException("Pass a PNG path"));
            return new { started = true };
        };
        // Each reading field is null when no viewport exists, and visibleMs stays -1 if the window
        // never opened.
        server.Actions["page-stats"] = (window, _) => new
        {
            visibleMs = WindowVisibleMs,
            result = (window as MainWindow)?.Reading?.LastResult,
            page = (window as MainWindow)?.Reading?.DocumentPath,
            renderMs = (window as MainWindow)?.Reading?.RenderMs,
            recreated = (window as MainWindow)?.Reading?.Recreated,
            lastLink = (window as MainWindow)?.Reading?.LastExternalLink,
            asyncResult = _pageResult
        };
    }
}
