using Avalonia.Headless.XUnit;

namespace VelroRo.Markdone.Tests;

public class SmokeTests
{
    [AvaloniaFact]
    public void Runs() => Assert.True(true);
}
