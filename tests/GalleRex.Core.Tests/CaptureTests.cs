/*
 * Exercises the capture helpers on plain values, with no real screen. Window hit testing runs over
 * a fake list of top-level windows and a child lookup, and the dock tab layout is checked along
 * with its clamping. The freehand stroke is checked against the rectangle-drag fallback, and the
 * recorder against its output size limits.
 */
using GalleRex.Core.Capture;
using SkiaSharp;

namespace GalleRex.Core.Tests;

public class CaptureTests
{
    /// <summary>
    /// Builds a WindowInfo with empty strings. The optional depth marks how deeply a child is
    /// nested, which decides ties between children of equal size.
    /// </summary>
    private static WindowInfo Win(nint h, int x, int y, int w, int hh, int depth = 0) => new(h, new PixelRect(x, y, w, hh), "", "", depth);

    [Theory]
    [InlineData(50, 50, false, 1)]   // topmost of two overlapping windows
    [InlineData(50, 50, true, 12)]   // smallest child; the deeper one wins the equal-area tie
    [InlineData(150, 150, true, 2)]  // only the lower window is there, and it has no child
    [InlineData(500, 500, true, 0)]  // nothing under the point
    public void HitTestPicksTopmostWindowAndSmallestChild(int x, int y, bool objects, int expected)
    {
        // The array is in z-order, so at (50,50), inside both windows, the earlier entry (handle
        // 1) wins even though window 2 is larger.
        var top = new[] { Win(1, 0, 0, 100, 100), Win(2, 0, 0, 200, 200) };
        // Only window 1 has children. At (50,50), child 10 (80x80) loses to 11 and 12 (20x20 each,
        // area 400). Of these two, 12 wins at depth 2. Child 13 (90..95) misses the point.
        IReadOnlyList<WindowInfo> Children(nint h) => h == 1
            ? [Win(10, 0, 0, 80, 80, 1), Win(11, 40, 40, 20, 20, 1), Win(12, 40, 40, 20, 20, 2), Win(13, 90, 90, 5, 5, 1)]
            : [];
        var hit = WindowFinder.HitTest(top, Children, x, y, objects);
        Assert.Equal(expected, hit?.Handle ?? 0);
    }

    [Fact]
    public void DockTabSitsCentredInTheBottomStripAndIsClamped()
    {
        // Window 300x60 with an 80x12 tab: the body keeps the top 60-12=48 rows, and the tab is
        // centred at x (300-80)/2=110 in the bottom strip.
        var (body, tab) = DockTab.Layout(300, 60, 80, 12);
        Assert.Equal(new PixelRect(0, 0, 300, 48), body);
        Assert.Equal(new PixelRect(110, 48, 80, 12), tab);
        // The on-screen tab is the local layout shifted by the window origin: 1000+110, 500+48.
        Assert.Equal(new PixelRect(1110, 548, 80, 12), DockTab.TabOnScreen(new PixelRect(1000, 500, 300, 60), 80, 12));
        // A 50x10 window is smaller than the 80x30 tab, so the tab is clamped to the whole window.
        Assert.Equal(new PixelRect(0, 0, 50, 10), DockTab.Layout(50, 10, 80, 30).tab);
    }

    [Theory]
    [InlineData("0,0 100,0 100,100 0,100 5,5", false)] // closed lasso
    [InlineData("0,0 50,5 100,0", true)]               // open stroke
    [InlineData("0,0 100,100 0,5 100,99 2,2", true)]    // closed, but encloses too little
    [InlineData("0,0 100,100", true)]                   // too few points
    public void FreehandStrokeFallsBackToRectangleDrag(string points, bool rectangle)
    {
        // Each space-separated "x,y" pair becomes one SKPoint of the stroke.
        var path = points.Split(' ').Select(p => p.Split(',')).Select(p => new SKPoint(float.Parse(p[0]), float.Parse(p[1]))).ToList();
        Assert.Equal(rectangle, FreehandShape.IsRectangleDrag(path));
    }

    [Theory]
    [InlineData(5120, 1440, 3840, 1080)] // downscaled to the width limit
    [InlineData(1001, 601, 1000, 600)]   // odd sizes trimmed to even
    public void RecorderOutputIsEvenAndWithinLimits(int w, int h, int ow, int oh)
    {
        // 5120x1440 is scaled to 3840 wide, keeping 32:9, which gives 1080 high. 1001x601 is
        // trimmed down to even 1000x600.
        using var rec = new ScreenRecorder(Path.Combine(Path.GetTempPath(), "r.mp4"), new RecorderOptions { Area = new PixelRect(0, 0, w, h) });
        Assert.Equal((ow, oh), (rec.OutputWidth, rec.OutputHeight));
    }

    /// <summary>
    /// A 15-pixel-wide area is expected to be refused in the constructor, before anything is
    /// recorded.
    /// </summary>
    [Fact]
    public void RecorderRejectsTooSmallArea() =>
        Assert.Throws<ArgumentException>(() => new ScreenRecorder("r.mp4", new RecorderOptions { Area = new PixelRect(0, 0, 15, 100) }));
}
