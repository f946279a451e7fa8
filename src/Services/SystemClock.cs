/*
 * Real-time IClock that gives the current UTC time and runs one-shot callbacks on a timer, which
 * disposing cancels.
 */
namespace VelroRo.Markdone.App.Services;

public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public IDisposable Schedule(TimeSpan delay, Action callback) =>
        new Timer(_ => callback(), null, delay, Timeout.InfiniteTimeSpan);
}
