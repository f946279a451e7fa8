using System.Runtime.InteropServices;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// Asks for the user's attention when a document arrives while the window is in the background,
/// and stops once it is active again.
/// </summary>
public sealed class TaskbarAttentionController
{
    private readonly WindowsTaskbarAttention _taskbar;
    private bool _active;
    private bool _enabled = true;
    private bool _requested;

    public TaskbarAttentionController(WindowsTaskbarAttention taskbar) => _taskbar = taskbar;

    public void ActivationChanged(bool active)
    {
        _active = active;
        if (active) Stop();
    }

    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        if (!enabled) Stop();
    }

    public void DocumentArrived()
    {
        if (!_enabled || _active) return;
        _requested = _taskbar.Flash(true);
    }

    private void Stop()
    {
        if (!_requested) return;
        _taskbar.Flash(false);
        _requested = false;
    }
}

/// <summary>
/// Flashes the window's taskbar button through user32; there is no such taskbar elsewhere.
/// </summary>
public sealed class WindowsTaskbarAttention
{
    private const uint FlashStop = 0, FlashAll = 3, FlashUntilForeground = 12;
    private readonly Func<IntPtr> _handle;

    public WindowsTaskbarAttention(Func<IntPtr> handle) => _handle = handle;

    /// <summary>Starts or stops flashing; false when there is no taskbar to flash.</summary>
    public bool Flash(bool on)
    {
        var window = _handle();
        if (!OperatingSystem.IsWindows() || window == IntPtr.Zero) return false;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = window,
            Flags = on ? FlashAll | FlashUntilForeground : FlashStop,
        };
        return FlashWindowEx(ref info) || on;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
