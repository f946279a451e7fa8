/*
 * Shows the active Markdown document in a WebView2-backed reading pane and relays actions from the
 * page back to the view model. The constructor copies the embedded stylesheet and script into a
 * per-session folder and creates the web view; once its adapter exists, RefreshAsync renders the
 * document to an HTML file in that folder off the UI thread and navigates to it. The page posts
 * JSON messages (ready, link, toggle, key, scroll, copy) that OnMessage accepts only from the
 * current page. Generation counters let late async work and stale adapters abandon themselves, and
 * superseded page files are queued and deleted once a newer page reports ready.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Microsoft.Web.WebView2.Core;
using VelroRo.Markdone.App.Services;
using VelroRo.Markdone.App.ViewModels;
using VelroRo.Markdone.App.Views;

namespace VelroRo.Markdone.App.Controls;

public sealed class ReadingViewport : Border, IDisposable
{
    private readonly MainWindowViewModel _vm;
    private readonly Window _window;
    private readonly string _folder;
    private readonly ReadingSessionFiles _session;
    private readonly ReadingRenderer _renderer = new();
    /// <summary>
    /// Assigned in CreateWebView, which the constructor calls, so it is set before any other member
    /// runs.
    /// </summary>
    private NativeWebView _web = null!;
    private CoreWebView2? _core;
    private WebViewControllerInterop? _controller;
    private MarkdownDocument? _shown;
    private MarkdownDocument? _pageDocument;
    private string? _pendingAnchor;
    /// <summary>
    /// _expected is the only URL, fragment aside, that navigation may load; _page is the file name
    /// without extension of the current page, and the page echoes it back in every message.
    /// </summary>
    private string? _expected, _page, _shownText, _shownVersion;
    /// <summary>
    /// Set when the shown text exceeds 1 MiB in UTF-8, so the next refresh recreates the web view
    /// instead of navigating.
    /// </summary>
    private bool _shownWasLarge;
    /// <summary>
    /// Incremented by each refresh and by Dispose; an awaited step that finds a different value
    /// abandons its work.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Identifies the current web view so an AdapterCreated event from a replaced instance is
    /// ignored.
    /// </summary>
    private int _adapterGeneration;
    private bool _ready, _pageReady, _disposed;
    /// <summary>
    /// Page files waiting for deletion; RemoveOldPages removes entries one by one as each file is
    /// deleted.
    /// </summary>
    private readonly List<string> _retiredPages = [];
    private readonly Stopwatch _renderClock = new();
    /// <summary>
    /// Moves through initializing, rendering, loading and ready, or ends at unavailable after a
    /// failure.
    /// </summary>
    public string LastResult { get; private set; } = "initializing";
    public string LastExternalLink { get; private set; } = "";
    public long RenderMs { get; private set; } = -1;
    public int Recreated { get; private set; }

    public ReadingViewport(MainWindowViewModel vm, Window window)
    {
        _vm = vm;
        _window = window;
        _session = new ReadingSessionFiles(vm.DataDirectory);
        _folder = _session.Folder;
        // The resources are rewritten on every construction, overwriting any copies already in the
        // session folder.
        foreach (var file in new[] { "reading.css", "reading.js" })
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("VelroRo.Markdone.App.Reading." + file)!;
            using var target = File.Create(Path.Combine(_folder, file));
            stream.CopyTo(target);
        }
        vm.PropertyChanged += OnVmChanged;
        window.ActualThemeVariantChanged += OnThemeChanged;
        CreateWebView();
    }

    private void CreateWebView()
    {
        // Set before the control is created, so the web view starts with the theme's colour
        // instead of flashing white.
        Environment.SetEnvironmentVariable(
            "WEBVIEW2_DEFAULT_BACKGROUND_COLOR", _vm.IsDarkTheme ? "FF0E0F14" : "FFF5F5F7");
        // Captured by the AdapterCreated handler below; each recreation increments it, so only the
        // newest view completes setup.
        var adapter = ++_adapterGeneration;
        _core = null;
        _controller = null;
        _ready = false;
        _pageReady = false;
        _expected = null;
        // The outgoing page file joins the retired queue, and all page state is reset because the
        // new view has loaded nothing yet.
        if (_page != null) _retiredPages.Add(_page);
        _page = null;
        _pageDocument = null;
        LastResult = "initializing";
        // Stays unfocusable until the adapter is set up, and CanFocus also checks the window and
        // the control's size.
        var web = new SafeNativeWebView(CanFocus) { Focusable = false };
        _web = web;
        web.EnvironmentRequested += (_, e) =>
        {
            e.EnableDevTools = false;
            if (e is Avalonia.Platform.WindowsWebView2EnvironmentRequestedEventArgs windowsEnvironment)
                windowsEnvironment.UserDataFolder = Path.Combine(_vm.DataDirectory, "WebView2");
        };
        web.AdapterCreated += (_, _) =>
        {
            if (_disposed || adapter != _adapterGeneration) return;
            try
            {
                // Anything other than a Windows WebView2 handle throws here and is reported
                // through ShowFailure.
                var platform = web.TryGetPlatformHandle() as Avalonia.Platform.IWindowsWebView2PlatformHandle
                    ?? throw new NotSupportedException("The reading view requires WebView2 on Windows.");
                _core = CoreWebView2.CreateFromComICoreWebView2(platform.CoreWebView2);
                if (OperatingSystem.IsWindows())
                    _controller = WebViewControllerInterop.Create(platform.CoreWebView2Controller);
                _core.SetVirtualHostNameToFolderMapping(
                    "markdone.example", _folder,
                    CoreWebView2HostResourceAccessKind.Allow);
                _core.Settings.AreDevToolsEnabled = false;
                _core.Settings.AreDefaultContextMenusEnabled = false;
                _core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                _core.Settings.AreHostObjectsAllowed = false;
                _core.Settings.IsStatusBarEnabled = false;
                _core.PermissionRequested += (_, e) =>
                    e.State = CoreWebView2PermissionState.Deny;
                _core.DownloadStarting += (_, e) => e.Cancel = true;
                _core.WebMessageReceived += OnMessage;
                // _ready is set only after every setting and handler is in place, because
                // RefreshAsync and RunSafely return early while it is false.
                _ready = true;
                web.Focusable = true;
                UpdateTheme();
                _ = RefreshAsync();
            }
            catch (Exception ex) { ShowFailure(ex); }
        };
        // Allows only the expected page: with an expected URL ending in abc.html, a request for
        // abc.html#intro matches once the fragment is removed. Any other navigation is cancelled
        // and handed to OpenLink.
        web.NavigationStarted += (_, e) =>
        {
            var url = e.Request?.AbsoluteUri;
            if (url != null && _expected != null && url.Split('#')[0] == _expected)
                return;
            e.Cancel = true;
            if (url != null) OpenLink(url);
        };
        web.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (e.Request != null) OpenLink(e.Request.AbsoluteUri);
        };
        Child = web;
    }

    /// <summary>
    /// Focus is allowed only while the view is set up and the window is visible, not minimized, and
    /// the control has a non-zero size.
    /// </summary>
    private bool CanFocus() => !_disposed && _ready && _controller != null && _window.IsVisible
        && _window.WindowState != WindowState.Minimized
        && _web is { IsEffectivelyVisible: true, Bounds.Width: > 0, Bounds.Height: > 0 };

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A revision change or toggling the reading mode re-renders; zoom and theme changes are
        // pushed into the existing page.
        if (e.PropertyName is nameof(MainWindowViewModel.ReadingRevision)
            or nameof(MainWindowViewModel.ShowReading)) _ = RefreshAsync();
        if (e.PropertyName == nameof(MainWindowViewModel.ReadingZoom))
            RunSafely($"markdone.setZoom({_vm.ReadingZoom.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
        if (e.PropertyName == nameof(MainWindowViewModel.IsDarkTheme)) UpdateTheme();
    }

    private void OnThemeChanged(object? sender, EventArgs e) => UpdateTheme();

    /// <summary>
    /// Applies the theme colour to the Avalonia border, the WebView2 controller background and the
    /// loaded page, so all three match during loads.
    /// </summary>
    private void UpdateTheme()
    {
        Background = new SolidColorBrush(
            Color.Parse(_vm.IsDarkTheme ? "#0e0f14" : "#f5f5f7"));
        if (_controller != null)
            _controller.Controller.DefaultBackgroundColor = _vm.IsDarkTheme
                ? System.Drawing.Color.FromArgb(255, 0x0e, 0x0f, 0x14)
                : System.Drawing.Color.FromArgb(255, 0xf5, 0xf5, 0xf7);
        // The optional chaining leaves the call harmless if the page script has not defined its
        // object yet.
        RunSafely("window.markdone?.setTheme('" + (_vm.IsDarkTheme ? "dark" : "light") + "')");
    }

    public async Task RefreshAsync()
    {
        // The snapshot is taken before the readiness check, so the text and version compared below
        // belong together.
        var document = _vm.ActiveDocument;
        (string Text, string Version)? snapshot =
            document?.ReadingSnapshot();
        string? text = snapshot?.Text;
        if (_disposed || !_ready) return;
        var generation = ++_generation;
        // Nothing is rendered when the same document, text and version are already shown; the
        // status only reports whether the page has signalled ready.
        if (document == _shown && text == _shownText && snapshot?.Version == _shownVersion)
        {
            if (document != null) LastResult = _pageReady ? "ready" : "loading";
            return;
        }
        var web = _web;
        string? renderedPage = null;
        var navigated = false;
        try
        {
            var old = _pageDocument;
            // Saves the outgoing page's scroll offset on its document before replacing it, so
            // returning to that document restores its position.
            if (_pageReady && old != null && _page != null)
            {
                var scroll = await web.InvokeScript("window.scrollY");
                if (_disposed || generation != _generation) return;
                if (double.TryParse(scroll, System.Globalization.CultureInfo.InvariantCulture,
                        out var y) && double.IsFinite(y))
                    old.ScrollPosition = y;
            }
            // After a document over 1 MiB the web view is replaced rather than reused; the new
            // view's AdapterCreated handler calls RefreshAsync, which renders the current
            // document.
            if (_shownWasLarge)
            {
                _shown = null;
                _shownText = null;
                _shownWasLarge = false;
                DetachWebView();
                Recreated++;
                CreateWebView();
                return;
            }
            if (document == null) return;
            LastResult = "rendering";
            _renderClock.Restart();
            var page = Guid.NewGuid().ToString("N");
            renderedPage = page;
            var dark = _vm.IsDarkTheme;
            var zoom = _vm.ReadingZoom;
            var scroll2 = document.ScrollPosition;
            var source = document;
            // Rendering runs off the UI thread with values captured now, and each later await
            // re-checks the generation and web view before continuing.
            var html = await Task.Run(() =>
                _renderer.RenderPage(text!, source.Title, dark, zoom, scroll2, page, snapshot!.Value.Version));
            if (_disposed || generation != _generation || web != _web) return;
            html = ReadingRenderer.UpdatePageAppearance(html, _vm.IsDarkTheme, _vm.ReadingZoom);
            await File.WriteAllTextAsync(Path.Combine(_folder, page + ".html"),
                html, System.Text.Encoding.UTF8);
            if (_disposed || generation != _generation || web != _web) return;
            // Maps the document's own folder to a second virtual host, so relative images and
            // links resolve beside the Markdown file.
            _core!.SetVirtualHostNameToFolderMapping(
                "doc.markdone.example",
                Path.GetDirectoryName(document.FilePath)!,
                CoreWebView2HostResourceAccessKind.Allow);
            if (_page != null) _retiredPages.Add(_page);
            _page = page;
            _pageReady = false;
            _pageDocument = document;
            // Set before Navigate, because NavigationStarted fires during the call and compares
            // against this value.
            _expected = $"https://markdone.example/{page}.html";
            LastResult = "loading";
            web.Navigate(new Uri(_expected));
            navigated = true;
            _shown = document;
            _shownText = text;
            _shownVersion = snapshot?.Version;
            // A text of 1,048,577 bytes counts as large, while exactly 1,048,576 bytes does not.
            _shownWasLarge = System.Text.Encoding.UTF8.GetByteCount(text!) > 1024 * 1024;
        }
        catch (Exception ex)
        {
            if (!_disposed && generation == _generation) ShowFailure(ex);
        }
        finally
        {
            // A page file written but never navigated to is retired at once; if Navigate threw
            // after _page was assigned, the page state is cleared too.
            if (renderedPage != null && !navigated)
            {
                if (_page == renderedPage)
                {
                    _page = null;
                    _expected = null;
                    _pageDocument = null;
                }
                _retiredPages.Add(renderedPage);
                RemoveOldPages();
            }
        }
    }

    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages count only from the exact expected URL and, below, only when they carry the
        // current page id.
        if (_disposed || e.Source != _expected) return;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(e.TryGetWebMessageAsString());
            var message = document.RootElement;
            if (message.GetProperty("page").GetString() != _page) return;
            var type = message.GetProperty("type").GetString();
            // Ready is recorded before the active-document check, so a page whose document has
            // since changed still counts as loaded.
            if (type == "ready") _pageReady = true;
            if (_pageDocument != _vm.ActiveDocument) return;
            switch (type)
            {
                case "link":
                    OpenLink(message.GetProperty("href").GetString() ?? "");
                    break;
                case "toggle":
                    var offset = message.GetProperty("offset").GetInt32();
                    // The view model returns the checkbox value it settled on, and that value is
                    // sent back so the page shows what was applied.
                    var value = _vm.SetReadingTask(offset,
                        message.GetProperty("value").GetBoolean(),
                        message.GetProperty("version").GetString() ?? "");
                    RunSafely($"markdone.setChecked({offset}, {(value ? "true" : "false")})");
                    break;
                case "key":
                    if (_window is MainWindow window)
                        window.HandleReadingKey(message.GetProperty("key").GetString()!,
                            message.GetProperty("shift").GetBoolean());
                    break;
                case "scroll":
                    var y = message.GetProperty("y").GetDouble();
                    // Scroll reports are ignored until the page is ready, and negative or
                    // non-finite offsets are dropped.
                    if (_pageReady && double.IsFinite(y) && y >= 0) _pageDocument.ScrollPosition = y;
                    break;
                case "copy":
                    var clipboard = ((TopLevel)_window).Clipboard;
                    if (clipboard != null) await clipboard.SetTextAsync(
                        message.GetProperty("text").GetString());
                    break;
                case "ready":
                    // Measures from the Restart in RefreshAsync, so the figure covers rendering,
                    // writing the file and the page load.
                    RenderMs = _renderClock.ElapsedMilliseconds;
                    LastResult = "ready";
                    UpdateTheme();
                    RunSafely("markdone.setZoom(" +
                        _vm.ReadingZoom.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                    // An anchor requested by a link into another document is applied once that
                    // document's page is ready, then cleared.
                    if (_pendingAnchor != null)
                    {
                        var anchor = _pendingAnchor;
                        _pendingAnchor = null;
                        RunSafely("markdone.scrollTo(" + System.Text.Json.JsonSerializer.Serialize(anchor) + ")");
                    }
                    AppLog.For("reading").Information(
                        "Document rendered in {ElapsedMs} ms", RenderMs);
                    // Old page files are deleted only after the new page has loaded.
                    RemoveOldPages();
                    break;
            }
        }
        catch (Exception ex) { AppLog.For("reading").Warning(ex, "Reading bridge action failed"); }
    }

    private void OpenLink(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // Links on the document-folder host resolve against the shown document's folder; the
        // trailing separator makes the prefix check reject sibling folders with a longer name.
        if (uri.Scheme == "https" && uri.Host == "doc.markdone.example")
        {
            if (_shown == null) return;
            var symbolicBase =
                Path.GetFullPath(Path.GetDirectoryName(_shown.FilePath)!) + Path.DirectorySeparatorChar;
            var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')
                .Replace('/', Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(symbolicBase, relative));
            // With a base of C:\notes\, a link to /../other.md resolves to C:\other.md, fails this
            // check and is ignored.
            if (!target.StartsWith(symbolicBase, StringComparison.OrdinalIgnoreCase)) return;
            var extension = Path.GetExtension(target).ToLowerInvariant();
            // Links to other file types under the document folder are dropped here.
            if (extension is ".md" or ".markdown" or ".txt")
            {
                string? linkAnchor = uri.Fragment.Length > 1 ? Uri.UnescapeDataString(uri.Fragment[1..]) : null;
                // A link with an anchor to the current file scrolls in place; any other Markdown
                // link opens the file and keeps the anchor for its ready message.
                if (string.Equals(target, _shown.FilePath, StringComparison.OrdinalIgnoreCase)
                    && linkAnchor != null)
                    RunSafely("markdone.scrollTo(" +
                        System.Text.Json.JsonSerializer.Serialize(linkAnchor) + ")");
                else
                {
                    _pendingAnchor = linkAnchor;
                    _vm.Open(target, false);
                }
            }
            return;
        }
        // Other http, https and mailto links go to the shell; the app's own host is excluded, and
        // a mailto URI has an empty host, so it passes.
        if ((uri.Scheme is "http" or "https" or "mailto")
            && uri.Host != "markdone.example")
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                LastExternalLink = uri.AbsoluteUri;
            }
            catch (Exception ex) { AppLog.For("reading").Warning(ex, "Opening a link in the default browser failed"); }
        }
    }

    /// <summary>
    /// Clears the shown state so the next refresh renders again instead of matching the failed
    /// document.
    /// </summary>
    private void ShowFailure(Exception ex)
    {
        _shown = null;
        _shownText = null;
        _shownVersion = null;
        _shownWasLarge = false;
        _pageReady = false;
        LastResult = "unavailable";
        AppLog.For("reading").Error(ex, "Reading viewport failed");
        _vm.Status = "Reading view is unavailable. Use checklist mode; WebView2 must be installed.";
    }

    private void RemoveOldPages()
    {
        try
        {
            // Iterates a copy so entries can be removed; a failed delete stops the loop and leaves
            // the remaining names queued.
            foreach (var old in _retiredPages.ToArray())
            {
                File.Delete(Path.Combine(_folder, old + ".html"));
                _retiredPages.Remove(old);
            }
        }
        // Locked files can safely wait until the next renderer cleanup.
        catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
        {
            AppLog.For("reading").Debug(cleanup, "Old reading page cleanup deferred until exit");
        }
    }

    /// <summary>
    /// Fire-and-forget: scripts are skipped when no page is loaded, and failures during navigation
    /// are only logged.
    /// </summary>
    private async void RunSafely(string script)
    {
        if (_disposed || !_ready || _page == null) return;
        try { await _web.InvokeScript(script); }
        catch (Exception ex)
        {
            if (!_disposed)
                AppLog.For("reading").Debug(ex, "Page update skipped during navigation");
        }
    }

    /// <summary>
    /// Runs the script directly, with no readiness or page check.
    /// </summary>
    public Task<string> EvaluateAsync(string script) => _web.InvokeScript(script);

    public string? DocumentPath => _pageDocument?.FilePath;

    /// <summary>
    /// Expects the adapter to be set up, since _core is null before then and after detaching.
    /// </summary>
    public async Task CaptureAsync(string file)
    {
        await using var stream = File.Create(file);
        await _core!.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
    }

    public void Dispose()
    {
        _disposed = true;
        // Bumping the generation makes any pending refresh stop at its next check.
        _generation++;
        _vm.PropertyChanged -= OnVmChanged;
        _window.ActualThemeVariantChanged -= OnThemeChanged;
        DetachWebView();
        _session.Dispose();
    }

    /// <summary>
    /// Also used when recreating the view; removing the Child takes the control out of the visual
    /// tree before the controller is disposed.
    /// </summary>
    private void DetachWebView()
    {
        _ready = false;
        if (_web != null) _web.Focusable = false;
        if (_core != null) _core.WebMessageReceived -= OnMessage;
        _core = null;
        Child = null;
        if (OperatingSystem.IsWindows()) _controller?.Dispose();
        _controller = null;
    }
}

/// <summary>
/// A native web view whose focus handling passes the owner's CanFocus result and the base handler
/// to WebViewErrors.MoveFocus.
/// </summary>
internal sealed class SafeNativeWebView : NativeWebView
{
    private readonly Func<bool> _canFocus;
    public SafeNativeWebView(Func<bool> canFocus) => _canFocus = canFocus;

    protected override void OnGotFocus(Avalonia.Input.FocusChangedEventArgs e) =>
        WebViewErrors.MoveFocus(_canFocus(), () => base.OnGotFocus(e));
}
