/*
 * Starts and stops the screen video of the capture tool. Toggle asks for an area or window through
 * CaptureService.PickArea and starts a Core ScreenRecorder on it with the video settings of
 * CaptureSettings, writing an MP4 named by the name template into the video folder; the next
 * Toggle stops it. Start, the saved file (a click shows it in Explorer) and failures are reported
 * in the tray balloon. While it records, the video control (RecorderControlWindow) is open.
 * StateChanged fires on the UI thread whenever IsRecording changes.
 */
using GalleRex.Core.Capture;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>Die Bildschirmvideo-Aufnahme der Aufnahmeleiste, des Infobereichs und des Tastenkürzels.</summary>
public sealed class RecorderController : IDisposable
{
    private ScreenRecorder? _recorder;
    /// <summary>Die Video-Steuerung, solange eine Aufnahme läuft.</summary>
    private RecorderControlWindow? _control;
    /// <summary>Während der Bereichswahl und des Anhaltens: ein zweites Toggle wird ignoriert.</summary>
    private bool _busy;

    public bool IsRecording => _recorder is not null;

    public event Action? StateChanged;

    /// <summary>Startet eine Aufnahme (nach der Bereichswahl) oder beendet die laufende.</summary>
    public void Toggle()
    {
        if (_busy) return;
        if (IsRecording) _ = StopAsync();
        else Start();
    }

    private void Start()
    {
        var s = App.Settings.Capture;
        PixelRect? area;
        _busy = true;
        try { area = CaptureService.PickArea(L.T("Bereich oder Fenster für das Video wählen · Esc bricht ab")); }
        finally { _busy = false; }
        if (area is not { IsEmpty: false } rect) return;

        ScreenRecorder? recorder = null;
        try
        {
            string path = CaptureNaming.NextPath(s.VideoFolder, s.NameTemplate, ".mp4", s.Counter, null, L.T("Video"));
            recorder = new ScreenRecorder(path, new RecorderOptions
            {
                Area = rect,
                FramesPerSecond = s.VideoFps,
                IncludeCursor = s.VideoCursor,
                Audio = s.VideoAudio,
                Quality = s.VideoQuality,
            });
            recorder.Start();
        }
        catch (Exception ex)
        {
            recorder?.Dispose();
            Notify(L.T("Videoaufnahme nicht möglich"), ex.Message);
            return;
        }
        _recorder = recorder;
        _control = new RecorderControlWindow(this, recorder);
        _control.Show();
        StateChanged?.Invoke();
        s.Hotkeys.TryGetValue(CaptureSettings.RecorderHotkey, out var hotkey);
        Notify(L.T("Videoaufnahme läuft"), string.IsNullOrEmpty(hotkey)
            ? L.T("Die Video-Schaltfläche der Aufnahmeleiste beendet sie.")
            : L.F("{0} oder die Video-Schaltfläche der Aufnahmeleiste beendet sie.", HotkeyManager.Display(hotkey)));
    }

    /// <summary>Beendet die laufende Aufnahme und meldet die gespeicherte Datei.</summary>
    public async Task StopAsync()
    {
        if (_recorder is not { } recorder || _busy) return;
        _busy = true;
        CloseControl();
        try
        {
            string path = await recorder.StopAsync();
            App.Settings.Capture.Counter++;
            string text = string.IsNullOrEmpty(recorder.AudioWarning) ? path : path + "\n" + recorder.AudioWarning;
            Notify(L.T("Video gespeichert"), text, () => CaptureService.ShowInExplorer(path));
        }
        catch (Exception ex)
        {
            Notify(L.T("Videoaufnahme fehlgeschlagen"), ex.Message);
        }
        finally
        {
            recorder.Dispose();
            _recorder = null;
            _busy = false;
            StateChanged?.Invoke();
        }
    }

    private static void Notify(string title, string text, Action? onClick = null) =>
        CaptureService.Instance?.Notify(title, text, onClick);

    private void CloseControl()
    {
        _control?.Close();
        _control = null;
    }

    public void Dispose()
    {
        CloseControl();
        _recorder?.Dispose();
        _recorder = null;
    }
}
