/*
 * Decodes PCX images into an SKBitmap. Decode first calls ReadInfo for the header checks and the
 * size, then picks one of three layouts: full colour, 8-bit indexed, or packed bits. It builds a
 * palette, expands each scan line into one reused buffer (run-length decoded if flagged), and
 * writes pixels into a PixelBuffer.
 */
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>Dekodierung von PCX-Bildern (ZSoft).</summary>
internal static class PcxDecoder
{
    /// <summary>Bildgrösse und Alphahinweis aus dem Kopf.</summary>
    public static (int w, int h, bool alpha) ReadInfo(byte[] d)
    {
        // The whole 128-byte header must be present before any field is read.
        Bytes.Need(d, 0, 128);
        if (d[0] != 10 || d[2] > 1) throw new ImageLoadException(L.T("Kein gültiges PCX-Bild."));
        // Width is the word at 8 minus the word at 4, plus one, so 0 and 639 give 640.
        int w = Bytes.U16LE(d, 8) - Bytes.U16LE(d, 4) + 1;
        int h = Bytes.U16LE(d, 10) - Bytes.U16LE(d, 6) + 1;
        if (w <= 0 || h <= 0) throw new ImageLoadException(L.T("Ungültige Bildgrösse."));
        bool alpha = d[3] == 8 && d[65] == 4;     // 8 Bit × 4 Ebenen = RGBA
        return (w, h, alpha);
    }

    public static SKBitmap Decode(byte[] d)
    {
        var (width, height, hasAlpha) = ReadInfo(d);
        int bpp = d[3], planes = d[65], bpl = Bytes.U16LE(d, 66);
        bool rle = d[2] == 1;

        if (planes < 1 || planes > 4 || bpl <= 0)
            throw new ImageLoadException(L.T("PCX-Kopfdaten ungültig."));

        bool fullColor = bpp == 8 && planes >= 3;
        bool indexed = bpp == 8 && planes == 1;
        if (!fullColor && !indexed &&
            (!(bpp is 1 or 2 or 4) || bpp * planes > 8))
            throw new ImageLoadException(L.F("PCX mit {0} Bit × {1} Ebenen wird nicht unterstützt.", bpp, planes));
        // Each plane line must hold width × bpp bits: width 100 at 1 bit needs bpl of at least 13,
        // since 12 × 8 is only 96.
        if ((long)bpl * 8 < (long)width * bpp)
            throw new ImageLoadException(L.T("PCX-Kopfdaten ungültig."));

        var pal = new (byte r, byte g, byte b)[256];
        if (indexed)
        {
            // An 8-bit palette sits in the last 769 bytes as a marker byte 12 followed by 256 RGB
            // triples; palPos ≥ 128 keeps it clear of the header, and without it a grey ramp is
            // used.
            int palPos = d.Length - 769;
            if (palPos >= 128 && d[palPos] == 12)
                for (int i = 0; i < 256; i++)
                    pal[i] = (d[palPos + 1 + i * 3], d[palPos + 2 + i * 3], d[palPos + 3 + i * 3]);
            else for (int i = 0; i < 256; i++) pal[i] = ((byte)i, (byte)i, (byte)i);
        }
        else if (bpp == 1 && planes == 1) { pal[0] = (0, 0, 0); pal[1] = (255, 255, 255); }
        else for (int i = 0; i < 16; i++)
            pal[i] = (d[16 + i * 3], d[17 + i * 3], d[18 + i * 3]);

        int rowLen = bpl * planes;
        var scan = new byte[rowLen];
        var pix = new PixelBuffer(width, height);
        // Pixel reading stops before a trailing palette, so its bytes are never decoded as pixels.
        int dataPos = 128, dataEnd = indexed && d.Length - 769 >= 128 && d[d.Length - 769] == 12
            ? d.Length - 769 : d.Length;
        // Run state lives outside the row loop, so a run may carry over into the next scan line.
        int runLeft = 0; byte run = 0;

        for (int y = 0; y < height; y++)
        {
            for (int i = 0; i < rowLen; i++)
            {
                if (!rle) { scan[i] = dataPos < dataEnd ? d[dataPos++] : (byte)0; continue; }
                if (runLeft == 0)
                {
                    if (dataPos >= dataEnd) { run = 0; runLeft = int.MaxValue; }
                    else
                    {
                        byte b = d[dataPos++];
                        // A byte with both top bits set holds a count in its low six bits and
                        // takes the next byte as the value, so 0xC3 0x07 yields three 7s. A count
                        // of zero writes nothing, and i-- retries the same position.
                        if ((b & 0xC0) == 0xC0) { runLeft = b & 0x3F; run = dataPos < dataEnd ? d[dataPos++] : (byte)0;
                            if (runLeft == 0) { i--; continue; } }
                        else { runLeft = 1; run = b; }
                    }
                }
                scan[i] = run; runLeft--;
            }

            for (int x = 0; x < width; x++)
            {
                if (fullColor)
                    pix.Set(x, y, scan[x], scan[bpl + x], scan[2 * bpl + x],
                            planes == 4 ? scan[3 * bpl + x] : (byte)255);
                else if (indexed)
                {
                    var c = pal[scan[x]];
                    pix.Set(x, y, c.r, c.g, c.b);
                }
                else
                {
                    int idx = 0, mask = (1 << bpp) - 1;
                    for (int p = 0; p < planes; p++)
                    {
                        int bitPos = x * bpp;
                        // Bits are read most significant first: with bpp 1, x 10 reads byte 1
                        // shifted right by 5, and plane p supplies bit p of the palette index.
                        int v = (scan[p * bpl + bitPos / 8] >> (8 - bpp - (bitPos % 8))) & mask;
                        idx |= v << (p * bpp);
                    }
                    var c = pal[idx];
                    pix.Set(x, y, c.r, c.g, c.b);
                }
            }
        }
        return pix.ToBitmap(hasAlpha);
    }
}
