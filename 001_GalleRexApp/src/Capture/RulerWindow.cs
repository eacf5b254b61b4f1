/*
 * Shows a borderless, transparent, topmost ruler bar whose scale counts physical screen pixels
 * rather than DIPs. Mouse handlers drag the window or, on the end grip, resize it. Keyboard
 * handlers nudge its position or length, and the context menu sets preset lengths, fills the
 * current monitor or rotates the bar. The length lives on the window in DIPs and is stored in
 * settings as physical pixels, converted with WindowHelper.Scale in both directions. A 30 ms timer
 * repaints the nested Surface so Render can follow the live mouse position with a red marker.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalleRex.Core.Capture;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>
/// Lineal zum Ausmessen auf dem Bildschirm: transparente, immer im Vordergrund schwebende
/// Leiste mit Pixel-Skala. Fenster ziehen, Ende an der rechten/unteren Kante
/// ziehen, Länge per Kontextmenü setzen oder doppelklicken zum Drehen.
/// Erfasst sich nicht selbst (ExcludeFromCapture).
/// </summary>
public sealed class RulerWindow : Window, ICaptureTool
{
    /// <summary>
    /// Thickness of the bar across its axis; it is also the initial window height.
    /// </summary>
    private const double Thick = 46;       // Leiste quer, DIP
    /// <summary>
    /// The last 14 DIPs along the bar start a resize instead of a window drag.
    /// </summary>
    private const double Grip = 14;        // Griffbereich am Ende
    private const double MinLength = 100;

    /// <summary>
    /// True when the bar runs top to bottom. It decides whether Width or Height is the length and
    /// which coordinate Along reads.
    /// </summary>
    private bool _vertical;
    /// <summary>
    /// Set from a mouse-down on the grip until mouse-up, while the window holds mouse capture.
    /// </summary>
    private bool _resizing;
    /// <summary>
    /// Distance between the pointer and the bar's end at grip mouse-down. It keeps the end from
    /// jumping to the pointer.
    /// </summary>
    private double _gripOffset;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly Surface _surface;

    public RulerWindow()
    {
        // Randlos, transparent, ohne Taskleiste.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Title = L.T("Lineal");
        Width = 800;
        Height = Thick;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _surface = new Surface(this);
        Content = _surface;
        Cursor = System.Windows.Input.Cursors.SizeAll;

        MouseLeftButtonDown += (_, e) =>
        {
            // The double click is handled before the grip test, so its second click starts neither
            // a resize nor a drag.
            if (e.ClickCount == 2)
            {
                Rotate();
                return;
            }
            var p = e.GetPosition(this);
            if (OnGrip(p))
            {
                _resizing = true;
                // Clicking 790 DIPs along an 800 DIP bar gives an offset of 10. Moving the pointer
                // to 900 then sets the length to 910.
                _gripOffset = Length - Along(p);
                // Capture keeps MouseMove events arriving when the pointer leaves the window while
                // the bar grows or shrinks.
                CaptureMouse();
                e.Handled = true;
            }
            else
            {
                // DragMove throws when the left button is no longer down, and that exception is
                // ignored here.
                try { DragMove(); } catch { }
            }
        };
        MouseMove += (_, e) =>
        {
            var p = e.GetPosition(this);
            // Outside a resize only the cursor shape changes: a two-way arrow along the axis over
            // the grip, and the move cursor elsewhere.
            if (_resizing)
                SetLength(Along(p) + _gripOffset);
            else
                Cursor = OnGrip(p) ? (_vertical ? System.Windows.Input.Cursors.SizeNS : System.Windows.Input.Cursors.SizeWE)
                                   : System.Windows.Input.Cursors.SizeAll;
        };
        MouseLeftButtonUp += (_, _) =>
        {
            if (!_resizing) return;
            _resizing = false;
            ReleaseMouseCapture();
            // The length is saved once, when the drag ends, not on every move.
            RememberLength();
        };

        KeyDown += (_, e) =>
        {
            // Steps count physical pixels, and the divisions by the scale below turn them into
            // DIPs. At scale 1.5 one step is about 0.667 DIPs, and with Shift it is 10 pixels.
            int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            double s = WindowHelper.Scale(this);
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // With Ctrl, Right or Down lengthens the bar and Left or Up shortens it. Any other
                // key gives 0 and leaves the event unhandled.
                int d = e.Key is Key.Right or Key.Down ? step : e.Key is Key.Left or Key.Up ? -step : 0;
                if (d == 0) return;
                SetLength(Length + d / s);
                RememberLength();
                e.Handled = true;
            }
            else switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.Left: Left -= step / s; break;
                case Key.Right: Left += step / s; break;
                case Key.Up: Top -= step / s; break;
                case Key.Down: Top += step / s; break;
                // Unlisted keys return before Handled is set, so they keep their normal handling.
                default: return;
            }
            e.Handled = true;
        };

        var ctx = new ContextMenu();
        ctx.Items.Add(Ui.Item(L.T("Drehen (waagrecht/senkrecht)"), Rotate, gesture: L.T("Doppelklick")));
        var sizes = new MenuItem { Header = L.T("Länge") };
        foreach (var px in new[] { 400, 800, 1024, 1280, 1600, 1920, 2560 })
            sizes.Items.Add(Ui.Item($"{px} px", () => SetLengthPx(px)));
        sizes.Items.Add(new Separator());
        sizes.Items.Add(Ui.Item(L.T("Ende des aktuellen Monitors"), FillMonitor));
        // This disabled entry only shows the Ctrl+arrow hint, and its action does nothing.
        sizes.Items.Add(Disabled(Ui.Item(L.T("Ende mit der Maus ziehen"), () => { }, gesture: L.T("Strg+Pfeil"))));
        ctx.Items.Add(sizes);
        ctx.Items.Add(Ui.Item(L.T("Schliessen"), Close, gesture: L.T("Esc")));
        ContextMenu = ctx;

        // Breite erst wieder herstellen, wenn die Fensterhandles/DPI bekannt sind.
        SourceInitialized += (_, _) =>
        {
            // Keeps the ruler out of screen captures once the window handle exists.
            WindowHelper.ExcludeFromCapture(this);
            // Settings hold physical pixels, so dividing by the scale gives DIPs. A stored 1200 at
            // scale 1.5 gives 800, and the width never drops under MinLength.
            Width = Math.Max(MinLength, App.Settings.Capture.RulerLength / WindowHelper.Scale(this));
        };

        // At Render priority, each tick invalidates the surface so the cursor marker follows the
        // mouse even when no mouse event reaches the ruler.
        _timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(30), System.Windows.Threading.DispatcherPriority.Render,
            (_, _) => _surface.InvalidateVisual(), Dispatcher);
        _timer.Start();
        // Stops the timer together with the window so no more repaints are queued for it.
        Closed += (_, _) => _timer.Stop();
    }

    private static MenuItem Disabled(MenuItem m)
    {
        m.IsEnabled = false;
        return m;
    }

    // Länge entlang der Leiste (DIP).
    private double Length => _vertical ? ActualHeight : ActualWidth;

    private double Along(System.Windows.Point p) => _vertical ? p.Y : p.X; // Position im eigenen Fenster

    /// <summary>
    /// True within the last Grip DIPs along the bar. With a length of 800 that means from 786 on.
    /// </summary>
    private bool OnGrip(System.Windows.Point p) => Along(p) >= Length - Grip;

    private void SetLength(double dip)
    {
        // The longest length that still ends at the right or bottom edge of the virtual screen,
        // measured from the current Left or Top.
        double max = _vertical
            ? SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Top
            : SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Left;
        // Math.Max keeps the upper bound at MinLength or more, because Math.Clamp throws when min
        // exceeds max. That case arises when the window starts less than 100 DIPs before the
        // screen edge.
        dip = Math.Clamp(dip, MinLength, Math.Max(MinLength, max));
        if (_vertical) Height = dip; else Width = dip;
    }

    internal void SetLengthPx(int px)
    {
        // Preset lengths are physical pixels. At scale 1.25, 1920 px becomes 1536 DIPs, which
        // SetLength still clamps.
        SetLength(px / WindowHelper.Scale(this));
        RememberLength();
    }

    private void FillMonitor()
    {
        double s = WindowHelper.Scale(this);
        // PointToScreen returns device pixels, which is why the monitor bounds below are divided
        // by the scale.
        var origin = PointToScreen(new System.Windows.Point(0, 0));
        // The monitor is chosen by the window's top-left corner. The bar moves to that monitor's
        // edge along its axis and spans its full width or height, while the other coordinate stays
        // unchanged.
        PixelRect b = ScreenCapture.MonitorAt((int)origin.X, (int)origin.Y).Bounds;
        if (_vertical)
        {
            Top = b.Y / s;
            Height = b.Height / s;
        }
        else
        {
            Left = b.X / s;
            Width = b.Width / s;
        }
        RememberLength();
    }

    /// <summary>
    /// Rounds DIPs times the scale, so 800 DIPs at scale 1.5 store 1200.
    /// </summary>
    private void RememberLength() =>
        App.Settings.Capture.RulerLength = (int)Math.Round(Length * WindowHelper.Scale(this));

    private void Rotate()
    {
        // Swapping Width and Height keeps the same length and thickness, while Length switches
        // between ActualWidth and ActualHeight.
        _vertical = !_vertical;
        double w = Width, h = Height;
        Width = h;
        Height = w;
    }

    // Zeichnung
    private sealed class Surface : FrameworkElement
    {
        /// <summary>
        /// The nested element draws through the window's Render, so the drawing reads the window's
        /// size, orientation and scale directly.
        /// </summary>
        private readonly RulerWindow _w;
        public Surface(RulerWindow w) { _w = w; }

        protected override void OnRender(DrawingContext dc) => _w.Render(dc);
    }

    private void Render(DrawingContext dc)
    {
        double s = WindowHelper.Scale(this); // exakte Bildschirm-Pixel je DIP
        bool v = _vertical;
        double along = v ? ActualHeight : ActualWidth, across = v ? ActualWidth : ActualHeight;

        // Leiste, wie ein gelbes Lineal mit dunkler Skala.
        var fill = new SolidColorBrush(Color.FromArgb(0xE8, 0xF4, 0xD9, 0x8C));
        dc.DrawRectangle(fill, new Pen(new SolidColorBrush(Color.FromRgb(0x8A, 0x5D, 0x1C)), 1), new System.Windows.Rect(0, 0, ActualWidth, ActualHeight));

        // A pen width of 1/s is exactly one device pixel at any scale.
        var ink = new Pen(new SolidColorBrush(Color.FromRgb(0x30, 0x24, 0x10)), 1 / s); // 1 Pixel dünn
        double pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Whole device pixels along the bar. This same number is the length shown in the text near
        // the end.
        int maxPx = (int)(along * s);
        for (int px = 0; px <= maxPx; px += 2) // alle 2 Bildschirm-Pixel ein Stich
        {
            // Tick length as a share of the bar's thickness: 50 % at multiples of 100, 35 % at 50,
            // 22 % at 10 and 10 % otherwise. On a 46 DIP bar, px 150 gives 0.35 × 46, about 16
            // DIPs.
            double len = across * (px % 100 == 0 ? 0.50 : px % 50 == 0 ? 0.35 : px % 10 == 0 ? 0.22 : 0.10);
            double pos = (px / s) + 0.5 / s; // Strich exakt auf Pixel-Mitte
            if (v) dc.DrawLine(ink, new System.Windows.Point(0, pos), new System.Windows.Point(len, pos));
            else dc.DrawLine(ink, new System.Windows.Point(pos, 0), new System.Windows.Point(pos, len));
            // Labels mark every hundred pixels except zero. Each label is centred on its tick,
            // just past the middle of the bar's thickness.
            if (px % 100 == 0 && px > 0)
            {
                var t = new FormattedText(px.ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 10, Brushes.Black, pixelsPerDip);
                // A label is dropped once its far half would come within 2 DIPs of the grip zone.
                if (pos + (v ? t.Height : t.Width) / 2 <= along - Grip - 2) // nicht ins Ende laufen
                {
                    if (v) dc.DrawText(t, new System.Windows.Point(across * 0.52, pos - t.Height / 2));
                    else dc.DrawText(t, new System.Windows.Point(pos - t.Width / 2, across * 0.52));
                }
            }
        }

        // Mausposition als rote Markierung mit Pixelwert am Lineal.
        var (cx, cy) = ScreenCapture.CursorPosition();
        var origin = PointToScreen(new System.Windows.Point(0, 0));
        // Cursor and origin are both screen pixels, so their difference is the pointer's pixel
        // offset from the bar's start along its axis.
        double cursor = v ? cy - origin.Y : cx - origin.X;
        // The marker appears only while the pointer lies between the bar's start and its end.
        if (cursor >= 0 && cursor <= maxPx)
        {
            double mp = cursor / s;
            var red = new Pen(Brushes.Red, 1);
            if (v) dc.DrawLine(red, new System.Windows.Point(0, mp), new System.Windows.Point(across, mp));
            else dc.DrawLine(red, new System.Windows.Point(mp, 0), new System.Windows.Point(mp, across));
            var lab = new FormattedText($"{(int)cursor} px", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"), 11, Brushes.DarkRed, pixelsPerDip);
            // Math.Min keeps the label inside the bar when the pointer is near the end.
            if (v) dc.DrawText(lab, new System.Windows.Point(2, Math.Min(mp + 2, along - lab.Height)));
            else dc.DrawText(lab, new System.Windows.Point(Math.Min(mp + 3, along - lab.Width - 2), across - lab.Height - 1));
        }

        // Griff am Ende
        var grip = new Pen(new SolidColorBrush(Color.FromRgb(0x8A, 0x5D, 0x1C)), 1);
        for (int i = 0; i < 3; i++)
        {
            // Draws three short grip lines at 4, 8 and 12 DIPs before the end.
            double p = along - 4 - i * 4;
            if (v) dc.DrawLine(grip, new System.Windows.Point(across * 0.6, p), new System.Windows.Point(across - 4, p));
            else dc.DrawLine(grip, new System.Windows.Point(p, across * 0.6), new System.Windows.Point(p, across - 4));
        }
        // Länge
        var lengthText = new FormattedText($"{maxPx} px", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 10, new SolidColorBrush(Color.FromRgb(0x60, 0x48, 0x20)), pixelsPerDip);
        // The length text appears only on a horizontal bar, at the top just before the grip zone.
        if (!v) dc.DrawText(lengthText, new System.Windows.Point(along - lengthText.Width - Grip, 2));
    }
}
