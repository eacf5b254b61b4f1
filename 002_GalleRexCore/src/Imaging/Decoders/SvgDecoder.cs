/*
 * Renders SVG and gzip-compressed SVGZ data into a transparent bitmap with Svg.Skia. Open inflates
 * gzip input, parses it and validates the picture bounds. TargetSize turns those bounds into a
 * pixel size, and Decode draws the scaled picture onto a canvas of that size. The static
 * constructor sets the library's parsing switches process-wide before any file is opened.
 */
using System.IO.Compression;
using GalleRex.Core.Localization;
using Svg;
using Svg.Skia;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>SVG-Rendering mit Svg.Skia. Die Grösse folgt nicht dem SVG-Width/Height,
/// sondern liegt bei 1024–8192 px an der längsten Seite.</summary>
internal static class SvgDecoder
{
    public const int MinEdge = 1024;
    private const int MaxEdge = 8192, MaxBytes = 64_000_000;

    static SvgDecoder()
    {
        // SVG-Dateien sind nicht vertrauenswürdig: keine DTDs und keine externen
        // Entities; externe Bilder und Elemente nur von lokalen Pfaden.
        SvgDocument.DisableDtdProcessing = true;
        SvgDocument.ResolveExternalXmlEntites = ExternalType.None;
        SvgDocument.ResolveExternalImages = ExternalType.Local;
        SvgDocument.ResolveExternalElements = ExternalType.Local;
    }

    public static (int W, int H) ReadInfo(byte[] data)
    {
        using var svg = Open(data, out var rect);
        return TargetSize(rect);
    }

    public static SKBitmap Decode(byte[] data, int maxEdge)
    {
        using var svg = Open(data, out var rect);
        var (w, h) = TargetSize(rect, maxEdge);
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);
        // Scaling comes first and the translation is then applied in SVG units, so the picture
        // bounds land exactly on the bitmap from its origin.
        canvas.Scale((float)w / rect.Width, (float)h / rect.Height);
        canvas.Translate(-rect.Left, -rect.Top);
        canvas.DrawPicture(svg.Picture);
        canvas.Flush();
        return bmp;
    }

    /// <summary>
    /// Clamps the long side to 1024..8192, then caps it by maxEdge when positive, keeping the
    /// aspect ratio. For example, 200x100 becomes 1024x512, or 512x256 with maxEdge 512; each side
    /// is at least 1.
    /// </summary>
    internal static (int W, int H) TargetSize(SKRect rect, int maxEdge = 0)
    {
        double w = rect.Width, h = rect.Height;
        double longSide = Math.Max(w, h);
        double target = Math.Clamp(longSide, MinEdge, MaxEdge);
        if (maxEdge > 0) target = Math.Min(target, maxEdge);
        double scale = target / longSide;
        return (Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale)));
    }

    private static SKSvg Open(byte[] data, out SKRect rect)
    {
        bool gz = IsGzip(data);
        var svg = new SKSvg();
        try
        {
            // Gzip input is recognised by its two leading magic bytes, not by file extension. A
            // damaged stream is reported like any other broken SVG.
            if (gz && Gunzip(data) is { } inflated) data = inflated;
            using var ms = new MemoryStream(data, false);
            SKPicture picture = svg.Load(ms)
                ?? throw new ImageLoadException(L.T("SVG-Datei beschädigt oder leer."));
            rect = picture.CullRect;
            // The negated comparisons also reject NaN sizes.
            if (!(rect.Width > 0) || !(rect.Height > 0) || float.IsNaN(rect.Width) || float.IsInfinity(rect.Width) || float.IsInfinity(rect.Height))
                throw new ImageLoadException(L.T("Die SVG-Datei hat keine gültige Grösse."));
            // On success the caller owns and disposes the SKSvg. The catch clauses below dispose
            // it before rethrowing and turn parser errors into ImageLoadException.
            return svg;
        }
        catch (ImageLoadException) { svg.Dispose(); throw; }
        catch (Exception ex) when (ex is System.Xml.XmlException or FormatException or NullReferenceException or InvalidDataException or NotSupportedException)
        { svg.Dispose(); throw new ImageLoadException(L.T("SVG-Datei beschädigt oder leer."), ex); }
    }

    private static bool IsGzip(byte[] d) => d.Length >= 2 && d[0] == 0x1f && d[1] == 0x8b;

    private static byte[] Gunzip(byte[] d)
    {
        using var gz = new GZipStream(new MemoryStream(d), CompressionMode.Decompress);
        using var outp = new MemoryStream();
        byte[] buf = new byte[81920];
        int n;
        while ((n = gz.Read(buf, 0, buf.Length)) > 0)
        {
            outp.Write(buf, 0, n);
            // The cap is checked after each chunk, so output may pass 64,000,000 bytes by up to
            // one buffer before the exception.
            if (outp.Length > MaxBytes) throw new ImageLoadException(L.T("SVG-Datei ist zu gross."));
        }
        return outp.ToArray();
    }
}
