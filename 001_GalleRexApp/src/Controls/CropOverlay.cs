/*
 * Keeps one crop box in image pixels and draws it over a ZoomImage with shading, a thirds grid,
 * handles and a size badge, converting to screen space through the target on every render. A left
 * press hit-tests the screen box to pick a drag mode and saves the starting rect and the clamped
 * image point. Each mouse move rebuilds the box from those saved values rather than from the
 * previous frame. Right or middle drags pan the target instead. RectChanged fires on every live
 * update, and RectCommitted fires on left release and after each key nudge.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GalleRex.App.Controls;

/// <summary>
/// The crop selection box on top of a <see cref="ZoomImage"/> – 8 resize handles, drag to move, drag on empty
/// canvas to define a new box, arrow keys to nudge (shift = 10 px), optional aspect-ratio
/// constraint. The rectangle is kept in image pixels internally.
/// </summary>
public class CropOverlay : FrameworkElement
{
    public event EventHandler? RectChanged;       // during interaction (preview)
    public event EventHandler? RectCommitted;     // interaction finished (mouse up / key up) – push to undo
    private ZoomImage? _target;
    /// <summary>
    /// The only stored geometry; screen coordinates are always recomputed from it through the
    /// target.
    /// </summary>
    private Rect _rect;
    /// <summary>
    /// Null or a non-positive value means a free box; NewRect and ResizeRect only constrain when it
    /// is greater than zero.
    /// </summary>
    private double? _aspect;
    /// <summary>
    /// None between drags, which makes mouse moves only update the cursor.
    /// </summary>
    private Hit _drag = Hit.None;
    /// <summary>
    /// Snapshot of the box at press time, or a zero-size rect at the press point for a new box;
    /// move and resize always start from it, and mouse-up may fall back to it.
    /// </summary>
    private Rect _dragStartRect;
    private Point _dragStartImg;
    /// <summary>
    /// Non-null only during a right or middle drag; it is moved with the cursor so PanBy receives
    /// deltas since the last event.
    /// </summary>
    private Point? _panStart;

    public CropOverlay()
    {
        // Lets the Focus() call on mouse-down give keyboard focus, so arrow-key nudging works
        // without a focus rectangle being drawn.
        Focusable = true;
        FocusVisualStyle = null;
    }

    /// <summary>The zoom image this box lives on (supplies the screen↔image transform).</summary>
    public ZoomImage? Target
    {
        get => _target;
        set
        {
            // Unsubscribes from the old target before swapping, so a replaced ZoomImage no longer
            // triggers redraws here.
            if (_target is not null) _target.ViewChanged -= OnViewChanged;
            _target = value;
            if (_target is not null) _target.ViewChanged += OnViewChanged;
            InvalidateVisual();
        }
    }

    private void OnViewChanged(object? sender, EventArgs e) => InvalidateVisual();

    /// <summary>Width/height ratio to force (e.g. 1 for square), or null for a free box.</summary>
    public double? Aspect { get => _aspect; set => _aspect = value; }

    /// <summary>The box in image pixels (0,0 = top-left of the source).</summary>
    public Rect CropRect
    {
        get => _rect;
        // An outside assignment only redraws and raises neither RectChanged nor RectCommitted.
        set { _rect = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Zero size without a target, so every clamp below collapses to the origin.
    /// </summary>
    private Size ImageSize => _target?.PixelSize ?? new Size(0, 0);
    /// <summary>
    /// Both corners are converted separately, and the Rect(Point, Point) constructor normalises
    /// them into a valid rect.
    /// </summary>
    private Rect ScreenRect => _target is null ? Rect.Empty : new(_target.ImageToScreen(_rect.TopLeft), _target.ImageToScreen(_rect.BottomRight));

    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the whole element hit-testable, so clicks on empty canvas
        // reach OnMouseDown and can start a new box.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_target?.Source is null || _rect.IsEmpty || _rect.Width <= 0) return;
        var imgRect = _target.ImageRect;
        var sr = ScreenRect;
        // shade the area outside the box (within the image bitmap)
        var shade = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(imgRect), new RectangleGeometry(sr));
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null, shade);
        // rule-of-thirds grid inside
        var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), 1);
        for (int i = 1; i < 3; i++)
        {
            // i = 1 and 2 give lines at one and two thirds; a box 300 wide starting at x = 10 gets
            // vertical lines at 110 and 210.
            double x = sr.Left + sr.Width * i / 3, y = sr.Top + sr.Height * i / 3;
            dc.DrawLine(gridPen, new Point(x, sr.Top), new Point(x, sr.Bottom));
            dc.DrawLine(gridPen, new Point(sr.Left, y), new Point(sr.Right, y));
        }
        // the box: dark outline under a coloured one (visible on any image)
        dc.DrawRectangle(null, new Pen(Brushes.Black, 3), sr);
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(232, 163, 61)), 1.5), sr);
        // handles
        foreach (var h in HandlePoints(sr))
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1), new Rect(h.X - 4, h.Y - 4, 8, 8));
        // dimensions badge
        var text = new FormattedText($"{(int) Math.Round(_rect.Width)} × {(int) Math.Round(_rect.Height)}", System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The badge sits 20 px above the box when its top is below y = 22, otherwise just inside
        // it; a top at 15 puts the badge at 19.
        var badgeOrigin = new Point(sr.Left + 4, sr.Top > 22 ? sr.Top - 20 : sr.Top + 4);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)), null, new Rect(badgeOrigin.X - 3, badgeOrigin.Y - 1, text.Width + 6, text.Height + 2), 3, 3);
        dc.DrawText(text, badgeOrigin);
    }

    /// <summary>
    /// Handle centres run clockwise from the top-left, alternating corners and edge midpoints; they
    /// are only drawn, since HitTest measures distance to the edges itself.
    /// </summary>
    private static Point[] HandlePoints(Rect r) => new[]
    {
        r.TopLeft, new Point(r.Left + r.Width / 2, r.Top), r.TopRight, new Point(r.Right, r.Top + r.Height / 2),
        r.BottomRight, new Point(r.Left + r.Width / 2, r.Bottom), r.BottomLeft, new Point(r.Left, r.Top + r.Height / 2),
    };

    private enum Hit { None, Move, N, S, E, W, NE, NW, SE, SW, New }

    /// <summary>
    /// Uses a 7 px tolerance and tests corners before edges, so a point near two edges picks the
    /// diagonal handle. An edge only counts when the point lies within the box span, plus
    /// tolerance, on the other axis; anything else outside the box, or having no box, starts a new
    /// one.
    /// </summary>
    private Hit HitTest(Point p)
    {
        var sr = ScreenRect;
        if (sr.IsEmpty) return Hit.New;
        bool nearL = Math.Abs(p.X - sr.Left) <= 7, nearR = Math.Abs(p.X - sr.Right) <= 7;
        bool nearT = Math.Abs(p.Y - sr.Top) <= 7, nearB = Math.Abs(p.Y - sr.Bottom) <= 7;
        bool inX = p.X > sr.Left - 7 && p.X < sr.Right + 7, inY = p.Y > sr.Top - 7 && p.Y < sr.Bottom + 7;
        if (nearT && nearL) return Hit.NW;
        if (nearT && nearR) return Hit.NE;
        if (nearB && nearL) return Hit.SW;
        if (nearB && nearR) return Hit.SE;
        if (nearT && inX) return Hit.N;
        if (nearB && inX) return Hit.S;
        if (nearL && inY) return Hit.W;
        if (nearR && inY) return Hit.E;
        if (sr.Contains(p)) return Hit.Move;
        return Hit.New;
    }

    private static Cursor CursorFor(Hit h) => h switch
    {
        Hit.Move => Cursors.SizeAll,
        Hit.N or Hit.S => Cursors.SizeNS,
        Hit.E or Hit.W => Cursors.SizeWE,
        Hit.NE or Hit.SW => Cursors.SizeNESW,
        Hit.NW or Hit.SE => Cursors.SizeNWSE,
        _ => Cursors.Cross,
    };

    // ---- mouse handling ----

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // One standard notch (delta 120) scales by 1.2, or by 1/1.2 for the reverse direction,
        // about the cursor position in target coordinates.
        _target?.ZoomBy(Math.Pow(1.2, e.Delta / 120.0), e.GetPosition(_target));
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (_target is null) return;
        if (e.ChangedButton is MouseButton.Right or MouseButton.Middle)
        {
            _panStart = e.GetPosition(this);
            CaptureMouse();
            e.Handled = true;
            return;
        }
        if (e.ChangedButton != MouseButton.Left) return;
        var p = e.GetPosition(this);
        _drag = HitTest(p);
        // Clamping means a press outside the bitmap anchors on its nearest edge.
        _dragStartImg = ClampToImage(_target.ScreenToImage(p));
        _dragStartRect = _rect;
        // A new box starts as a zero-size rect at the press point, which is what mouse-up falls
        // back to for it.
        if (_drag == Hit.New) _dragStartRect = new Rect(_dragStartImg, new Size(0, 0));
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_target is null) return;
        var p = e.GetPosition(this);
        // While captured for a pan, panning takes precedence and crop dragging is skipped.
        if (_panStart is { } ps && IsMouseCaptured)
        {
            _target.PanBy(p.X - ps.X, p.Y - ps.Y);
            _panStart = p;
            return;
        }
        if (_drag == Hit.None)
        {
            Cursor = CursorFor(HitTest(p));
            return;
        }
        var ip = ClampToImage(_target.ScreenToImage(p));
        Rect newRect = _drag switch
        {
            Hit.Move => MoveRect(ip),
            Hit.New => NewRect(ip),
            _ => ResizeRect(ip),
        };
        // A move that would leave either side under 1 px is ignored, and the previous box stays.
        if (newRect.Width >= 1 && newRect.Height >= 1)
        {
            // Snaps to whole pixels with width and height of at least 1.
            _rect = Round(newRect);
            InvalidateVisual();
            RectChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // Read before the reset; a release without a press on this control neither commits nor
        // reverts.
        bool wasInteracting = _drag != Hit.None || _panStart is not null;
        _drag = Hit.None;
        _panStart = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // Only left releases commit; ending a right or middle pan just clears state.
        if (wasInteracting && e.ChangedButton == MouseButton.Left)
        {
            // discard a degenerate (empty) box from a stray click
            if (_rect.Width < 4 || _rect.Height < 4) _rect = _dragStartRect.Width >= 4 ? _dragStartRect : _rect;
            InvalidateVisual();
            RectCommitted?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        var r = _rect;
        // Other keys return before the clamp, leaving the event unhandled so it bubbles on.
        switch (e.Key)
        {
            case Key.Left: r.X -= step; break;
            case Key.Right: r.X += step; break;
            case Key.Up: r.Y -= step; break;
            case Key.Down: r.Y += step; break;
            default: return;
        }
        var s = ImageSize;
        // Keeps the whole box inside the image; on a 500 px wide image, a 100 px box at X = 395
        // nudged right by 10 lands at 400.
        r.X = Math.Clamp(r.X, 0, s.Width - r.Width);
        r.Y = Math.Clamp(r.Y, 0, s.Height - r.Height);
        _rect = r;
        InvalidateVisual();
        RectChanged?.Invoke(this, EventArgs.Empty);
        // A nudge is both a preview and a commit, so every key press is one step.
        RectCommitted?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    // ---- geometry helpers ----

    private Point ClampToImage(Point p)
    {
        var s = ImageSize;
        return new Point(Math.Clamp(p.X, 0, s.Width), Math.Clamp(p.Y, 0, s.Height));
    }

    /// <summary>
    /// For example (10.4, 20.6, 0.3, 99.5) becomes (10, 21, 1, 100).
    /// </summary>
    private static Rect Round(Rect r) => new(Math.Round(r.X), Math.Round(r.Y), Math.Max(1, Math.Round(r.Width)), Math.Max(1, Math.Round(r.Height)));

    private Rect MoveRect(Point img)
    {
        var s = ImageSize;
        // The offset from the press point moves the press-time rect, and the clamp slides it along
        // an edge instead of letting it leave the image; its size never changes.
        double dx = img.X - _dragStartImg.X, dy = img.Y - _dragStartImg.Y;
        var r = _dragStartRect;
        r.X = Math.Clamp(r.X + dx, 0, s.Width - r.Width);
        r.Y = Math.Clamp(r.Y + dy, 0, s.Height - r.Height);
        return r;
    }

    private Rect NewRect(Point img)
    {
        double x0 = _dragStartImg.X, y0 = _dragStartImg.Y;
        // Extents are signed, so dragging up or left gives negative values, which the Rect(Point,
        // Point) constructor normalises.
        double w = img.X - x0, h = img.Y - y0;
        if (_aspect is > 0)
        {
            double a = _aspect.Value;
            // The larger proportional extent wins. With aspect 2, a 100 by 30 drag gives 100/2 =
            // 50 > 30, so height becomes 50 with the drag's sign; a zero extent counts as
            // positive.
            if (Math.Abs(w) / a > Math.Abs(h)) h = Math.Sign(h == 0 ? 1 : h) * Math.Abs(w) / a;
            else w = Math.Sign(w == 0 ? 1 : w) * Math.Abs(h) * a;
        }
        // The press point is the anchor, so an overflowing box shrinks toward where the drag
        // began.
        return FitInImage(new Rect(new Point(x0, y0), new Point(x0 + w, y0 + h)), new Point(x0, y0));
    }

    private Rect ResizeRect(Point img)
    {
        // Only the dragged edges take the pointer position; the others keep their press-time
        // values.
        var r = _dragStartRect;
        double x1 = r.Left, y1 = r.Top, x2 = r.Right, y2 = r.Bottom;
        switch (_drag)
        {
            case Hit.N: y1 = img.Y; break;
            case Hit.S: y2 = img.Y; break;
            case Hit.W: x1 = img.X; break;
            case Hit.E: x2 = img.X; break;
            case Hit.NW: x1 = img.X; y1 = img.Y; break;
            case Hit.NE: x2 = img.X; y1 = img.Y; break;
            case Hit.SW: x1 = img.X; y2 = img.Y; break;
            case Hit.SE: x2 = img.X; y2 = img.Y; break;
        }
        // Dragging an edge past its opposite flips the box instead of giving a negative size.
        if (x1 > x2) (x1, x2) = (x2, x1);
        if (y1 > y2) (y1, y2) = (y2, y1);
        var raw = new Rect(new Point(x1, y1), new Point(x2, y2));

        // A free box needs no fitting because the pointer was already clamped into the image.
        if (_aspect is not (> 0)) return raw;
        // Constrained resize: grow from the opposite anchor so the chosen aspect ratio is kept.
        double a = _aspect.Value;
        // The anchor is the opposite corner, or the opposite edge's midpoint, of the press-time
        // box.
        var anchor = _drag switch
        {
            Hit.NW => r.BottomRight,
            Hit.NE => r.BottomLeft,
            Hit.SW => r.TopRight,
            Hit.SE => r.TopLeft,
            Hit.N => new Point(r.Left + r.Width / 2, r.Bottom),
            Hit.S => new Point(r.Left + r.Width / 2, r.Top),
            Hit.W => new Point(r.Right, r.Top + r.Height / 2),
            _ => new Point(r.Left, r.Top + r.Height / 2),
        };
        double wc = raw.Width, hc = raw.Height;
        // Edge drags derive the other side from the dragged one, while corner drags keep whichever
        // side is relatively larger. With aspect 1.5 and a raw 300×100, 3 > 1.5, so height becomes
        // 200.
        if (_drag is Hit.N or Hit.S) wc = hc * a;
        else if (_drag is Hit.E or Hit.W) hc = wc / a;
        else if (wc / hc > a) hc = wc / a; else wc = hc * a;
        // The box is placed away from the anchor in the handle's fixed direction, so in this
        // branch it does not flip when dragged past its opposite side.
        var constrained = _drag switch
        {
            Hit.NW => new Rect(anchor.X - wc, anchor.Y - hc, wc, hc),
            Hit.NE => new Rect(anchor.X, anchor.Y - hc, wc, hc),
            Hit.SW => new Rect(anchor.X - wc, anchor.Y, wc, hc),
            Hit.SE => new Rect(anchor.X, anchor.Y, wc, hc),
            Hit.N => new Rect(anchor.X - wc / 2, anchor.Y - hc, wc, hc),
            Hit.S => new Rect(anchor.X - wc / 2, anchor.Y, wc, hc),
            Hit.W => new Rect(anchor.X - wc, anchor.Y - hc / 2, wc, hc),
            _ => new Rect(anchor.X, anchor.Y - hc / 2, wc, hc),
        };
        return FitInImage(constrained, anchor);
    }

    /// <summary>Shrink <paramref name="r"/> (keeping <paramref name="anchor"/> fixed) so it fits inside the image bounds
    /// while keeping its proportions (so an aspect-constrained box stays square/tall rather than bending).</summary>
    private Rect FitInImage(Rect r, Point anchor)
    {
        var s = ImageSize;
        var bounds = new Rect(0, 0, s.Width, s.Height);
        if (bounds.Contains(r)) return r;
        // k is the largest scale in 0..1 about the anchor that pulls each overflowing side back to
        // the bound. With anchor X 100 and the left edge at -50, k = 100/150 ≈ 0.67 and the left
        // lands at 0.
        double k = 1;
        // The 1e-6 floor avoids dividing by zero when the anchor lies on the overflowing side.
        if (r.Left < 0) k = Math.Min(k, (anchor.X - 0) / Math.Max(1e-6, anchor.X - r.Left));
        if (r.Top < 0) k = Math.Min(k, (anchor.Y - 0) / Math.Max(1e-6, anchor.Y - r.Top));
        if (r.Right > s.Width) k = Math.Min(k, (s.Width - anchor.X) / Math.Max(1e-6, r.Right - anchor.X));
        if (r.Bottom > s.Height) k = Math.Min(k, (s.Height - anchor.Y) / Math.Max(1e-6, r.Bottom - anchor.Y));
        k = Math.Max(0, k);
        var fit = new Rect(anchor.X + (r.Left - anchor.X) * k, anchor.Y + (r.Top - anchor.Y) * k, r.Width * k, r.Height * k);
        // Trims any remainder left by rounding or a negative k.
        fit.Intersect(bounds);
        // When nothing of the scaled box overlaps the image, the unfitted rect is returned.
        return fit.IsEmpty ? r : fit;
    }
}
