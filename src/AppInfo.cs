/*
 * Computes a version string once, on first use, from the assembly's informational version, else
 * its three-part numeric version, else "0.0.0".
 */
using System.Reflection;

namespace VelroRo.Markdone.App;

/// <summary>Identity and version of this build, read from the assembly attributes.</summary>
public static class AppInfo
{
    public const string Name = "markdone";
    public const string DisplayName = "Markdone";

    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var assembly = typeof(AppInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Cuts build metadata after '+', so "1.4.2+abc" gives "1.4.2"; a '+' at index 0 keeps
            // the whole string.
            var plus = informational.IndexOf('+');
            return plus > 0 ? informational[..plus] : informational;
        }
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
