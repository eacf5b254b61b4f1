/*
 * Checks a DDS header for an uncompressed RGB or luminance pixel format, reads the size and alpha
 * presence from fixed header offsets, then unpacks the first image row by row into a pixel buffer.
 * Decode calls ReadInfo first, so every rejection of an unsupported or damaged header happens
 * before any pixel work. Each pixel is assembled little-endian from 1 to 4 bytes, and every colour
 * channel is cut out with its header bit mask and rescaled to 8 bits by Channel.
 */
using System.Numerics;
using SkiaSharp;
using GalleRex.Core.Localization;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>
/// <para>Dependency-free decoder for DDS (DirectDraw Surface).</para>
/// <para>
/// The uncompressed RGB layouts — 8-, 16-, 24- and 32-bit, with an optional alpha channel, plus
/// 8-bit luminance — are decoded into a bitmap. Block-compressed DDS (DXT/BC1-7) and the
/// DX10/FourCC container are not supported.
/// </para>
/// </summary>
internal static class DdsDecoder
{
    // DDS_PIXELFORMAT dwFlags.
    const uint DDPF_ALPHAPIXELS = 0x1;
    const uint DDPF_FOURCC = 0x4;
    const uint DDPF_RGB = 0x40;
    const uint DDPF_LUMINANCE = 0x20000;

    /// <summary>True if this is a DDS whose pixel data is uncompressed RGB or luminance.</summary>
    public static bool IsUncompressed(byte[] d) =>
        d.Length >= 128 && d[0] == 'D' && d[1] == 'D' && d[2] == 'S' && d[3] == ' ' &&
        (BitConverter.ToUInt32(d, 80) & DDPF_FOURCC) == 0
        && (BitConverter.ToUInt32(d, 80) & (DDPF_RGB | DDPF_LUMINANCE)) != 0;

    /// <summary>Width, height and whether an alpha channel is present.</summary>
    public static (int W, int H, bool Alpha) ReadInfo(byte[] d)
    {
        if (!IsUncompressed(d)) throw new ImageLoadException(L.T("DDS-Format wird nicht unterstützt."));
        // Height comes before width in the header: height is at offset 12 and width at offset 16.
        int h = Bytes.I32LE(d, 12), w = Bytes.I32LE(d, 16);
        if (w <= 0 || h <= 0) throw new ImageLoadException(L.T("DDS-Datei beschädigt."));
        uint flags = BitConverter.ToUInt32(d, 80);
        // Alpha counts only when the alpha-pixels flag is set and the alpha mask at offset 104 is
        // nonzero, so a flagged file with an empty mask decodes as opaque.
        return (w, h, (flags & DDPF_ALPHAPIXELS) != 0 && BitConverter.ToUInt32(d, 104) > 0);
    }

    /// <summary>Decode the top mip of an uncompressed DDS.</summary>
    public static SKBitmap Decode(byte[] d)
    {
        var (w, h, alpha) = ReadInfo(d);
        uint flags = BitConverter.ToUInt32(d, 80);
        int bpp = Bytes.I32LE(d, 88);
        if (bpp != 8 && bpp != 16 && bpp != 24 && bpp != 32)
            throw new ImageLoadException(L.F("DDS mit {0} Bit wird nicht unterstützt.", bpp));

        uint rMask = BitConverter.ToUInt32(d, 92), gMask = BitConverter.ToUInt32(d, 96),
             bMask = BitConverter.ToUInt32(d, 100), aMask = alpha ? BitConverter.ToUInt32(d, 104) : 0;
        bool luminance = (flags & DDPF_LUMINANCE) != 0;

        int bytesPer = bpp / 8;
        // Checking the row width against the file length first keeps w * bytesPer within int
        // range, so rowBytes cannot overflow; pixel data starts after the 128-byte header.
        if ((long)w * bytesPer > d.Length) throw new ImageLoadException(L.T("DDS-Datei beschädigt."));
        int rowBytes = w * bytesPer;
        Bytes.Need(d, 128L, (long)rowBytes * h);
        var pb = new PixelBuffer(w, h);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int p = 128 + y * rowBytes + x * bytesPer;
                uint v = 0;
                // Bytes are combined little-endian, so the 24-bit bytes 10 20 30 (hex) give v =
                // 0x302010.
                for (int i = 0; i < bytesPer; i++) v |= (uint)d[p + i] << (8 * i);

                byte a = aMask != 0 ? Channel(v, aMask) : (byte)255;
                if (luminance)
                {
                    // Luminance uses the red mask as its grey mask and falls back to the low byte
                    // when that mask is zero.
                    byte l = Channel(v, rMask != 0 ? rMask : 0xFF);
                    pb.Set(x, y, l, l, l, a);
                }
                else pb.Set(x, y, Channel(v, rMask), Channel(v, gMask), Channel(v, bMask), a);
            }
        }
        return pb.ToBitmap(aMask != 0);
    }

    /// <summary>Pull a channel out of a packed pixel using its bit mask, scaled to 8 bits.</summary>
    static byte Channel(uint v, uint mask)
    {
        if (mask == 0) return 0;
        // Worked example: the 5-bit mask 0xF800 gives shift 11 and max 31, so a field value of 31
        // maps to 255 and 16 maps to 16 * 255 / 31 = 131.
        int shift = BitOperations.TrailingZeroCount(mask);
        uint max = mask >> shift;             // largest value the field can hold
        return (byte)((((v & mask) >> shift) * 255) / max);
    }
}
