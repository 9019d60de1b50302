using AX.Ui;

namespace Zendevan.Tests;

public class OverlayTests
{
    /// <summary>One 1920x1080 screen at the origin.</summary>
    private static bool Usable(double x, double y, double w, double h) => FrameFit.IsUsable(x, y, w, h, 0, 0, 1920, 1080);

    [Fact]
    public void SavedFrameIsUsableOnlyWhenSizedAndReachable()
    {
        Assert.True(Usable(100, 100, 1280, 800));
        // Too small to hold the bars, or not a number at all (Rect.Empty, a broken file).
        Assert.False(Usable(100, 100, 199, 800));
        Assert.False(Usable(100, 100, 800, 119));
        Assert.False(Usable(double.NaN, 0, 800, 600));
        Assert.False(Usable(double.PositiveInfinity, 0, double.NegativeInfinity, 600));
        // Mostly off screen: a strip too thin to grab is refused, a fair part is kept.
        Assert.False(Usable(1850, 100, 800, 600));
        Assert.True(Usable(1800, 100, 800, 600));
        Assert.False(Usable(100, -560, 800, 600));
        Assert.True(Usable(-700, -500, 800, 600));
        // On a second screen to the left, the frame counts once the virtual screen spans it.
        Assert.False(Usable(-1500, 100, 800, 600));
        Assert.True(FrameFit.IsUsable(-1500, 100, 800, 600, -1920, 0, 3840, 1080));
    }
}
