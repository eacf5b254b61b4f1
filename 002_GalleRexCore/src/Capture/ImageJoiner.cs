/*
 * Joins several pictures into one, side by side or one below the other, with a gap between them on
 * a background colour. Pictures narrower (lower) than the widest (highest) sit at the start, centre
 * or end of the cross axis, or are all scaled to the largest cross size first.
 */
using SkiaSharp;

namespace GalleRex.Core.Capture;

public static class ImageJoiner
{
    /// <summary>Joins the pictures in the given order; <paramref name="matchSize"/> scales them to the same height (horizontal) or width (vertical).</summary>
    public static SKBitmap Join(IReadOnlyList<SKBitmap> images, JoinDirection direction, int gap, SKColor background,
        JoinAlign align, bool matchSize)
    {
        bool horizontal = direction == JoinDirection.Horizontal;
        int Cross(int w, int h) => horizontal ? h : w;
        int cross = images.Max(b => Cross(b.Width, b.Height));
        // Each picture's size in the result: along the axis, and across it.
        var sizes = images.Select(b =>
        {
            int c = Cross(b.Width, b.Height), along = horizontal ? b.Width : b.Height;
            return matchSize && c != cross ? ((int)Math.Round((double)along * cross / c), cross) : (along, c);
        }).ToList();
        int length = sizes.Sum(s => s.Item1) + gap * (images.Count - 1);

        var dst = new SKBitmap(new SKImageInfo(horizontal ? length : cross, horizontal ? cross : length,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dst);
        canvas.Clear(background);
        int pos = 0;
        for (int i = 0; i < images.Count; i++)
        {
            var (along, c) = sizes[i];
            int offset = align switch { JoinAlign.Center => (cross - c) / 2, JoinAlign.End => cross - c, _ => 0 };
            var rect = horizontal ? SKRect.Create(pos, offset, along, c) : SKRect.Create(offset, pos, c, along);
            using var image = SKImage.FromBitmap(images[i]);
            // Linear filtering leaves a picture drawn at its own size pixel for pixel.
            canvas.DrawImage(image, rect, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            pos += along + gap;
        }
        return dst;
    }
}
