/*
 * Turns EMF, placeable WMF and plain WMF bytes into a GDI enhanced-metafile handle, measures its
 * natural size in 96-dpi pixels, and plays it into a top-down 32-bit DIB section that is copied
 * into an opaque SkiaSharp bitmap. Open recognises the format from header bytes; for WMF it passes
 * a METAFILEPICT extent in hundredths of a millimetre so the conversion gets a physical size.
 * ReadInfo and Decode both open a handle and delete it in finally. Decode shrinks the size so the
 * longer edge fits both the caller's limit and an 8192 cap. Render owns the memory DC and the DIB
 * and releases both on every path.
 */
using System.Runtime.InteropServices;
using GalleRex.Core.Localization;
using static GalleRex.Core.Capture.Native;

namespace GalleRex.Core.Imaging.Decoders;

/// WMF/EMF über GDI: Die Datei wird als Enhanced Metafile geladen (WMF wird dabei umgewandelt)
/// und in eine weiss gefüllte 32-Bit-DIB gezeichnet.
internal static class MetafileDecoder
{
    /// <summary>
    /// Hard cap on the longer edge; a maxEdge of zero or less means only this cap applies.
    /// </summary>
    private const int MaxEdge = 8192;
    /// <summary>
    /// GDI mapping-mode value for anisotropic scaling, placed in every METAFILEPICT built here.
    /// </summary>
    private const int MM_ANISOTROPIC = 8;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left, top, right, bottom;
    }

    /// <summary>
    /// GetEnhMetaFileHeader fills this struct up to the size passed, so the field order and types
    /// must match the GDI header exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ENHMETAHEADER
    {
        public uint iType;

        public uint nSize;

        public RECT rclBounds;
        public RECT rclFrame;

        public uint dSignature;

        public uint nVersion;
        public uint nBytes;

        public uint nRecords;

        public ushort nHandles;
        public ushort sReserved;
        public uint nDescription;
        public uint offDescription;
        public uint nPalEntries;
        public SIZE szlDevice;
        public SIZE szlMillimeters;
        public uint cbPixelFormat;
        public uint offPixelFormat;
        public uint bOpenGL;
        public SIZE szlMicrometers;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct METAFILEPICT
    {
        public int mm;

        // Ausdehnung in Hundertstelmillimetern
        public int xExt;

        public int yExt;
        public nint hMF;
    }

    [DllImport("gdi32.dll")]
    private static extern nint SetEnhMetaFileBits(uint nSize, byte[] pb);

    // WMF mit vorgegebener Bildgrösse.
    [DllImport("gdi32.dll")]
    private static extern nint SetWinMetaFileBits(uint nSize, byte[] lpMeta16Data, nint hdcRef, ref METAFILEPICT lpMFP);

    // WMF ohne Grössenangabe.
    [DllImport("gdi32.dll")]
    private static extern nint SetWinMetaFileBits(uint nSize, byte[] lpMeta16Data, nint hdcRef, nint lpMFP);

    [DllImport("gdi32.dll")]
    private static extern uint GetEnhMetaFileHeader(nint hemf, uint nSize, ref ENHMETAHEADER lpEnhMetaHeader);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteEnhMetaFile(nint hemf);

    [DllImport("gdi32.dll")]
    private static extern bool PlayEnhMetaFile(nint hdc, nint hemf, ref RECT lpRect);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    public static (int W, int H, bool Vector) ReadInfo(byte[] d)
    {
        nint h = Open(d);
        try
        {
            var (w, hh) = NaturalSize(h);
            // Metafiles are always reported with Vector false.
            return (w, hh, false);
        }
        finally
        {
            DeleteEnhMetaFile(h);
        }
    }

    public static SkiaSharp.SKBitmap Decode(byte[] d, int maxEdge)
    {
        nint h = Open(d);
        try
        {
            var (nw, nh) = NaturalSize(h);
            // Example: maxEdge 2000 with natural size 3000×1500 gives limit 2000 and scale 0.667,
            // so 2000×1000. Smaller images are never enlarged.
            int limit = maxEdge > 0 ? Math.Min(maxEdge, MaxEdge) : MaxEdge;
            int big = Math.Max(nw, nh);
            if (big > limit)
            {
                double scale = limit / (double)big;
                nw = Math.Max(1, (int)Math.Round(nw * scale));
                nh = Math.Max(1, (int)Math.Round(nh * scale));
            }

            return Render(h, nw, nh);
        }
        finally
        {
            DeleteEnhMetaFile(h);
        }
    }

    /// EMF direkt; Placeable-WMF mit Grösse aus dem Kopf; normale WMF mit Grösse aus SetWindowExt, sonst ohne.
    private static nint Open(byte[] d)
    {
        nint h;
        // EMF is recognised by record type 1 at offset 0 and the " EMF" signature in the
        // dSignature field at offset 40.
        if (d.Length >= 44 && BitConverter.ToUInt32(d, 0) == 1 && BitConverter.ToUInt32(d, 40) == 0x464D4520) // "EMF "
        {
            h = SetEnhMetaFileBits((uint)d.Length, d);
        }
        else if (d.Length >= 22 && BitConverter.ToUInt32(d, 0) == 0x9AC6CDD7) // Placeable-WMF
        {
            // The placeable header holds its bounding box as signed 16-bit values at offsets 6 to
            // 13 and its units per inch at offset 14; zero units per inch is replaced by 1440.
            int left = BitConverter.ToInt16(d, 6);
            int top = BitConverter.ToInt16(d, 8);
            int right = BitConverter.ToInt16(d, 10);
            int bottom = BitConverter.ToInt16(d, 12);
            int inch = BitConverter.ToUInt16(d, 14);
            if (inch == 0)
            {
                inch = 1440;
            }

            // Example: a box 2880 units wide at 1440 units per inch is 2 inches, giving xExt
            // 2880*2540/1440 = 5080 hundredths of a millimetre.
            var mfp = new METAFILEPICT
            {
                mm = MM_ANISOTROPIC,
                xExt = Math.Abs(right - left) * 2540 / inch,
                yExt = Math.Abs(bottom - top) * 2540 / inch,
            };
            // The 22-byte placeable header is cut off, so GDI receives only the standard WMF data
            // that follows it.
            h = SetWinMetaFileBits((uint)(d.Length - 22), d[22..], nint.Zero, ref mfp);
        }
        else if (d.Length >= 18 && BitConverter.ToUInt16(d, 0) is 1 or 2 && BitConverter.ToUInt16(d, 2) == 9)
        {
            // Normale WMF: Grösse aus dem SetWindowExt-Datensatz bei 96 dpi.
            var ext = FindWindowExt(d);
            if (ext is { } e)
            {
                // Example: a window extent of 960×480 gives 25400×12700 hundredths of a
                // millimetre, i.e. 10 by 5 inches at 96 dpi.
                var mfp = new METAFILEPICT { mm = MM_ANISOTROPIC, xExt = e.Width * 2540 / 96, yExt = e.Height * 2540 / 96 };
                h = SetWinMetaFileBits((uint)d.Length, d, nint.Zero, ref mfp);
            }
            else
            {
                h = SetWinMetaFileBits((uint)d.Length, d, nint.Zero, nint.Zero);
            }
        }
        else
        {
            throw new ImageLoadException(L.T("Keine gültige Windows-Metadatei."));
        }

        // A zero handle from any of the branches becomes a load error, so callers can rely on a
        // valid handle.
        if (h == nint.Zero)
        {
            throw new ImageLoadException(L.T("Metadatei beschädigt oder nicht lesbar."));
        }

        return h;
    }

    /// Sucht den ersten SetWindowExt-Datensatz (0x020C) und liefert dessen Breite und Höhe.
    private static (int Width, int Height)? FindWindowExt(byte[] d)
    {
        // The header size in 16-bit words sits at offset 2 (9 for a standard header), so the
        // records start at byte 18. Each record stores its size in words at pos and its function
        // at pos+4; the scan stops at a record shorter than 6 bytes or at function 0.
        int pos = BitConverter.ToUInt16(d, 2) * 2;
        while (pos <= d.Length - 6)
        {
            long len = BitConverter.ToUInt32(d, pos) * 2L;
            int fn = BitConverter.ToUInt16(d, pos + 4);
            if (len < 6 || fn == 0)
            {
                break;
            }

            if (fn == 0x020C && pos + 10 <= d.Length)
            {
                // The SetWindowExt parameters are stored height first, then width; their absolute
                // values are used.
                int y = Math.Abs(BitConverter.ToInt16(d, pos + 6));
                int x = Math.Abs(BitConverter.ToInt16(d, pos + 8));
                if (x > 0 && y > 0)
                {
                    return (x, y);
                }
            }

            // Math.Min keeps pos from overflowing int on a huge length value; after that clamp the
            // loop condition ends the scan.
            pos += (int)Math.Min(len, int.MaxValue - pos);
        }

        return null;
    }

    private static (int Width, int Height) NaturalSize(nint hemf)
    {
        var h = new ENHMETAHEADER();
        if (GetEnhMetaFileHeader(hemf, (uint)Marshal.SizeOf<ENHMETAHEADER>(), ref h) == 0)
        {
            throw new ImageLoadException(L.T("Metadatei beschädigt."));
        }

        // rclFrame in Hundertstelmillimetern → Pixel bei 96 dpi
        double w = (h.rclFrame.right - h.rclFrame.left) / 2540.0 * 96;
        // Example: a frame 2540 units wide gives 2540/2540*96 = 96 pixels.
        double ht = (h.rclFrame.bottom - h.rclFrame.top) / 2540.0 * 96;
        // A frame smaller than one pixel falls back to rclBounds, whose edges are inclusive, hence
        // the +1.
        if (w < 1 || ht < 1)
        {
            // Ohne Rahmen: Geräteeinheiten aus rclBounds.
            w = h.rclBounds.right - h.rclBounds.left + 1;
            ht = h.rclBounds.bottom - h.rclBounds.top + 1;
        }

        if (w < 1 || ht < 1)
        {
            throw new ImageLoadException(L.T("Metadatei ohne Grössenangabe."));
        }

        // Sizes are clamped to 1..100,000 before any scaling in Decode.
        return ((int)Math.Clamp(Math.Round(w), 1, 100_000), (int)Math.Clamp(Math.Round(ht), 1, 100_000));
    }

    private static unsafe SkiaSharp.SKBitmap Render(nint hemf, int w, int h)
    {
        // Memory DC compatible with the screen; Render creates it, and the finally block deletes
        // it.
        nint memDc = CreateCompatibleDC(nint.Zero);
        if (memDc == nint.Zero)
        {
            throw new ImageLoadException(L.T("GDI-Zeichenfläche nicht verfügbar."));
        }

        nint dib = nint.Zero, old = nint.Zero;
        try
        {
            // The negative height makes the DIB top-down, so row 0 is the top row, as the copy
            // loop below expects; compression 0 means uncompressed RGB.
            var info = new BITMAPINFOHEADER
            {
                biSize = 40,
                biWidth = w,
                biHeight = -h,
                biPlanes = 1,
                biBitCount = 32,
            };
            dib = CreateDIBSection(memDc, ref info, 0, out nint bits, nint.Zero, 0);
            if (dib == nint.Zero || bits == nint.Zero)
            {
                throw new ImageLoadException(L.T("Zu wenig Speicher für die Metadatei."));
            }

            old = SelectObject(memDc, dib);
            // With edges capped at 8192 by Decode, the byte count is at most 268,435,456, so the
            // checked cast below fits in an int.
            long byteCount = (long)w * h * 4;

            // Weisser Hintergrund vor dem Abspielen.
            var span = new Span<byte>((void*)bits, checked((int)byteCount));
            // Filling every byte with 0xFF gives a white background, so areas the metafile does
            // not paint come out white.
            span.Fill(0xFF);
            var r = new RECT { left = 0, top = 0, right = w, bottom = h };
            PlayEnhMetaFile(memDc, hemf, ref r);
            // Flushes batched GDI drawing so the bits are complete before they are read.
            GdiFlush();

            var bmp = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(w, h,
                SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));

            // GDI liefert BGRX mit nicht garantiert gesetztem X-Kanal.
            byte* src = (byte*)bits;
            byte* dst = (byte*)bmp.GetPixels();
            // 32-bit rows need no padding, so the source stride is w*4, while the destination uses
            // Skia's RowBytes; the fourth byte is forced to 255 to match the Opaque alpha type.
            for (int y = 0; y < h; y++)
            {
                byte* s = src + ((long)y * w * 4);
                byte* t = dst + ((long)y * bmp.RowBytes);
                for (int x = 0; x < w * 4; x += 4)
                {
                    t[x] = s[x];
                    t[x + 1] = s[x + 1];
                    t[x + 2] = s[x + 2];
                    t[x + 3] = 255;
                }
            }

            return bmp;
        }
        finally
        {
            // The original bitmap is selected back into the DC before the DIB is deleted, so the
            // DIB is no longer selected when DeleteObject runs.
            if (old != nint.Zero)
            {
                SelectObject(memDc, old);
            }

            if (dib != nint.Zero)
            {
                DeleteObject(dib);
            }

            DeleteDC(memDc);
        }
    }
}
