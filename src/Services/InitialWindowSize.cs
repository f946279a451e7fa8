/*
 * Sizes a first window to 90% of the working area in scaled units, capped at 1400 by 960.
 */
using Avalonia;

namespace VelroRo.Markdone.App.Services;

public static class InitialWindowSize
{
    public static Size Calculate(PixelSize workingArea, double scaling) => new(
        Math.Min(1400, workingArea.Width / scaling * 0.9),
        Math.Min(960, workingArea.Height / scaling * 0.9));
}
