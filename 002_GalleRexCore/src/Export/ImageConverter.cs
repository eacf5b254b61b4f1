/*
 * Converts single image files between formats. ConvertFile resolves a target path that avoids the
 * source itself, existing files and names already reserved by the batch. It then loads the image,
 * optionally limits its longest edge, and encodes it. JPEG, PNG and WebP go through ImageEncoder;
 * BMP and TIFF go through WPF encoders. The bytes are written via a temporary file and a
 * non-overwriting move, and the outcome is reported as a FileOpResult instead of an exception.
 */
using System.IO;
using GalleRex.Core.Files;
using GalleRex.Core.Imaging;
using SkiaSharp;

namespace GalleRex.Core.Export;

public sealed class ConvertOptions
{
    public ConvertFormat Format { get; set; }
    public int Quality { get; set; } = 90;
    /// <summary>Hintergrund für JPEG und alpha-bereinigte BMP/TIFF.</summary>
    public SKColor Background { get; set; } = SKColors.White;
    /// <summary>0 = nicht skalieren; sonst längste Kante auf diesen Wert begrenzen.</summary>
    public int MaxEdge { get; set; }
    public string? TargetFolder { get; set; }
    /// <summary>
    /// Only Skip is tested. A clash with another file is then skipped; any other value makes
    /// ConvertFile pick a unique name.
    /// </summary>
    public ConvertConflict Conflict { get; set; }
}

public static class ImageConverter
{
    public static string Extension(ConvertFormat f) => f switch
    {
        ConvertFormat.Jpeg => ".jpg",
        ConvertFormat.Png => ".png",
        ConvertFormat.Webp or ConvertFormat.WebpLossless => ".webp",
        ConvertFormat.Bmp => ".bmp",
        _ => ".tif",
    };

    /// <summary>
    /// Only JPEG and lossy WebP read ConvertOptions.Quality.
    /// </summary>
    public static bool UsesQuality(ConvertFormat f) => f is ConvertFormat.Jpeg or ConvertFormat.Webp;

    /// <summary>Zielpfad der Konvertierung (Ordner-Override/Quellordner + neue Endung).</summary>
    public static string TargetPath(string source, ConvertOptions o) =>
        Path.Combine(o.TargetFolder ?? Path.GetDirectoryName(source)!,
            Path.GetFileNameWithoutExtension(source) + Extension(o.Format));

    /// <summary>
    /// Per-file problems never escape: cancellation and every other exception become a Cancelled or
    /// Failed result, so a batch can continue. reserved lets a batch claim names before the files
    /// exist.
    /// </summary>
    public static FileOpResult ConvertFile(string source, ConvertOptions o, ISet<string>? reserved = null, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // Full path form makes the comparisons with the source and with reserved entries work
            // on one normalized spelling.
            string dest = Path.GetFullPath(TargetPath(source, o));
            bool taken(string p) => File.Exists(p) || (reserved?.Contains(p) ?? false);
            // A target equal to the source, e.g. converting photo.png to PNG, always gets a new
            // unique name, even under Skip, so the source is never overwritten.
            if (FileNaming.SamePath(dest, source) || taken(dest))
            {
                if (o.Conflict == ConvertConflict.Skip && !FileNaming.SamePath(dest, source))
                    return new FileOpResult(source, dest, FileOpStatus.Skipped, Localization.L.T("Datei existiert bereits"));
                dest = FileNaming.UniquePath(dest, p => taken(p) || FileNaming.SamePath(p, source));
            }
            // Claims the name before writing, so a later file in the same batch with the same base
            // name picks another one.
            reserved?.Add(dest); // Batch: noch nicht geschriebene Ziele mitzählen

            byte[] data;
            using (SKBitmap src = ImageLoader.Load(source, ct: ct))
            {
                // The resize is tracked apart from src, so the using block disposes src and only
                // the resize is disposed here.
                SKBitmap? resized = null;
                try
                {
                    SKBitmap bmp = src;
                    int max = Math.Max(src.Width, src.Height);
                    // Shrinks only when the longest edge exceeds MaxEdge, keeping the ratio:
                    // 6000×4000 with MaxEdge 2000 gives s = 1/3 and 2000×1333.
                    if (o.MaxEdge > 0 && max > o.MaxEdge)
                    {
                        double s = (double)o.MaxEdge / max;
                        bmp = resized = ImageOps.Resize(src, Math.Max(1, (int)Math.Round(src.Width * s)), Math.Max(1, (int)Math.Round(src.Height * s)));
                    }
                    ct.ThrowIfCancellationRequested();
                    data = Encode(bmp, o);
                }
                finally { resized?.Dispose(); }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Writes to a temporary sibling and moves without overwriting. If a file appeared at
            // dest in the meantime, the move fails, the temporary file is deleted and the error
            // becomes a Failed result.
            string tmp = dest + ".sollavo-tmp";
            File.WriteAllBytes(tmp, data);
            try
            {
                File.Move(tmp, dest, overwrite: false);
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
                throw;
            }
            return new FileOpResult(source, dest, FileOpStatus.Done);
        }
        catch (OperationCanceledException)
        {
            return new FileOpResult(source, null, FileOpStatus.Cancelled);
        }
        catch (Exception ex)
        {
            return new FileOpResult(source, null, FileOpStatus.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Kodiert das Bild ins Zielformat. JPEG/WebP/PNG nutzen den ExportEngine-Codec;
    /// BMP/TIFF gehen über WIC (flachgelegt, falls alpha und nicht unterstützt).
    /// </summary>
    public static unsafe byte[] Encode(SKBitmap bmp, ConvertOptions o)
    {
        // JPEG lays transparency onto Background; PNG and lossless WebP pass 100 because no
        // quality applies to them.
        switch (o.Format)
        {
            case ConvertFormat.Jpeg:
                return ImageEncoder.Encode(bmp, OutputFormat.Jpeg, o.Quality, false, o.Background);
            case ConvertFormat.Png:
                return ImageEncoder.Encode(bmp, OutputFormat.Png, 100, true, o.Background);
            case ConvertFormat.Webp:
                return ImageEncoder.Encode(bmp, OutputFormat.WebpLossy, o.Quality, true, o.Background);
            case ConvertFormat.WebpLossless:
                return ImageEncoder.Encode(bmp, OutputFormat.WebpLossless, 100, true, o.Background);
        }
        return EncodeWithWic(bmp, o);
    }

    /// <summary>Own method, so that JPEG/PNG/WebP run where the WPF assemblies are absent.</summary>
    private static unsafe byte[] EncodeWithWic(SKBitmap bmp, ConvertOptions o)
    {
        // BMP/TIFF über WIC
        bool opaqueOut = o.Format == ConvertFormat.Bmp || ImageOps.IsFullyOpaque(bmp);
        using SKBitmap? flat = opaqueOut && !ImageOps.IsFullyOpaque(bmp)
            ? ImageOps.Flatten(bmp, o.Background) : null;
        // BMP output is always opaque, and TIFF only when the input is. A transparent input bound
        // for BMP is first flattened onto Background, and using disposes that flat copy.
        SKBitmap src = flat ?? bmp;

        // Opaque output is read as Bgra8888 with opaque alpha to match WPF Bgr32, whose fourth
        // byte is ignored; otherwise unpremultiplied alpha matches WPF Bgra32. Bgra8888 takes 4
        // bytes per pixel, e.g. rowBytes 4000 for width 1000.
        var info = new SKImageInfo(src.Width, src.Height, SKColorType.Bgra8888,
            opaqueOut ? SKAlphaType.Opaque : SKAlphaType.Unpremul);
        int rowBytes = info.RowBytes;
        byte[] pixels = new byte[rowBytes * info.Height];
        // The array is pinned so Skia can write the converted pixels straight into it.
        fixed (byte* p = pixels)
            if (!src.PeekPixels().ReadPixels(info, (IntPtr)p, rowBytes))
                throw new InvalidOperationException(Localization.L.T("Kodierung fehlgeschlagen."));

        // 96 DPI maps one pixel to one WPF device-independent unit.
        var wb = System.Windows.Media.Imaging.BitmapSource.Create(info.Width, info.Height, 96, 96,
            opaqueOut ? System.Windows.Media.PixelFormats.Bgr32 : System.Windows.Media.PixelFormats.Bgra32,
            null, pixels, rowBytes);
        // TIFF uses lossless Zip compression; BMP gets no options here.
        System.Windows.Media.Imaging.BitmapEncoder enc = o.Format == ConvertFormat.Bmp
            ? new System.Windows.Media.Imaging.BmpBitmapEncoder()
            : new System.Windows.Media.Imaging.TiffBitmapEncoder { Compression = System.Windows.Media.Imaging.TiffCompressOption.Zip };
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(wb));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
