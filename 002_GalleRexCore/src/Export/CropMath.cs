/*
 * Pixel arithmetic for crop rectangles. Centered picks the largest centred crop for a ratio, and
 * FitAspect reshapes a user rectangle to a ratio around its centre. Both round and clamp so
 * results stay inside the picture and are at least 1 px on each side. Clamp is the shared first
 * step that makes any rectangle valid, and FormatRatio turns a final output size into a readable
 * ratio.
 */
using System;
using System.Globalization;
using SkiaSharp;

namespace GalleRex.Core.Export;

/// <summary>Crop geometry as pixel math, deliberately free of image access and caches.
/// <b>Exact ratios (e.g., 3:2, 9:16)</b> in pixels are generally not achievable: <c>aspect</c> is the <i>ideal</i> ratio;
/// the output dimensions y=round(x/aspect) are rounded, therefore <b>Actual = output width:height</b> — the <i>exporter</i>
/// communicates this as a note instead of printing the ideal ratio as if it were true. Exception: 1:1.</summary>
public static class CropMath
{
    /// <summary>Largest rect in the ideal proportion, centered in the picture (all dimensions ≥ 1 px; the effective size becomes
    /// the later output size).</summary>
    public static SKRectI Centered(int width, int height, double? aspect)
    {
        // A null, zero or negative aspect means no ratio constraint, so the whole picture is
        // returned.
        if (aspect is not > 0) return new SKRectI(0, 0, width, height);
        double a = aspect.Value;
        int cw = width, ch = (int)Math.Round(width / a);
        // Full width is tried first, and the height limit applies only when that crop would be too
        // tall: 6000×4000 at 9:16 first gives height 10667, so the crop becomes 2250×4000 at left
        // 1875.
        if (ch > height) { ch = height; cw = (int)Math.Round(height * a); }
        cw = Math.Clamp(cw, 1, width);
        ch = Math.Clamp(ch, 1, height);
        int l = (width - cw) / 2, t = (height - ch) / 2;
        return new SKRectI(l, t, l + cw, t + ch);
    }

    /// <summary>The largest rect in the ideal proportion that will fit in the given rect and the picture while keeping its center
    /// (slightly shifted back into the picture if necessary, never distorted).</summary>
    public static SKRectI FitAspect(SKRectI rect, double? aspect, int width, int height)
    {
        rect = Clamp(rect, width, height);
        if (aspect is not > 0) return rect;
        double a = aspect.Value;
        double cx = (rect.Left + rect.Right) / 2.0, cy = (rect.Top + rect.Bottom) / 2.0;
        double w = rect.Width, h = rect.Height;
        // Shrinks whichever side is too long for the ratio, so the result never grows beyond the
        // given rect: 400×200 at 1:1 becomes 200×200.
        if (w / h > a) w = h * a; else h = w / a;
        if (w > width) { w = width; h = w / a; }
        if (h > height) { h = height; w = h * a; }
        int rw = Math.Clamp((int)Math.Round(w), 1, width);
        int rh = Math.Clamp((int)Math.Round(h), 1, height);
        // Keeps the original centre but clamps the origin so the rect stays within the picture,
        // shifting it rather than shrinking it.
        int left = Math.Clamp((int)Math.Round(cx - rw / 2.0), 0, width - rw);
        int top = Math.Clamp((int)Math.Round(cy - rh / 2.0), 0, height - rh);
        return new SKRectI(left, top, left + rw, top + rh);
    }

    /// <summary>Crop clamped to the valid, non-empty picture area (≥ 1 px).</summary>
    public static SKRectI Clamp(SKRectI r, int width, int height)
    {
        // Width and height must be at least 1, otherwise the clamp bounds cross and Math.Clamp
        // throws; right and bottom are forced to at least one past left and top.
        int left = Math.Clamp(r.Left, 0, width - 1);
        int top = Math.Clamp(r.Top, 0, height - 1);
        int right = Math.Clamp(r.Right, left + 1, width);
        int bottom = Math.Clamp(r.Bottom, top + 1, height);
        return new SKRectI(left, top, right, bottom);
    }

    /// <summary>Display of a ratio ("9:16"); for ugly numbers, a decimal fraction ("1.78:1"). <c>–</c> for 0:x.</summary>
    public static string FormatRatio(int w, int h)
    {
        if (w <= 0 || h <= 0) return "–";
        int g = Gcd(w, h);
        int a = w / g, b = h / g;
        // Reduced terms up to 50 are shown as is, so 1920×1080 gives 16:9, while 1366×768 reduces
        // to 683:384 and is shown as 1.78:1.
        return a <= 50 && b <= 50
            ? $"{a}:{b}"
            : ((double)w / h).ToString("0.00", CultureInfo.InvariantCulture) + ":1";
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return a;
    }
}
