using System.IO;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// Real <see cref="IFileWatcher"/> instances backed by the BCL
/// <see cref="FileSystemWatcher"/> (TS-1-3).
/// </summary>
public sealed class FileSystemWatcherFactory : IFileWatcherFactory {
	/// <summary>The shared instance.</summary>
	public static FileSystemWatcherFactory Instance { get; } = new FileSystemWatcherFactory();

	/// <summary>
	/// Starts watching one file; every change, creation, deletion, rename or
	/// watcher error is reported as one <c>Changed</c> event, raised on the
	/// watcher's own thread.
	/// </summary>
	public IFileWatcher Watch(string path) {
		return new Watcher(path);
	}

	private sealed class Watcher : IFileWatcher {
		private readonly FileSystemWatcher _watcher;

		public Watcher(string path) {
			// Watches the file's parent directory, filtered to the file's name.
			_watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path)) {
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
			};

			_watcher.Changed += (_, _) => Changed?.Invoke();
			_watcher.Created += (_, _) => Changed?.Invoke();
			_watcher.Deleted += (_, _) => Changed?.Invoke();
			_watcher.Renamed += (_, _) => Changed?.Invoke();
			// Errors are reported as changes, so a dropped event still triggers a reload.
			_watcher.Error += (_, _) => Changed?.Invoke();
			// Enabled only after every handler is attached, so no early event goes unreported.
			_watcher.EnableRaisingEvents = true;
		}

		public event Action? Changed;

		/// <summary>
		/// Stops watching and releases the handle; safe to call more than once.
		/// </summary>
		public void Dispose() {
			_watcher.Dispose();
		}
	}
}
