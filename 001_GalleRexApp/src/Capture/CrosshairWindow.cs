/*
 * Draws a full-screen crosshair through the cursor on a transparent window that covers the whole
 * virtual screen, lets clicks pass through and is excluded from capture. Toggle keeps at most one
 * instance. A 16 ms timer polls the cursor and repaints the Surface only when the position has
 * changed, and the Surface hands drawing to Render, which uses the frozen LinePen. Esc, registered
 * through TempHotkeys, closes the window, and Closed stops the timer and releases the hotkey.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SkiaSharp;
using GalleRex.Core.Capture;

namespace GalleRex.App.Capture;

/// <summary>Fadenkreuz über den ganzen Schirm, folgt dem Cursor, bis Esc
/// oder erneutes Umschalten es schliesst.</summary>
public sealed partial class CrosshairWindow : Window, ICaptureTool
{
    private static CrosshairWindow? _current;
    public static void Toggle()
    {
        if (_current is not null) { _current.Close(); return; }
        _current = new CrosshairWindow();
        _current.Closed += (_, _) => _current = null;
        _current.Show();
    }

    private readonly DispatcherTimer _timer;
    private readonly Surface _surface;
    /// <summary>
    /// Last drawn cursor position; it starts at (0, 0), so the first tick repaints unless the
    /// cursor is already there.
    /// </summary>
    private (int X, int Y) _pos;

    private CrosshairWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        _surface = new Surface(this);
        Content = _surface;
        SourceInitialized += (_, _) =>
        {
            WindowHelper.ExcludeFromCapture(this);
            WindowHelper.MakeClickThrough(this);
            // _virt is set by a field initializer, so it already holds the virtual screen when
            // this handler runs.
            WindowHelper.PlacePhysical(this, _virt, false);
        };
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) =>
        {
            (int X, int Y) p = ScreenCapture.CursorPosition();
            // Comparing first avoids repainting on every one of the roughly 60 ticks per second
            // while the cursor rests.
            if (p.X != _pos.X || p.Y != _pos.Y) { _pos = p; _surface.InvalidateVisual(); }
        }, Dispatcher);
        _timer.Start();
        _keys.Add(TempHotkeys.VK_ESCAPE, Close);
        Closed += (_, _) => { _timer.Stop(); _keys.Dispose(); };
    }

    private static System.Windows.Media.Pen MakePen()
    {
        var p = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromArgb(0xD0, 0xE8, 0xA3, 0x3D)), 1);
        p.Freeze(); return p;
    }
    private static readonly System.Windows.Media.Pen LinePen = MakePen();

    /// <summary>
    /// Field initializers run before the constructor body, so _keys exists when the constructor
    /// registers the hotkey.
    /// </summary>
    private readonly TempHotkeys _keys = new();
    private readonly PixelRect _virt = ScreenCapture.VirtualScreen;

    /// <summary>Zeichenfläche, die das Zeichnen an das Fenster weiterreicht.</summary>
    private sealed class Surface : FrameworkElement
    {
        private readonly CrosshairWindow owner;
        public Surface(CrosshairWindow owner) => this.owner = owner;
        protected override void OnRender(DrawingContext dc) => owner.Render(dc);
    }
}
