/*
 * Collects decoded pixels in a flat BGRA byte array that is sized and checked at construction.
 * ToBitmap converts it to an SKBitmap, either premultiplying or forcing opacity, and copies row by
 * row when Skia's stride differs.
 */
using System.Runtime.InteropServices;
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>Schreibpuffer für Pixel eines fremden Decoders, mit Ausgabe als SKBitmap (BGRA).</summary>
internal sealed class PixelBuffer
{
    /// <summary>Obergrenze gegen Speicherbomben (Breite × Höhe).</summary>
    public const long MaxPixels = 400_000_000;

    public readonly int Width, Height;
    public readonly byte[] Data;          // BGRA-Reihenfolge

    public PixelBuffer(int width, int height)
    {
        if (width <= 0 || height <= 0)
            throw new ImageLoadException(L.T("Ungültige Bildgrösse."));
        // The 400-million-pixel cap keeps the array at no more than 1.6 GB, within a single
        // array's int-sized length.
        if ((long)width * height > MaxPixels)
            throw new ImageLoadException(L.F("Bild zu gross ({0} × {1} px).", width, height));
        Width = width; Height = height;
        Data = new byte[(long)width * height * 4];
    }

    /// <summary>Schreibt ein Pixel als RGBA.</summary>
    public void Set(int x, int y, byte r, byte g, byte b, byte a = 255)
    {
        // Layout is row-major with four bytes per pixel: x 2, y 1 in a width-10 image starts at
        // byte 48.
        int i = (y * Width + x) * 4;
        Data[i] = b; Data[i + 1] = g; Data[i + 2] = r; Data[i + 3] = a;
    }

    /// <summary>Erzeugt das SKBitmap. Ist der Alpha-Kanal durchgehend 0, wird er ignoriert.</summary>
    public SKBitmap ToBitmap(bool hasAlpha)
    {
        if (hasAlpha)
        {
            bool allZero = true;
            for (int i = 3; i < Data.Length; i += 4) if (Data[i] != 0) { allZero = false; break; }
            // An alpha channel that is zero everywhere is treated as absent, so the image shows
            // opaque rather than fully invisible.
            if (allZero) hasAlpha = false;
        }

        var bmp = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888,
            hasAlpha ? SKAlphaType.Premul : SKAlphaType.Opaque));

        // Skia erwartet: premultiplied bei transparenten Bildern, sonst alpha=255.
        byte[] px = Data;
        if (hasAlpha)
        {
            for (int i = 0; i < px.Length; i += 4)
            {
                int a = px[i + 3];
                if (a != 255)
                {
                    // Premultiplies in place with rounding, changing Data itself: value 200 at
                    // alpha 128 gives (25600 + 127) / 255 = 100.
                    px[i] = (byte)((px[i] * a + 127) / 255);
                    px[i + 1] = (byte)((px[i + 1] * a + 127) / 255);
                    px[i + 2] = (byte)((px[i + 2] * a + 127) / 255);
                }
            }
        }
        else
        {
            for (int i = 3; i < px.Length; i += 4) px[i] = 255;
        }

        int rowBytes = Width * 4;
        // Skia may pad its rows. A matching stride allows a single block copy; otherwise each row
        // goes to its own offset.
        if (bmp.RowBytes == rowBytes)
            Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
        else
            for (int y = 0; y < Height; y++)
                Marshal.Copy(px, y * rowBytes, bmp.GetPixels() + y * bmp.RowBytes, rowBytes);
        return bmp;
    }
}
