/*
 * Writes pictures into a PDF, one page each, through Skia's PDF backend. A4 pages take the picture
 * centred inside the margin, shrunk to fit but never enlarged beyond its screen size (96 pixels per
 * inch); ImageSize pages are the picture at that size plus the margin. Pictures are laid onto white
 * first, so the backend may store them as JPEG of the given quality.
 */
using SkiaSharp;

namespace GalleRex.Core.Capture;

public static class PdfWriter
{
    private const float A4Short = 595.28f, A4Long = 841.89f;
    /// <summary>PDF points per screen pixel (72 / 96).</summary>
    private const float PointsPerPixel = 0.75f;

    /// <summary>The PDF file's bytes; <paramref name="quality"/> (1–100) and <paramref name="margin"/> in points.</summary>
    public static byte[] Create(IEnumerable<SKBitmap> images, PdfPageSize size, int quality, float margin, string title)
    {
        using var stream = new MemoryStream();
        var metadata = new SKDocumentPdfMetadata(quality)
        {
            Title = title,
            Creator = "GalleRex",
            Creation = DateTime.Now,
            Modified = DateTime.Now,
        };
        using (var document = SKDocument.CreatePdf(stream, metadata))
        {
            foreach (var bmp in images)
            {
                float w = bmp.Width * PointsPerPixel, h = bmp.Height * PointsPerPixel;
                bool landscape = size == PdfPageSize.A4Landscape || (size == PdfPageSize.A4Auto && bmp.Width > bmp.Height);
                var (pageW, pageH) = size == PdfPageSize.ImageSize ? (w + 2 * margin, h + 2 * margin)
                    : landscape ? (A4Long, A4Short) : (A4Short, A4Long);
                float scale = Math.Min(1f, Math.Min((pageW - 2 * margin) / w, (pageH - 2 * margin) / h));
                var rect = SKRect.Create((pageW - w * scale) / 2, (pageH - h * scale) / 2, w * scale, h * scale);

                var canvas = document.BeginPage(pageW, pageH);
                using (var flat = Opaque(bmp))
                using (var image = SKImage.FromBitmap(flat))
                    canvas.DrawImage(image, rect, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                document.EndPage();
            }
            document.Close();
        }
        return stream.ToArray();
    }

    private static SKBitmap Opaque(SKBitmap src)
    {
        var dst = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(src, 0, 0, SKSamplingOptions.Default);
        return dst;
    }
}
