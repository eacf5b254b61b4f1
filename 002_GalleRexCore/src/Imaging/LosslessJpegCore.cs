/*
 * Models lossless JPEG check results and crop geometry, and represents the eight rotate/flip
 * combinations as a D4 value: transpose, then horizontal flip, then vertical flip. Map moves a
 * pixel coordinate through that sequence, and Then finds the single combination equal to applying
 * two of them in turn.
 */
namespace GalleRex.Core.Imaging;

public sealed record LosslessCheck(bool Supported, string Reason, bool Perfect, int NewWidth, int NewHeight, int TrimmedPixels);

public readonly record struct PixelBox(int X, int Y, int Width, int Height)
{
    public PixelBox Clamp(int w, int h)
    {
        int l = Math.Clamp(X, 0, w), t = Math.Clamp(Y, 0, h);
        // Right and bottom are clamped no lower than the clamped left and top, so the size is
        // never negative; for X=-5, Width=20 on a 10-wide image, l=0 and r=10, giving width 10.
        int r = Math.Clamp(X + Width, l, w), b = Math.Clamp(Y + Height, t, h);
        return new(l, t, r - l, b - t);
    }
}

public sealed record JpegCropInfo(int Width, int Height, int McuWidth, int McuHeight, int Orientation);

// D4 symmetry helper
internal readonly record struct D4(bool T, bool H, bool V)
{
    public static readonly D4 Identity = new(false, false, false);
    public static IEnumerable<D4> All
    {
        // Bits of i select T (4), H (2) and V (1), so i=0 yields Identity.
        get { for (int i = 0; i < 8; i++) yield return new D4((i & 4) != 0, (i & 2) != 0, (i & 1) != 0); }
    }
    public static D4 FromOrientation(int o) => o switch
    {
        2 => new D4(false, true, false),
        3 => new D4(false, true, true),
        4 => new D4(false, false, true),
        5 => new D4(true, false, false),
        6 => new D4(true, true, false),
        7 => new D4(true, true, true),
        8 => new D4(true, false, true),
        _ => Identity
    };
    public static D4 From(LosslessOp op) => op switch
    {
        LosslessOp.RotateRight => new D4(true, true, false),
        LosslessOp.RotateLeft => new D4(true, false, true),
        LosslessOp.Rotate180 => new D4(false, true, true),
        LosslessOp.FlipHorizontal => new D4(false, true, false),
        LosslessOp.FlipVertical => new D4(false, false, true),
        _ => Identity
    };
    public (int x, int y) Map(int x, int y, int w, int h)
    {
        // Transposing also swaps the dimensions, so the flips that follow use the transposed width
        // and height.
        if (T) { (x, y) = (y, x); (w, h) = (h, w); }
        if (H) x = w - 1 - x;
        if (V) y = h - 1 - y;
        return (x, y);
    }
    // self = A, next = B: self.Then(B)
    public D4 Then(D4 next)
    {
        // The 2x3 grid is not square, so these three probes separate all eight combinations.
        var probes = new[] { (0, 0), (1, 0), (0, 1) };
        // After self, the grid is 3x2 if self transposes, and next must map within that size.
        var sz = T ? (3, 2) : (2, 3);
        foreach (var c in All)
        {
            bool match = true;
            foreach (var (x, y) in probes)
            {
                var m = Map(x, y, 2, 3);
                var mb = next.Map(m.x, m.y, sz.Item1, sz.Item2);
                var mc = c.Map(x, y, 2, 3);
                if (mc != mb) { match = false; break; }
            }
            if (match) return c;
        }
        throw new InvalidOperationException();
    }
}
