/*
 * Dispatches header reads and full decodes for the extensions listed in Handles to format-specific
 * decoders, chosen by file extension only. ReadHeader reads as little as each format needs, and
 * Load reads the whole file. LoadPage routes pages above 0 to IllustratorFile. The DDS pair
 * answers null when a file is not an uncompressed DDS, meaning these decoders do not handle it.
 * Empty files are rejected before any decoder runs, and every decode runs inside Guard, which
 * turns memory and parsing exceptions into ImageLoadException with a user-facing message.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>
/// Custom-Decoder für Formate, die Windows nicht kann: TGA, PCX, PSD/PSB, WMF, EMF,
/// CUR, CDR (Vorschau), SVG/SVGZ, EPS, AI sowie unkomprimiertes DDS.
/// </summary>
internal static class CustomFormats
{
    /// <summary>Wie viele Bytes für den Kopf (Metadaten) gelesen werden.</summary>
    private const int HeaderBytes = 1_048_576;

    /// <summary>
    /// Decides by extension alone; .dds is absent here and is reached only through TryDdsHeader and
    /// TryDdsLoad.
    /// </summary>
    public static bool Handles(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is
            ".tga" or ".pcx" or ".psd" or ".psb" or ".wmf" or ".emf" or ".cur"
            or ".cdr" or ".svg" or ".eps" or ".svgz" or ".epsf" or ".epsi" or ".ai";

    /// <summary>Kopf: gezielter Read, keine Voll-Pixel.
    /// CUR/CDR über den Skia-Codec.</summary>
    public static ImageHeader ReadHeader(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        long fileSize = new FileInfo(path).Length;
        // Explizit leer → eigene verständliche Meldung; sonst würde ein leerer
        // Header-Leseversuch als generisches "Format nicht erkannt" scheitern.
        if (fileSize == 0) throw new ImageLoadException(L.T("Datei ist leer."), null);
        // Größe und Alpha aus dem jeweiligen Decoder.
        if (ext == ".cdr")
            return Guard(() =>
            {
                // Size and alpha come from the embedded preview image, not the drawing itself, and
                // the origin is always reported as top-left.
                using var codec = SKCodec.Create(new SKMemoryStream(CorelPreview.Extract(path)))
                    ?? throw new ImageLoadException(L.T("Das Vorschaubild der CorelDRAW-Datei ist beschädigt."), null);
                return new ImageHeader(codec.Info.Width, codec.Info.Height, SupportedFormats.FormatName(path), fileSize,
                                       SKEncodedOrigin.TopLeft, codec.Info.AlphaType != SKAlphaType.Opaque);
            });
        if (ext == ".ai")
            return Guard(() => IllustratorFile.ReadHeader(path, fileSize));
        if (ext is ".eps" or ".epsf" or ".epsi")
            return Guard(() =>
            {
                var (w, h) = EpsDecoder.ReadInfo(PostScriptBytes(path));
                return new ImageHeader(w, h, SupportedFormats.FormatName(path), fileSize,
                                       SKEncodedOrigin.TopLeft, false);
            });
        if (ext is ".svg" or ".svgz")
            return Guard(() =>
            {
                var (w, h) = SvgDecoder.ReadInfo(File.ReadAllBytes(path));
                return new ImageHeader(w, h, SupportedFormats.FormatName(path), fileSize,
                                       SKEncodedOrigin.TopLeft, true);
            });
        return Guard(() =>
        {
            // Metafiles and cursors are read whole, while the raster formats are read only up to
            // the first 1 MiB, which must hold their header.
            var data = ext is ".wmf" or ".emf" or ".cur" ? File.ReadAllBytes(path) : ReadStart(path, HeaderBytes);
            if (ext == ".cur")
            {
                // Cursors always report alpha as present.
                using var codec = CursorCodec(data);
                return new ImageHeader(codec.Info.Width, codec.Info.Height, "CUR", fileSize,
                                       SKEncodedOrigin.TopLeft, true);
            }
            // Extensions not matched above, which among the handled ones are .wmf and .emf, fall
            // through to MetafileDecoder.
            var (w, h, a) = ext switch
            {
                ".tga" => TgaDecoder.ReadInfo(data),
                ".pcx" => PcxDecoder.ReadInfo(data),
                ".psd" or ".psb" => PsdDecoder.ReadInfo(data),
                _ => MetafileDecoder.ReadInfo(data),
            };
            return new ImageHeader(w, h, SupportedFormats.FormatName(path), fileSize, SKEncodedOrigin.TopLeft, a);
        });
    }

    /// <summary>Vollpixel: komplette Datei, eigener Decoder. Meldung nur Bedien-Sätze.</summary>
    public static SKBitmap Load(string path, int maxEdge)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // CDR and AI are read by their own helpers, so emptiness is checked on the file length
        // first.
        if (ext == ".cdr")
        {
            if (new FileInfo(path).Length == 0) throw new ImageLoadException(L.T("Datei ist leer."), null);
            return Guard(() => DecodeCorel(path));
        }
        if (ext == ".ai")
        {
            if (new FileInfo(path).Length == 0) throw new ImageLoadException(L.T("Datei ist leer."), null);
            return Guard(() => IllustratorFile.Load(path, maxEdge, 0));
        }
        if (ext is ".eps" or ".epsf" or ".epsi")
            return Guard(() => EpsDecoder.Decode(PostScriptBytes(path), maxEdge));
        // The remaining formats are read fully once; EPS checks emptiness inside PostScriptBytes
        // instead.
        var data = File.ReadAllBytes(path);
        if (data.Length == 0) throw new ImageLoadException(L.T("Datei ist leer."), null);
        // maxEdge goes only to the vector paths; the raster decoders always return full
        // resolution.
        return Guard(() => ext switch
        {
            ".tga" => TgaDecoder.Decode(data),
            ".pcx" => PcxDecoder.Decode(data),
            ".psd" or ".psb" => PsdDecoder.Decode(data),
            ".cur" => DecodeCursor(data),
            ".svg" or ".svgz" => SvgDecoder.Decode(data, maxEdge), // Maximalgröße nur für Vektor
            _ => MetafileDecoder.Decode(data, maxEdge),
        });
    }

    /// <summary>Seitenweise Dekodierung. Nur Illustrator hat Seiten.</summary>
    public static SKBitmap LoadPage(string path, int page, int maxEdge)
    {
        // Page 0 and negative pages mean the default image and go through Load for every format.
        if (page <= 0) return Load(path, maxEdge);
        // Any other page of a non-AI file is reported as a missing page.
        if (!Path.GetExtension(path).Equals(".ai", StringComparison.OrdinalIgnoreCase))
            throw new ImageLoadException(L.T("Diese Seite gibt es nicht."), null);
        return Guard(() => IllustratorFile.Load(path, maxEdge, page));
    }

    /// <summary>
    /// DDS (unkomprimiert) — SkiaSharp liest kein DDS, daher eigener Zweig.
    /// Liefert null, wenn das Format gar nicht zuständig ist (z. B. DXT).
    /// </summary>
    public static ImageHeader? TryDdsHeader(string path)
    {
        if (!Path.GetExtension(path).Equals(".dds", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            // Only the first 128 bytes are read for detection and size. Any failure, including I/O
            // errors, yields null.
            var head = ReadStart(path, 128);
            if (!DdsDecoder.IsUncompressed(head)) return null;
            var (w, h, a) = DdsDecoder.ReadInfo(head);
            return new ImageHeader(w, h, "DDS", new FileInfo(path).Length, SKEncodedOrigin.TopLeft, a, 1);
        }
        catch (Exception) { return null; } // nicht erkennbar → nicht zuständig
    }

    /// <summary>DDS vollständig (unkomprimiert); null = nicht zuständig.</summary>
    public static SKBitmap? TryDdsLoad(string path)
    {
        if (!Path.GetExtension(path).Equals(".dds", StringComparison.OrdinalIgnoreCase)) return null;
        var data = File.ReadAllBytes(path);
        // Compressed DDS returns null before any decoding, which is the answer for a format these
        // decoders do not handle.
        if (!DdsDecoder.IsUncompressed(data)) return null;
        // Dekodierfehler → ImageLoadException wie bei allen Decodern.
        return Guard(() => DdsDecoder.Decode(data));
    }

    private static byte[] PostScriptBytes(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length == 0) throw new ImageLoadException(L.T("Datei ist leer."), null);
        // Files with a PostScript extension but no PostScript content get their own message
        // instead of a generic decode failure.
        if (!EpsDecoder.IsPostScript(data))
            throw new ImageLoadException(L.T("Keine PostScript-Datei."), null);
        return data;
    }

    /// <summary>
    /// CDR: eingebettete Vorschau (ZIP-Eintrag bzw. RIFF-'DISP'), als RGBA
    /// (premultipliziert) kopiert; klappt die Kopie nicht, wird sie gezeichnet.
    /// </summary>
    private static SKBitmap DecodeCorel(string path)
    {
        using var source = SKBitmap.Decode(CorelPreview.Extract(path))
            ?? throw new ImageLoadException(L.T("Das Vorschaubild der CorelDRAW-Datei ist beschädigt."), null);
        // The result is always RGBA 8888 premultiplied, whatever the preview's own colour type.
        var result = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        // When the converting copy is not supported, the blank target is filled by drawing the
        // source at 0,0 with nearest sampling, so no resampling blur is added.
        if (!source.CopyTo(result, SKColorType.Rgba8888))
        {
            using var canvas = new SKCanvas(result);
            using var src = SKImage.FromBitmap(source);
            canvas.DrawImage(src, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
        }
        return result;
    }

    /// <summary>Windows-CUR als ICO dekodieren (Typfeld 2 → 1).</summary>
    private static SKCodec CursorCodec(byte[] d)
    {
        // Requires a zero reserved word and a type field whose low byte is 2.
        if (d.Length < 6 || d[0] != 0 || d[1] != 0 || d[2] != 2)
            throw new ImageLoadException(L.T("Kein gültiger Mauszeiger (CUR)."), null);
        // A clone is patched so the caller's array keeps its original bytes; setting the type to 1
        // lets the codec read the data as an icon.
        var ico = (byte[])d.Clone();
        ico[2] = 1;
        // CreateCopy gives Skia its own buffer, so the codec does not depend on the clone's
        // lifetime.
        return SKCodec.Create(SKData.CreateCopy(ico))
            ?? throw new ImageLoadException(L.T("Mauszeiger beschädigt."), null);
    }

    private static SKBitmap DecodeCursor(byte[] d)
    {
        using var codec = CursorCodec(d);
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var bmp = new SKBitmap(info);
        // IncompleteInput still returns the bitmap, with whatever rows the codec managed to fill.
        var r = codec.GetPixels(info, bmp.GetPixels());
        if (r is not SKCodecResult.Success and not SKCodecResult.IncompleteInput)
        { bmp.Dispose(); throw new ImageLoadException(L.F("Dekodierung fehlgeschlagen ({0}).", r), null); }
        return bmp;
    }

    private static byte[] ReadStart(string path, int max)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Files shorter than max are read whole; ReadExactly throws if fewer bytes arrive than the
        // length promised.
        var buf = new byte[(int)Math.Min(max, fs.Length)];
        fs.ReadExactly(buf);
        return buf;
    }

    private static T Guard<T>(Func<T> f)
    {
        // Exception types not listed, such as I/O errors, are not caught and reach the caller
        // unwrapped.
        try { return f(); }
        catch (ImageLoadException) { throw; }
        catch (OutOfMemoryException ex) { throw new ImageLoadException(L.T("Zu wenig Speicher für dieses Bild."), ex); }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or OverflowException or InvalidOperationException)
        { throw new ImageLoadException(L.T("Datei beschädigt oder Format nicht erkannt."), ex); }
    }
}
