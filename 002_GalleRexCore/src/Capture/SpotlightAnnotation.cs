/*
 * Shades everything outside a rectangle with a translucent colour, which defaults to black at
 * alpha 140.
 */
using SkiaSharp;

namespace GalleRex.Core.Capture;

/// <summary>Darkens everything outside the chosen rectangle (hole), leaving the rectangle as is.</summary>
public sealed class SpotlightAnnotation : Annotation
{
    public SKRect Rect { get; set; }
    public SpotlightAnnotation() => Color = new SKColor(0, 0, 0, 140);
    public override SKRect Bounds => Normalize(Rect);

    /// <summary>
    /// Only a band 2·tol wide around the border counts as a hit, so clicks inside the hole fall
    /// through. When tol collapses the inner rect, the whole area counts as a hit.
    /// </summary>
    public override bool HitTest(SKPoint p, float tol)
    { var o = Bounds; var inner = o; inner.Inflate(-tol, -tol); var outside = o; outside.Inflate(tol, tol); return outside.Contains(p) && (inner.Width <= 0 || !inner.Contains(p)); }

    public override void Offset(float dx, float dy) { var r = Rect; r.Offset(dx, dy); Rect = r; }
    public override Annotation Clone() => (SpotlightAnnotation)MemberwiseClone();

    internal override void Draw(SKCanvas c, SKBitmap current)
    {
        c.Save();
        // Save/Restore keeps this Difference clip from affecting later annotations.
        c.ClipRect(Bounds, SKClipOperation.Difference, true); // everything except the hole
        using var p = Fill(Color);
        c.DrawRect(new SKRect(0, 0, current.Width, current.Height), p);
        c.Restore();
    }
}
