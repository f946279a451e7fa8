/*
 * Sets up a process-wide Serilog logger that writes to a daily rolling file and, through a private
 * sink, to an observable list of recent lines for the UI. Initialize must run before any logging:
 * it resolves the log directory, sets the file level switch and builds the logger. SetLevel later
 * changes only that switch, so the file level can change without rebuilding anything. Shutdown
 * flushes and closes the logger.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// Process-wide logging (Serilog). Logs go to a rolling file under %LOCALAPPDATA%\Markdone\logs
/// (or the configured log directory) and to an in-memory ring of recent lines. The minimum
/// file log level can be changed at runtime.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Only changed on the UI thread by BufferSink, so views can bind to it; kept to at most
    /// BufferSize lines by dropping the oldest.
    /// </summary>
    public static ObservableCollection<LogLine> Recent { get; } = new();

    public static string Directory { get; private set; } = string.Empty;

    private const int BufferSize = 2000;
    private static readonly MessageTemplateTextFormatter Formatter = new("{Message:lj}");
    /// <summary>
    /// The logger's own minimum is Verbose, so this switch alone decides what reaches the file; the
    /// in-memory sink ignores it and takes Debug and above.
    /// </summary>
    private static readonly LoggingLevelSwitch FileLevel = new(LogEventLevel.Information);

    public static void SetLevel(string level)
    {
        // Unlike Initialize, this parse is case-sensitive: "Warning" applies but "warning" is
        // ignored, and an unknown name leaves the level as it was.
        if (Enum.TryParse<LogEventLevel>(level, out var parsed))
            FileLevel.MinimumLevel = parsed;
    }

    /// <summary>Logger scoped to a source (a class name or similar label).</summary>
    public static ILogger For(string source) => Log.ForContext("SourceContext", source);

    public static void Initialize(AppSettings settings, string dataDirectory)
    {
        // A relative LogDirectory is resolved against dataDirectory, so "logs" with a data
        // directory of D:\Data gives D:\Data\logs.
        Directory = string.IsNullOrWhiteSpace(settings.LogDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Markdone", "logs")
            : Path.GetFullPath(settings.LogDirectory, dataDirectory);
        System.IO.Directory.CreateDirectory(Directory);

        FileLevel.MinimumLevel = Enum.TryParse(settings.LogLevel, true, out LogEventLevel parsed)
            ? parsed : LogEventLevel.Information;

        // The date goes after the hyphen in each day's file name, and 14 files are kept; with
        // rollOnFileSizeLimit off, a file that reaches 1 GiB stops growing until the next day.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.FromLogContext()
            .WriteTo.Sink(new BufferSink(), LogEventLevel.Debug)
            .WriteTo.File(Path.Combine(Directory, "markdone-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollOnFileSizeLimit: false,
                shared: false,
                levelSwitch: FileLevel)
            .CreateLogger();

        For("app").Information("Markdone {Version} starting, data in {Data}, logs in {Logs}",
            AppInfo.Version, dataDirectory, Directory);
    }

    public static void Shutdown()
    {
        For("app").Information("Markdone exiting");
        // Flushes buffered file writes; events logged after this call are not written.
        Log.CloseAndFlush();
    }

    /// <summary>Log files on disk, newest first.</summary>
    public static IReadOnlyList<FileInfo> Files() =>
        !System.IO.Directory.Exists(Directory)
            ? Array.Empty<FileInfo>()
            : [.. new DirectoryInfo(Directory).GetFiles("*.log").OrderByDescending(f => f.LastWriteTime)];

    private sealed class BufferSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            // A string property renders with quotes, so they are trimmed; events with no
            // SourceContext are labelled "app".
            var source = logEvent.Properties.TryGetValue("SourceContext", out var context)
                ? context.ToString().Trim('"') : "app";

            var writer = new StringWriter();
            Formatter.Format(logEvent, writer);
            var message = writer.ToString();
            if (logEvent.Exception is { } exception)
                message += " - " + exception.Message;

            var line = new LogLine(logEvent.Timestamp, logEvent.Level, source, message);
            // Emit can run on any logging thread, so the collection is changed only inside the
            // posted UI-thread action.
            Dispatcher.UIThread.Post(() =>
            {
                Recent.Add(line);
                while (Recent.Count > BufferSize)
                    Recent.RemoveAt(0);
            });
        }
    }
}
