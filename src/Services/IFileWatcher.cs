namespace VelroRo.Markdone.App.Services;

/// <summary>
/// Watches one file; any change to it raises <see cref="Changed"/>.
/// </summary>
public interface IFileWatcher : IDisposable
{
    event Action? Changed;
}

/// <summary>
/// Starts file watchers; tests hand in their own to drive reloads.
/// </summary>
public interface IFileWatcherFactory
{
    IFileWatcher Watch(string path);
}
