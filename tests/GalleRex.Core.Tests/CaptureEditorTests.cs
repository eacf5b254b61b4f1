/*
 * Capture naming, annotations burnt into a bitmap, and scroll stitching of drawn frames.
 */
using GalleRex.Core.Capture;
using SkiaSharp;

namespace GalleRex.Core.Tests;

public class CaptureEditorTests
{
    [Fact]
    public void CaptureNamingResolvesTokensAndFindsAFreeName()
    {
        var t = new DateTime(2024, 5, 1, 14, 30, 22);
        // {n:3} pads 7 to "007". The window title " Mail/Entwurf " is trimmed and its slash
        // becomes an underscore. The upper-case {FENSTER} still resolves.
        Assert.Equal("2024-05-01_007 Mail_Entwurf", CaptureNaming.Format("{datum}_{n:3} {FENSTER}", t, 7, " Mail/Entwurf "));
        // A blank pattern falls back to "Aufnahme" plus date and time, with dashes in place of
        // colons.
        Assert.Equal("Aufnahme 2024-05-01 14-30-22", CaptureNaming.Format(" ", t, 1));
        // A name made only of spaces and dots sanitizes to nothing, so the fallback "Aufnahme" is
        // used.
        Assert.Equal("Aufnahme", CaptureNaming.Sanitize(" .. "));
        var dir = TestFiles.Dir();
        TestFiles.Write(dir, "Bild 1.png", []);
        // "Bild 1.png" is taken, so the counter stays at 1 and a " (2)" suffix is added instead.
        Assert.Equal(Path.Combine(dir, "Bild 1 (2).png"), CaptureNaming.NextPath(dir, "Bild {n}", ".png", 1));
    }

    [Fact]
    public void AnnotationsAreBurntOverTheBaseImage()
    {
        using var white = new SKBitmap(new SKImageInfo(40, 40, SKColorType.Bgra8888, SKAlphaType.Opaque));
        white.Erase(SKColors.White);
        // The rect is given inverted (30,30 to 10,10). The checks below only pass if it is drawn
        // normalized as 10..30 on both axes.
        var rect = new ShapeAnnotation { Rect = new SKRect(30, 30, 10, 10), Color = SKColors.Blue, StrokeWidth = 2 };
        var arrow = new LineAnnotation { Start = new(2, 36), End = new(38, 36), Color = SKColors.Red };
        List<Annotation> list = [rect, arrow];
        using var bmp = AnnotationRenderer.Render(white, list);
        // x=10 is the left edge of the normalized rect, covered by the 2-wide stroke.
        Assert.Equal(SKColors.Blue, bmp.GetPixel(10, 20));    // outline
        Assert.Equal(SKColors.White, bmp.GetPixel(20, 20));   // unfilled inside
        Assert.Equal(SKColors.Red, bmp.GetPixel(20, 36));     // shaft
        // Render draws onto a new bitmap, so the base stays white.
        Assert.Equal(SKColors.White, white.GetPixel(10, 20)); // base untouched
        // With tolerance 1, a point one pixel inside the outline hits the rect. The unfilled
        // centre hits nothing.
        Assert.Same(rect, AnnotationRenderer.HitTest(list, new SKPoint(11, 20), 1));
        Assert.Null(AnnotationRenderer.HitTest(list, new SKPoint(20, 20), 1));
        using var small = new SKBitmap(10, 10);
        // A 10x10 target cannot hold the 40x40 base, so RenderInto refuses it.
        Assert.Throws<ArgumentException>(() => AnnotationRenderer.RenderInto(small, white, list));
    }

    /// <summary>Rows top to bottom of a page, each row its own colour; a frame shows 60 of them.</summary>
    private static SKBitmap Frame(int top)
    {
        // Row y gets red top+y and green 3*(top+y). For the tops used here, rows reach at most 79
        // (green 237), so no byte wraps and every page row has its own colour.
        var bmp = new SKBitmap(new SKImageInfo(8, 60, SKColorType.Bgra8888, SKAlphaType.Opaque));
        for (int y = 0; y < 60; y++)
            for (int x = 0; x < 8; x++) bmp.SetPixel(x, y, new SKColor((byte)(top + y), (byte)(3 * (top + y)), 77));
        return bmp;
    }

    [Fact]
    public void ScrollStitcherAppendsOnlyTheNewlyRevealedRows()
    {
        using var s = new ScrollStitcher();
        // The first frame contributes all 60 rows. Frame(20) overlaps it by 40 rows, so only 20
        // are new. An identical frame adds 0.
        using (var f = Frame(0)) Assert.Equal(60, s.Add(f));
        using (var f = Frame(20)) Assert.Equal(20, s.Add(f));
        using (var f = Frame(20)) Assert.Equal(0, s.Add(f));   // did not move
        using var result = s.Result();
        using var page = Frame(20);
        // Height is 60+20=80. Frames is 2 because the frame that added no rows is not counted.
        Assert.Equal((8, 80, 2), (result.Width, result.Height, s.Frames));
        // Page row 79 is row 59 of Frame(20), appended at the bottom. Result row 20 is that
        // frame's row 0.
        Assert.Equal(page.GetPixel(3, 59), result.GetPixel(3, 79));
        Assert.Equal(page.GetPixel(3, 0), result.GetPixel(3, 20));
        using var other = new SKBitmap(8, 10);
        // A frame of a different size (8x10) cannot be stitched onto 8-wide, 60-tall frames.
        Assert.Throws<ArgumentException>(() => s.Add(other));
    }
}
