using System.Diagnostics;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// Milestones of the start, in milliseconds since the process started. Marks made before logging
/// is ready are kept and written once it is.
/// </summary>
public static class StartupTiming
{
    private static readonly DateTime Started = Process.GetCurrentProcess().StartTime;
    private static readonly object Gate = new();
    private static List<(string Name, long ElapsedMs)>? _pending = [];

    public static long ElapsedMs => (long)(DateTime.Now - Started).TotalMilliseconds;

    public static void Mark(string name)
    {
        lock (Gate)
        {
            if (_pending is not null)
            {
                _pending.Add((name, ElapsedMs));
                return;
            }
        }
        Write(name, ElapsedMs);
    }

    public static void LoggingReady()
    {
        List<(string Name, long ElapsedMs)> pending;
        lock (Gate)
        {
            pending = _pending ?? [];
            _pending = null;
        }
        foreach (var (name, elapsed) in pending)
            Write(name, elapsed);
    }

    private static void Write(string name, long elapsedMs) =>
        AppLog.For("startup").Debug("{Mark} at {ElapsedMs} ms", name, elapsedMs);
}
