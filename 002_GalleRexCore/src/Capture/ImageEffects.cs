/*
 * One-click effects for a finished capture: border, drop shadow, rounded corners, torn edges, a
 * caption band, text and picture watermarks, and the cut-out along a freehand outline. Each leaves
 * its input untouched and returns a new premultiplied Bgra8888 bitmap; what an effect cuts away
 * becomes transparent.
 */
using SkiaSharp;

namespace GalleRex.Core.Capture;

public static class ImageEffects
{
    /// <summary>A frame of <paramref name="width"/> pixels around the picture; the result grows by twice the width.</summary>
    public static SKBitmap Border(SKBitmap src, int width, SKColor color)
    {
        width = Math.Max(0, width);
        return Draw(src.Width + 2 * width, src.Height + 2 * width, c =>
        {
            c.Clear(color);
            c.DrawBitmap(src, width, width, SKSamplingOptions.Default);
        });
    }

    /// <summary>
    /// Drop shadow <paramref name="offset"/> pixels to the lower right, blurred over
    /// <paramref name="blur"/> pixels. The result grows by blur on every side plus offset on the
    /// right and bottom; without <paramref name="background"/> that margin stays transparent.
    /// </summary>
    public static SKBitmap Shadow(SKBitmap src, int offset, int blur, SKColor? color = null, SKColor? background = null)
    {
        int pad = Math.Max(0, blur);
        using var filter = SKImageFilter.CreateDropShadow(offset, offset, pad / 3f, pad / 3f, color ?? new SKColor(0, 0, 0, 110));
        using var paint = new SKPaint { ImageFilter = filter };
        return Draw(src.Width + 2 * pad + offset, src.Height + 2 * pad + offset, c =>
        {
            if (background is { } bg) c.Clear(bg);
            c.DrawBitmap(src, pad, pad, SKSamplingOptions.Default, paint);
        });
    }

    public static SKBitmap RoundCorners(SKBitmap src, float radius) =>
        Draw(src.Width, src.Height, c =>
        {
            using var rect = new SKRoundRect(new SKRect(0, 0, src.Width, src.Height), radius);
            c.ClipRoundRect(rect, SKClipOperation.Intersect, true);
            c.DrawBitmap(src, 0, 0, SKSamplingOptions.Default);
        });

    /// <summary>
    /// Tears the given sides: their outline becomes jagged, cut up to <paramref name="depth"/>
    /// pixels into the picture. The same seed gives the same outline; the size stays.
    /// </summary>
    public static SKBitmap TornEdges(SKBitmap src, EdgeSides sides, int depth, int seed)
    {
        var rnd = new Random(seed);
        float w = src.Width, h = src.Height;
        // Clockwise from the top left: corner where the edge starts, its end, the inward direction.
        (EdgeSides Side, SKPoint From, SKPoint To, SKPoint In)[] edges =
        [
            (EdgeSides.Top, new(0, 0), new(w, 0), new(0, 1)),
            (EdgeSides.Right, new(w, 0), new(w, h), new(-1, 0)),
            (EdgeSides.Bottom, new(w, h), new(0, h), new(0, -1)),
            (EdgeSides.Left, new(0, h), new(0, 0), new(1, 0)),
        ];
        float Cut() => rnd.Next(0, depth + 1);
        var points = new List<SKPoint>();
        for (int k = 0; k < 4; k++)
        {
            var (side, from, to, inward) = edges[k];
            var before = edges[(k + 3) % 4];
            bool torn = sides.HasFlag(side);
            // A corner moves inward along each torn side that meets it.
            var corner = from;
            if (torn) corner += new SKPoint(inward.X * Cut(), inward.Y * Cut());
            if (sides.HasFlag(before.Side)) corner += new SKPoint(before.In.X * Cut(), before.In.Y * Cut());
            points.Add(corner);
            if (!torn) continue;
            float length = SKPoint.Distance(from, to);
            var dir = new SKPoint((to.X - from.X) / length, (to.Y - from.Y) / length);
            for (float t = Step(); t < length - 1; t += Step())
            {
                float cut = Cut();
                points.Add(new SKPoint(from.X + dir.X * t + inward.X * cut, from.Y + dir.Y * t + inward.Y * cut));
            }
        }
        return ClipToPolygon(src, points);

        // Teeth between half and one and a half times the depth apart.
        float Step() => Math.Max(2, depth / 2 + rnd.Next(0, depth + 1));
    }

    /// <summary>
    /// A band above or below the picture with the text centred in it; the text shrinks to fit the
    /// width. The band is 2 × <paramref name="fontSize"/> high.
    /// </summary>
    public static SKBitmap Caption(SKBitmap src, string text, bool top, float fontSize)
    {
        int band = (int)Math.Ceiling(fontSize * 2);
        using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default, fontSize);
        float width = font.MeasureText(text);
        if (width > src.Width - fontSize) font.Size = fontSize * Math.Max(1, src.Width - fontSize) / width;
        using var paint = new SKPaint { Color = new SKColor(0x20, 0x20, 0x20), IsAntialias = true };
        return Draw(src.Width, src.Height + band, c =>
        {
            c.Clear(SKColors.White);
            c.DrawBitmap(src, 0, top ? band : 0, SKSamplingOptions.Default);
            font.GetFontMetrics(out var m);
            float baseline = (top ? 0 : src.Height) + band / 2f - (m.Ascent + m.Descent) / 2f;
            c.DrawText(text, src.Width / 2f, baseline, SKTextAlign.Center, font, paint);
        });
    }

    /// <summary>Half-transparent white text with a soft dark edge in the lower right corner.</summary>
    public static SKBitmap TextWatermark(SKBitmap src, string text)
    {
        float size = Math.Max(12, Math.Min(src.Width, src.Height) / 18f);
        using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) ?? SKTypeface.Default, size);
        using var shadow = SKImageFilter.CreateDropShadow(0, 0, size / 12f, size / 12f, new SKColor(0, 0, 0, 160));
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha(150), IsAntialias = true, ImageFilter = shadow };
        float margin = size * 0.6f;
        return Draw(src.Width, src.Height, c =>
        {
            c.DrawBitmap(src, 0, 0, SKSamplingOptions.Default);
            font.GetFontMetrics(out var m);
            c.DrawText(text, src.Width - margin, src.Height - margin - m.Descent, SKTextAlign.Right, font, paint);
        });
    }

    /// <summary>
    /// The mark in the lower right corner at 60 % opacity, shrunk to at most a quarter of the
    /// picture's width and height (never enlarged).
    /// </summary>
    public static SKBitmap ImageWatermark(SKBitmap src, SKBitmap mark)
    {
        float scale = Math.Min(1f, Math.Min(src.Width / 4f / mark.Width, src.Height / 4f / mark.Height));
        float w = mark.Width * scale, h = mark.Height * scale;
        float margin = Math.Max(4, Math.Min(src.Width, src.Height) / 40f);
        using var image = SKImage.FromBitmap(mark);
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha(153) };
        return Draw(src.Width, src.Height, c =>
        {
            c.DrawBitmap(src, 0, 0, SKSamplingOptions.Default);
            var dest = SKRect.Create(src.Width - margin - w, src.Height - margin - h, w, h);
            c.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
        });
    }

    /// <summary>Keeps only what lies inside the closed outline (in the picture's pixels); the rest becomes transparent.</summary>
    public static SKBitmap ClipToPolygon(SKBitmap src, List<SKPoint> points) =>
        Draw(src.Width, src.Height, c =>
        {
            using var builder = new SKPathBuilder();
            builder.AddPoly([.. points], true);
            using var path = builder.Detach();
            c.ClipPath(path, SKClipOperation.Intersect, true);
            c.DrawBitmap(src, 0, 0, SKSamplingOptions.Default);
        });

    private static SKBitmap Draw(int width, int height, Action<SKCanvas> draw)
    {
        var dst = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.Transparent);
        draw(canvas);
        return dst;
    }
}
