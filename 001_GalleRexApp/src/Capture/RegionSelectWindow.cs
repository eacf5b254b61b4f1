/*
 * Lets the user pick a region, freehand shape, window or element, fixed-size frame or single point
 * on a frozen screenshot that fills the virtual screen. Mouse and key handlers keep the press
 * point, current point, drag flag, hover target and freehand path in physical pixels relative to
 * the virtual screen. Each change ends with InvalidateVisual on the Surface, whose OnRender hands
 * drawing back to Render. A release, Enter or Space writes the Result properties and sets
 * DialogResult true through Accept. Esc, or a right-click outside a drag, sets it false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalleRex.App.Services;
using SkiaSharp;
using GalleRex.Core.Capture;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>Vollbild-Auswahl auf dem eingefrorenen Bild: Bereich, Freihand, Fenster,
/// Rahmen oder Punkt. Pfeiltasten für pixelgenaues Zielen, Esc bricht ab.</summary>
public sealed partial class RegionSelectWindow : Window
{
    private readonly SKBitmap _frozen;
    /// <summary>
    /// Converted once in the constructor so every repaint reuses this image instead of converting
    /// _frozen again.
    /// </summary>
    private readonly BitmapSource _frozenSrc;
    /// <summary>
    /// Virtual-screen bounds in physical pixels; cursor positions from ScreenCapture are shifted by
    /// its origin to become window-relative.
    /// </summary>
    private readonly PixelRect _virt;
    private readonly SelectKind _kind;
    private readonly IReadOnlyList<WindowInfo> _windows;
    private readonly int _fixedW, _fixedH;
    private readonly bool _loupe;
    private readonly string _hint;
    private readonly Surface _surface;

    // Szene in geräteunabhängigen Pixeln; der Klick ist physisch.
    private Point? _down;
    private Point _cur;
    /// <summary>
    /// Set on press for Rectangle, or after more than 4 px of movement for the other drag-capable
    /// kinds; while it is true the hover target is left unchanged.
    /// </summary>
    private bool _dragging;
    private WindowInfo? _hover;
    private readonly Dictionary<nint, IReadOnlyList<WindowInfo>> _children = new();
    /// <summary>
    /// Starts with the press point; later points are added only when more than 1.5 px from the last
    /// one.
    /// </summary>
    private readonly List<Point> _path = new();       // freihandpfad, physisch

    /// <summary>
    /// Only the result that matches the finishing kind is written; the others keep their defaults.
    /// </summary>
    public PixelRect? ResultRect { get; private set; }
    public List<SKPoint>? ResultPath { get; private set; }
    public WindowInfo? ResultWindow { get; private set; }
    public (int X, int Y)? ResultPoint { get; private set; }
    public SKColor ResultColor { get; private set; }

    public RegionSelectWindow(SKBitmap frozen, PixelRect virt, SelectKind kind,
        IReadOnlyList<WindowInfo>? windows = null, int fixedW = 800, int fixedH = 600,
        bool loupe = true, string? hint = null)
    {
        _frozen = frozen;
        _frozenSrc = BitmapConvert.ToBitmapSource(frozen);
        _virt = virt; _kind = kind;
        _windows = windows ?? Array.Empty<WindowInfo>();
        _fixedW = fixedW; _fixedH = fixedH; _loupe = loupe;
        // The default hint depends on the kind; Fixed embeds the frame size, and any kind not
        // listed, such as Point, gets the point hint.
        _hint = hint ?? kind switch
        {
            SelectKind.Rectangle => L.T("Bereich aufziehen · Pfeiltasten für pixelgenaues Zielen · Esc oder Rechtsklick bricht ab"),
            SelectKind.Freehand => L.T("Bereich mit gedrückter Maustaste umfahren – oder wie ein Rechteck aufziehen · Esc bricht ab"),
            SelectKind.WindowObject => L.T("Fenster oder Element anklicken – oder Bereich aufziehen · Esc bricht ab"),
            SelectKind.Window => L.T("Fenster anklicken – oder Bereich aufziehen · Esc bricht ab"),
            SelectKind.Fixed => L.F("Rahmen {0} × {1} platzieren und klicken · Esc bricht ab", fixedW, fixedH),
            _ => L.T("Punkt anklicken · Esc bricht ab"),
        };

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;
        Cursor = Cursors.Cross;
        Title = L.T("GalleRex – Auswahl");

        _surface = new Surface(this);
        // Nearest-neighbour scaling keeps screenshot pixels sharp when physical pixels map to
        // fractional DIPs.
        RenderOptions.SetBitmapScalingMode(_surface, BitmapScalingMode.NearestNeighbor);
        Content = _surface;
        // Placement over _virt waits for SourceInitialized, the first moment the window has a
        // native handle.
        SourceInitialized += (_, _) => WindowHelper.PlacePhysical(this, _virt, true);
        Loaded += (_, _) =>
        {
            // Focus is forced so arrow keys, Enter and Esc reach OnKey without a prior click.
            Activate(); Focus(); Keyboard.Focus(this);
            var (x, y) = ScreenCapture.CursorPosition();
            // The real cursor seeds _cur so the hover target and overlay are right before the
            // first mouse move.
            _cur = new Point(x - _virt.X, y - _virt.Y);
            UpdateHover();
            _surface.InvalidateVisual();
        };

        MouseMove += OnMove;
        MouseLeftButtonDown += OnDown;
        MouseLeftButtonUp += OnUp;
        // A right-click during a drag abandons only that drag and keeps the window open; otherwise
        // it cancels the whole selection.
        MouseRightButtonUp += (_, _) => { if (_dragging) { _dragging = false; _down = null; _path.Clear(); _surface.InvalidateVisual(); } else Cancel(); };
        KeyDown += OnKey;
    }

    /// Geräteunabhängige Skalierung dieses Fensters.
    private double S => WindowHelper.Scale(this);
    /// Mausposition, ganzzahlig in physischen Pixeln relativ zum virtuellen Schirm.
    private Point Phys(MouseEventArgs e)
    {
        // The DIP position is multiplied by the window scale and rounded, e.g. 100.4 DIP at scale
        // 1.25 gives 125.5, which Math.Round turns into 126.
        var d = e.GetPosition(_surface); double s = S;
        return new Point(Math.Round(d.X * s), Math.Round(d.Y * s));
    }

    private void Cancel() => DialogResult = false;
    private void Accept() => DialogResult = true;

    private void OnMove(object? sender, MouseEventArgs e)
    {
        _cur = Phys(e);
        // Moving more than 4 px on either axis from the press turns it into a drag; Fixed and
        // Point never drag, so their release always acts as a click.
        if (_down is { } d0 && !_dragging && (Math.Abs(_cur.X - d0.X) > 4 || Math.Abs(_cur.Y - d0.Y) > 4)
            && _kind is SelectKind.Rectangle or SelectKind.Window or SelectKind.Freehand or SelectKind.WindowObject)
            _dragging = true;
        if (_kind == SelectKind.Freehand && _down is not null && (_path.Count == 0 || (_path[^1] - _cur).Length > 1.5))
            _path.Add(_cur);
        if (!_dragging) UpdateHover();
        _surface.InvalidateVisual();
    }

    private void OnDown(object? sender, MouseButtonEventArgs e)
    {
        _cur = Phys(e);
        _down = _cur;
        _path.Clear();
        if (_kind == SelectKind.Freehand) _path.Add(_cur);
        // Rectangle drags from the first pixel, so even a tiny movement is measured as a rectangle
        // and then checked against the 3 px minimum in OnUp.
        if (_kind == SelectKind.Rectangle) _dragging = true;
        // Capturing the mouse makes the release arrive here even if the pointer leaves the
        // surface.
        CaptureMouse();
    }

    private void OnUp(object? sender, MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        _cur = Phys(e);
        // A release with no recorded press, e.g. after a right-click ended a drag, does nothing.
        if (_down is null) return;
        // Fixed and Point finish on any release, using the frame or point at the release position.
        if (_kind == SelectKind.Fixed) { SetRect(CurrentRect()); Accept(); return; }
        if (_kind == SelectKind.Point) { SetPoint(); Accept(); return; }
        // More than two path points mean the cursor really moved, so the shape finishes as
        // freehand; fewer points fall through to drag or click handling.
        if (_kind == SelectKind.Freehand && _path.Count > 2) { FinishFreehand(); return; }

        if (_dragging)
        {
            var r = CurrentRect();
            _dragging = false; _down = null;
            // Rectangles smaller than 3×3 px are dropped and the window stays open for another
            // try.
            if (r.Width >= 3 && r.Height >= 3) { SetRect(r); Accept(); }
            _surface.InvalidateVisual();
            return;
        }

        _down = null;
        // Fenster- oder Objektklick: das Element unter dem Cursor übernehmen.
        if (_hover is not null && _kind is SelectKind.Window or SelectKind.WindowObject)
        {
            ResultWindow = _hover;
            // The window bounds are clipped to the virtual screen, and the dialog closes only if
            // part of the window lies inside it.
            ResultRect = _hover.Bounds.Intersect(_virt);
            if (ResultRect is { IsEmpty: false }) Accept();
        }
    }

    private void FinishFreehand()
    {
        double minX = _path.Min(p => p.X), minY = _path.Min(p => p.Y);
        double maxX = _path.Max(p => p.X), maxY = _path.Max(p => p.Y);
        // The box includes the last pixel, so a path spanning x 10 to 12 gives width 3.
        var r = new Rect(new Point(minX, minY), new Point(maxX + 1, maxY + 1));
        // A shape that is too small resets all drag state and keeps the window open.
        if (r.Width < 3 || r.Height < 3) { _path.Clear(); _down = null; _dragging = false; return; }
        SetRect(r);
        // Path points are made relative to the top-left of r.
        var local = _path.Select(p => new SKPoint((float)(p.X - minX), (float)(p.Y - minY))).ToList();
        // If FreehandShape.IsRectangleDrag accepts the path as a rectangle drag, ResultPath stays
        // null and only the rectangle counts.
        ResultPath = FreehandShape.IsRectangleDrag(local) ? null : local;
        Accept();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Shift raises the arrow step from 1 to 10 physical pixels.
        int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        var (cx, cy) = ScreenCapture.CursorPosition();
        switch (e.Key)
        {
            case Key.Escape: Cancel(); break;
            // Arrow keys move the system cursor itself rather than _cur.
            case Key.Left: ScreenCapture.SetCursor(cx - step, cy); break;
            case Key.Right: ScreenCapture.SetCursor(cx + step, cy); break;
            case Key.Up: ScreenCapture.SetCursor(cx, cy - step); break;
            case Key.Down: ScreenCapture.SetCursor(cx, cy + step); break;
            // Enter and Space act as a click for Fixed, Point and the window kinds; for Rectangle
            // and Freehand they do nothing but are still marked handled.
            case Key.Enter: case Key.Space:
                if (_kind == SelectKind.Fixed) { SetRect(CurrentRect()); Accept(); }
                else if (_kind == SelectKind.Point) { SetPoint(); Accept(); }
                else if (_hover is not null && _kind is SelectKind.Window or SelectKind.WindowObject)
                { ResultWindow = _hover; ResultRect = _hover.Bounds.Intersect(_virt); Accept(); }
                break;
            // Other keys return before e.Handled is set, so normal key routing still sees them.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Freezing makes the shared static brushes read-only so one instance serves every render;
    /// returning the argument allows use in field initializers.
    /// </summary>
    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    private static readonly Brush Dim = Frozen(new SolidColorBrush(Color.FromArgb(0x90, 0, 0, 0)));
    private static readonly Brush DimLight = Frozen(new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0)));
    private static readonly Brush AccentBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xE8, 0xA3, 0x3D)));
    private static readonly Brush HoverFill = Frozen(new SolidColorBrush(Color.FromArgb(0x30, 0xE8, 0xA3, 0x3D)));
    private static readonly Brush LabelBg = Frozen(new SolidColorBrush(Color.FromArgb(0xE0, 0x1C, 0x1D, 0x20)));

    private void DrawLabel(DrawingContext dc, string s, Point at)
    {
        // The background pads the text by 6 px horizontally and 3 px vertically, with 4 px
        // corners.
        var ft = Text(s, 12); dc.DrawRoundedRectangle(LabelBg, null, new Rect(at.X, at.Y, ft.Width + 12, ft.Height + 6), 4, 4);
        dc.DrawText(ft, new Point(at.X + 6, at.Y + 3));
    }

    /// <summary>
    /// PixelsPerDip comes from this window's DPI so the text is laid out for its monitor.
    /// </summary>
    private FormattedText Text(string s, double size, byte alpha = 255) => new(
        s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size,
        new SolidColorBrush(Color.FromArgb(alpha, 0xF0, 0xF0, 0xF0)), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Long strings keep max − 1 characters plus an ellipsis, so "Explorer" with max 5 becomes
    /// "Expl…".
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    /// Fensterliste eines Containers, einmalig je Vorgang gecacht.
    private IReadOnlyList<WindowInfo> Children(nint h) =>
        _children.TryGetValue(h, out var l) ? l : _children[h] = WindowFinder.Children(h);

    /// Zeichenfläche, die das Zeichnen an das Fenster weiterreicht.
    private sealed class Surface : FrameworkElement
    {
        private readonly RegionSelectWindow owner;
        public Surface(RegionSelectWindow owner) => this.owner = owner;
        protected override void OnRender(DrawingContext dc) => owner.Render(dc);
    }
}
