namespace VelroRo.Markdone.App.Services;

/// <summary>
/// The time and one-shot timers. Tests hand in a manual clock.
/// </summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }

    /// <summary>Runs the callback once after the delay; disposing the result cancels it.</summary>
    IDisposable Schedule(TimeSpan delay, Action callback);
}
