/*
 * Gives each reading session its own GUID-named folder under Reading in the data directory and
 * holds an exclusive lock file in it for the session's lifetime. At startup, other GUID-named
 * folders whose lock can be opened exclusively are deleted, so folders still locked by another
 * live session survive.
 */
using System.IO;

namespace VelroRo.Markdone.App.Services;

internal sealed class ReadingSessionFiles : IDisposable
{
    private readonly FileStream _lease;

    internal string Folder { get; }

    internal ReadingSessionFiles(string dataDirectory)
    {
        var root = Path.Combine(dataDirectory, "Reading");
        Directory.CreateDirectory(root);
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) continue;
            try
            {
                // Reparse-point folders are skipped, so Delete never follows a link out of the
                // Reading folder.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                // Opening the lock with FileShare.None throws while another session holds it; the
                // folder is then left in place and the exception is logged.
                using (new FileStream(Path.Combine(directory, "session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { }
                Directory.Delete(directory, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { AppLog.For("reading").Debug(exception, "Reading session cleanup deferred"); }
        }
        Folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        _lease = new(Path.Combine(Folder, "session.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
    }

    public void Dispose()
    {
        // The lease is released first, because the lock file is inside Folder and Delete would
        // otherwise fail on it.
        _lease.Dispose();
        try { Directory.Delete(Folder, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { AppLog.For("reading").Debug(exception, "Reading session cleanup skipped"); }
    }
}
