using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.Mcp;

/// <summary>
/// One run of the server: it starts at once on the thread pool, and disposal cancels a start
/// still running and stops the server.
/// </summary>
public sealed class McpServerLifetime : IAsyncDisposable
{
	private readonly CancellationTokenSource _cancel = new();

	public McpServerLifetime(Func<CancellationToken, Task<McpServerHost>> start)
	{
		Token = _cancel.Token;
		Startup = Task.Run(() => start(Token));
	}

	public Task<McpServerHost> Startup { get; }

	/// <summary>Cancelled once this run is being stopped.</summary>
	public CancellationToken Token { get; }

	public async ValueTask DisposeAsync()
	{
		_cancel.Cancel();
		McpServerHost host;
		try { host = await Startup.ConfigureAwait(false); }
		catch (Exception) { return; } // a start that failed or was cancelled has nothing to stop
		await host.DisposeAsync().ConfigureAwait(false);
	}
}

/// <summary>
/// Stops the running server and starts the next, one restart at a time. Restarts are fired and
/// forgotten, so a failure is logged, never thrown.
/// </summary>
public sealed class McpServerController(Func<McpOptions, McpServerLifetime?> start) : IAsyncDisposable
{
	private readonly SemaphoreSlim _gate = new(1, 1);
	private McpServerLifetime? _current;
	private bool _disposed;

	public async Task RestartAsync(McpOptions options)
	{
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			if (_disposed) return;
			await StopAsync().ConfigureAwait(false);
			_current = start(options);
		}
		catch (Exception ex)
		{
			AppLog.For("mcp").Error(ex, "Restarting the MCP server failed");
		}
		finally
		{
			_gate.Release();
		}
	}

	public async ValueTask DisposeAsync()
	{
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			_disposed = true;
			await StopAsync().ConfigureAwait(false);
		}
		finally
		{
			_gate.Release();
		}
	}

	private async Task StopAsync()
	{
		var running = _current;
		_current = null;
		if (running is not null) await running.DisposeAsync().ConfigureAwait(false);
	}
}
