using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Serilog;
using VelroRo.Markdone.App.Models;
using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.Mcp;

/// <summary>The MCP tools, on the inbox + viewer model: show a Markdown document (a file that
/// is already on disk, or inline text that is saved first and marked as coming from an
/// agent), list what exists, and read one back. Nothing here writes user documents behind
/// the user's back -- inline content lands in the inbox, never where the caller wished,
/// and files arrive only through the normal open path (already-open file -> focus it).</summary>
[McpServerToolType]
public sealed class DocumentTools(McpContext context)
{
	/// <summary>Ceiling for inline content: 5 MB.</summary>
	public const int MaxContentBytes = 5 * 1024 * 1024;

	/// <summary>How tools may send documents, spelled out in every description.</summary>
	private const string Behaviour =
		"Give either 'path' (an absolute path of an existing .md or .markdown file, opened where it is) "
		+ "or 'content' (Markdown text, up to 5 MB, saved to Markdone's inbox first). "
		+ "'title' and 'agent' label inline content (the title is trimmed to 200 characters). "
		+ "Every call of inline content opens its own tab; a file that is already open is focused instead. "
		+ "'focus' (default true) also activates the tab and brings the window forward; false opens it quietly in the background.";


	private readonly DocumentStore _store = context.Store;

	private static ILogger Log => AppLog.For("mcp");

	[McpServerTool(Name = "show_document"), Description("Shows a Markdown document in the Markdone viewer. "
		+ Behaviour
		+ " Returns { id, path, title }.")]
	public string ShowDocument(
		[Description("Absolute path of an existing .md or .markdown file. Exclusive with content.")] string? path = null,
		[Description("Markdown text to show, up to 5 MB. Exclusive with path.")] string? content = null,
		[Description("Title of inline content; defaults to its first heading.")] string? title = null,
		[Description("Who sends it, e.g. 'Claude Code'; shown next to the title.")] string? agent = null,
		[Description("true (default): activate the tab and bring the window forward; false: open in the background.")] bool focus = true)
	{
		var hasPath = !string.IsNullOrWhiteSpace(path);
		// A whitespace-only path counts as absent, but any non-null content counts as given. So
		// both given, or neither, is rejected here, and empty content is caught just below.
		if (hasPath == (content != null))
			throw Error("show_document", "Give exactly one of 'path' and 'content'.");

		MarkdownDocument document;
		if (hasPath)
		{
			var file = RequireMarkdownFile(path!);
			// The file may vanish or be locked between the existence check and this open. Guarded
			// turns that race into an MCP error instead of a crash.
			document = Guarded(() => _store.Open(file, focus));
			Log.Information("show_document opened {File} as {Id} for {Agent}", Path.GetFileName(file), document.Id, agent ?? "an agent");
		}
		else
		{
			if (string.IsNullOrWhiteSpace(content))
				throw Error("show_document", "'content' is empty.");
			// The limit is in UTF-8 bytes, not characters. For example, 2,000,000 characters that
			// each encode to three bytes come to 6,000,000 bytes and are rejected.
			var bytes = Encoding.UTF8.GetByteCount(content!);
			if (bytes > MaxContentBytes)
				throw Error("show_document", $"'content' is {bytes:N0} bytes; the limit is {MaxContentBytes:N0} (5 MB). Write the file yourself and pass 'path'.");
			document = Guarded(() => _store.Push(content!, title, agent, focus));
			Log.Information("show_document saved {Bytes} bytes as {Id} for {Agent}", bytes, document.Id, agent ?? "an agent");
		}

		// Both branches reach here, so a focused file tab and a new inbox tab are announced the
		// same way before the window is raised.
		_store.NotifyArrival(document);
		if (focus)
			context.BringToFront();

		// The camelCase policy turns these into id, path and title. Title and path are reported as
		// the store holds them.
		return Serialize(new { document.Id, Path = document.FilePath, document.Title });
	}

	[McpServerTool(Name = "list_documents"), Description(
		"Lists what the viewer has: the open tabs and the documents in the inbox (everything agents sent "
		+ "that is still kept), open ones first. Each entry has id, title, source (file | agent), path, "
		+ "open, active, agent, and the checklist progress done/total.")]
	public string ListDocuments()
	{
		var open = _store.OpenDocuments;
		var active = _store.Active;

		var rows = new List<DocumentRow>();
		foreach (var document in open)
		{
			var (done, total) = document.Progress;
			rows.Add(new DocumentRow(document.Id, document.Title, Source(document.Source), document.FilePath,
				Open: true, Active: ReferenceEquals(document, active), document.Agent, done, total,
				Checklist: $"{done}/{total}"));
		}
		// Inbox entries that are already open were listed above as tabs, so each id appears once,
		// with open documents first.
		foreach (var entry in _store.ListInbox().Where(e => open.All(o => o.Id != e.Id)))
			rows.Add(new DocumentRow(entry.Id, entry.Title, "agent", entry.Path,
				Open: false, Active: false, entry.Agent, entry.Done, entry.Total, $"{entry.Done}/{entry.Total}"));

		return Serialize(new { count = rows.Count, documents = rows });
	}

	[McpServerTool(Name = "get_document"), Description(
		"Reads one document the viewer knows: an open tab or an inbox entry, by 'id' (as returned by "
		+ "show_document and list_documents) or by 'path'. Returns title, path, text (the file as it is "
		+ "now) and the checklist items as { text, checked, offset, task }: for a task (- [ ]) offset is "
		+ "the index of the character between the brackets in 'text'; a plain bullet (task=false) can be "
		+ "ticked by the user too, its offset is where the brackets would go. Read only: nothing can be "
		+ "ticked or edited through MCP.")]
	public string GetDocument(
		[Description("Id of the document, e.g. 'a-1b2c3d4e'.")] string? id = null,
		[Description("Path of an open document or an inbox file.")] string? path = null)
	{
		var hasId = !string.IsNullOrWhiteSpace(id);
		var hasPath = !string.IsNullOrWhiteSpace(path);
		if (hasId == hasPath)
			throw Error("get_document", "Give exactly one of 'id' and 'path'.");

		var key = hasId ? id! : path!;
		// An open tab wins over an inbox entry with the same id or path, so a live tab's current
		// state is reported rather than the file alone.
		var open = _store.Find(key);
		if (open != null)
			return open.Snapshot((title, file, source, agent, content) =>
				Serialize(Describe(title, file, true, source, agent, content.Markdown, content.Checklist, content.IsChecked)));

		// Inbox entries match by exact id or by normalized path. A key that is not a valid path
		// simply fails to match instead of raising an error.
		var entry = _store.ListInbox().FirstOrDefault(e => e.Id == key || SamePath(e.Path, key));
		if (entry == null)
			throw Error("get_document", $"No open or inbox document matches '{key}'. Use list_documents to see what exists.");

		// A closed inbox entry is read from disk on every call, so the text and checked states are
		// what the file holds now.
		var checklist = ChecklistDocument.FromText(Guarded(() => File.ReadAllText(entry.Path)), entry.Path);
		return Serialize(Describe(entry.Title, entry.Path, false, DocumentSource.Agent, entry.Agent,
			checklist.Markdown, checklist.Checklist, checklist.IsChecked));
	}

	/// <summary>Checklist-bearing view shared by live tabs and inbox files: items get their
	/// checked state and a character offset, the rest of the document rides along as text.</summary>
	private static object Describe(string title, string path, bool open, DocumentSource source, string? agent,
		string text, Checklist checklist, Func<ChecklistItem, bool> isChecked)
	{
		// Only checkable items are listed, so done/total count those alone. A task reports the
		// offset of its check mark; a plain bullet reports its content offset, where brackets
		// would be inserted.
		var items = checklist.AllItems.Where(i => i.IsCheckable)
			.Select(i => new
			{
				text = i.Content.ToPlainText(),
				@checked = isChecked(i),
				offset = i.CheckMarkOffset >= 0 ? i.CheckMarkOffset : i.ContentOffset,
				task = i.CheckMarkOffset >= 0
			})
			.ToList();

		return new
		{
			title,
			path,
			open,
			source = Source(source),
			agent,
			done = items.Count(i => i.@checked),
			total = items.Count,
			text,
			items
		};
	}

	/// <summary>A path the viewer can open as a document: rooted, of a Markdown extension, and
	/// pointing at something that exists right now.</summary>
	private static string RequireMarkdownFile(string path)
	{
		// Relative paths are refused, since they would resolve against this process's working
		// directory, not the caller's.
		if (!Path.IsPathFullyQualified(path))
			throw Error("show_document", "'path' must be absolute.");

		string full;
		// Normalizing first means "." and ".." segments are resolved before the extension and
		// existence checks.
		try { full = Path.GetFullPath(path); }
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
		{ throw Error("show_document", $"'path' is not a valid path: {ex.Message}"); }

		var extension = Path.GetExtension(full);
		if (!extension.Equals(".md", StringComparison.OrdinalIgnoreCase)
			&& !extension.Equals(".markdown", StringComparison.OrdinalIgnoreCase))
			throw Error("show_document", "'path' must end in .md or .markdown.");

		if (!File.Exists(full))
			throw Error("show_document", $"No such file: {full}");

		return full;
	}

	/// <summary>Reading and opening touch the disk, which another editor may be holding open or
	/// have deleted a moment ago -- a race, not a caller's mistake.</summary>
	private static T Guarded<T>(Func<T> body)
	{
		try { return body(); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{ throw new McpException($"The document could not be opened: {ex.Message}"); }
	}

	private static bool SamePath(string a, string b)
	{
		try { return DocumentStore.NormalizePath(a) == DocumentStore.NormalizePath(b); }
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
		{ return false; }
	}

	/// <summary>
	/// Every source other than Agent is reported as "file".
	/// </summary>
	private static string Source(DocumentSource source) => source == DocumentSource.Agent ? "agent" : "file";

	/// <summary>JSON with camelCase property names, nulls left out and no indentation.</summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		WriteIndented = false
	};

	/// <summary>
	/// Nulls are dropped, so an entry without an agent has no agent key at all.
	/// </summary>
	private static string Serialize(object value) => JsonSerializer.Serialize(value, Json);

	/// <summary>A self-correcting mistake: what was wrong and an example that does it.</summary>
	private static McpException Error(string tool, string problem) => new(problem + " Example: " + Example(tool));

	private static string Example(string tool) => tool switch
	{
		"show_document" => "{\"path\":\"C:\\\\docs\\\\plan.md\"} or {\"content\":\"# Plan\\n- [ ] Step\",\"title\":\"Plan\",\"agent\":\"Claude Code\"}",
		"get_document" => "{\"id\":\"a-1b2c3d4e\"}",
		_ => "{}"
	};

	private sealed record DocumentRow(string Id, string Title, string Source, string Path, bool Open, bool Active, string? Agent, int Done, int Total, string Checklist);

	/// <summary>Fields per tool, by the C# parameter names the attributes expose. Read once,
	/// off the tool methods themselves, so it cannot drift from the interface.</summary>
	public static IReadOnlyDictionary<string, IReadOnlySet<string>> Fields { get; } = typeof(DocumentTools)
		.GetMethods(BindingFlags.Public | BindingFlags.Instance)
		.Select(m => (m, a: m.GetCustomAttribute<McpServerToolAttribute>()))
		.Where(x => x.a?.Name is not null)
		.ToDictionary(x => x.a!.Name, x => (IReadOnlySet<string>)x.m.GetParameters()
			.Where(p => p.ParameterType != typeof(CancellationToken))
			.Select(p => p.Name!)
			.ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);

	/// <summary>Rejects calls with fields outside the tool's schema before dispatch, answering
	/// with an error result that names the accepted fields.</summary>
	public static McpRequestFilter<CallToolRequestParams, CallToolResult> RejectUnknownFields =>
		next => async (context, ct) =>
		{
			// Only known tools called with at least one argument are checked. Unknown tool names
			// and empty calls pass through to normal dispatch.
			if (context.Params is { Name: { } name } p
				&& Fields.TryGetValue(name, out var accepted)
				&& p.Arguments is { Count: > 0 } args)
			{
				// The match is ordinal and case-sensitive, so "Path" is rejected where "path" is
				// expected.
				var unknown = args.Keys.Where(k => !accepted.Contains(k)).ToList();
				if (unknown.Count > 0)
				{
					// The accepted fields are sorted so the error text is the same on every call.
					var known = accepted.Count == 0 ? "none" : string.Join(", ", accepted.Order(StringComparer.Ordinal));
					return new CallToolResult
					{
						IsError = true,
						Content = [new TextContentBlock { Text = $"Unknown field(s) for {name}: {string.Join(", ", unknown)}. Accepted fields: {known}." }]
					};
				}
			}
			return await next(context, ct).ConfigureAwait(false);
		};
}
