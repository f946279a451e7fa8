using System.Runtime.InteropServices;
using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.Helpers;

/// <summary>
/// Plays the embedded tick sounds through Windows' PlaySound; other systems stay silent.
/// </summary>
public static class SoundHelper
{
    private const uint Memory = 0x0004, NoDefault = 0x0002;

    public static void Play(string name)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var stream = typeof(SoundHelper).Assembly.GetManifestResourceStream("VelroRo.Markdone.App.Assets." + name);
        if (stream is null) return;
        var sound = new byte[stream.Length];
        stream.ReadExactly(sound);
        // Played synchronously from memory on a worker, so the bytes outlive the sound.
        Task.Run(() =>
        {
            try { PlaySound(sound, IntPtr.Zero, Memory | NoDefault); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                AppLog.For("sound").Warning(ex, "Could not play {Sound}", name);
            }
        });
    }

    [DllImport("winmm.dll")]
    private static extern bool PlaySound(byte[] sound, IntPtr module, uint flags);
}
