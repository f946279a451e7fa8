using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// One Markdone per settings directory. The first process holds a named mutex and listens on a
/// named pipe; a later launch hands its files over the pipe and exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>How long a later launch keeps trying to reach the first, or to take its place.</summary>
    internal static TimeSpan HandOverTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>How long a restart after an update waits for the old process to exit.</summary>
    internal static TimeSpan UpdatedTimeout { get; set; } = TimeSpan.FromSeconds(30);

    private readonly Mutex _mutex;
    private readonly string _key;
    private readonly CancellationTokenSource _listening = new();
    private readonly List<IReadOnlyList<string>> _queued = [];
    private Action<IReadOnlyList<string>>? _handler;

    private SingleInstance(Mutex mutex, string key)
    {
        _mutex = mutex;
        _key = key;
        _ = ListenAsync(_listening.Token);
    }

    /// <summary>The guard this process holds, or null.</summary>
    public static SingleInstance? Current { get; private set; }

    /// <summary>The existing files named on the command line, as full paths; missing ones are reported on standard error.</summary>
    public static IReadOnlyList<string> FileArguments(string[] args) => FileArguments(args, Console.Error);

    /// <summary>The same, reporting missing files to <paramref name="errors"/>, or nowhere when it is null.</summary>
    public static IReadOnlyList<string> FileArguments(string[] args, TextWriter? errors)
    {
        var files = new List<string>();
        foreach (var arg in args.Where(a => !string.IsNullOrWhiteSpace(a) && !a.StartsWith("--", StringComparison.Ordinal)))
        {
            var full = Path.GetFullPath(arg);
            if (File.Exists(full)) files.Add(full);
            else errors?.WriteLine($"File not found: {full}");
        }
        return files;
    }

    /// <summary>The guard's name for a settings directory.</summary>
    public static string KeyFor(string directory)
    {
        var normalized = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (OperatingSystem.IsWindows()) normalized = normalized.ToLowerInvariant();
        return "markdone-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Returns the guard when this process is the first; otherwise hands <paramref name="files"/> to
    /// the first and returns null. After an update (<paramref name="updated"/>) it waits for the old
    /// process to let go instead.
    /// </summary>
    /// <exception cref="TimeoutException">Neither worked in time.</exception>
    public static SingleInstance? Start(string key, bool updated, IReadOnlyList<string> files)
    {
        var mutex = new Mutex(false, key);
        if (updated)
        {
            if (TryAcquire(mutex, UpdatedTimeout)) return Current = new SingleInstance(mutex, key);
            mutex.Dispose();
            throw new TimeoutException("Markdone was updated, but the previous version is still running. Close it and start Markdone again.");
        }

        var deadline = DateTime.UtcNow + HandOverTimeout;
        do
        {
            if (TryAcquire(mutex, TimeSpan.Zero)) return Current = new SingleInstance(mutex, key);
            if (TryHandOver(key, files))
            {
                mutex.Dispose();
                return null;
            }
        } while (DateTime.UtcNow < deadline);
        mutex.Dispose();
        throw new TimeoutException("Another Markdone is running but does not answer. Close it and try again.");
    }

    /// <summary>Receives the files of later launches, including any that arrived before this call.</summary>
    public void OnRequest(Action<IReadOnlyList<string>> handler)
    {
        List<IReadOnlyList<string>> queued;
        lock (_queued)
        {
            _handler = handler;
            queued = [.. _queued];
            _queued.Clear();
        }
        foreach (var files in queued) handler(files);
    }

    /// <summary>Stops taking launches; the guard itself is held until Dispose.</summary>
    public void BeginShutdown() => _listening.Cancel();

    public void Dispose()
    {
        BeginShutdown();
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { }
        _mutex.Dispose();
        if (Current == this) Current = null;
    }

    private static bool TryAcquire(Mutex mutex, TimeSpan timeout)
    {
        try { return mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { return true; }
    }

    private static bool TryHandOver(string key, IReadOnlyList<string> files)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", key, PipeDirection.Out);
            pipe.Connect(500);
            pipe.Write(JsonSerializer.SerializeToUtf8Bytes(files));
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_key, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(token);
                var files = await JsonSerializer.DeserializeAsync<List<string>>(pipe, cancellationToken: token) ?? [];
                Action<IReadOnlyList<string>>? handler;
                lock (_queued)
                {
                    handler = _handler;
                    if (handler is null) _queued.Add(files);
                }
                handler?.Invoke(files);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                AppLog.For("app").Warning(ex, "A launch could not hand over its files");
            }
        }
    }
}
