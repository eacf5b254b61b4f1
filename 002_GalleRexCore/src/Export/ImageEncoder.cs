/*
 * Turns a bitmap into the bytes of a PNG, JPEG or WebP file without changing the bitmap passed in.
 * When the image has transparent pixels but the target format cannot keep them, or the caller does
 * not want them kept, Encode first composites a temporary copy onto a background colour. It
 * encodes that copy and disposes of it afterwards. ParseColor supplies that background colour from
 * a hex string.
 */
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;
using SkiaSharp;
using L = GalleRex.Core.Localization.L;

namespace GalleRex.Core.Export
{
    /// <summary>Kodiert eine SKBitmap in die Zielformate (plattformunabhängig).</summary>
    public static class ImageEncoder
    {
        /// <summary>
        /// Null, blank or unparsable input falls back to white, so a background colour is available
        /// even when none is configured.
        /// </summary>
        public static SKColor ParseColor(string? hex) =>
            string.IsNullOrWhiteSpace(hex) || !SKColor.TryParse(hex, out var c) ? SKColors.White : c;

        /// <summary>Kodiert mit fester Qualität.</summary>
        public static byte[] Encode(SKBitmap bmp, OutputFormat format, int quality, bool keepTransparency, SKColor background)
        {
            // Opacity decides two things: whether flattening is needed, and which alpha type the
            // pixmap declares.
            bool opaque = ImageOps.IsFullyOpaque(bmp);
            SKBitmap? work = null;
            try
            {
                var src = bmp;
                // JPEG/verworfene Transparenz → vollflächig auf den Hintergrund legen.
                if (!opaque && (format == OutputFormat.Jpeg || !keepTransparency))
                {
                    // JPEG cannot store alpha, so it is flattened even when keepTransparency is
                    // true; after flattening the pixels count as opaque.
                    work = ImageOps.Flatten(bmp, background);
                    src = work;
                    opaque = true;
                }

                var info = src.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(opaque ? SKAlphaType.Opaque : SKAlphaType.Premul);
                // The pixmap points at src's pixel memory, so the flattened copy may only be
                // disposed after encoding, which is why that happens in finally.
                using var pixmap = new SKPixmap(info, src.GetPixels(), src.RowBytes);
                // The quality value is clamped to 1–100 (0 becomes 1, 150 becomes 100) and is used
                // only by JPEG and lossy WebP; PNG uses all filters at level 9, and lossless WebP
                // uses a fixed 90.
                SKData data = format switch
                {
                    OutputFormat.Png => pixmap.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.AllFilters, 9)),
                    OutputFormat.Jpeg => pixmap.Encode(new SKJpegEncoderOptions(Math.Clamp(quality, 1, 100), SKJpegEncoderDownsample.Downsample420, SKJpegEncoderAlphaOption.Ignore)),
                    OutputFormat.WebpLossy => pixmap.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossy, Math.Clamp(quality, 1, 100))),
                    OutputFormat.WebpLossless => pixmap.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 90)),
                    _ => throw new ArgumentOutOfRangeException(nameof(format)),
                };
                using (data)
                {
                    // A null result from the encoder becomes an exception rather than an empty
                    // array.
                    return data?.ToArray()
                        ?? throw new InvalidOperationException(L.T("Kodierung fehlgeschlagen."));
                }
            }
            finally
            {
                work?.Dispose();
            }
        }
    }
}
