// Stand-in for the maker's VelroRo.UiAutomation package (not served by any registry): a small HTTP
// server on 127.0.0.1 that runs named actions against the main window, for `--automation` launches.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace VelroRo.UiAutomation;

public sealed class UiAutomationServer : IDisposable
{
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly HttpListener _listener = new();
    private readonly string _portFile;

    private UiAutomationServer(IClassicDesktopStyleApplicationLifetime desktop, string appName, Action<string> log)
    {
        _desktop = desktop;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _portFile = Path.Combine(Path.GetTempPath(), appName + "-automation.port");
        File.WriteAllText(_portFile, Port.ToString());
        log($"Automation server listening on http://127.0.0.1:{Port}/ (port file {_portFile})");
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Action name to action: it gets the main window and the request's <c>arg</c>.</summary>
    public Dictionary<string, Func<Window?, string?, object?>> Actions { get; } = new(StringComparer.Ordinal);

    public int Port { get; }

    /// <summary>Null unless the launch arguments hold <c>--automation</c>.</summary>
    public static UiAutomationServer? StartIfEnabled(IClassicDesktopStyleApplicationLifetime desktop, string appName,
        string version, Action<string> log)
    {
        if (!(desktop.Args ?? []).Contains("--automation", StringComparer.OrdinalIgnoreCase)) return null;
        log($"{appName} {version}: automation enabled");
        return new UiAutomationServer(desktop, appName, log);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var name = context.Request.Url!.AbsolutePath.Trim('/');
        var arg = context.Request.QueryString["arg"];
        int status;
        object? body;
        if (!Actions.TryGetValue(name, out var action))
            (status, body) = (404, new { error = $"Unknown action '{name}'", actions = Actions.Keys.Order() });
        else
        {
            try
            {
                body = await Dispatcher.UIThread.InvokeAsync(() => action(_desktop.MainWindow, arg));
                status = 200;
            }
            catch (Exception ex) { (status, body) = (500, new { error = ex.Message }); }
        }
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
        try { File.Delete(_portFile); }
        catch (IOException) { }
    }
}
