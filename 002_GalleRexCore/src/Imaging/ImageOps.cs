/*
 * Pixel operations on decoded bitmaps. Each returns a new Bgra8888 bitmap and leaves its input
 * untouched; turns and flips are drawn through a canvas matrix, so no pixel is resampled.
 */
using SkiaSharp;

namespace GalleRex.Core.Imaging;

public static class ImageOps
{
    public static SKBitmap Rotate90(SKBitmap src, bool clockwise) =>
        Draw(src, src.Height, src.Width, c =>
        {
            if (clockwise) { c.Translate(src.Height, 0); c.RotateDegrees(90); }
            else { c.Translate(0, src.Width); c.RotateDegrees(-90); }
        });

    public static SKBitmap Rotate180(SKBitmap src) =>
        Draw(src, src.Width, src.Height, c => { c.Translate(src.Width, src.Height); c.RotateDegrees(180); });

    public static SKBitmap FlipHorizontal(SKBitmap src) =>
        Draw(src, src.Width, src.Height, c => { c.Translate(src.Width, 0); c.Scale(-1, 1); });

    public static SKBitmap FlipVertical(SKBitmap src) =>
        Draw(src, src.Width, src.Height, c => { c.Translate(0, src.Height); c.Scale(1, -1); });

    /// <summary>Cuts out <paramref name="rect"/>, clamped to the image.</summary>
    public static SKBitmap Crop(SKBitmap src, SKRectI rect)
    {
        var r = SKRectI.Intersect(rect, new SKRectI(0, 0, src.Width, src.Height));
        if (r.Width <= 0 || r.Height <= 0) throw new ArgumentException("Crop rectangle lies outside the image.", nameof(rect));
        return Draw(src, r.Width, r.Height, c => c.Translate(-r.Left, -r.Top));
    }

    public static SKBitmap Resize(SKBitmap src, int width, int height)
    {
        using var image = SKImage.FromBitmap(src);
        var dst = NewLike(src, Math.Max(1, width), Math.Max(1, height));
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.Transparent);
        // Mipmaps keep a strong reduction smooth; upscaling uses cubic sampling.
        var sampling = width < src.Width || height < src.Height
            ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)
            : new SKSamplingOptions(SKCubicResampler.Mitchell);
        canvas.DrawImage(image, new SKRect(0, 0, dst.Width, dst.Height), sampling);
        return dst;
    }

    /// <summary>Brightness and contrast from -100 to 100 each; 0 leaves the picture as it is.</summary>
    public static SKBitmap BrightnessContrast(SKBitmap src, int brightness, int contrast)
    {
        float b = Math.Clamp(brightness, -100, 100) / 100f * 255f;
        float c = Math.Clamp(contrast, -100, 100) / 100f;
        // Contrast scales around mid grey: up to 4 times at +100, down to 0 (flat grey) at -100.
        float k = c >= 0 ? 1f + c * 3f : 1f + c;
        float off = 128f * (1f - k) + b;
        var matrix = new float[]
        {
            k, 0, 0, 0, off / 255f,
            0, k, 0, 0, off / 255f,
            0, 0, k, 0, off / 255f,
            0, 0, 0, 1, 0,
        };
        using var filter = SKColorFilter.CreateColorMatrix(matrix);
        using var paint = new SKPaint { ColorFilter = filter };
        return Draw(src, src.Width, src.Height, _ => { }, paint);
    }

    /// <summary>Lays the picture onto an opaque background.</summary>
    public static SKBitmap Flatten(SKBitmap src, SKColor background)
    {
        var bg = background.WithAlpha(255);
        var dst = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dst);
        canvas.Clear(bg);
        canvas.DrawBitmap(src, 0, 0, SKSamplingOptions.Default);
        return dst;
    }

    /// <summary>True when no pixel has an alpha below 255.</summary>
    public static unsafe bool IsFullyOpaque(SKBitmap bmp)
    {
        if (bmp.AlphaType == SKAlphaType.Opaque || bmp.Info.IsOpaque) return true;
        if (bmp.BytesPerPixel != 4) return !HasTransparencySlow(bmp);
        // Alpha is the fourth byte in both Bgra8888 and Rgba8888.
        byte* row = (byte*)bmp.GetPixels();
        for (int y = 0; y < bmp.Height; y++, row += bmp.RowBytes)
            for (int x = 0; x < bmp.Width; x++)
                if (row[x * 4 + 3] != 255) return false;
        return true;
    }

    public static bool HasTransparency(SKBitmap bmp) => !IsFullyOpaque(bmp);

    private static bool HasTransparencySlow(SKBitmap bmp)
    {
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                if (bmp.GetPixel(x, y).Alpha != 255) return true;
        return false;
    }

    private static SKBitmap NewLike(SKBitmap src, int width, int height) =>
        new(new SKImageInfo(width, height, SKColorType.Bgra8888,
            src.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul));

    private static SKBitmap Draw(SKBitmap src, int width, int height, Action<SKCanvas> transform, SKPaint? paint = null)
    {
        var dst = NewLike(src, width, height);
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.Transparent);
        transform(canvas);
        canvas.DrawBitmap(src, 0, 0, SKSamplingOptions.Default, paint);
        return dst;
    }
}
