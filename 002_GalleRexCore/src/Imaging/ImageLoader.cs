/*
 * The one entry for reading pictures. The formats Skia lacks go to CustomFormats (and DDS to its
 * own branch), the rest to Skia's codecs with the EXIF orientation applied, and what Skia cannot
 * read either (TIFF variants, HEIC, AVIF, JPEG XL/XR, raw) to the Windows codecs. Every bitmap is
 * handed on as premultiplied Bgra8888, the layout ImageEncoder and the App read, and shrunk to
 * maxEdge when one is given.
 */
using GalleRex.Core.Imaging.Decoders;
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging;

public static class ImageLoader
{
    public static SKBitmap Load(string path, int maxEdge = 0, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var bmp = CustomFormats.Handles(path) ? CustomFormats.Load(path, maxEdge)
            : CustomFormats.TryDdsLoad(path) ?? Decode(path);
        ct.ThrowIfCancellationRequested();
        return Normalize(bmp, maxEdge);
    }

    /// <summary>One page of a multi-page file; page 0 is the picture Load reads.</summary>
    public static SKBitmap LoadPage(string path, int page, int maxEdge) =>
        page <= 0 ? Load(path, maxEdge) : Normalize(CustomFormats.LoadPage(path, page, maxEdge), maxEdge);

    public static ImageHeader ReadHeader(string path)
    {
        if (CustomFormats.Handles(path)) return CustomFormats.ReadHeader(path);
        if (CustomFormats.TryDdsHeader(path) is { } dds) return dds;
        long size = new FileInfo(path).Length;
        if (size == 0) throw new ImageLoadException(L.T("Datei ist leer."));
        using (var stream = File.OpenRead(path))
        using (var codec = SKCodec.Create(stream))
        {
            if (codec != null)
                return new ImageHeader(codec.Info.Width, codec.Info.Height, SupportedFormats.FormatName(path), size,
                    codec.EncodedOrigin, codec.Info.AlphaType != SKAlphaType.Opaque, AnimationDecoder.FrameCount(path));
        }
        using var bmp = DecodeWithWindows(path, File.ReadAllBytes(path));
        return new ImageHeader(bmp.Width, bmp.Height, SupportedFormats.FormatName(path), size,
            hasAlpha: !ImageOps.IsFullyOpaque(bmp));
    }

    private static SKBitmap Decode(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length == 0) throw new ImageLoadException(L.T("Datei ist leer."));
        using var codec = SKCodec.Create(new SKMemoryStream(data));
        if (codec == null) return DecodeWithWindows(path, data);
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888,
            codec.Info.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul);
        var bmp = new SKBitmap(info);
        var r = codec.GetPixels(info, bmp.GetPixels());
        if (r is not SKCodecResult.Success and not SKCodecResult.IncompleteInput)
        { bmp.Dispose(); throw new ImageLoadException(L.F("Dekodierung fehlgeschlagen ({0}).", r)); }
        var upright = Orientation.Apply(bmp, codec.EncodedOrigin);
        if (!ReferenceEquals(upright, bmp)) bmp.Dispose();
        return upright;
    }

    private static SKBitmap DecodeWithWindows(string path, byte[] data)
    {
        try { return EpsDecoder.DecodeWithWic(data); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            var hint = SupportedFormats.CodecHint(path);
            throw new ImageLoadException(hint == null
                ? L.T("Datei beschädigt oder Format nicht erkannt.")
                : L.F("Für dieses Format fehlt Windows eine Erweiterung: {0}.", hint), ex);
        }
    }

    /// <summary>Premultiplied Bgra8888, at most maxEdge on the longer side.</summary>
    private static SKBitmap Normalize(SKBitmap bmp, int maxEdge)
    {
        if (bmp.ColorType != SKColorType.Bgra8888)
        {
            var bgra = new SKBitmap(new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bgra)) { canvas.Clear(SKColors.Transparent); canvas.DrawBitmap(bmp, 0, 0, SKSamplingOptions.Default); }
            bmp.Dispose();
            bmp = bgra;
        }
        int longer = Math.Max(bmp.Width, bmp.Height);
        if (maxEdge <= 0 || longer <= maxEdge) return bmp;
        using (bmp)
            return ImageOps.Resize(bmp, Math.Max(1, bmp.Width * maxEdge / longer), Math.Max(1, bmp.Height * maxEdge / longer));
    }
}
