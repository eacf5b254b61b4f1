/*
 * Decodes the flattened composite image of a Photoshop file (version 1 or 2) into a bitmap and
 * reports its size and whether it has transparency. ReadHeader validates the fixed 26-byte header.
 * HasMergedAlpha walks past the colour-mode, resource and layer sections to find where the
 * composite starts. Decode then reads raw or PackBits planes from there and merges them per pixel
 * into a PixelBuffer by colour mode and depth; individual layers are never read.
 */
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

internal static class PsdDecoder
{
    private const int ModeBitmap = 0, ModeGray = 1, ModeIndexed = 2, ModeRgb = 3, ModeCmyk = 4, ModeMulti = 7, ModeDuotone = 8, ModeLab = 9;

    /// <summary>
    /// Throws ImageLoadException unless the signature, version 1 or 2, 1..300000 pixels per side,
    /// 1..56 channels and a depth of 1, 8, 16 or 32 bits all hold. Height is stored before width.
    /// </summary>
    private static Header ReadHeader(byte[] d)
    {
        Bytes.Need(d, 0, 26);
        if (d[0] != '8' || d[1] != 'B' || d[2] != 'P' || d[3] != 'S') throw new ImageLoadException(L.T("Kein gültiges Photoshop-Bild."));
        int ver = Bytes.U16BE(d, 4);
        if (ver is not (1 or 2)) throw new ImageLoadException(L.T("Unbekannte PSD-Version."));
        int channels = Bytes.U16BE(d, 12); long h = Bytes.U32BE(d, 14), w = Bytes.U32BE(d, 18);
        int depth = Bytes.U16BE(d, 22), mode = Bytes.U16BE(d, 24);
        if (w <= 0 || h <= 0 || w > 300000 || h > 300000 || channels is < 1 or > 56)
            throw new ImageLoadException(L.T("PSD-Kopfdaten ungültig."));
        if (depth is not (1 or 8 or 16 or 32))
            throw new ImageLoadException(L.F("PSD mit {0} Bit wird nicht unterstützt.", depth));
        return new Header(ver, channels, (int)w, (int)h, depth, mode);
    }

    /// <summary>
    /// Transparency detection is best effort: a damaged section layout only turns it into false,
    /// while a bad header still throws.
    /// </summary>
    public static (int W, int H, bool Alpha) ReadInfo(byte[] d)
    {
        var hd = ReadHeader(d);
        bool alpha = false;
        try { alpha = HasMergedAlpha(d, hd, out _); }
        catch (ImageLoadException) { /* Info nur — Alpha-Frage nicht lebenswichtig */ }
        return (hd.W, hd.H, alpha);
    }

    /// <summary>Lässt die Abschnitte von Farbmodus-Daten, Bildressourcen und Ebenen
    /// überspringen und prüft, ob das fertige Bild einen Transparenzkanal hat.</summary>
    private static bool HasMergedAlpha(byte[] d, Header hd, out long imageData)
    {
        long p = 26;
        // The colour-mode data and image resource sections are each a 4-byte length followed by
        // that many bytes, so skipping one adds 4 plus its length.
        p += 4 + Bytes.U32BE(d, p);
        p += 4 + Bytes.U32BE(d, p);
        // layerSectionLength holds the byte length of the layer and mask section. The length
        // field is 8 bytes in version 2 files and 4 in version 1.
        long layerSectionLength = hd.Version == 2 ? Bytes.U64BE(d, p) : Bytes.U32BE(d, p);
        long q = p + (hd.Version == 2 ? 8 : 4);
        if (layerSectionLength < 0 || layerSectionLength > d.Length - q)
            throw new ImageLoadException(L.T("PSD-Kopfdaten ungültig."));
        bool alpha = false;
        if (layerSectionLength > 0 && (hd.Version == 2 ? Bytes.U64BE(d, q) : Bytes.U32BE(d, q)) > 0)
        {
            long r = q + (hd.Version == 2 ? 8 : 4);
            // Eine negative Ebenenzahl bedeutet: das Gesamtbild hat Transparenz.
            alpha = (short)Bytes.U16BE(d, r) < 0;
        }
        imageData = q + layerSectionLength;
        return alpha;
    }

    public static SKBitmap Decode(byte[] d)
    {
        var hd = ReadHeader(d);
        int w = hd.W, h = hd.H;
        if (hd.Mode == ModeLab) throw new ImageLoadException(L.T("PSD im Farbmodus Lab wird nicht unterstützt."));

        // Farbtabelle (Indexed)
        long pos = 26;
        long palLen = Bytes.U32BE(d, pos);
        byte[] palette = null;
        // A palette is kept only when at least 768 bytes are present. It holds three planes of 256
        // entries, red, green then blue, read later at idx, 256+idx and 512+idx.
        if (hd.Mode == ModeIndexed && palLen >= 768) { Bytes.Need(d, pos + 4, 768); palette = d[(int)(pos + 4)..(int)(pos + 4 + 768)]; }

        bool merged = HasMergedAlpha(d, hd, out long imageData);

        // Colour planes per pixel are 3 for RGB, 4 for CMYK, up to 3 for multichannel and 1
        // otherwise, never more than the file's channel count.
        int colorCh = hd.Mode switch { ModeRgb => 3, ModeCmyk => 4, ModeMulti => Math.Min(hd.Channels, 3), _ => 1 };
        if (hd.Channels < colorCh) colorCh = hd.Channels;
        // Alpha is used only when the file flags composite transparency and an extra channel
        // follows the colour ones. That channel is then the last plane read.
        bool hasAlpha = merged && hd.Channels > colorCh;
        int planes = colorCh + (hasAlpha ? 1 : 0);

        int comp = Bytes.U16BE(d, imageData); imageData += 2;

        // Bytes per plane row: 1-bit rows are packed and rounded up, so a width of 10 needs 2
        // bytes, and 16-bit rows need 2 bytes per pixel.
        long rowBytes = hd.Depth == 1 ? (w + 7) / 8 : (long)w * (hd.Depth / 8);
        if (rowBytes * h > Array.MaxLength || (long)w * h * 4 > Array.MaxLength)
            throw new ImageLoadException(L.T("PSD-Kopfdaten ungültig."));
        if (comp == 0) Bytes.Need(d, imageData, rowBytes * h * planes);
        else if (comp == 1) Bytes.Need(d, imageData, (long)hd.Channels * h * (hd.Version == 2 ? 4 : 2));

        var px = new PixelBuffer(w, h);
        // Ebene je Kanal in voller Zeile aufbauen — Kanäle kommen zeilenweise,
        // nicht als fertige Pixel.
        var planeBuf = new byte[planes][];
        for (int i = 0; i < planes; i++) planeBuf[i] = new byte[rowBytes * h];

        if (comp == 0)
        {
            for (int i = 0; i < planes; i++)
            {
                long bytes = rowBytes * h;
                Bytes.Need(d, imageData, bytes);
                Array.Copy(d, (int)imageData, planeBuf[i], 0, (int)bytes);
                imageData += bytes;
            }
        }
        else if (comp == 1)
        {
            // A byte-count table for every row of every channel comes first, with 2-byte entries
            // in version 1 and 4-byte entries in version 2. The first compressed row therefore
            // sits after the whole table, even though only planes channels are decoded.
            int counterW = hd.Version == 2 ? 4 : 2;
            long rows = (long)hd.Channels * h;
            Bytes.Need(d, imageData, rows * counterW);
            long data = imageData + rows * counterW;
            for (int i = 0; i < planes; i++)
                for (int y = 0; y < h; y++)
                {
                    long idx = (long)i * h + y;
                    long len = counterW == 2 ? Bytes.U16BE(d, imageData + idx * 2) : Bytes.U32BE(d, imageData + idx * 4);
                    // A row count that runs past the end of the file is cut to the bytes left, so
                    // the rest of the plane stays zero instead of throwing.
                    if (data + len > d.Length) len = Math.Max(0, d.Length - data);
                    PackBits(d, data, len, planeBuf[i], y * rowBytes, rowBytes);
                    data += len;
                }
        }
        else throw new ImageLoadException(L.T("PSD mit ZIP-Komprimierung im Gesamtbild wird nicht unterstützt."));

        for (int y = 0; y < h; y++)
        {
            long row = (long)y * rowBytes;
            byte Sample(int ch, int x) => Sample8(planeBuf[ch], row, x, hd.Depth);
            for (int x = 0; x < w; x++)
            {
                // Alpha is coverage, not brightness, so a 32-bit alpha skips the display curve.
                byte A = !hasAlpha ? (byte)255 : hd.Depth == 32 ? Float32ToDisplayByte(planeBuf[colorCh], row + x * 4, gamma: false) : Sample(colorCh, x);
                switch (hd.Mode)
                {
                    case ModeBitmap:
                        byte b1 = (planeBuf[0][row + x / 8] & (0x80 >> x % 8)) != 0 ? (byte)0 : (byte)255;
                        px.Set(x, y, b1, b1, b1, A); break;
                    // Without a palette, indexed images fall to the grey default branch, as do RGB
                    // or CMYK images with too few channels.
                    case ModeIndexed when palette != null:
                        int idx = Sample(0, x); px.Set(x, y, palette[idx], palette[256 + idx], palette[512 + idx], A); break;
                    case ModeRgb when colorCh >= 3:
                    case ModeMulti when colorCh >= 3:
                        px.Set(x, y, Sample(0, x), Sample(1, x), Sample(2, x), A); break;
                    case ModeCmyk when colorCh >= 4:
                        // Each of the first three samples is scaled by the fourth: 200 with a
                        // fourth sample of 128 gives 200 * 128 / 255 = 100.
                        int k = Sample(3, x);
                        px.Set(x, y, (byte)(Sample(0, x) * k / 255), (byte)(Sample(1, x) * k / 255), (byte)(Sample(2, x) * k / 255), A); break;
                    default:
                        byte g = Sample(0, x);
                        px.Set(x, y, g, g, g, A); break;
                }
            }
        }

        return px.ToBitmap(hasAlpha);
    }

    private static byte Sample8(byte[] plane, long rowStart, int x, int depth) => depth switch
    {
        8 => plane[rowStart + x],
        // 16-Bit-Werte beziehen sich auf volles Weiss (65535). Das hochwertigste
        // Byte ist eine verlustarme 8-Bit-Ausgabe.
        16 => plane[rowStart + x * 2],
        32 => Float32ToDisplayByte(plane, rowStart + x * 4),
        _ => (plane[rowStart + x / 8] & (0x80 >> x % 8)) != 0 ? (byte)255 : (byte)0,
    };

    /// <summary>
    /// Reads a big-endian 32-bit float, maps NaN to 0, clamps it to 0..1 and, with gamma, applies a
    /// 1/2.2 power curve, so 0.5 becomes round(0.7297 * 255) = 186 (128 without gamma).
    /// </summary>
    private static byte Float32ToDisplayByte(byte[] plane, long at, bool gamma = true)
    {
        uint value = (uint)(plane[at] << 24 | plane[at + 1] << 16 | plane[at + 2] << 8 | plane[at + 3]);
        float v = BitConverter.Int32BitsToSingle((int)value);
        v = float.IsNaN(v) ? 0 : Math.Clamp(v, 0f, 1f);
        return (byte)Math.Round((gamma ? Math.Pow(v, 1 / 2.2) : v) * 255);
    }

    /// <summary>
    /// A control byte n of 0..127 copies the next n+1 bytes, -1..-127 repeats the next byte 1-n
    /// times (-3 gives 4 copies), and -128 is skipped. Runs are cut at the source end and at count
    /// output bytes, so a bad row never writes past its own row.
    /// </summary>
    private static void PackBits(byte[] src, long pos, long len, byte[] dst, long dstPos, long count)
    {
        long end = pos + len, dstEnd = dstPos + count;
        while (pos < end && dstPos < dstEnd)
        {
            sbyte n = (sbyte)src[pos++];
            if (n >= 0)
            {
                long run = Math.Min(n + 1, Math.Min(end - pos, dstEnd - dstPos));
                Array.Copy(src, (int)pos, dst, (int)dstPos, run);
                pos += n + 1; dstPos += run;
            }
            else if (n != -128)
            {
                if (pos >= end) break;
                byte v = src[pos++];
                long run = Math.Min(1 - n, dstEnd - dstPos);
                Array.Fill(dst, v, (int)dstPos, (int)run);
                dstPos += run;
            }
        }
    }

    private sealed record Header(int Version, int Channels, int W, int H, int Depth, int Mode);
}
