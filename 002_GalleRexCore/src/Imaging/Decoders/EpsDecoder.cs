/*
 * Turns EPS bytes into a bitmap. Split unwraps an optional DOS binary header into the PostScript
 * text and any TIFF or WMF preview, and finds the bounding box that fixes the output size.
 * ReadInfo stops at that size, while Decode hands the PostScript and box to PostScriptRenderer. If
 * rendering throws anything but out-of-memory, Decode tries the TIFF preview, then the WMF, and
 * otherwise gives up with a translated error. The bounding box is searched in the first and last
 * 64 KB of the text, and the fractional form is preferred.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using SkiaSharp;
using GalleRex.Core.Localization;
using WpfImaging = System.Windows.Media.Imaging;
using WpfMedia = System.Windows.Media;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>
/// <para>Decoder for EPS (Encapsulated PostScript) files.</para>
/// <para>
/// EPS is a <i>text</i> format: PostScript describing vector art. The drawing commands are
/// rasterised by <see cref="PostScriptRenderer"/>, so the graphics are drawn from their vectors
/// rather than shown as their embedded preview.
/// </para>
/// <para>
/// The file may also carry a raster preview (TIFF, or a WMF). That preview is the fallback, used
/// when the vector render fails, so such files still open rather than failing. A DOS EPS wrapper
/// is unwrapped first.
/// </para>
/// <para>
/// Detection: "%!" at the start, or the DOS EPS binary header. A bounding box is required to know
/// the size.
/// </para>
/// </summary>
internal static class EpsDecoder
{
    /// <summary>
    /// Hard cap on each output edge in pixels, applied after SvgDecoder.TargetSize has fitted the
    /// size.
    /// </summary>
    const int MaxEdge = 8192;

    /// <summary>PostScript ("%!") or a DOS-wrapped EPS (0xC5D0D3C6).</summary>
    public static bool IsPostScript(byte[] d) =>
        d.Length >= 4 && ((d[0] == 0xC5 && d[1] == 0xD0 && d[2] == 0xD3 && d[3] == 0xC6) ||
                          (d[0] == '%' && d[1] == '!'));

    /// <summary>
    /// Dimensions of an EPS, read from its bounding box alone, without rendering.
    /// </summary>
    public static (int W, int H) ReadInfo(byte[] d) =>
        Size(Split(d).BBox, 0);

    /// <summary>Render (or fall back to) a bitmap.</summary>
    public static SKBitmap Decode(byte[] d, int maxEdge)
    {
        // Split throws when the PostScript signature or the bounding box is missing, so those
        // files fail before any render or preview is tried.
        Parts parts = Split(d);
        var (w, h) = Size(parts.BBox, maxEdge);
        try
        {
            return PostScriptRenderer.Render(parts.Ps, parts.BBox, w, h);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The vector render could not draw it, so use the embedded preview: the TIFF if
            // there is one, else the Windows Metafile. Failing that, show why it could not render.
            SKBitmap? fallback = Preview(parts, maxEdge);
            if (fallback != null) return fallback;
            throw new ImageLoadException(
                L.T("Diese EPS-Datei nutzt PostScript-Befehle, die GalleRex nicht darstellen kann, und enthält kein Vorschaubild."), e);
        }
    }

    /// <summary>
    /// The displayed size in pixels: the bounding box converted from points at 96 dpi, fitted by
    /// <see cref="SvgDecoder.TargetSize"/> and capped at <see cref="MaxEdge"/>.
    /// </summary>
    static (int W, int H) Size(SKRect bbox, int maxEdge)
    {
        // Points are 1/72 inch, so a 612 x 792 point box becomes 816 x 1056 pixels before fitting;
        // each edge is then capped separately at MaxEdge.
        const float TargetOverPt = 96f / 72f;
        var (w, h) = SvgDecoder.TargetSize(
            new SKRect(0, 0, bbox.Width * TargetOverPt, bbox.Height * TargetOverPt), maxEdge);
        return (Math.Min(w, MaxEdge), Math.Min(h, MaxEdge));
    }

    /// <summary>Strip the DOS wrapper (if present) and return the embedded PostScript plus the previews.</summary>
    internal static Parts Split(byte[] d)
    {
        byte[] ps = d;
        byte[]? tiff = null, wmf = null;

        // The DOS header holds offset/length pairs at 4 (PostScript), 12 (WMF) and 20 (TIFF), and
        // 30 bytes are needed to read them all. A bad PostScript slice is fatal, while a bad
        // preview slice just becomes null.
        if (d.Length >= 30 && d[0] == 0xC5 && d[1] == 0xD0 && d[2] == 0xD3 && d[3] == 0xC6)
        {
            ps = Slice(d, 4) ?? throw new ImageLoadException(L.T("EPS-Datei beschädigt."));
            wmf = Slice(d, 12);
            tiff = Slice(d, 20);
        }
        // Plain files reach here unchanged, so this one check covers both the wrapped and the
        // plain form.
        if (ps.Length < 2 || ps[0] != '%' || ps[1] != '!')
            throw new ImageLoadException(L.T("Keine PostScript-Datei."));

        SKRect bbox = BoundingBox(ps)
            ?? throw new ImageLoadException(L.T("Die EPS-Datei gibt keine Grösse an (BoundingBox fehlt)."));
        return new Parts(ps, tiff, wmf, bbox);
    }

    /// <summary>A length-prefixed slice of the DOS header.</summary>
    static byte[]? Slice(byte[] d, int at)
    {
        uint o = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at));
        uint l = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at + 4));
        // Rejects a zero offset or length and any range past the end. The sum is taken in ulong so
        // a huge length cannot wrap around and pass, which also keeps the int casts below in
        // range.
        if (o == 0 || l == 0 || o >= d.Length || (ulong)o + l > (ulong)d.Length) return null;
        return d.AsSpan((int)o, (int)l).ToArray();
    }

    /// <summary>
    /// The document's extent in PostScript points. The "%%BoundingBox" is the classic, integer
    /// form; "%%HiResBoundingBox" is the optional fractional one, and where present it is preferred.
    /// </summary>
    internal static SKRect? BoundingBox(byte[] ps)
    {
        SKRect? hires = null, bbox = null;
        foreach (string line in Lines(ps))
        {
            // Only the first box of each kind is kept. A line that does not parse, such as a
            // trailer pointer with no numbers, leaves the value null, so a later line can still
            // fill it. The loop ends as soon as a fractional box is found.
            if (line.StartsWith("%%HiResBoundingBox:", StringComparison.Ordinal))
                hires ??= ParseBox(line[19..]);
            else if (line.StartsWith("%%BoundingBox:", StringComparison.Ordinal))
                bbox ??= ParseBox(line[14..]);
            if (hires != null) break;
        }
        return hires ?? bbox;
    }

    /// <summary>Four numbers (<c>llx lly urx ury</c>), the degenerate box rejected.</summary>
    static SKRect? ParseBox(string s)
    {
        // Tokens after the fourth are ignored. For "0 0 612 792" the rect has left 0, top 0, right
        // 612 and bottom 792, so its width is 612 and its height 792. A box like "10 10 10 50" has
        // zero width and returns null.
        string[] tok = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (tok.Length < 4) return null;
        var v = new float[4];
        for (int i = 0; i < 4; i++)
            if (!float.TryParse(tok[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                return null;
        var box = new SKRect(v[0], v[1], v[2], v[3]);
        return box.Width > 0 && box.Height > 0 ? box : null;
    }

    /// <summary>Embedded TIFF first, else the metafile.</summary>
    static SKBitmap? Preview(Parts p, int maxEdge)
    {
        // Any failure while decoding a preview, other than out-of-memory, is swallowed so that
        // a broken TIFF still leaves the metafile, and Decode can report the renderer's error.
        try
        {
            if (p.Tiff != null) return DecodeWithWic(p.Tiff);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
        try
        {
            if (p.Wmf != null) return MetafileDecoder.Decode(p.Wmf, maxEdge);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
        return null;
    }

    internal static SKBitmap DecodeWithWic(byte[] data)
    {
        using var ms = new MemoryStream(data, writable: false);
        // OnLoad reads all pixels during Create, so the frame stays usable after the stream is
        // disposed.
        var frame = WpfImaging.BitmapDecoder.Create(ms,
            WpfImaging.BitmapCreateOptions.PreservePixelFormat | WpfImaging.BitmapCreateOptions.IgnoreColorProfile,
            WpfImaging.BitmapCacheOption.OnLoad).Frames[0];
        // Convert to premultiplied BGRA before handing it on.
        var bgra = new WpfImaging.FormatConvertedBitmap(frame, WpfMedia.PixelFormats.Pbgra32, null, 0);
        var bmp = new SKBitmap(new SKImageInfo(bgra.PixelWidth, bgra.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Pbgra32 has the same byte order and premultiplication as Bgra8888/Premul, so pixels copy
        // straight in. Int32Rect.Empty copies the whole frame into a buffer of RowBytes * Height
        // bytes.
        bgra.CopyPixels(System.Windows.Int32Rect.Empty, bmp.GetPixels(), bmp.RowBytes * bmp.Height, bmp.RowBytes);
        return bmp;
    }

    /// <summary>Lines of the first 64 KB, then of the last 64 KB when the file is longer.</summary>
    static IEnumerable<string> Lines(byte[] ps)
    {
        int end = Math.Min(ps.Length, 0x10000);
        foreach (string l in Ascii(0, end)) yield return l;
        // %%BoundingBox sits in the trailer instead when the producer could not know the size up front.
        if (ps.Length > 0x10000)
        {
            // Max keeps the tail from overlapping the head. A 100 000-byte file yields bytes 0 to
            // 65 535 and then 65 536 to the end, rather than re-reading from 34 464.
            int start = Math.Max(0x10000, ps.Length - 0x10000);
            foreach (string l in Ascii(start, ps.Length - start)) yield return l;
        }

        // Latin-1 rather than Ascii: the file may carry binary bytes that must not decode to
        // replacement chars, and ASCII.GetString would replace them.
        IEnumerable<string> Ascii(int from, int len) =>
            System.Text.Encoding.Latin1.GetString(ps, from, len).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <param name="Ps">the embedded PostScript program</param>
    /// <param name="Tiff">the TIFF preview, or null</param>
    /// <param name="Wmf">the WMF preview, or null (DOS wrapper only)</param>
    /// <param name="BBox">BoundingBox in PostScript points</param>
    internal sealed record Parts(byte[] Ps, byte[]? Tiff, byte[]? Wmf, SKRect BBox);
}
