// Stand-in for the maker's VelroRo.AutoUpdate package (not served by any registry). The update server
// and installer are hosts we lack: CheckAsync reads a small JSON feed, e.g. {"stable":"1.2.0","testing":"1.3.0"},
// from the updater's URL (http(s) or a file) and reports whether a newer version exists. Nothing is
// downloaded or installed.
using System.Text.Json;

namespace VelroRo.AutoUpdate;

public enum UpdateChannel { Stable, Testing }

public enum UpdateState { Idle, Checking, UpToDate, UpdateAvailable, Failed }

/// <summary>The running build.</summary>
public sealed record BuildInfo(string Version);

public sealed class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _url;
    private UpdateChannel _channel;

    public Updater(string url, string version, UpdateChannel channel)
    {
        _url = url;
        Build = new BuildInfo(version);
        _channel = channel;
    }

    /// <summary>The updater of this process; null when the build carries no update URL.</summary>
    public static Updater? Current { get; set; }

    public BuildInfo Build { get; }

    public UpdateChannel Channel
    {
        get => _channel;
        set
        {
            if (_channel == value) return;
            _channel = value;
            ChannelChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public UpdateState State { get; private set; }

    public string? Error { get; private set; }

    /// <summary>The newer version found by the last check, or null.</summary>
    public string? AvailableVersion { get; private set; }

    public bool IsHealthy { get; private set; }

    /// <summary>Raised when Channel changes.</summary>
    public event EventHandler? ChannelChanged;

    /// <summary>Raised when State changes.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Marks this build as started well, so an installer would keep it.</summary>
    public void MarkHealthy() => IsHealthy = true;

    public async Task CheckAsync()
    {
        Error = null;
        SetState(UpdateState.Checking);
        try
        {
            var uri = new Uri(_url, UriKind.RelativeOrAbsolute);
            var json = uri.IsAbsoluteUri && uri.Scheme is "http" or "https"
                ? await Http.GetStringAsync(uri)
                : await File.ReadAllTextAsync(uri.IsAbsoluteUri ? uri.LocalPath : _url);
            using var feed = JsonDocument.Parse(json);
            var key = Channel.ToString();
            var newest = feed.RootElement.EnumerateObject()
                .FirstOrDefault(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
            if (newest.ValueKind != JsonValueKind.String)
                throw new InvalidDataException($"The update feed has no {key.ToLowerInvariant()} version.");
            var version = newest.GetString()!;
            var newer = Compare(version, Build.Version) > 0;
            AvailableVersion = newer ? version : null;
            SetState(newer ? UpdateState.UpdateAvailable : UpdateState.UpToDate);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException or InvalidDataException
                                       or UnauthorizedAccessException or UriFormatException or TaskCanceledException)
        {
            Error = "Update check failed: " + ex.Message;
            SetState(UpdateState.Failed);
        }
    }

    /// <summary>Compares the numeric parts; a pre-release ("1.2.0-beta") ranks below its release.</summary>
    private static int Compare(string a, string b)
    {
        static (Version, bool) Parse(string v)
        {
            var dash = v.IndexOfAny(['-', '+']);
            var core = dash < 0 ? v : v[..dash];
            return (Version.TryParse(core, out var parsed) ? parsed : new Version(0, 0), dash >= 0 && v[dash] == '-');
        }
        var (va, pa) = Parse(a);
        var (vb, pb) = Parse(b);
        var result = va.CompareTo(vb);
        return result != 0 ? result : pb.CompareTo(pa);
    }

    private void SetState(UpdateState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
