using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.Mcp;

/// <summary>Where and whether the MCP server listens. The port can be overridden for one run
/// by an environment variable, so tests and a second installed copy never need the real port.</summary>
public sealed record McpOptions(bool Enabled, int Port)
{
	/// <summary>Port used when settings hold something outside the valid range.</summary>
	public const int DefaultPort = 5232;

	/// <summary>Overrides the port for one run; takes precedence over the settings.</summary>
	public const string PortVariable = "MARKDONE_MCP_PORT";

	/// <param name="environmentPort">The variable's value, or null to read it from the process.</param>
	public static McpOptions Resolve(AppSettings settings, string? environmentPort = null)
	{
		var raw = environmentPort ?? Environment.GetEnvironmentVariable(PortVariable);

		// A settings port of 0 or above 65535 falls back to the default.
		var port = settings.McpPort is >= 1 and <= 65535 ? settings.McpPort : DefaultPort;

		// An unparsable or out-of-range value is ignored and the settings port kept. This override
		// accepts 0, which the settings path does not.
		if (int.TryParse(raw?.Trim(), out var overridden) && overridden is >= 0 and <= 65535)
			port = overridden;

		return new McpOptions(settings.McpEnabled, port);
	}
}
