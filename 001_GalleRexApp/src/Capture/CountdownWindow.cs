/*
 * Shows a small borderless card near the cursor that counts down whole seconds and reports whether
 * the user cancelled. RunAsync builds and places the window, then polls every 100 ms for a click
 * flag set by the mouse handler or for the Escape watcher. It always closes the window before it
 * returns.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalleRex.Core.Capture;
using GalleRex.Core.Localization;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace GalleRex.App.Capture;

/// <summary>3-2-1 overlay near the cursor</summary>
public sealed class CountdownWindow : Window, ICaptureTool
{
    private readonly TextBlock _text;
    /// <summary>
    /// Set only by the mouse handler and read by the polling loop in RunAsync.
    /// </summary>
    private bool _cancelled;

    private CountdownWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = WpfBrushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // The card does not take keyboard focus when it is shown.
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;

        _text = new TextBlock
        {
            FontSize = 30,
            FontWeight = FontWeights.SemiBold,
            Foreground = WpfBrushes.White,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var hint = new TextBlock
        {
            Text = L.T("Klick bricht ab"),
            FontSize = 11,
            Foreground = new WpfSolidColorBrush(WpfColor.FromRgb(0xC0, 0xC0, 0xC0)),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var card = new Border
        {
            Background = new WpfSolidColorBrush(WpfColor.FromArgb(0xD8, 0x1C, 0x1D, 0x20)),
            BorderBrush = new WpfSolidColorBrush(WpfColor.FromRgb(0xE8, 0xA3, 0x3D)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 8, 18, 8),
            Child = new StackPanel { Children = { _text, hint } }
        };
        Content = card;

        MouseLeftButtonDown += (_, _) => _cancelled = true;
        // SourceInitialized fires once, after the window handle is created.
        SourceInitialized += (_, _) => WindowHelper.ExcludeFromCapture(this);
    }

    /// <summary>3,2,1 herunterzählen. false wenn mit Klick/Escape abgebrochen</summary>
    public static async Task<bool> RunAsync(int seconds)
    {
        var w = new CountdownWindow();
        var (x, y) = ScreenCapture.CursorPosition();
        w.Show();
        // Cursor coordinates are divided by the scale to get WPF units, then offset by 20. At
        // scale 1.5, a cursor x of 300 gives Left = 300/1.5+20 = 220.
        double dpi = WindowHelper.Scale(w);
        w.Left = x / dpi + 20;
        w.Top = y / dpi + 20;

        using var esc = new TempHotkeys.EscapeWatch();
        try
        {
            // Each second is ten 100 ms waits, so a cancel is noticed within about 100 ms. A value
            // of zero or less skips the loop and returns true at once.
            for (int i = seconds; i > 0; i--)
            {
                w._text.Text = i.ToString();
                for (int t = 0; t < 10; t++)
                {
                    await Task.Delay(100);
                    if (w._cancelled || esc.Pressed) return false;
                }
            }
            return true;
        }
        finally
        {
            // Runs on both results, and the short wait after closing lets the card disappear
            // before the caller captures.
            w.Close();
            await Task.Delay(120);
        }
    }
}
