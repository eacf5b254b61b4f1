using System.Linq;
using SkiaSharp;

namespace GalleRex.Core.Capture;

/// <summary>
/// Decides whether a finished freehand stroke is to be treated as a plain rectangle drag
/// instead of a lasso: a stroke that stays open (start and end far apart relative to its
/// bounding box) or encloses only a small part of its bounding box is no usable lasso.
/// </summary>
public static class FreehandShape
{
    /// <summary>Shoelace area of the (implicitly closed) polygon, in square px.</summary>
    public static double Area(System.Collections.Generic.IReadOnlyList<SKPoint> path)
    {
        if (path.Count < 3) return 0;
        double a = 0;
        for (int i = 0; i < path.Count; i++)
        {
            var p = path[i];
            var q = path[(i + 1) % path.Count];
            a += (double)p.X * q.Y - (double)q.X * p.Y;
        }
        return System.Math.Abs(a) / 2;
    }

    /// <summary>True when the stroke is degenerate, left open, or encloses too little of its
    /// bounding box to count as a lasso.</summary>
    public static bool IsRectangleDrag(System.Collections.Generic.IReadOnlyList<SKPoint> path)
    {
        if (path.Count < 3) return true;
        float minX = path.Min(p => p.X), maxX = path.Max(p => p.X);
        float minY = path.Min(p => p.Y), maxY = path.Max(p => p.Y);
        double w = maxX - minX, h = maxY - minY, box = w * h;
        if (box <= 0) return true;
        double travel = System.Math.Sqrt(System.Math.Pow(path[^1].X - path[0].X, 2)
                                       + System.Math.Pow(path[^1].Y - path[0].Y, 2));
        double diagonal = System.Math.Sqrt(w * w + h * h);
        return travel > MaxOpenGap * diagonal || Area(path) < box * MinFillRatio;
    }

    /// <summary>Minimum fraction of the bounding box a stroke must enclose to count as a lasso.</summary>
    public const double MinFillRatio = 0.15;

    /// <summary>Largest start/end gap, relative to the bounding box diagonal, that still counts
    /// as a closed lasso.</summary>
    public const double MaxOpenGap = 0.5;
}
