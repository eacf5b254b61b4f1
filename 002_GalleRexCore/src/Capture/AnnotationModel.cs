/*
 * Models editor annotations as mutable objects in image coordinates that share colour and stroke
 * width through the abstract Annotation base. Each subclass supplies a bounding box, a hit test
 * widened by a caller-given tolerance, an in-place move, a copy, and a Draw that paints it onto a
 * SkiaSharp canvas. HitTest and Offset support selecting and dragging, and Draw burns the
 * annotation into a bitmap. The base class provides shared paint factories plus the
 * segment-distance and rectangle-normalising helpers the hit tests use. Paints, fonts and paths
 * are created per call and disposed at its end.
 */
using SkiaSharp;

namespace GalleRex.Core.Capture;

/// <summary>
/// Model-based annotations for the editor canvas. Annotations are drawn live, can be re-selected and moved, and are only
/// burned into the bitmap when flattened for copy/save. Coordinates are in image space (not UI units).
/// </summary>
public abstract class Annotation
{
    /// <summary>Primary colour. For text this is the text colour; for step badges it is the fill.</summary>
    public SKColor Color { get; set; } = new(229, 57, 53);
    /// <summary>Stroke width in image pixels.</summary>
    public float StrokeWidth { get; set; } = 4f;
    /// <summary>Bounding box in image space.</summary>
    public abstract SKRect Bounds { get; }
    /// <summary>Hit test in image space; <paramref name="tolerance"/> is extra grab radius around the shape.</summary>
    public abstract bool HitTest(SKPoint p, float tolerance);
    /// <summary>Moves the annotation by the delta.</summary>
    public abstract void Offset(float dx, float dy);
    /// <summary>Shallow copy.</summary>
    public abstract Annotation Clone();
    /// <summary>Burns the annotation onto the canvas. <paramref name="current"/> is the pre-annotation bitmap (used by blur).</summary>
    internal abstract void Draw(SKCanvas canvas, SKBitmap current);

    /// <summary>
    /// Creates a new paint on every call from the current Color and StrokeWidth; callers dispose it
    /// and may change cap, colour or blend mode on their own instance.
    /// </summary>
    protected SKPaint Stroke() => new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Color, StrokeWidth = StrokeWidth,
        StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round
    };

    protected SKPaint Fill(SKColor c) => new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = c };

    /// <summary>Distance from <paramref name="p"/> to segment a-b.</summary>
    internal static float DistanceToSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // Projects p onto the line through a and b and clamps t to 0..1 so the nearest point stays
        // on the segment; a near-zero-length segment is treated as point a. Example: a=(0,0),
        // b=(10,0), p=(15,3) gives t=1.5 clamped to 1, nearest point (10,0), distance √34 ≈ 5.83.
        float t = len2 < 1e-6f ? 0f : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0f, 1f);
        float x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
        return MathF.Sqrt(x * x + y * y);
    }

    /// <summary>
    /// Reorders edges so Left ≤ Right and Top ≤ Bottom, since a rectangle built from two corners
    /// can have them in either order.
    /// </summary>
    internal static SKRect Normalize(SKRect r) => new(Math.Min(r.Left, r.Right), Math.Min(r.Top, r.Bottom),
        Math.Max(r.Left, r.Right), Math.Max(r.Top, r.Bottom));
}

/// <summary>Straight arrow from start to end with a filled head.</summary>
public sealed class LineAnnotation : Annotation
{
    public SKPoint Start { get; set; }
    public SKPoint End { get; set; }
    public ArrowStyle Arrow { get; set; } = ArrowStyle.End;

    public override SKRect Bounds
    {
        // Widened by the head size on every side so the arrowhead, which spreads sideways from the
        // shaft, stays inside the box.
        get { var r = Normalize(new SKRect(Start.X, Start.Y, End.X, End.Y)); r.Inflate(HeadSize, HeadSize); return r; }
    }

    /// <summary>
    /// At least 10 pixels, otherwise 3.5 times the stroke: a 4-pixel stroke gives 14.
    /// </summary>
    private float HeadSize => Math.Max(10f, StrokeWidth * 3.5f);

    /// <summary>
    /// Only the shaft segment, widened by half the stroke, is tested; the heads are not.
    /// </summary>
    public override bool HitTest(SKPoint p, float tol) => DistanceToSegment(p, Start, End) <= tol + StrokeWidth / 2f;

    public override void Offset(float dx, float dy)
    {
        Start = new SKPoint(Start.X + dx, Start.Y + dy);
        End = new SKPoint(End.X + dx, End.Y + dy);
    }

    public override Annotation Clone() => (LineAnnotation)MemberwiseClone();

    internal override void Draw(SKCanvas c, SKBitmap current)
    {
        using var stroke = Stroke();
        using var fill = Fill(Color);
        var s = Start; var e = End;
        var d = SKPoint.Distance(s, e);
        // Below half a pixel the direction cannot be normalised reliably, so nothing is drawn.
        if (d < 0.5f) return;
        var dir = new SKPoint((e.X - s.X) / d, (e.Y - s.Y) / d);
        // Capped at 60% of the length so heads on short arrows do not overrun the shaft; HeadSize
        // 14 on a 20-pixel arrow becomes 12.
        float head = Math.Min(HeadSize, d * 0.6f);

        // Shorten the shaft under the head so it doesn't poke through a blunt tip.
        var shaftStart = Arrow == ArrowStyle.Both ? new SKPoint(s.X + dir.X * head * 0.7f, s.Y + dir.Y * head * 0.7f) : s;
        var shaftEnd = Arrow == ArrowStyle.None ? e : new SKPoint(e.X - dir.X * head * 0.7f, e.Y - dir.Y * head * 0.7f);
        c.DrawLine(shaftStart, shaftEnd, stroke);

        if (Arrow != ArrowStyle.None) DrawHead(c, e, dir, head, fill);
        if (Arrow == ArrowStyle.Both) DrawHead(c, s, new SKPoint(-dir.X, -dir.Y), head, fill);
    }

    private static void DrawHead(SKCanvas c, SKPoint tip, SKPoint dir, float size, SKPaint fill)
    {
        // The head is a triangle with its tip on the point and two base corners set back by size
        // along the shaft, size/2 either side, so the base is as wide as the head is long.
        var perp = new SKPoint(-dir.Y, dir.X);
        var baseCenter = new SKPoint(tip.X - dir.X * size, tip.Y - dir.Y * size);
        float half = size * 0.5f;
        using var builder = new SKPathBuilder();
        builder.MoveTo(tip);
        builder.LineTo(baseCenter.X + perp.X * half, baseCenter.Y + perp.Y * half);
        builder.LineTo(baseCenter.X - perp.X * half, baseCenter.Y - perp.Y * half);
        builder.Close();
        using var path = builder.Detach();
        c.DrawPath(path, fill);
    }
}

/// <summary>Rectangle, rounded rectangle or ellipse outline.</summary>
public sealed class ShapeAnnotation : Annotation
{
    /// <summary>
    /// Stored as given; readers pass it through Normalize, so either corner order works.
    /// </summary>
    public SKRect Rect { get; set; }
    public ShapeKind Kind { get; set; }
    /// <summary>Optional solid fill (alpha 0 = no fill).</summary>
    public SKColor? FillColor { get; set; }

    public override SKRect Bounds { get { var r = Normalize(Rect); r.Inflate(StrokeWidth, StrokeWidth); return r; } }

    public override bool HitTest(SKPoint p, float tol)
    {
        var r = Normalize(Rect);
        // Quick reject: a point outside the shape grown by the grab band cannot hit anything.
        var outer = r; outer.Inflate(tol + StrokeWidth / 2f, tol + StrokeWidth / 2f);
        if (!outer.Contains(p)) return false;
        if (FillColor is { Alpha: > 0 }) return true; // filled shapes are clickable anywhere inside

        if (Kind == ShapeKind.Ellipse)
        {
            float rx = r.Width / 2f, ry = r.Height / 2f;
            // Ellipses under two pixels across in either direction count as hit anywhere in the
            // outer box, avoiding division by a tiny radius.
            if (rx < 1f || ry < 1f) return true;
            float nx = (p.X - r.MidX) / rx, ny = (p.Y - r.MidY) / ry;
            float d = MathF.Sqrt(nx * nx + ny * ny);
            // d is the normalised radial distance, 1 on the outline; scaling |d−1| by the smaller
            // radius approximates pixel distance to the outline. On a 100×60 ellipse a point at
            // d=1.1 gives 0.1×30 = 3, within the band of 5 for tol 3 and stroke 4.
            return Math.Abs(d - 1f) * Math.Min(rx, ry) <= tol + StrokeWidth / 2f;
        }

        // Unfilled rectangles hit only on their border band, because the inside shrunk by the band
        // is excluded. For a 0..100 square with tol 3 and stroke 4 the inner box is 5..95, so
        // (50,50) misses and (2,50) hits; if the band swallows the whole shape, all of it counts.
        var inner = r; inner.Inflate(-(tol + StrokeWidth / 2f), -(tol + StrokeWidth / 2f));
        return inner.Width <= 0 || inner.Height <= 0 || !inner.Contains(p);
    }

    public override void Offset(float dx, float dy) { var r = Rect; r.Offset(dx, dy); Rect = r; }

    public override Annotation Clone() => (ShapeAnnotation)MemberwiseClone();

    internal override void Draw(SKCanvas c, SKBitmap current)
    {
        var r = Normalize(Rect);
        // Corner radius is 2.5 times the stroke with an 8-pixel minimum, capped at half the
        // shorter side: stroke 4 gives 10, but a 12-pixel-tall box gets 6.
        float radius = Math.Min(Math.Max(StrokeWidth * 2.5f, 8f), Math.Min(r.Width, r.Height) / 2f);
        // Fill is drawn first so the outline lies over its edge.
        if (FillColor is { Alpha: > 0 } fc)
        {
            using var fill = Fill(fc);
            DrawShape(c, r, radius, fill);
        }
        if (StrokeWidth > 0)
        {
            using var stroke = Stroke(); stroke.StrokeCap = SKStrokeCap.Butt;
            DrawShape(c, r, radius, stroke);
        }
    }

    private void DrawShape(SKCanvas c, SKRect r, float radius, SKPaint p)
    {
        switch (Kind)
        {
            case ShapeKind.RoundedRectangle: c.DrawRoundRect(r, radius, radius, p); break;
            case ShapeKind.Ellipse: c.DrawOval(r, p); break;
            default: c.DrawRect(r, p); break;
        }
    }
}

/// <summary>Translucent highlighter bar (multiplied over the screenshot).</summary>
public sealed class HighlightAnnotation : Annotation
{
    public SKRect Rect { get; set; }

    /// <summary>
    /// Replaces the base red default with yellow.
    /// </summary>
    public HighlightAnnotation() => Color = new SKColor(255, 230, 0);

    public override SKRect Bounds => Normalize(Rect);

    public override bool HitTest(SKPoint p, float tol) { var r = Bounds; r.Inflate(tol, tol); return r.Contains(p); }

    public override void Offset(float dx, float dy) { var r = Rect; r.Offset(dx, dy); Rect = r; }

    public override Annotation Clone() => (HighlightAnnotation)MemberwiseClone();

    internal override void Draw(SKCanvas c, SKBitmap current)
    {
        // Alpha is forced to full because Multiply already lets the screenshot show through: white
        // areas turn yellow while dark text stays dark.
        using var paint = Fill(Color.WithAlpha(255));
        paint.BlendMode = SKBlendMode.Multiply;
        c.DrawRect(Bounds, paint);
    }
}

/// <summary>Freehand pen or highlighter marker (round cap/join polyline).</summary>
public sealed class PenAnnotation : Annotation
{
    public List<SKPoint> Points { get; set; } = [];
    public bool Highlighter { get; set; }

    public override SKRect Bounds
    {
        get
        {
            // An empty stroke returns empty bounds instead of calling Min/Max on no points.
            if (Points.Count == 0) return SKRect.Empty;
            var r = new SKRect(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Max(p => p.X), Points.Max(p => p.Y));
            r.Inflate(StrokeWidth, StrokeWidth);
            return r;
        }
    }

    public override bool HitTest(SKPoint p, float tol)
    {
        // A single-point stroke is a dot tested by distance to that point; an empty list falls
        // through and never hits.
        if (Points.Count == 1) return SKPoint.Distance(p, Points[0]) <= tol + StrokeWidth / 2f;
        for (int i = 1; i < Points.Count; i++)
            if (DistanceToSegment(p, Points[i - 1], Points[i]) <= tol + StrokeWidth / 2f) return true;
        return false;
    }

    public override void Offset(float dx, float dy)
    {
        // SKPoint is a struct, so each entry is replaced rather than changed in place.
        for (int i = 0; i < Points.Count; i++) Points[i] = new SKPoint(Points[i].X + dx, Points[i].Y + dy);
    }

    public override Annotation Clone()
    {
        var c = (PenAnnotation)MemberwiseClone();
        // Copies the point list so moving the clone leaves the source stroke where it was.
        c.Points = [.. Points];
        return c;
    }

    internal override void Draw(SKCanvas c, SKBitmap current)
    {
        if (Points.Count == 0) return;
        using var p = Stroke();
        if (Highlighter)
        {
            p.Color = Color.WithAlpha(255);
            p.BlendMode = SKBlendMode.Multiply;
            // Square caps give the marker flat ends, while Multiply keeps the underlying pixels
            // visible as with HighlightAnnotation.
            p.StrokeCap = SKStrokeCap.Square;
        }
        using var builder = new SKPathBuilder();
        builder.MoveTo(Points[0]);
        // A zero-length path would draw nothing, so a one-point stroke gets a 0.1-pixel segment
        // that the round caps turn into a dot.
        if (Points.Count == 1) builder.LineTo(Points[0].X + 0.1f, Points[0].Y);
        for (int i = 1; i < Points.Count; i++) builder.LineTo(Points[i]);
        using var path = builder.Detach();
        c.DrawPath(path, p);
    }
}

/// <summary>Text callout with optional background box.</summary>
public sealed class TextAnnotation : Annotation
{
    private const float Pad = 6f;

    public SKPoint Position { get; set; }
    public string Text { get; set; } = "Text";
    public float FontSize { get; set; } = 22f;
    public bool Bold { get; set; } = true;
    public string FontFamily { get; set; } = "Segoe UI";
    /// <summary>Callout background fill; <see langword="null"/> = transparent.</summary>
    public SKColor? Background { get; set; }

    /// <summary>
    /// Falls back to the default typeface when the family cannot be resolved.
    /// </summary>
    private SKFont CreateFont() => new(SKTypeface.FromFamilyName(FontFamily, Bold ? SKFontStyle.Bold : SKFontStyle.Normal)
        ?? SKTypeface.Default, FontSize, 1f, 0f);

    /// <summary>
    /// Normalises CRLF before splitting on newlines, and substitutes a space for empty text so the
    /// callout still measures as one line.
    /// </summary>
    private string[] Lines => (string.IsNullOrEmpty(Text) ? " " : Text).Replace("\r\n", "\n").Split('\n');

    public override SKRect Bounds
    {
        get
        {
            using var font = CreateFont();
            float w = Lines.Max(l => font.MeasureText(l));
            float lineH = font.Spacing;
            // Adds 6 pixels of padding on each side around the widest line and the stacked line
            // heights; Draw insets the text by the same 6.
            return new SKRect(Position.X, Position.Y, Position.X + w + 2 * Pad, Position.Y + lineH * Lines.Length + 2 * Pad);
        }
    }

    public override bool HitTest(SKPoint p, float tol) { var r = Bounds; r.Inflate(tol, tol); return r.Contains(p); }

    public override void Offset(float dx, float dy) => Position = new SKPoint(Position.X + dx, Position.Y + dy);

    public override Annotation Clone() => (TextAnnotation)MemberwiseClone();

    internal override void Draw(SKCanvas c, SKBitmap current)
    {
        using var font = CreateFont();
        if (Background is { Alpha: > 0 } bg)
        {
            using var box = Fill(bg);
            // The box uses Bounds, so its size follows the measured text and padding.
            c.DrawRoundRect(Bounds, 4f, 4f, box);
        }
        using var text = Fill(Color);
        // Ascent is negative in Skia, so subtracting it puts the first baseline one ascent below
        // the 6-pixel top padding.
        float y = Position.Y + Pad - font.Metrics.Ascent;
        foreach (var line in Lines)
        {
            c.DrawText(line, Position.X + Pad, y, SKTextAlign.Left, font, text);
            y += font.Spacing;
        }
    }
}

/// <summary>Numbered step badge (①, ②, …) — circle fill with the number centred in a contrasting colour.</summary>
public sealed class StepAnnotation : Annotation
{
    public SKPoint Center { get; set; }
    public int Number { get; set; } = 1;
    public float Radius { get; set; } = 16f;

    public override SKRect Bounds => new(Center.X - Radius, Center.Y - Radius, Center.X + Radius, Center.Y + Radius);

    public override bool HitTest(SKPoint p, float tol) => SKPoint.Distance(p, Center) <= Radius + tol;

    public override void Offset(float dx, float dy) => Center = new SKPoint(Center.X + dx, Center.Y + dy);

    public override Annotation Clone() => (StepAnnotation)MemberwiseClone();

    internal override void Draw(SKCanvas c, SKBitmap current)
    {
        using var fill = Fill(Color);
        c.DrawCircle(Center, Radius, fill);
        using var ring = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.White,
            StrokeWidth = Math.Max(1.5f, Radius / 8f)
        };
        // Inset by half the ring width so the whole ring stays inside the filled circle; Radius 16
        // gives a 2-pixel ring centred at radius 15.
        c.DrawCircle(Center, Radius - ring.StrokeWidth / 2f, ring);

        // Two-digit numbers get a smaller font, 0.95 instead of 1.15 times the radius, so they fit
        // inside the circle.
        using var numFont = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) ?? SKTypeface.Default,
            Radius * (Number >= 10 ? 0.95f : 1.15f), 1f, 0f);
        // Weighted luminance above 170 picks black digits, otherwise white: the default red
        // (229,57,53) scores about 108, so its digits are white.
        using var numPaint = Fill(Color.Red * 0.299 + Color.Green * 0.587 + Color.Blue * 0.114 > 170
            ? SKColors.Black : SKColors.White);
        string text = Number.ToString();
        // Ascent is negative and Descent positive, so this offset places the glyphs' vertical
        // middle on Center.Y.
        float y = Center.Y - (numFont.Metrics.Ascent + numFont.Metrics.Descent) / 2f;
        c.DrawText(text, Center.X, y, SKTextAlign.Center, numFont, numPaint);
    }
}
