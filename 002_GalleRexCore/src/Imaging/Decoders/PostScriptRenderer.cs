/*
 * PLACEHOLDER: replaced by the in-house PostScript renderer.
 */
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

internal static class PostScriptRenderer
{
    public static SKBitmap Render(byte[] ps, SKRect bbox, int width, int height) =>
        throw new PostScriptUnsupportedException("PostScript");
}
