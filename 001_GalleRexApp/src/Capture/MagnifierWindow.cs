/*
 * Shows a magnified, always-on-top view of the screen around the cursor, with the zoom factor, the
 * cursor position and the hex colour of the pixel under it. Toggle keeps at most one instance. On
 * each 40 ms timer tick the window captures a square around the cursor, stretches it over the
 * image area and moves itself beside the cursor. It is excluded from capture and lets clicks pass
 * through, and its timer and temporary hotkeys are released together when it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SkiaSharp;
using GalleRex.Core.Capture;
using GalleRex.App.Services;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>Dauerhaft sichtbare Lupe am Cursor (Num + / Num -, Esc beendet).</summary>
public sealed class MagnifierWindow : Window, ICaptureTool
{
    private static MagnifierWindow? _current;
    public static void Toggle()
    {
        // A second Toggle closes the open magnifier; Closed clears _current so the next call
        // creates a new one.
        if (_current is not null) { _current.Close(); return; }
        _current = new MagnifierWindow();
        _current.Closed += (_, _) => _current = null;
        _current.Show();
    }

    private readonly TempHotkeys _keys = new();
    private readonly Image _image;
    private readonly TextBlock _info;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// The hotkeys step the zoom within 2 to 16.
    /// </summary>
    private int _zoom = 3;
    /// <summary>
    /// Side of the image area in DIPs; the window is 22 DIPs taller to fit the info bar.
    /// </summary>
    private const double Size = 240;

    private MagnifierWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = Size; Height = Size + 22;
        _image = new Image { Stretch = Stretch.Fill };
        // Each captured pixel is stretched into a sharp block instead of being blurred.
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
        _info = new TextBlock { Foreground = Brushes.White, FontSize = 11, Margin = new Thickness(6, 2, 6, 3) };

        var cross = new Canvas { IsHitTestVisible = false };
        cross.Children.Add(new Rectangle { Width = 1, Height = Size, Fill = new SolidColorBrush(Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF)), Margin = new Thickness(Size / 2 - 2, 0, 0, 0) });
        cross.Children.Add(new Rectangle { Width = Size, Height = 1, Fill = new SolidColorBrush(Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF)), Margin = new Thickness(0, Size / 2 - 2, 0, 0) });

        var dock = new DockPanel();
        var infoBord = new Border { Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x1C, 0x1D, 0x20)), Child = _info };
        DockPanel.SetDock(infoBord, Dock.Bottom);
        dock.Children.Add(infoBord);
        dock.Children.Add(new Grid { Children = { _image, cross } });
        Content = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xA3, 0x3D)), BorderThickness = new Thickness(2), Background = Brushes.Black, Child = dock };

        // Die Lupe darf sich selbst nicht einfangen und keine Klicks schlucken.
        SourceInitialized += (_, _) =>
        {
            WindowHelper.ExcludeFromCapture(this);
            WindowHelper.MakeClickThrough(this);
        };

        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Render, (_, _) => Tick(), Dispatcher);
        _timer.Start();
        // The three hotkeys close the window and raise or lower the zoom, clamped to 16 and 2.
        _keys.Add(TempHotkeys.VK_ESCAPE, Close);
        _keys.Add(TempHotkeys.VK_ADD, () => _zoom = Math.Min(16, _zoom + 1));
        _keys.Add(TempHotkeys.VK_SUBTRACT, () => _zoom = Math.Max(2, _zoom - 1));
        Closed += (_, _) => { _timer.Stop(); _keys.Dispose(); };
    }

    private void Tick()
    {
        var (x, y) = ScreenCapture.CursorPosition();
        double s = WindowHelper.Scale(this);
        // Captured pixels per side so the image fills Size DIPs at this zoom, e.g. 240 at scale
        // 1.5 and zoom 3 gives ceil(360 / 3) = 120.
        int n = (int)Math.Ceiling(Size * s / _zoom);
        // The square is centred on the cursor, e.g. starting at x − 60 for n = 120, and is taken
        // without the pointer so the sampled colour is the screen's own.
        using var shot = ScreenCapture.Capture(new PixelRect(x - n / 2, y - n / 2, n, n), cursor: false);
        _image.Source = BitmapConvert.ToBitmapSource(shot);
        // Index n / 2 is the pixel at the cursor position.
        var c = shot.GetPixel(n / 2, n / 2);
        _info.Text = L.F("{0}×   {1}, {2}   #{3:X2}{4:X2}{5:X2}   Esc schliesst · Num +/− zoomt", _zoom, x, y, c.Red, c.Green, c.Blue);
        // Lupe unten rechts am Cursor, innerhalb des Schirms.
        var mon = ScreenCapture.MonitorAt(x, y).Bounds;
        // Physical coordinates are divided by the scale because Left and Top are in DIPs.
        double px = x / s, py = y / s;
        double nx = px + 24, ny = py + 24;
        // The window sits 24 DIPs to the right of and below the cursor, and flips to the other
        // side when it would cross the monitor's right or bottom edge.
        if (nx + Width > mon.Right / s) nx = px - 24 - Width;
        if (ny + Height > mon.Bottom / s) ny = py - 24 - Height;
        Left = nx; Top = ny;
    }
}
