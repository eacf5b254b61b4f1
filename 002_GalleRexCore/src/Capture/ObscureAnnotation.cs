using SkiaSharp;

namespace GalleRex.Core.Capture;

/// <summary>Pixelates or blurs a region - for hiding sensitive information in a screenshot.</summary>
public sealed class ObscureAnnotation : Annotation
{
    public SKRect Rect { get; set; }
    /// <summary>Blur strength (pixelation cell size / blur sigma).</summary>
    public float Strength { get; set; } = 12f;
    public ObscureMode Mode { get; set; } = ObscureMode.Pixelate;

    public override SKRect Bounds => Normalize(Rect);

    public override bool HitTest(SKPoint p, float tol)
    {
        var r = Bounds; r.Inflate(tol, tol); return r.Contains(p);
    }

    public override void Offset(float dx, float dy)
    {
        var r = Rect; r.Offset(dx, dy); Rect = r;
    }

    public override Annotation Clone() => (ObscureAnnotation)MemberwiseClone();

    internal override void Draw(SKCanvas c, SKBitmap current)
    {
        var clampedRect = SKRectI.Round(Bounds);
        // Clamp region to bitmap bounds
        clampedRect.Intersect(new SKRectI(0, 0, current.Width, current.Height));
        if (clampedRect.Width <= 0 || clampedRect.Height <= 0) return;

        // Source: the rendered content of everything underneath (base image plus the annotations drawn so far).
        // SKImage.FromPixelCopy copies the bitmap's pixels into an SKImage; Subset takes the
        // requested sub-rectangle (null when the requested rect is entirely off-image).
        using var source = SKImage.FromPixelCopy(current.PeekPixels());
        using var region = source.Subset(clampedRect);
        if (region == null) return;

        c.Save();
        c.ClipRect(clampedRect, SKClipOperation.Intersect);

        if (Mode == ObscureMode.Pixelate)
        {
            float cell = Math.Max(2f, Strength);
            int cw = Math.Max(1, (int)MathF.Ceiling(clampedRect.Width / cell)),
                ch = Math.Max(1, (int)MathF.Ceiling(clampedRect.Height / cell));
            // Draw the portion at low resolution by rendering it into a small intermediate
            // bitmap (linear filtering with mipmaps, so each cell averages its pixels), then
            // upscaling nearest-neighbour back over the target area. Copying into an SKImage
            // first because an SKImage can't be drawn while its own pixel buffer is still
            // locked by an active SKCanvas.
            using var small = new SKBitmap(new SKImageInfo(cw, ch, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var sc = new SKCanvas(small))
                sc.DrawImage(region, new SKRect(0, 0, cw, ch),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            using var smallImage = SKImage.FromBitmap(small);
            c.DrawImage(smallImage, new SKRect(clampedRect.Left, clampedRect.Top,
                                               clampedRect.Left + cw * cell, clampedRect.Top + ch * cell),
                new SKSamplingOptions(SKFilterMode.Nearest));
        }
        else
        {
            // Blur: fill a paint with an image filter blur and draw the captured content over
            // the clipped region. Blur sigma = Strength. Sigma can never be 0 - clamp
            // to at least 1. DrawImage draws the SKImage honouring the paint's image filter
            // for the whole image; the canvas clip above is what limits it to the region.
            float sigma = Math.Max(1f, Strength);
            using var blurPaint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) };
            c.DrawImage(region, clampedRect.Left, clampedRect.Top,
                new SKSamplingOptions(SKFilterMode.Linear), blurPaint);
        }

        c.Restore();
    }
}
