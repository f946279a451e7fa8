using Avalonia;
using Avalonia.Headless;
using VelroRo.Markdone.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace VelroRo.Markdone.Tests;

/// <summary>The program's own application on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<VelroRo.Markdone.App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
