using System;
using System.Collections.Generic;
using SkiaSharp;

namespace GalleRex.Core.Capture;

/// <summary>Renders the annotation layer over a base image (= unmodified capture) into a target bitmap.</summary>
public static class AnnotationRenderer
{
    public static SKBitmap Render(SKBitmap baseImage, IEnumerable<Annotation> annotations)
    {
        var target = new SKBitmap(new SKImageInfo(baseImage.Width, baseImage.Height, SKColorType.Bgra8888,
            baseImage.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Premul : baseImage.AlphaType));
        RenderInto(target, baseImage, annotations);
        return target;
    }

    /// <summary>Composites the base image + annotations into a caller-provided target (same size).
    /// Used to keep one long-lived preview bitmap and overwrite it on each change, instead of allocating
    /// a new bitmap (~8 MB+ at 1080p) on every keystroke.</summary>
    public static void RenderInto(SKBitmap target, SKBitmap baseImage, IEnumerable<Annotation> annotations)
    {
        if (target.Width != baseImage.Width || target.Height != baseImage.Height)
            throw new ArgumentException(GalleRex.Core.Localization.L.T("Grösse stimmt nicht überein."), nameof(target));
        using var canvas = new SKCanvas(target);
        canvas.Clear(SKColors.Transparent);
        using (var snapshot = SKImage.FromBitmap(baseImage))
            canvas.DrawImage(snapshot, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest));

        // Each annotation may read `current` - ObscureAnnotation does
        // SKImage.FromPixelCopy(current.PeekPixels()) to read the pixels underneath it
        // for the blur/pixelate effect, which is why Annotation.Draw takes the bitmap.
        // ObscureAnnotation reads that snapshot of `current` synchronously during its own
        // Draw, so recorded draws are flushed before each annotation is drawn -
        // otherwise every obscure region would sample the bare base image
        // rather than the result of the annotations already drawn before it.
        foreach (var a in annotations)
        {
            canvas.Flush();
            a.Draw(canvas, target);
        }
        canvas.Flush();
    }

    /// <summary>Topmost (= last in the list) annotation that lies under the point.</summary>
    public static Annotation? HitTest(IReadOnlyList<Annotation> annotations, SKPoint p, float tolerance)
    {
        for (int i = annotations.Count - 1; i >= 0; i--)
            if (annotations[i].HitTest(p, tolerance)) return annotations[i];
        return null;
    }
}
