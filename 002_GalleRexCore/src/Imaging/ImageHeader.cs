/*
 * What a file's header tells without decoding its pixels.
 */
using SkiaSharp;

namespace GalleRex.Core.Imaging;

public sealed class ImageHeader(int width, int height, string format, long fileSize,
    SKEncodedOrigin origin = SKEncodedOrigin.TopLeft, bool hasAlpha = false, int pages = 1, bool vector = false)
{
    /// <summary>Width and height as shown, after the EXIF orientation.</summary>
    public int Width { get; } = Orientation.SwapsAxes(origin) ? height : width;
    public int Height { get; } = Orientation.SwapsAxes(origin) ? width : height;
    public string Format { get; } = format;
    public long FileSize { get; } = fileSize;
    public SKEncodedOrigin Origin { get; } = origin;
    public bool HasAlpha { get; } = hasAlpha;
    /// <summary>Pages or frames.</summary>
    public int FrameCount { get; } = pages;
    public bool IsVector { get; } = vector;
}
