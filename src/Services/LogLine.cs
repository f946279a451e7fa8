/*
 * Immutable record for one captured log event, with display helpers for the time, a three-letter
 * level code and warning or error flags.
 */
using System.Diagnostics;
using Avalonia.Threading;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
namespace VelroRo.Markdone.App.Services;
public sealed record LogLine(DateTimeOffset Time, LogEventLevel Level, string Source, string Message)
{
    public string TimeText => Time.ToString("HH:mm:ss");
    public string LevelText => Level switch { LogEventLevel.Verbose => "VRB", LogEventLevel.Debug => "DBG", LogEventLevel.Information => "INF", LogEventLevel.Warning => "WRN", LogEventLevel.Error => "ERR", LogEventLevel.Fatal => "FTL", _ => "???" };
    public bool IsWarning => Level == LogEventLevel.Warning;
    /// <summary>
    /// Fatal also counts as an error because Serilog ranks it above Error.
    /// </summary>
    public bool IsError => Level >= LogEventLevel.Error;
}
