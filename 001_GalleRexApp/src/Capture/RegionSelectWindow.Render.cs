/*
 * The drawing half of RegionSelectWindow and the helpers that turn its state into results. Render
 * paints the frozen screenshot, dims everything outside the current selection (the dragged or
 * fixed frame, the freehand outline or the hovered window), labels it with its size or window
 * title, draws a crosshair through the cursor while nothing is dragged, the hint at the top of the
 * monitor under the cursor and, if wanted, the loupe with the pixel position and colour. All state
 * is in physical pixels relative to the virtual screen; drawing divides by the window scale S.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalleRex.Core.Capture;

namespace GalleRex.App.Capture;

public sealed partial class RegionSelectWindow
{
    /// <summary>Captured pixels per side of the loupe and their magnification.</summary>
    private const int LoupePixels = 15;
    private const double LoupeZoom = 8;

    /// <summary>
    /// Window or object under the cursor for the window kinds, from the z-ordered list and, for
    /// objects, the cached children; null for the other kinds.
    /// </summary>
    private void UpdateHover()
    {
        _hover = _kind is SelectKind.Window or SelectKind.WindowObject
            ? WindowFinder.HitTest(_windows, Children, (int)_cur.X + _virt.X, (int)_cur.Y + _virt.Y, _kind == SelectKind.WindowObject)
            : null;
    }

    /// <summary>
    /// The frame of the current selection in physical pixels: for Fixed the fixed-size frame
    /// centred on the cursor and kept on the virtual screen, otherwise the box from the press
    /// point to the cursor, both corners included.
    /// </summary>
    private Rect CurrentRect()
    {
        if (_kind == SelectKind.Fixed)
        {
            double w = Math.Min(_fixedW, _virt.Width), h = Math.Min(_fixedH, _virt.Height);
            double x = Math.Clamp(Math.Round(_cur.X - w / 2), 0, _virt.Width - w);
            double y = Math.Clamp(Math.Round(_cur.Y - h / 2), 0, _virt.Height - h);
            return new Rect(x, y, w, h);
        }
        var d = _down ?? _cur;
        return new Rect(new Point(Math.Min(d.X, _cur.X), Math.Min(d.Y, _cur.Y)),
            new Point(Math.Max(d.X, _cur.X) + 1, Math.Max(d.Y, _cur.Y) + 1));
    }

    /// <summary>Writes the frame as the result in screen pixels, clipped to the virtual screen.</summary>
    private void SetRect(Rect r)
    {
        ResultRect = new PixelRect((int)Math.Round(r.X) + _virt.X, (int)Math.Round(r.Y) + _virt.Y,
            (int)Math.Round(r.Width), (int)Math.Round(r.Height)).Intersect(_virt);
    }

    /// <summary>Writes the point under the cursor and its colour in the frozen screenshot.</summary>
    private void SetPoint()
    {
        var (x, y) = Clamped();
        ResultPoint = (x + _virt.X, y + _virt.Y);
        ResultColor = _frozen.GetPixel(x, y);
    }

    /// <summary>The cursor as a pixel index inside the frozen screenshot.</summary>
    private (int X, int Y) Clamped() =>
        (Math.Clamp((int)_cur.X, 0, _frozen.Width - 1), Math.Clamp((int)_cur.Y, 0, _frozen.Height - 1));

    private void Render(DrawingContext dc)
    {
        double s = S;
        var full = new Rect(0, 0, _virt.Width / s, _virt.Height / s);
        dc.DrawImage(_frozenSrc, full);
        // One physical pixel wide, whatever the scale.
        var pen = new Pen(AccentBrush, 1 / s);
        pen.Freeze();

        if (_kind == SelectKind.Freehand && _down is not null && _path.Count > 1)
        {
            var outline = new StreamGeometry();
            using (var g = outline.Open())
            {
                g.BeginFigure(Dip(_path[0], s), true, true);
                g.PolyLineTo(_path.Skip(1).Select(p => Dip(p, s)).ToList(), true, false);
            }
            dc.DrawGeometry(Dim, null, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), outline));
            dc.DrawGeometry(null, pen, outline);
        }
        else if (_kind == SelectKind.Fixed || (_dragging && _down is not null))
        {
            var r = CurrentRect();
            var box = new Rect(r.X / s, r.Y / s, r.Width / s, r.Height / s);
            dc.DrawGeometry(Dim, null, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(box)));
            dc.DrawRectangle(null, pen, box);
            DrawLabel(dc, $"{(int)r.Width} × {(int)r.Height}", LabelSpot(box));
        }
        else if (_hover is not null && _hover.Bounds.Intersect(_virt) is { IsEmpty: false } hb)
        {
            var box = new Rect((hb.X - _virt.X) / s, (hb.Y - _virt.Y) / s, hb.Width / s, hb.Height / s);
            dc.DrawGeometry(DimLight, null, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(box)));
            dc.DrawRectangle(HoverFill, pen, box);
            string size = $"{hb.Width} × {hb.Height}";
            DrawLabel(dc, string.IsNullOrWhiteSpace(_hover.Title) ? size : Trim(_hover.Title, 60) + "  ·  " + size, LabelSpot(box));
        }
        else
        {
            dc.DrawRectangle(DimLight, null, full);
        }

        // Crosshair through the middle of the cursor pixel while nothing is being dragged.
        if (!_dragging && _kind is not (SelectKind.Window or SelectKind.WindowObject or SelectKind.Fixed))
        {
            double cx = (_cur.X + 0.5) / s, cy = (_cur.Y + 0.5) / s;
            dc.DrawLine(pen, new Point(cx, 0), new Point(cx, full.Height));
            dc.DrawLine(pen, new Point(0, cy), new Point(full.Width, cy));
        }

        // The hint sits at the top centre of the monitor under the cursor.
        var mon = ScreenCapture.MonitorAt((int)_cur.X + _virt.X, (int)_cur.Y + _virt.Y).Bounds;
        double hintWidth = Text(_hint, 12).Width + 12;
        DrawLabel(dc, _hint, new Point((mon.X - _virt.X + mon.Width / 2.0) / s - hintWidth / 2, (mon.Y - _virt.Y) / s + 24));

        if (_loupe) DrawLoupe(dc, s, full);
    }

    private static Point Dip(Point p, double s) => new(p.X / s, p.Y / s);

    /// <summary>Above the top-left corner of the box, or inside it when there is no room above.</summary>
    private static Point LabelSpot(Rect box) =>
        box.Y >= 28 ? new Point(box.X, box.Y - 28) : new Point(box.X + 4, box.Y + 4);

    /// <summary>
    /// Magnified pixels around the cursor beside it (flipped to the other side at the screen
    /// edges), the cursor pixel framed, with its screen position and hex colour underneath.
    /// </summary>
    private void DrawLoupe(DrawingContext dc, double s, Rect full)
    {
        var (cx, cy) = Clamped();
        int w = Math.Min(LoupePixels, _frozen.Width), h = Math.Min(LoupePixels, _frozen.Height);
        int x0 = Math.Clamp(cx - LoupePixels / 2, 0, _frozen.Width - w);
        int y0 = Math.Clamp(cy - LoupePixels / 2, 0, _frozen.Height - h);
        double size = LoupePixels * LoupeZoom;
        double lx = cx / s + 24, ly = cy / s + 24;
        if (lx + size > full.Width) lx = cx / s - 24 - size;
        if (ly + size + 30 > full.Height) ly = cy / s - 24 - size - 30;
        var box = new Rect(lx, ly, size, size);
        dc.DrawRectangle(Brushes.Black, null, box);
        dc.DrawImage(new CroppedBitmap(_frozenSrc, new Int32Rect(x0, y0, w, h)), new Rect(lx, ly, w * LoupeZoom, h * LoupeZoom));
        dc.DrawRectangle(null, new Pen(AccentBrush, 1), new Rect(lx + (cx - x0) * LoupeZoom, ly + (cy - y0) * LoupeZoom, LoupeZoom, LoupeZoom));
        dc.DrawRectangle(null, new Pen(AccentBrush, 2), box);
        var c = _frozen.GetPixel(cx, cy);
        DrawLabel(dc, $"{cx + _virt.X}, {cy + _virt.Y}   #{c.Red:X2}{c.Green:X2}{c.Blue:X2}", new Point(lx, ly + size + 4));
    }
}
