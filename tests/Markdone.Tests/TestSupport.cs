/*
 * Test doubles and file helpers. TestFiles gives each caller a fresh temporary folder. ManualClock
 * replaces real timers with ones that fire only when Advance is called. FakeWatchers hands out
 * file watchers that fire only on Touch. Both fakes keep cancelled or disposed entries in their
 * lists and skip them when firing, and Pending leaves them out of its count.
 */
using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.Tests;

internal static class TestFiles
{
    public static string Folder() => Directory.CreateTempSubdirectory("markdone-test-").FullName;

    public static string Write(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }
}

/// <summary>A clock that moves only when the test says so.</summary>
internal sealed class ManualClock : IClock
{
    private readonly List<Timer> _timers = [];

    public DateTimeOffset UtcNow { get; set; } = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Fired timers are removed in Advance, so this counts only timers still waiting and not
    /// cancelled.
    /// </summary>
    public int Pending { get { lock (_timers) return _timers.Count(t => !t.Cancelled); } }

    public IDisposable Schedule(TimeSpan delay, Action callback)
    {
        // The due time is fixed at scheduling as the current UtcNow plus the delay.
        var timer = new Timer(UtcNow + delay, callback);
        lock (_timers) _timers.Add(timer);
        return timer;
    }

    /// <summary>
    /// Moves time first, then fires due timers one at a time, earliest first. Each is removed under
    /// the lock and run outside it, so a callback may schedule again, and a new timer already due
    /// fires in the same call. With timers at +1s and +3s, Advance(2s) fires only the first.
    /// </summary>
    public void Advance(TimeSpan by)
    {
        UtcNow += by;
        while (true)
        {
            Timer? due;
            lock (_timers)
            {
                due = _timers.Where(t => !t.Cancelled && t.Due <= UtcNow).MinBy(t => t.Due);
                if (due is not null) _timers.Remove(due);
            }
            if (due is null) return;
            due.Callback();
        }
    }

    private sealed class Timer(DateTimeOffset due, Action callback) : IDisposable
    {
        public DateTimeOffset Due { get; } = due;
        public Action Callback { get; } = callback;
        public bool Cancelled { get; private set; }
        public void Dispose() => Cancelled = true;
    }
}

/// <summary>File watchers that fire when the test touches a file.</summary>
internal sealed class FakeWatchers : IFileWatcherFactory
{
    private readonly List<(string Path, Watcher Watcher)> _watchers = [];

    public IFileWatcher Watch(string path)
    {
        var watcher = new Watcher();
        _watchers.Add((path, watcher));
        return watcher;
    }

    public void Touch(string path)
    {
        // Paths match as exact strings, and every live watcher on the path fires.
        foreach (var (_, watcher) in _watchers.Where(w => w.Path == path && !w.Watcher.Disposed)) watcher.Raise();
    }

    private sealed class Watcher : IFileWatcher
    {
        public event Action? Changed;
        public bool Disposed { get; private set; }
        public void Raise() => Changed?.Invoke();
        public void Dispose() => Disposed = true;
    }
}
