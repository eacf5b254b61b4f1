/*
 * A rectangle in physical screen pixels, as the capture code measures windows, monitors and areas.
 */
namespace GalleRex.Core.Capture;

public record struct PixelRect(int X, int Y, int Width, int Height)
{
    public readonly int Right => X + Width;
    public readonly int Bottom => Y + Height;
    public readonly bool IsEmpty => Width <= 0 || Height <= 0;

    public readonly bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>The overlap of both rectangles; empty when they do not meet.</summary>
    public readonly PixelRect Intersect(PixelRect other)
    {
        int l = Math.Max(X, other.X), t = Math.Max(Y, other.Y);
        int r = Math.Min(Right, other.Right), b = Math.Min(Bottom, other.Bottom);
        return r > l && b > t ? new PixelRect(l, t, r - l, b - t) : default;
    }
}
