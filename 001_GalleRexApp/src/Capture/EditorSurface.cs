/*
 * Turns mouse input on a zoom-scaled picture into edits on the editor window's annotation list,
 * selection, preview annotation and crop rectangle, keeping every stored position in image pixels.
 * Annotations are not painted here: the surface draws the window's Display image, then the crop
 * dimming and the selection frame with its handles on top. A left press picks one kind of drag
 * (handle, move, draw, crop or crop move) or finishes a one-click tool such as text or step. Mouse
 * moves then apply that drag kind, and the release commits or drops the result and normalizes any
 * rectangle. Undo is pushed once, just before the first real change of each gesture.
 */
using GalleRex.Core.Capture;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SK = SkiaSharp.SKPoint;
using SkR = SkiaSharp.SKRect;

namespace GalleRex.App.Capture;

// The editing canvas: renders base image + annotations and handles all mouse
// interaction (drawing, selecting, moving, resizing, cropping). The window's
// ScrollViewer provides panning; this surface only paints one zoom-scaled image.
internal sealed class EditorSurface : FrameworkElement
{
    private readonly CaptureEditorWindow _ed;
    /// <summary>
    /// The drag kind is chosen on the left press and read by every mouse move until the release
    /// resets it to None.
    /// </summary>
    private enum DragKind { None, Draw, Move, Handle, Crop, CropMove }
    private DragKind _drag;
    /// <summary>
    /// Both points are in image pixels: _start is the press point (a rectangle's fixed corner), and
    /// _last is the previous move point, so Move and CropMove apply only the step since that point.
    /// </summary>
    private SK _start, _last;
    private bool _changed;                       // a move/resize actually changed geometry
    /// <summary>
    /// Index into the Handles list of the selection; it is -1 when no handle is being dragged.
    /// </summary>
    private int _handle = -1;

    private static readonly Pen DashPen = Make(new Pen(new SolidColorBrush(Color.FromRgb(232, 163, 61)), 1) { DashStyle = new DashStyle(new[] { 4d, 3d }, 0) });
    private static readonly Pen WhitePen = Make(new Pen(Brushes.White, 1));
    private static readonly Brush HandleFill = Make(new SolidColorBrush(Color.FromRgb(232, 163, 61)));
    private static readonly Brush CropDim = Make(new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)));

    public EditorSurface(CaptureEditorWindow ed)
    {
        _ed = ed;
        // Focusable so the Focus call on a left press can take keyboard focus. Left and top
        // alignment keep the element at its measured size inside the scroll viewer instead of
        // stretching.
        Focusable = true;
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
    }

    /// <summary>
    /// Example: Zoom 2 with PixelScale 1.5 gives K ≈ 1.33, so a 1500 px wide image is laid out 2000
    /// DIP wide.
    /// </summary>
    private double K => _ed.Zoom / _ed.PixelScale;      // physical image px -> DIP

    private SK ToImg(Point p) => new((float)(p.X / K), (float)(p.Y / K));
    private Point ToView(SK p) => new(p.X * K, p.Y * K);
    private Rect ToView(SkR r) { var n = Norm(r); return new(n.Left * K, n.Top * K, n.Width * K, n.Height * K); }
    /// <summary>
    /// Rectangles built from a drag can have Right &lt; Left or Bottom &lt; Top. Norm swaps the
    /// edges so that Width, Height and Contains behave.
    /// </summary>
    private static SkR Norm(SkR r) => new(Math.Min(r.Left, r.Right), Math.Min(r.Top, r.Bottom), Math.Max(r.Left, r.Right), Math.Max(r.Top, r.Bottom));

    /// <summary>
    /// Reports the zoomed image size, which gives the surrounding scroll viewer its scroll extent.
    /// </summary>
    protected override Size MeasureOverride(Size available)
        => new(_ed.BaseImage.Width * K, _ed.BaseImage.Height * K);

    /// <summary>
    /// Freezing makes the static pens and brushes read-only, so every render can share them without
    /// WPF tracking changes.
    /// </summary>
    private static T Make<T>(T f) where T : Freezable { f.Freeze(); return f; }

    protected override void OnRender(DrawingContext dc)
    {
        var full = new Rect(0, 0, _ed.BaseImage.Width * K, _ed.BaseImage.Height * K);
        // Checkerboard only where the image is transparent (rounded/cropped edges).
        if (_ed.BaseImage.AlphaType != SkiaSharp.SKAlphaType.Opaque && TryFindResource("Checker") is Brush chk)
            dc.DrawRectangle(chk, null, full);
        dc.DrawImage(_ed.Display, full);

        if (_ed.CropRect is { } cr)
        {
            // The dim geometry is the whole image minus the crop rectangle, so only the area
            // outside the crop is darkened.
            var r = ToView(cr);
            dc.DrawGeometry(CropDim, null, new CombinedGeometry(
                GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(r)));
            // The same border is drawn solid white and then dashed on top, so the gaps in the
            // dashes show white instead of the picture beneath.
            dc.DrawRectangle(null, WhitePen, r);
            dc.DrawRectangle(null, DashPen, r);
        }

        if (_ed.Selected is { } a)
        {
            var b = ToView(a.Bounds);
            // The frame is pushed 3 DIP outward so it does not cover the annotation's own edge;
            // handles are 8×8 DIP squares centred on each anchor.
            b.Inflate(3, 3);
            dc.DrawRectangle(null, DashPen, b);
            foreach (var h in Handles(a))
            {
                var p = ToView(h);
                dc.DrawRectangle(HandleFill, WhitePen, new Rect(p.X - 4, p.Y - 4, 8, 8));
            }
        }
    }

    // Anchor points of a selection: the 8 bounds handles (image px), or the two
    // endpoints for line-like annotations. Index encodes meaning in ApplyHandle.
    internal static SkR? GetRect(Annotation a) => a switch
    {
        ShapeAnnotation s => s.Rect, HighlightAnnotation h => h.Rect,
        ObscureAnnotation o => o.Rect, SpotlightAnnotation p => p.Rect, _ => null,
    };
    /// <summary>
    /// Only the four rectangle-based annotation types are written; any other annotation is left
    /// unchanged, matching the null that GetRect returns for them.
    /// </summary>
    internal static void SetRect(Annotation a, SkR r)
    {
        switch (a)
        { case ShapeAnnotation s: s.Rect = r; break; case HighlightAnnotation h: h.Rect = r; break;
          case ObscureAnnotation o: o.Rect = r; break; case SpotlightAnnotation p: p.Rect = r; break; }
    }

    /// <summary>
    /// Order for rectangles is clockwise from the top-left: 0 top-left, 1 top-middle, 2 top-right,
    /// 3 right-middle, 4 bottom-right, 5 bottom-middle, 6 bottom-left, 7 left-middle. A line has 0
    /// for Start and 1 for End; other types have no handles.
    /// </summary>
    private static List<SK> Handles(Annotation a)
    {
        if (a is LineAnnotation l) return new List<SK> { l.Start, l.End };
        if (GetRect(a) is not { } rr) return new List<SK>();
        var r = Norm(rr);
        float mx = r.MidX, my = r.MidY;
        return new List<SK>
        {
            new(r.Left, r.Top), new(mx, r.Top), new(r.Right, r.Top), new(r.Right, my),
            new(r.Right, r.Bottom), new(mx, r.Bottom), new(r.Left, r.Bottom), new(r.Left, my),
        };
    }

    private int HandleAt(SK p)
    {
        if (_ed.Selected is null) return -1;
        var hs = Handles(_ed.Selected);
        // The tolerance is 7 DIP on screen turned into image pixels: at K = 0.5 a press counts
        // within 14 image px of a handle.
        float tol = (float)(7 / K);
        for (int i = 0; i < hs.Count; i++)
            if (Math.Abs(hs[i].X - p.X) <= tol && Math.Abs(hs[i].Y - p.Y) <= tol) return i;
        return -1;
    }

    private static void ApplyHandle(Annotation a, int h, SK p)
    {
        if (a is LineAnnotation l) { if (h == 0) l.Start = p; else l.End = p; return; }
        if (GetRect(a) is not { } rr) return;
        var r = Norm(rr);
        float l2 = r.Left, t = r.Top, r2 = r.Right, b = r.Bottom;
        // Each handle moves only the edges it touches: corners move two edges, and middles move
        // one (3 and 7 only X, 1 and 5 only Y).
        if (h == 0 || h == 6 || h == 7) l2 = p.X;
        if (h == 2 || h == 3 || h == 4) r2 = p.X;
        if (h == 0 || h == 1 || h == 2) t = p.Y;
        if (h == 4 || h == 5 || h == 6) b = p.Y;
        SetRect(a, new SkR(l2, t, r2, b));
    }

    private static Cursor CursorForHandle(Annotation a, int h)
    {
        if (a is LineAnnotation) return Cursors.Cross;
        // Cursors follow the handle order: the diagonal pairs 0/4 and 2/6, the vertical middles
        // 1/5, and the left or right middles 3/7 as the default.
        return h switch { 0 or 4 => Cursors.SizeNWSE, 2 or 6 => Cursors.SizeNESW, 1 or 5 => Cursors.SizeNS, _ => Cursors.SizeWE };
    }

    // ====================== input ======================
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        SK p = ToImg(e.GetPosition(this));
        _start = _last = p;
        _changed = false;
        // Hit tolerance for picking annotations is 6 DIP in image pixels, a little tighter than
        // the 7 DIP used for handles.
        float tol = (float)(6 / K);
        var tool = _ed.Tool;

        // Handle test on the current selection regardless of tool (so you can
        // resize blur/arrow/etc. even while drawing new ones).
        if (_ed.Selected is not null && (_handle = HandleAt(p)) >= 0)
        {
            _drag = DragKind.Handle;
            CaptureMouse();
            e.Handled = true;
            return;
        }

        switch (tool)
        {
            case EditorTool.Select:
            {
                // A click on empty space returns no hit, which clears the selection.
                var hit = AnnotationRenderer.HitTest(_ed.Annotations, p, tol);
                _ed.Selected = hit;
                _ed.SelectionChanged();
                if (hit is TextAnnotation t && e.ClickCount == 2) EditText(t);
                else if (hit is not null) { _drag = DragKind.Move; CaptureMouse(); }
                break;
            }
            case EditorTool.Crop:
                // A press inside the existing crop drags it; anywhere else starts a new zero-size
                // crop at the press point.
                if (_ed.CropRect is { } cr && Norm(cr).Contains(p))
                { _drag = DragKind.CropMove; }
                else
                { _ed.CropRect = new SkR(p.X, p.Y, p.X, p.Y); _drag = DragKind.Crop; }
                CaptureMouse();
                break;
            case EditorTool.Text:
            {
                // Clicking an existing text re-opens it for editing (classic Snagit).
                if (AnnotationRenderer.HitTest(_ed.Annotations, p, tol) is TextAnnotation et)
                { EditText(et); break; }
                // An empty or whitespace-only answer adds nothing, and no undo step is pushed.
                if (_ed.AskText("") is { } s && !string.IsNullOrWhiteSpace(s))
                {
                    var t = new TextAnnotation { Position = p, Text = s };
                    _ed.ApplyProps(t, true);
                    _ed.PushUndo();
                    _ed.Annotations.Add(t);
                    _ed.Redraw();
                }
                break;
            }
            case EditorTool.Step:
            {
                // Steps are placed with a single click; they never enter the Draw drag and need no
                // release.
                var s = new StepAnnotation { Center = p, Number = _ed.NextStepNumber() };
                _ed.ApplyProps(s, true);
                _ed.PushUndo();
                _ed.Annotations.Add(s);
                _ed.Redraw();
                break;
            }
            default:
                // Drawing tools clear the selection before the new preview is built.
                _ed.Selected = null;                 // drawing tools deselect
                _ed.Preview = Create(tool, p);
                _drag = DragKind.Draw;
                CaptureMouse();
                break;
        }
        _ed.UpdateStatus(p);
        InvalidateVisual();
        e.Handled = true;
    }

    private void EditText(TextAnnotation t)
    {
        // Returns without pushing undo when no text comes back or the text is unchanged. Clearing
        // the text deletes the annotation.
        if (_ed.AskText(t.Text) is not { } s || s == t.Text) return;
        _ed.PushUndo();
        if (string.IsNullOrWhiteSpace(s)) { _ed.Annotations.Remove(t); _ed.Selected = null; }
        else t.Text = s;
        _ed.SelectionChanged();
        _ed.Redraw();
    }

    private Annotation Create(EditorTool tool, SK p)
    {
        var emptyRect = new SkR(p.X, p.Y, p.X, p.Y);
        Annotation a = tool switch
        {
            EditorTool.Arrow => new LineAnnotation { Start = p, End = p },
            EditorTool.Line => new LineAnnotation { Start = p, End = p },
            EditorTool.Rectangle => new ShapeAnnotation { Rect = emptyRect, Kind = ShapeKind.Rectangle },
            EditorTool.RoundedRectangle => new ShapeAnnotation { Rect = emptyRect, Kind = ShapeKind.RoundedRectangle },
            EditorTool.Ellipse => new ShapeAnnotation { Rect = emptyRect, Kind = ShapeKind.Ellipse },
            EditorTool.Highlight => new HighlightAnnotation { Rect = emptyRect },
            EditorTool.Pen => new PenAnnotation { Points = new List<SK> { p } },
            EditorTool.Marker => new PenAnnotation { Points = new List<SK> { p }, Highlighter = true },
            EditorTool.Pixelate => new ObscureAnnotation { Rect = emptyRect, Mode = ObscureMode.Pixelate },
            EditorTool.Blur => new ObscureAnnotation { Rect = emptyRect, Mode = ObscureMode.Blur },
            _ => new SpotlightAnnotation { Rect = emptyRect },
        };
        _ed.ApplyProps(a, true);
        if (a is LineAnnotation l)
            l.Arrow = tool == EditorTool.Line ? ArrowStyle.None : (_ed.ArrowStyle == ArrowStyle.None ? ArrowStyle.End : _ed.ArrowStyle);
        // A dark marker/highlight is invisible; like Snagit, default those to bright yellow.
        if ((a is HighlightAnnotation || a is PenAnnotation pp && pp.Highlighter) &&
            a.Color.Red * 0.299 + a.Color.Green * 0.587 + a.Color.Blue * 0.114 < 140)
            a.Color = new SkiaSharp.SKColor(255, 230, 0);
        return a;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        SK p = ToImg(e.GetPosition(this));
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        _ed.UpdateStatus(p);

        switch (_drag)
        {
            case DragKind.Draw when _ed.Preview is not null:
                UpdatePreview(_ed.Preview, p, shift);
                _ed.Redraw();
                break;
            case DragKind.Move when _ed.Selected is not null:
                // Undo is pushed on the first real move only, so a click without dragging adds no
                // undo step.
                if (!_changed) { _ed.PushUndo(); _changed = true; }
                _ed.Selected.Offset(p.X - _last.X, p.Y - _last.Y);
                _ed.Redraw();
                break;
            case DragKind.Handle when _ed.Selected is not null:
                if (!_changed) { _ed.PushUndo(); _changed = true; }
                ApplyHandle(_ed.Selected, _handle, p);
                _ed.Redraw();
                break;
            case DragKind.Crop:
                // Each edge is clamped to the image, so a new crop never extends past the picture.
                _ed.CropRect = Clamp(new SkR(_start.X, _start.Y, p.X, p.Y));
                _ed.CropChanged();
                InvalidateVisual();
                break;
            case DragKind.CropMove when _ed.CropRect is { } cr:
            {
                var n = cr; n.Offset(p.X - _last.X, p.Y - _last.Y);
                _ed.CropRect = n;
                InvalidateVisual();
                break;
            }
            case DragKind.None:
                UpdateHoverCursor(p);
                break;
        }
        // Updated last so the next move's delta is measured from this point.
        _last = p;
    }

    private SkR Clamp(SkR r) => new(
        Math.Clamp(r.Left, 0, _ed.BaseImage.Width), Math.Clamp(r.Top, 0, _ed.BaseImage.Height),
        Math.Clamp(r.Right, 0, _ed.BaseImage.Width), Math.Clamp(r.Bottom, 0, _ed.BaseImage.Height));

    private void UpdateHoverCursor(SK p)
    {
        if (_ed.Selected is not null)
        {
            int h = HandleAt(p);
            if (h >= 0) { Cursor = CursorForHandle(_ed.Selected, h); return; }
        }
        Cursor = _ed.Tool == EditorTool.Select
            ? (AnnotationRenderer.HitTest(_ed.Annotations, p, (float)(6 / K)) is not null ? Cursors.SizeAll : Cursors.Arrow)
            : (_ed.Tool == EditorTool.Crop && _ed.CropRect is { } cr && Norm(cr).Contains(p)) ? Cursors.SizeAll
            : _ed.Tool == EditorTool.Text ? Cursors.IBeam
            : Cursors.Cross;
    }

    private void UpdatePreview(Annotation a, SK p, bool shift)
    {
        if (a is LineAnnotation l) l.End = shift ? Snap45(l.Start, p) : p;
        else if (a is PenAnnotation pen) { if (SK.Distance(pen.Points[^1], p) >= 1.5f) pen.Points.Add(p); }
        else
        {
            SK q = p;
            if (shift)
            {
                // Shift makes a square whose side is the larger offset. Start (10,10) with mouse
                // (40,20) gives d = 30 and corner (40,40).
                float d = Math.Max(Math.Abs(p.X - _start.X), Math.Abs(p.Y - _start.Y));
                q = new SK(_start.X + Math.Sign(p.X - _start.X) * d, _start.Y + Math.Sign(p.Y - _start.Y) * d);
            }
            SetRect(a, new SkR(_start.X, _start.Y, q.X, q.Y));
        }
    }

    private static SK Snap45(SK a, SK b)
    {
        // The angle is rounded to the nearest multiple of 45° while the length is kept. From (0,0)
        // to (10,2) the angle is about 11°, which rounds to 0°, giving (10.2,0).
        double ang = Math.Round(Math.Atan2(b.Y - a.Y, b.X - a.X) / (Math.PI / 4)) * (Math.PI / 4);
        double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        return new SK((float)(a.X + Math.Cos(ang) * len), (float)(a.Y + Math.Sin(ang) * len));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        var drag = _drag; _drag = DragKind.None;

        if (drag == DragKind.Draw && _ed.Preview is { } a)
        {
            _ed.Preview = null;
            var b = a.Bounds;
            bool meaningful = a is PenAnnotation pen ? pen.Points.Count > 1
                : a is LineAnnotation ln ? SK.Distance(ln.Start, ln.End) >= 3
                : ((GetRect(a) is { } qq ? Norm(qq) : b).Width >= 3 && (GetRect(a) is { } qr ? Norm(qr) : b).Height >= 3);
            if (meaningful)
            {
                // The rectangle is normalized before it is stored, so saved annotations never keep
                // inverted edges from a drag that went up or left.
                if (GetRect(a) is { } rr) SetRect(a, Norm(rr));
                _ed.PushUndo();
                _ed.Annotations.Add(a);
            }
            _ed.Redraw();
        }
        else if (drag == DragKind.Crop && _ed.CropRect is { } cr)
        {
            var r0 = Norm(cr);
            // A crop smaller than 3 px either way is cleared instead of kept.
            _ed.CropRect = r0.Width >= 3 && r0.Height >= 3 ? r0 : (SkR?)null;
            _ed.CropChanged();
            InvalidateVisual();
        }
        else if (drag is DragKind.Move or DragKind.Handle)
        {
            // Resizing with handles can leave edges swapped, so the rectangle is normalized when
            // the mouse is released.
            if (_ed.Selected is { } s && GetRect(s) is { } mr) SetRect(s, Norm(mr));
        }
        _ed.UpdateStatus(null);
        e.Handled = true;
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        // A right click during drawing throws away the preview. Otherwise it only clears the
        // selection; an active move, resize or crop drag is not ended.
        if (_drag == DragKind.Draw)
        {
            _ed.Preview = null;
            _drag = DragKind.None;
            ReleaseMouseCapture();
            _ed.Redraw();
        }
        else if (_ed.Selected is not null) { _ed.Selected = null; _ed.SelectionChanged(); }
        e.Handled = true;
    }
}
