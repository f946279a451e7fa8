using Avalonia;
using Avalonia.Styling;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// The three theme modes: System follows the operating system, Light and Dark are fixed.
/// </summary>
public static class ThemeModes
{
    /// <summary>Light or Dark as named (any case); anything else is System.</summary>
    public static string Normalize(string? mode) =>
        string.Equals(mode, "Light", StringComparison.OrdinalIgnoreCase) ? "Light"
        : string.Equals(mode, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark"
        : "System";

    /// <summary>System → Light → Dark → System.</summary>
    public static string Next(string? mode) => Normalize(mode) switch
    {
        "System" => "Light",
        "Light" => "Dark",
        _ => "System",
    };

    public static string Icon(string? mode) => Normalize(mode) switch
    {
        "Light" => "fa-solid fa-sun",
        "Dark" => "fa-solid fa-moon",
        _ => "fa-solid fa-circle-half-stroke",
    };

    public static void Apply(string? mode)
    {
        if (Application.Current is not { } application) return;
        application.RequestedThemeVariant = Normalize(mode) switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}
