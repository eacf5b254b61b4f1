/*
 * The video control of a running screen recording: a small card that shows the recorded time
 * (ScreenRecorder.Elapsed, held while paused), a pause/continue button and a stop button.
 * RecorderController opens it once a recording has started and closes it when the recording stops,
 * however it is stopped. It stays topmost without taking focus, can be dragged, and is excluded
 * from the recording.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalleRex.Core.Capture;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>Video-Steuerung während einer Bildschirmvideo-Aufnahme.</summary>
public sealed class RecorderControlWindow : Window, ICaptureTool
{
    private readonly DispatcherTimer _timer;

    public RecorderControlWindow(RecorderController controller, ScreenRecorder recorder)
    {
        Title = L.T("Videoaufnahme");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;

        var time = new TextBlock { FontSize = 15, MinWidth = 64, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 0) };
        time.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        Button? pause = null;
        pause = Ui.IconButton("\uE769", L.T("Pause"), (_, _) =>
        {
            if (recorder.IsPaused) recorder.Resume();
            else recorder.Pause();
            var icon = (CaptureIcon)pause!.Content;
            icon.Key = recorder.IsPaused ? "Cap.Play" : "Cap.Pause";
            icon.Glyph = recorder.IsPaused ? "\uE768" : "\uE769";
            pause.ToolTip = recorder.IsPaused ? L.T("Fortsetzen") : L.T("Pause");
        }, key: "Cap.Pause");
        var stop = Ui.IconButton("\uE71A", L.T("Aufnahme beenden"), (_, _) => _ = controller.StopAsync(), key: "Cap.Stop");
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { time, pause, stop } },
        };
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        card.SetResourceReference(Border.BackgroundProperty, "Panel");
        Content = card;

        void Tick() => time.Text = recorder.Elapsed.ToString(@"h\:mm\:ss");
        Tick();
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, _) => Tick(), Dispatcher);
        _timer.Start();
        MouseLeftButtonDown += (_, _) => DragMove();
        SourceInitialized += (_, _) => WindowHelper.ExcludeFromCapture(this);
        // Top right of the work area, out of the way of the capture bar's usual place.
        Loaded += (_, _) =>
        {
            Left = SystemParameters.WorkArea.Right - ActualWidth - 12;
            Top = SystemParameters.WorkArea.Top + 12;
        };
        Closed += (_, _) => _timer.Stop();
    }
}
