// PLACEHOLDER: replaced by the Windows.Data.Pdf interop.
using SkiaSharp;
namespace GalleRex.Core.Imaging.Decoders;
internal static partial class PdfRenderer
{
    public static (double W, double H, int Pages) Info(string path, int page) => throw new ImageLoadException("PDF");
    public static SKBitmap Render(string path, int width, int height, int page) => throw new ImageLoadException("PDF");
}
