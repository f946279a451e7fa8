using Avalonia;
using Avalonia.Headless;
using VelroRo.Markdone.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace VelroRo.Markdone.Tests;

/// <summary>The program's own application on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The application's own settings and logs go to a folder of the test run's.
        Environment.SetEnvironmentVariable("MARKDONE_DATA_DIR", TestFiles.Folder());
        return AppBuilder.Configure<VelroRo.Markdone.App.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
