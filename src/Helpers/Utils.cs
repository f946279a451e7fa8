using System.Diagnostics;
using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.Helpers;

public static class Utils
{
    /// <summary>Opens a URL, file or folder in the shell's default handler.</summary>
    public static void OpenUrl(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            AppLog.For("app").Warning(ex, "Could not open {Target}", target);
        }
    }
}
