/*
 * Starts the app's MCP server on loopback and talks to it with a ModelContextProtocol client over
 * streamable HTTP. The tests check what the show_document, list_documents and get_document tools
 * return, and what they leave in the document store, the inbox and the view model. Server couples
 * a host and its client so that one await using disposes both, and StartAsync builds one over a
 * given store with an optional bring-to-front callback. Further tests cover moving the server to
 * another port through McpServerController, choosing the port from settings and an override value,
 * and purging old inbox documents.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using VelroRo.Markdone.App.Mcp;
using VelroRo.Markdone.App.Services;
using VelroRo.Markdone.App.ViewModels;

namespace VelroRo.Markdone.Tests;

public class McpTests
{
    /// <summary>
    /// Disposes the client before the host it is connected to.
    /// </summary>
    private sealed class Server(McpServerHost host, McpClient client) : IAsyncDisposable
    {
        public McpServerHost Host { get; } = host;

        public async Task<(bool IsError, string Text)> CallAsync(string tool, Dictionary<string, object?> arguments)
        {
            var result = await client.CallToolAsync(tool, arguments);
            // An IsError of null counts as success. All text blocks are joined with newlines, and
            // other kinds of content are dropped.
            return (result.IsError == true, string.Join("\n", result.Content.OfType<TextContentBlock>().Select(c => c.Text)));
        }

        public async Task<JsonElement> JsonAsync(string tool, Dictionary<string, object?> arguments)
        {
            var (isError, text) = await CallAsync(tool, arguments);
            // On a tool error the assertion fails with the tool's own message, so the parse below
            // only ever sees success replies.
            Assert.False(isError, text);
            return JsonDocument.Parse(text).RootElement;
        }

        public async ValueTask DisposeAsync()
        {
            await client.DisposeAsync();
            await Host.DisposeAsync();
        }
    }

    private static async Task<Server> StartAsync(DocumentStore store, Action? bringToFront = null)
    {
        // The host is started on port 0, and the client is pointed at whatever host.Port then
        // reports, under the /mcp path. With no callback given, bringing the window forward does
        // nothing.
        var host = await McpServerHost.StartAsync(new McpContext(store, bringToFront ?? (() => { })), 0, "test", CancellationToken.None);
        var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri($"http://127.0.0.1:{host.Port}/mcp"),
            TransportMode = HttpTransportMode.StreamableHttp,
        }));
        return new Server(host, client);
    }

    [AvaloniaFact]
    public async Task ShowDocumentSavesContentInTheInboxAndOpensItAsAnAgentsTab()
    {
        var folder = TestFiles.Folder();
        var vm = new MainWindowViewModel(new SettingsStore(folder));
        var raised = 0;
        await using var server = await StartAsync(vm.Documents, () => raised++);

        var shown = await server.JsonAsync("show_document", new()
        {
            ["content"] = "# Groceries\n\n- [ ] Milk\n- [x] Bread\n", ["title"] = "Shopping", ["agent"] = "Claude Code",
        });
        // Queued dispatcher jobs are run here so that the tab and status produced by the call are
        // in place before the checks.
        Dispatcher.UIThread.RunJobs();

        var path = shown.GetProperty("path").GetString()!;
        // Pushed content gets an id of "a-" followed by eight hex digits. It is saved as that id
        // plus .md in the inbox folder beside the settings.
        Assert.Matches("^a-[0-9a-f]{8}$", shown.GetProperty("id").GetString());
        Assert.Equal(Path.Combine(folder, "inbox", shown.GetProperty("id").GetString() + ".md"), path);
        // The file opens with front matter: the quoted title and agent, a received time and
        // pinned: false, then a blank line and the content as sent.
        Assert.StartsWith("---\ntitle: \"Shopping\"\nagent: \"Claude Code\"\nreceived: ", File.ReadAllText(path));
        Assert.EndsWith("pinned: false\n---\n\n# Groceries\n\n- [ ] Milk\n- [x] Bread\n", File.ReadAllText(path));
        Assert.True(vm.Tabs.Single().IsAgent);
        Assert.Equal("Received Shopping from Claude Code", vm.Status);
        // The bring-to-front callback ran exactly once.
        Assert.Equal(1, raised);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task ShowDocumentWithAPathOpensTheFileOrFocusesItsTab()
    {
        var folder = TestFiles.Folder();
        var first = TestFiles.Write(folder, "first.md", "- [ ] a\n");
        var second = TestFiles.Write(folder, "second.md", "- [ ] b\n");
        using var store = new DocumentStore(Path.Combine(folder, "inbox"));
        await using var server = await StartAsync(store);

        var opened = await server.JsonAsync("show_document", new() { ["path"] = first });
        await server.JsonAsync("show_document", new() { ["path"] = second });
        // Showing the first file again returns its existing id rather than opening a second tab,
        // and with focus set it becomes the active document again.
        var again = await server.JsonAsync("show_document", new() { ["path"] = first, ["focus"] = true });

        Assert.Equal(opened.GetProperty("id").GetString(), again.GetProperty("id").GetString());
        Assert.Equal(2, store.OpenDocuments.Count);
        Assert.Equal(first, store.Active?.FilePath);
    }

    [AvaloniaFact]
    public async Task AWrongCallAnswersTheToolsOwnError()
    {
        var folder = TestFiles.Folder();
        var file = TestFiles.Write(folder, "plan.md", "- [ ] a\n");
        var text = TestFiles.Write(folder, "notes.txt", "a");
        using var store = new DocumentStore(Path.Combine(folder, "inbox"));
        await using var server = await StartAsync(store);

        (Dictionary<string, object?> Arguments, string Error)[] cases =
        [
            (new() { ["path"] = file, ["content"] = "# x" }, "Give exactly one of 'path' and 'content'."),
            (new(), "Give exactly one of 'path' and 'content'."),
            (new() { ["path"] = "plan.md" }, "'path' must be absolute."),
            (new() { ["path"] = text }, "'path' must end in .md or .markdown."),
            (new() { ["path"] = Path.Combine(folder, "missing.md") }, "No such file"),
            (new() { ["content"] = "   " }, "'content' is empty."),
            (new() { ["content"] = new string('x', DocumentTools.MaxContentBytes + 1) }, "the limit is 5,242,880 (5 MB)"),
            (new() { ["Path"] = file }, "Unknown field(s) for show_document: Path. Accepted fields: agent, content, focus, path, title."),
        ];
        foreach (var (arguments, error) in cases)
        {
            var (isError, message) = await server.CallAsync("show_document", arguments);
            Assert.True(isError, message);
            Assert.Contains(error, message);
        }
        // No failed call opened a document or even created the inbox folder.
        Assert.Empty(store.OpenDocuments);
        Assert.False(Directory.Exists(store.InboxDirectory));
    }

    [AvaloniaFact]
    public async Task ListAndGetDocumentsCoverOpenTabsAndTheInbox()
    {
        var folder = TestFiles.Folder();
        var file = TestFiles.Write(folder, "plan.md", "# Plan\n\n- [x] a\n- [ ] b\n");
        using var store = new DocumentStore(Path.Combine(folder, "inbox"));
        await using var server = await StartAsync(store);
        var pushed = await server.JsonAsync("show_document", new() { ["content"] = "# Sent\n\n- [ ] c\n", ["agent"] = "bot" });
        var id = pushed.GetProperty("id").GetString()!;
        // Closing the pushed document leaves its file in the inbox, so it is later listed as not
        // open.
        store.Close(id);
        await server.JsonAsync("show_document", new() { ["path"] = file });

        var list = await server.JsonAsync("list_documents", new());
        Assert.Equal(2, list.GetProperty("count").GetInt32());
        var rows = list.GetProperty("documents").EnumerateArray().ToList();
        // The open file comes first, with 1 of 2 items ticked. The closed inbox document follows,
        // with source agent and the agent name it was sent with.
        Assert.Equal(("file", true, "1/2"), (rows[0].GetProperty("source").GetString(), rows[0].GetProperty("open").GetBoolean(), rows[0].GetProperty("checklist").GetString()));
        Assert.Equal((id, "agent", false, "bot"), (rows[1].GetProperty("id").GetString(), rows[1].GetProperty("source").GetString(), rows[1].GetProperty("open").GetBoolean(), rows[1].GetProperty("agent").GetString()));

        var inbox = await server.JsonAsync("get_document", new() { ["id"] = id });
        // No title was sent, and the heading's text comes back as the title.
        Assert.Equal("Sent", inbox.GetProperty("title").GetString());
        Assert.Equal(0, inbox.GetProperty("done").GetInt32());
        var open = await server.JsonAsync("get_document", new() { ["path"] = file });
        Assert.Equal("# Plan\n\n- [x] a\n- [ ] b\n", open.GetProperty("text").GetString());
        var items = open.GetProperty("items").EnumerateArray().ToList();
        // The offset counts characters from the start of the text. "# Plan\n\n" takes 8 and "- ["
        // three more, so 11 is the position of the x in the first box.
        Assert.Equal((true, 11), (items[0].GetProperty("checked").GetBoolean(), items[0].GetProperty("offset").GetInt32()));

        // An id of the right form that matches nothing fails with this message.
        var (isError, message) = await server.CallAsync("get_document", new() { ["id"] = "a-00000000" });
        Assert.True(isError);
        Assert.Contains("No open or inbox document matches 'a-00000000'", message);
    }

    [AvaloniaFact]
    public async Task ARestartMovesTheServerToTheNewPortAndATakenPortIsReported()
    {
        using var store = new DocumentStore(Path.Combine(TestFiles.Folder(), "inbox"));
        var context = new McpContext(store, () => { });
        var lifetimes = new List<McpServerLifetime>();
        // The factory records each lifetime it builds, so the test can await each start and check
        // whether its token was cancelled.
        var controller = new McpServerController(options =>
        {
            var lifetime = new McpServerLifetime(ct => McpServerHost.StartAsync(context, options.Port, "test", ct));
            lifetimes.Add(lifetime);
            return lifetime;
        });

        var (first, second) = (FreePort(), FreePort());
        await controller.RestartAsync(new McpOptions(true, first));
        Assert.Equal(first, (await lifetimes[0].Startup).Port);
        // Restarting on the second port cancels the first lifetime, starts a new one on the second
        // port and frees the first one.
        await controller.RestartAsync(new McpOptions(true, second));
        Assert.True(lifetimes[0].Token.IsCancellationRequested);
        Assert.Equal(second, (await lifetimes[1].Startup).Port);
        Assert.True(CanListen(first));

        // A direct start on the port the controller now holds fails with McpStartException.
        var taken = await Assert.ThrowsAsync<McpStartException>(() => McpServerHost.StartAsync(context, second, "test", CancellationToken.None));
        Assert.Equal($"Port {second} is in use", taken.Message);

        // The program's exit waits for the server on the UI thread.
        Assert.True(controller.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(10)));
        // The blocking Wait has a ten-second limit, so a disposal that never finishes fails the
        // test. Once disposal is done, the second port is free as well.
        Assert.True(CanListen(second));
    }

    [AvaloniaFact]
    public void ThePortVariableOverridesTheSavedPort()
    {
        var settings = new AppSettings { McpPort = 6001 };
        // A numeric override wins over the saved 6001, and one that is not a number falls back to
        // it. A saved 0 with an empty override gives DefaultPort.
        Assert.Equal(7002, McpOptions.Resolve(settings, "7002").Port);
        Assert.Equal(6001, McpOptions.Resolve(settings, "not a port").Port);
        Assert.Equal(McpOptions.DefaultPort, McpOptions.Resolve(new AppSettings { McpPort = 0 }, "").Port);
    }

    [AvaloniaFact]
    public void RetentionRemovesOldInboxDocumentsButKeepsPinnedAndOpenOnes()
    {
        var clock = new ManualClock();
        var inbox = TestFiles.Folder();
        // Each inbox file gets front matter from agent "bot", with a received time daysAgo before
        // the manual clock's now, prepended to a one-item checklist.
        string Received(string name, int daysAgo, bool pinned = false) => TestFiles.Write(inbox, name,
            new DocumentFrontMatter(null, "bot", clock.UtcNow.AddDays(-daysAgo), pinned).Prepend("- [ ] x\n"));
        var old = Received("a-00000001.md", 31);
        var pinned = Received("a-00000002.md", 90, pinned: true);
        var open = Received("a-00000003.md", 90);
        var recent = Received("a-00000004.md", 30);
        using var store = new DocumentStore(inbox, clock, new FakeWatchers(), retentionDays: 30);
        store.Open(open);

        // With 30 days kept, the 31-day-old file is the only one removed. The 30-day-old file
        // stays, and so do the pinned and open ones, though they are 90 days old.
        Assert.Equal(1, store.PurgeInbox());
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(pinned) && File.Exists(open) && File.Exists(recent));

        // A retention of 0 removes nothing, even a year later.
        store.RetentionDays = 0;
        clock.Advance(TimeSpan.FromDays(365));
        Assert.Equal(0, store.PurgeInbox());
    }

    /// <summary>
    /// Binds port 0 on loopback to be handed a free port, reads that port and releases it for the
    /// test to use.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// TcpListener.Start throws if the port is still bound, so this either returns true or fails
    /// the test with a SocketException.
    /// </summary>
    private static bool CanListen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        listener.Stop();
        return true;
    }
}
