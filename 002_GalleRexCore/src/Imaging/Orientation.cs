/*
 * Returns an upright copy of a decoded bitmap by mapping each EXIF origin to a flip, a half turn,
 * a quarter turn, or a quarter turn followed by a flip. An upright origin returns the source
 * bitmap itself.
 */
using SkiaSharp;

namespace GalleRex.Core.Imaging;

/// <summary>Applies EXIF orientation to decoded bitmaps, so the caller sees the picture the way the camera held it.</summary>
public static class Orientation
{
    /// <summary>
    /// True for the four origins that involve a quarter turn, where the corrected picture's width
    /// and height trade places.
    /// </summary>
    public static bool SwapsAxes(SKEncodedOrigin o) => o is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;

    /// <summary>Returns a right-way-round bitmap; *src* is not touched. When nothing needs fixing the same instance comes back.</summary>
    public static SKBitmap Apply(SKBitmap src, SKEncodedOrigin origin) => origin switch
    {
        SKEncodedOrigin.TopRight => ImageOps.FlipHorizontal(src),
        SKEncodedOrigin.BottomRight => ImageOps.Rotate180(src),
        SKEncodedOrigin.BottomLeft => ImageOps.FlipVertical(src),
        SKEncodedOrigin.LeftTop => Chain(ImageOps.Rotate90(src, clockwise: true), ImageOps.FlipHorizontal),
        SKEncodedOrigin.RightTop => ImageOps.Rotate90(src, clockwise: true),
        SKEncodedOrigin.RightBottom => Chain(ImageOps.Rotate90(src, clockwise: true), ImageOps.FlipVertical),
        SKEncodedOrigin.LeftBottom => ImageOps.Rotate90(src, clockwise: false),
        _ => src
    };

    /// <summary>
    /// Disposes the intermediate rotated bitmap once the flip has copied it, so only the final
    /// bitmap is left for the caller to own.
    /// </summary>
    private static SKBitmap Chain(SKBitmap first, Func<SKBitmap, SKBitmap> next)
    {
        SKBitmap second = next(first);
        first.Dispose();
        return second;
    }
}
