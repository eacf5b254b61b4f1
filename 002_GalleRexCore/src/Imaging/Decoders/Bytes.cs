/*
 * Reads little- and big-endian integers with bounds checks. Each reader calls Need first, so short
 * input throws ImageLoadException instead of IndexOutOfRangeException.
 */
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>Sichere Lesehilfen für fremde Formate: liefern eine Ausnahme statt out-of-range zu lesen.</summary>
internal static class Bytes
{
    public static void Need(byte[] d, long offset, long count)
    {
        // Long arithmetic keeps offset + count from overflowing.
        if (offset < 0 || count < 0 || offset + count > d.Length)
            throw new ImageLoadException(L.T("Datei abgeschnitten oder beschädigt."));
    }
    public static int U16LE(byte[] d, int o) { Need(d, o, 2); return d[o] | (d[o + 1] << 8); }
    public static int U16BE(byte[] d, long o) { Need(d, o, 2); return (d[o] << 8) | d[o + 1]; }
    public static long U32BE(byte[] d, long o)
    { Need(d, o, 4); return ((long)d[o] << 24) | ((long)d[o + 1] << 16) | ((long)d[o + 2] << 8) | d[o + 3]; }
    public static long U64BE(byte[] d, long o)
    { Need(d, o, 8); return (U32BE(d, o) << 32) | U32BE(d, o + 4); }
    /// <summary>
    /// The top byte shifted by 24 sets the sign bit, so the bytes FF FF FF FF read as -1.
    /// </summary>
    public static int I32LE(byte[] d, int o) { Need(d, o, 4); return d[o] | (d[o + 1] << 8) | (d[o + 2] << 16) | (d[o + 3] << 24); }
}
