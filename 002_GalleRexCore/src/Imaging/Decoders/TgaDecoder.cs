/*
 * Decodes TGA images into a PixelBuffer: colour-mapped, true-colour or greyscale, raw or
 * run-length encoded. ReadInfo validates the 18-byte header and infers transparency. Decode reuses
 * it, loads an optional palette, then passes every pixel through Px for colour conversion and
 * Place for positioning, honouring the descriptor's right-to-left and top-to-bottom bits.
 */
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

internal static class TgaDecoder
{
    public static (int W, int H, bool Alpha) ReadInfo(byte[] d)
    {
        Bytes.Need(d, 0, 18);
        int type = d[2];
        if (type != 1 && type != 2 && type != 3 && type != 9 && type != 10 && type != 11)
            throw new ImageLoadException(L.T("Kein gültiges TGA-Bild."));
        int w = Bytes.U16LE(d, 12), h = Bytes.U16LE(d, 14);
        int bpp = d[16], desc = d[17] & 0xF;
        if (w == 0 || h == 0) throw new ImageLoadException(L.T("Ungültige Bildgrösse."));
        // Alpha is reported for 32-bit pixels with alpha bits, for 16-bit true colour with one
        // alpha bit, and for 16-bit greyscale, whose second byte is alpha.
        bool alpha = (bpp == 32 && desc > 0) || (bpp == 16 && desc == 1 && (type & 3) == 2) || bpp == 16 && (type & 3) == 3;
        return (w, h, alpha);
    }

    public static SKBitmap Decode(byte[] d)
    {
        var (w, h, maybeAlpha) = ReadInfo(d);
        int idLen = d[0], colorMapType = d[1], type = d[2];
        int cmFirst = Bytes.U16LE(d, 3), cmLength = Bytes.U16LE(d, 5), cmEntry = d[7];
        int bpp = d[16]; int desc = d[17];
        bool rtl = (desc & 0x10) != 0, ttb = (desc & 0x20) != 0;
        bool indexed = (type & 3) == 1, rle = type >= 9;
        int kind = type & 3;

        int at = 18 + idLen;
        uint[] pal = null;
        if (colorMapType == 1)
        {
            int cmBytes = (cmEntry + 7) / 8;
            Bytes.Need(d, at, (long)cmLength * cmBytes);
            // The palette is sized to reach index cmFirst plus cmLength entries, so slots below cmFirst stay
            // 0. Only 32-bit entries are read with alpha.
            pal = new uint[cmFirst + cmLength];
            for (int i = 0; i < cmLength; i++) pal[cmFirst + i] = ReadColor(d, at + i * cmBytes, cmEntry, kind: 2, cmEntry == 32 ? 8 : 0);
            at += cmLength * cmBytes;
        }
        if (indexed && (pal == null || bpp != 8))
            throw new ImageLoadException(L.T("TGA-Farbtabelle fehlt oder wird nicht unterstützt."));
        if (bpp is not (8 or 15 or 16 or 24 or 32))
            throw new ImageLoadException(L.F("TGA mit {0} Bit wird nicht unterstützt.", bpp));

        int bytesPerPixel = (bpp + 7) / 8;
        int alphaBits = desc & 0xF;
        var buf = new PixelBuffer(w, h);
        long total = (long)w * h, pixel = 0;
        // An index beyond the palette yields opaque black.
        uint Px(int p) => indexed ? (d[p] < pal!.Length ? pal[d[p]] : 0xff000000) : ReadColor(d, p, bpp, kind, alphaBits);
        void Place(uint c)
        {
            // The running pixel counter gives the position in file order. Rows are bottom-up
            // unless the top-to-bottom bit is set, so with h = 3 the first pixel lands in row 2.
            // Bytes are stored blue, green, red, alpha.
            long y = pixel / w, x = pixel % w;
            int dx = rtl ? w - 1 - (int)x : (int)x, dy = ttb ? (int)y : h - 1 - (int)y;
            int o = (dy * w + dx) * 4;
            buf.Data[o] = (byte)c; buf.Data[o + 1] = (byte)(c >> 8); buf.Data[o + 2] = (byte)(c >> 16); buf.Data[o + 3] = (byte)(c >> 24);
            pixel++;
        }

        if (!rle)
        {
            Bytes.Need(d, at, total * bytesPerPixel);
            for (long s = 0; s < total; s++) Place(Px(at + (int)(s * bytesPerPixel)));
        }
        else
        {
            while (pixel < total && at < d.Length)
            {
                byte head = d[at++];
                // The low 7 bits plus one give the count, so header 0x83 repeats one pixel 4 times
                // and 0x03 is followed by 4 literal pixels.
                int len = (head & 0x7f) + 1;
                if ((head & 0x80) != 0) // RLE-Block
                {
                    if (at + bytesPerPixel > d.Length) break;
                    uint c = Px(at); at += bytesPerPixel;
                    for (int i = 0; i < len && pixel < total; i++) Place(c);
                }
                else
                {
                    for (int i = 0; i < len && pixel < total; i++)
                    {
                        // A truncated literal run ends decoding.
                        if (at + bytesPerPixel > d.Length) { pixel = total; break; }
                        Place(Px(at)); at += bytesPerPixel;
                    }
                }
            }
        }

        // A palette with 32-bit entries also makes the bitmap transparent.
        return buf.ToBitmap(maybeAlpha || pal != null && cmEntry == 32);
    }
    private static uint ReadColor(byte[] d, int at, int bits, int kind, int alphaBits)
    {
        if (kind == 3)
        {
            byte g = d[at]; byte a = bits == 16 ? d[at + 1] : (byte)255;
            return ((uint)a << 24) | ((uint)g << 16) | ((uint)g << 8) | g;
        }
        switch (bits)
        {
            case 15: case 16:
                {
                    int v = d[at] | d[at + 1] << 8;
                    // Five-bit channels are widened by repeating their top bits, so 31 becomes 255
                    // and 16 becomes 132. Bit 15 is alpha only for 16-bit pixels with one alpha
                    // bit.
                    int r = (v >> 10) & 31, g = (v >> 5) & 31, b = v & 31, a = bits == 16 && alphaBits == 1 ? ((v & 0x8000) != 0 ? 255 : 0) : 255;
                    return ((uint)a << 24) | ((uint)(r << 3 | r >> 2) << 16) | ((uint)(g << 3 | g >> 2) << 8) | (uint)(b << 3 | b >> 2);
                }
            // 24-bit pixels are stored blue, green, red, and the result is packed as ARGB.
            case 24: return 0xff000000 | ((uint)d[at + 2] << 16) | ((uint)d[at + 1] << 8) | d[at];
            default: { int a = alphaBits > 0 ? d[at + 3] : 255; return ((uint)a << 24) | ((uint)d[at + 2] << 16) | ((uint)d[at + 1] << 8) | d[at]; }
        }
    }
}
