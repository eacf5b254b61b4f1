/*
 * Provides shared helpers: names are compared through the Windows shell function StrCmpLogicalW,
 * and SkiaSharp bitmaps are turned into frozen WPF BitmapSources that any thread may use.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GalleRex.App.Services;

/// <summary>
/// Explorer-Ordnung für Datei- und Ordnernamen: logisch/numerisch (img2 vor img10),
/// unabhängig von Großschreibung —
/// dieselbe Logik wie die Explorer-Detailspaltensortierung.
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    [DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string x, string y);

    /// <summary>
    /// Null is passed as an empty string, so null and empty names compare equal.
    /// </summary>
    public int Compare(string? x, string? y) => StrCmpLogicalW(x ?? "", y ?? "");
}

public static class BitmapConvert
{
    public static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(this SkiaSharp.SKBitmap bmp)
    {
        // Opaque bitmaps use Bgr32 so the fourth byte is ignored; all others use premultiplied
        // Pbgra32, and the Skia pixels are read in BGRA order with the bitmap's own row stride.
        var src = System.Windows.Media.Imaging.BitmapSource.Create(
            bmp.Width, bmp.Height, 96, 96,
            bmp.AlphaType == SkiaSharp.SKAlphaType.Opaque
                ? System.Windows.Media.PixelFormats.Bgr32 : System.Windows.Media.PixelFormats.Pbgra32,
            null, bmp.GetPixels(), bmp.RowBytes * bmp.Height, bmp.RowBytes);
        // Frames kreuzen Thread-Grenzen (Hintergrund-Decode → UI-Thread) → einfrieren, sonst
        // „WPF objects created on one thread cannot be used on another".
        src.Freeze();
        return src;
    }

    /// <summary>JPEG/PNG/WebP/... → BitmapSource (BGRA); null = nicht darstellbar.</summary>
    public static System.Windows.Media.Imaging.BitmapSource? FromEncoded(byte[] data)
    {
        using var bmp = SkiaSharp.SKBitmap.Decode(data);
        if (bmp is null) return null;
        // Converting to Bgra8888 first matches the byte order that ToBitmapSource reads.
        if (bmp.ColorType != SkiaSharp.SKColorType.Bgra8888)
        {
            using var conv = bmp.Copy(SkiaSharp.SKColorType.Bgra8888);
            return ToBitmapSource(conv);
        }
        return ToBitmapSource(bmp);
    }

    /// <summary>
    /// Four bytes per pixel, computed in long: 1920 × 1080 gives 8,294,400, and the cast keeps
    /// large images from overflowing int arithmetic.
    /// </summary>
    public static long ByteSize(System.Windows.Media.Imaging.BitmapSource s)
        => (long)s.PixelWidth * s.PixelHeight * 4;
}
