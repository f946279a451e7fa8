using VelroRo.Markdone.App.Services;

using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using Serilog;

namespace VelroRo.Markdone.App.Mcp;

/// <summary>
/// The MCP server over streamable HTTP, on 127.0.0.1 only, at <c>/mcp</c>.
/// </summary>
public sealed class McpServerHost : IAsyncDisposable
{
	private readonly WebApplication _app;

	private McpServerHost(WebApplication app, int port)
	{
		_app = app;
		Port = port;
	}

	/// <summary>The port the server is bound to; a requested port of 0 picks a free one.</summary>
	public int Port { get; }

	public static async Task<McpServerHost> StartAsync(McpContext context, int port, string version, CancellationToken ct)
	{
		var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
		builder.Logging.ClearProviders().AddSerilog();
		builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
		builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(2));
		builder.Services.AddSingleton<IHostLifetime, EmbeddedLifetime>();
		builder.Services.AddSingleton(context);
		builder.Services.AddMcpServer(options => options.ServerInfo = new Implementation { Name = AppInfo.Name, Version = version })
			.WithHttpTransport()
			.WithTools<DocumentTools>()
			.WithRequestFilters(filters => filters.AddCallToolFilter(DocumentTools.RejectUnknownFields));
		var app = builder.Build();
		app.MapMcp("/mcp");
		try
		{
			await app.StartAsync(ct).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			await app.DisposeAsync().ConfigureAwait(false);
			if (ex is IOException { InnerException: AddressInUseException })
				throw new McpStartException($"Port {port} is in use", ex);
			throw;
		}
		var bound = new Uri(app.Urls.First()).Port;
		AppLog.For("mcp").Information("MCP server {Version} listening on http://127.0.0.1:{Port}/mcp", version, bound);
		return new McpServerHost(app, bound);
	}

	public async ValueTask DisposeAsync()
	{
		// On the thread pool: the program's exit waits for this on the UI thread, and the host's
		// stop would otherwise resume there.
		await Task.Run(async () =>
		{
			await _app.StopAsync();
			await _app.DisposeAsync();
		}).ConfigureAwait(false);
		AppLog.For("mcp").Information("MCP server on port {Port} stopped", Port);
	}
}

/// <summary>The server lives inside the program: unlike the console lifetime, it leaves Ctrl+C and
/// SIGTERM to the program.</summary>
internal sealed class EmbeddedLifetime : IHostLifetime
{
	public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>The server could not start; the message is for the user (e.g. a port in use).</summary>
public sealed class McpStartException(string message, Exception inner) : Exception(message, inner);
