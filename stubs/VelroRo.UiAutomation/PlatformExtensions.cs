// Part of the stand-in for the maker's VelroRo.UiAutomation package (not served by any registry).
using Avalonia;
using Avalonia.Headless;

namespace VelroRo.UiAutomation;

public static class PlatformExtensions
{
    /// <summary><c>--headless</c> runs on Avalonia.Headless with Skia; any other launch on the detected platform.</summary>
    public static AppBuilder UsePlatformDetectOrHeadless(this AppBuilder builder, string[] args) =>
        args.Contains("--headless", StringComparer.OrdinalIgnoreCase)
            ? builder.UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            : builder.UsePlatformDetect();
}
