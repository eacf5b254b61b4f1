/*
 * Runs the screen-capture side of the app. Start creates one service, claiming a single-instance
 * lock and handing the command to another process if that fails, and the constructor sets up the
 * tray icon and global hotkeys. A hotkey or the panel calls CaptureAsync, which hides the app's
 * own windows, waits, optionally counts down, picks a mode-specific routine that builds a
 * CaptureResult, shows the windows again, and passes the result to Deliver. Deliver sends the
 * image to the configured output and disposes it, except for the editor. The _busy flag blocks
 * overlapping captures, and _lastRect feeds RepeatLast. Dispose releases hotkeys, panel, tray,
 * recorder and the instance lock.
 */
using System.Runtime.CompilerServices;

using GalleRex.App.Capture;
using GalleRex.App.Windows;
using GalleRex.Core.Capture;
using GalleRex.Core.Export;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;

using SkiaSharp;

namespace GalleRex.App.Capture;

/// <summary>
/// Die Schaltzentrale des Capture-Tools: globale Hotkeys, Tray-Symbol,
/// die schwebende Leiste und alle Aufnahme-Modi.
/// </summary>
public sealed class CaptureService : IDisposable
{
    /// <summary>
    /// Set only by Start; Dispose clears it only when it still points at the instance being
    /// disposed.
    /// </summary>
    public static CaptureService? Instance { get; private set; }
    /// <summary>
    /// Evaluated on every access, so each capture step reads whatever App.Settings.Capture holds at
    /// that moment.
    /// </summary>
    private static CaptureSettings S => App.Settings.Capture;

    private HotkeyManager? _hotkeys;
    private TrayIcon? _tray;
    private CapturePanel? _panel;
    /// <summary>
    /// Set at the start of CaptureAsync and cleared in its finally block, so a hotkey pressed while
    /// a selection or countdown is open is ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Written by Simple (except FullScreen), CaptureWindow and Select; scrolling captures never
    /// update it. RepeatLast falls back to Region while it is null.
    /// </summary>
    private PixelRect? _lastRect;
    /// <summary>
    /// Limits the "still running in the tray" balloon to the first HidePanel call of this service's
    /// lifetime.
    /// </summary>
    private bool _trayHintShown;
    private CaptureMode _lastMode = CaptureMode.Region;

    public RecorderController Recorder { get; } = new RecorderController();

    /// <summary>
    /// Kürzel, die sich nicht registrieren ließen (z. B. weil ein anderes
    /// Programm sie schon belegt). Die übrigen Kürzel funktionieren weiterhin.
    /// </summary>
    public IReadOnlyList<string> FailedHotkeys => _hotkeys?.Failed ?? [];

    /// <summary>
    /// Öffnet in diesem Programmlauf genau <em>einen</em> Capture-Dienst.
    /// Gehört die Instanz bereits einem anderen Prozess, schickt <see cref="CaptureInstance"/>
    /// den Befehl dorthin; gelingt das, kehrt die Methode mit <c>null</c> zurück –
    /// sonst liefen zwei Tray-Symbole und zwei Satz Hotkeys nebeneinander.
    /// </summary>
    public static CaptureService? Start(bool showPanel = true, bool activate = true)
    {
        // An existing instance skips the ownership check, so later Start calls only bring the
        // panel forward.
        if (Instance is null)
        {
            if (!CaptureInstance.TryOwn())
            {
                // The command sent depends on the flags: showPanel with activate sends Show,
                // showPanel without activate sends ShowQuiet, and no panel sends Tray. Only a
                // successful send returns null.
                if (CaptureInstance.Send(showPanel
                        ? (activate ? CaptureInstance.Show : CaptureInstance.ShowQuiet)
                        : CaptureInstance.Tray))
                    return null;
            }
            // Reached when this process got ownership, or when forwarding failed, in which case a
            // local service starts anyway.
            Instance = new CaptureService();
        }

        if (showPanel)
            Instance.ShowPanel(activate);
        return Instance;
    }

    private CaptureService()
    {
        // Das Programm läuft auch ohne sichtbares Fenster weiter (nur Tray-Symbol).
        System.Windows.Application.Current.ShutdownMode =
            System.Windows.ShutdownMode.OnExplicitShutdown;
        _tray = new TrayIcon(this);
        ApplyHotkeys();
    }

    // ================================================================
    // Hotkeys
    // ================================================================

    public void ApplyHotkeys()
    {
        _hotkeys ??= new HotkeyManager();
        // Removing the handler before adding it keeps repeated ApplyHotkeys calls, for example
        // after the settings change, from attaching OnHotkey twice.
        _hotkeys.Pressed -= OnHotkey;
        _hotkeys.Pressed += OnHotkey;

        // With hotkeys disabled, Failed is also cleared so FailedHotkeys reports nothing stale
        // from an earlier registration. SuspendHotkeys is undone by calling ApplyHotkeys again.
        if (S.HotkeysEnabled)
            _hotkeys.RegisterAll(S.Hotkeys);
        else
        {
            _hotkeys.UnregisterAll();
            _hotkeys.Failed.Clear();
        }
    }

    /// <summary>
    /// Hebt die globalen Kürzel kurzzeitig auf – für die Einstellungen:
    /// sonst würde das alte Kürzel beim Eingeben der neuen Belegung auslösen.
    /// </summary>
    public void SuspendHotkeys() => _hotkeys?.UnregisterAll();

    private void OnHotkey(string name)
    {
        // The recorder hotkey is checked first. Any other name must parse as a CaptureMode member,
        // and names that do not parse are ignored.
        if (name == CaptureSettings.RecorderHotkey)
        {
            Recorder.Toggle();
            return;
        }
        if (Enum.TryParse(name, out CaptureMode mode))
            _ = CaptureAsync(mode);
    }

    // ================================================================
    // Leiste
    // ================================================================

    public void ShowPanel(bool activate = true)
    {
        if (_panel is null)
        {
            // A closed WPF window cannot be shown again, so the Closed handler clears the field
            // and the next call builds a fresh panel.
            _panel = new CapturePanel(this);
            _panel.Closed += (_, _) => _panel = null;
        }
        // Must be set before Show to decide whether the panel takes focus.
        _panel.ShowActivated = activate;
        _panel.Show();
        if (_panel.WindowState == System.Windows.WindowState.Minimized)
            _panel.WindowState = System.Windows.WindowState.Normal;
        if (activate)
            _panel.Activate();
    }

    public void HidePanel()
    {
        _panel?.Hide();
        if (_trayHintShown) return;
        _trayHintShown = true;
        Notify(L.T("GalleRex Aufnahme"),
            L.T("Läuft im Infobereich weiter. Tastenkürzel bleiben aktiv."));
    }

    public void Notify(string title, string text, Action? onClick = null) =>
        _tray?.Balloon(title, text, onClick);

    /// <summary>Zeigt das Hauptfenster – oder öffnet es mit einer Datei.</summary>
    public static void ShowMainWindow(string? path = null)
    {
        // Reuses the first MainWindow found. Only a newly created one becomes
        // Application.MainWindow, which matters once ExitAsync restores OnMainWindowClose.
        var existing = System.Windows.Application.Current.Windows
            .OfType<MainWindow>().FirstOrDefault();
        if (existing is null)
        {
            existing = new MainWindow(path);
            System.Windows.Application.Current.MainWindow = existing;
            existing.Show();
        }
        else
        {
            if (existing.WindowState == System.Windows.WindowState.Minimized)
                existing.WindowState = System.Windows.WindowState.Normal;
            existing.Show();
            existing.Activate();
            // A new window receives the path through its constructor, while an existing one opens
            // it through OpenPath.
            if (path is not null)
                existing.OpenPath(path);
        }
    }

    public void Exit()
    {
        if (Recorder.IsRecording)
        {
            // Answering anything other than Yes cancels the whole exit while a recording is
            // running.
            if (System.Windows.MessageBox.Show(
                    L.T("Eine Bildschirmaufnahme läuft noch. Beenden und speichern?"),
                    "GalleRex", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning)
                != System.Windows.MessageBoxResult.Yes)
                return;
        }
        _ = ExitAsync();
    }

    private async Task ExitAsync()
    {
        // Checked again because the recording may have ended while the dialog was open.
        if (Recorder.IsRecording)
            await Recorder.StopAsync();
        Dispose();
        System.Windows.Application.Current.ShutdownMode =
            System.Windows.ShutdownMode.OnMainWindowClose;
        // If a main window is still visible, the app keeps running until that window closes under
        // OnMainWindowClose. Otherwise it shuts down now.
        if (!System.Windows.Application.Current.Windows.OfType<MainWindow>()
                .Any(w => w.IsVisible))
            System.Windows.Application.Current.Shutdown();
    }

    // ================================================================
    // Aufnahme
    // ================================================================

    public bool IsBusy => _busy;

    public async Task CaptureAsync(CaptureMode mode)
    {
        // The busy flag is checked and set before the first await, so a second call arriving
        // during the delays returns at once.
        if (_busy) return;
        _busy = true;

        CaptureResult? result = null;
        var hidden = new List<System.Windows.Window>();
        try
        {
            // Fremdes Vordergrundfenster merken, bevor die eigenen Fenster verschwinden.
            nint target = mode == CaptureMode.ActiveWindow ? WindowFinder.ActiveForeign() : nint.Zero;

            // Werkzeugfenster verschwinden, wenn sie sich nicht von der Aufnahme ausnehmen lassen;
            // die übrigen eigenen Fenster je nach Einstellung.
            foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
                if (w.IsVisible && (w is not ICaptureTool
                        ? S.HideOwnWindows
                        : !WindowHelper.CanExcludeFromCapture))
                {
                    // Hidden windows are collected so the finally block shows exactly these again.
                    // Ordinary windows are hidden when HideOwnWindows is on, and ICaptureTool
                    // windows only when they cannot be excluded from capture.
                    hidden.Add(w);
                    w.Hide();
                }

            // Kurz warten, bis versteckte Fenster wirklich vom Bildschirm verschwunden sind.
            await Task.Delay(hidden.Count > 0 ? 300 : 60);

            // A cancelled countdown returns inside the try. The finally block still restores the
            // windows and clears _busy, and result stays null, so nothing is delivered.
            if (S.DelaySeconds > 0 && !await CountdownWindow.RunAsync(S.DelaySeconds))
                return;

            // RepeatLast with no remembered rectangle becomes an interactive Region selection.
            if (mode == CaptureMode.RepeatLast)
                mode = _lastRect is null ? CaptureMode.Region : CaptureMode.RepeatLast;

            // Region, Freehand, WindowObject, FixedRegion and any other mode fall through to
            // Select. Any routine may return null for cancel or an empty area.
            result = mode switch
            {
                CaptureMode.ActiveWindow => CaptureWindow(target),
                CaptureMode.FullScreen => Simple(ScreenCapture.VirtualScreen, mode),
                CaptureMode.CurrentMonitor => Simple(MonitorAtCursor(), mode),
                CaptureMode.RepeatLast => Simple(_lastRect!.Value, mode),
                CaptureMode.Scrolling => await CaptureScrollingAsync(),
                _ => Select(mode)
            };

            // Only successful captures update the remembered mode, and RepeatLast never replaces
            // it.
            if (result is not null && mode != CaptureMode.RepeatLast)
                _lastMode = mode;
        }
        catch (Exception ex)
        {
            // Disposes an image that was already produced before the exception, so the failed
            // capture does not leak its bitmap.
            result?.Image.Dispose();
            result = null;
            System.Windows.MessageBox.Show(L.T("Die Aufnahme ist fehlgeschlagen:\n\n") + ex.Message,
                "GalleRex", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            foreach (System.Windows.Window w in hidden)
                w.Show();
            // Cleared before Deliver, so an editor or dialog opened by the output step does not
            // block the next capture.
            _busy = false;
        }

        // Deliver runs outside the try because it handles its own errors and takes ownership of
        // the image.
        if (result is not null)
            Deliver(result);
    }

    private static PixelRect MonitorAtCursor()
    {
        var (cx, cy) = ScreenCapture.CursorPosition();
        return ScreenCapture.MonitorAt(cx, cy).Bounds;
    }

    private CaptureResult? Simple(PixelRect r, CaptureMode mode)
    {
        // The rectangle is clipped to the virtual screen first. An area lying fully off-screen
        // yields null and nothing is delivered.
        r = r.Intersect(ScreenCapture.VirtualScreen);
        if (r.IsEmpty) return null;
        // Full-screen grabs are not remembered, so RepeatLast keeps repeating the last specific
        // area.
        if (mode != CaptureMode.FullScreen)
            _lastRect = r;
        return new CaptureResult(ScreenCapture.Capture(r, S.IncludeCursor), mode, null);
    }

    private CaptureResult? CaptureWindow(nint hwnd)
    {
        // With no foreign foreground window, the call falls back to a full-screen grab, which is
        // reported as FullScreen and not as ActiveWindow.
        if (hwnd == nint.Zero)
            return Simple(ScreenCapture.VirtualScreen, CaptureMode.FullScreen);
        WindowFinder.Activate(hwnd);
        Thread.Sleep(120);   // Fenster in den Vordergrund kommen lassen
        PixelRect r = WindowFinder.Bounds(hwnd).Intersect(ScreenCapture.VirtualScreen);
        if (r.IsEmpty) return null;
        // Only the clipped bounds are stored, so a later RepeatLast grabs that rectangle even if
        // the window has moved.
        _lastRect = r;
        return new CaptureResult(ScreenCapture.Capture(r, S.IncludeCursor), CaptureMode.ActiveWindow,
            WindowFinder.Title(hwnd));
    }

    private CaptureResult? Select(CaptureMode mode)
    {
        PixelRect vs = ScreenCapture.VirtualScreen;
        // The selection works on this frozen screenshot of the whole virtual screen, which is
        // disposed when the method returns.
        using var screen = ScreenCapture.Capture(vs, S.IncludeCursor);

        SelectKind kind = mode switch
        {
            CaptureMode.Freehand => SelectKind.Freehand,
            CaptureMode.WindowObject => SelectKind.WindowObject,
            CaptureMode.FixedRegion => SelectKind.Fixed,
            _ => SelectKind.Rectangle
        };
        // The list of top-level windows is built only when windows can be picked.
        List<WindowInfo>? wins = kind == SelectKind.WindowObject
            ? WindowFinder.TopLevelWindows(true) : null;

        var sel = new RegionSelectWindow(screen, vs, kind, wins,
            S.FixedWidth, S.FixedHeight, S.ShowMagnifier);
        // Dialog cancel, a missing rectangle and an empty rectangle all return null.
        if (sel.ShowDialog() != true || sel.ResultRect is not { } rect || rect.IsEmpty)
            return null;
        _lastRect = rect;

        // The selection is in screen coordinates and the bitmap starts at the virtual-screen
        // origin, so the origin is subtracted. With vs.X = -1920 (a monitor left of the primary)
        // and rect.X = 100, the crop starts at bitmap x = 2020.
        SKBitmap bmp = ImageOps.Crop(screen,
            new SKRectI(rect.X - vs.X, rect.Y - vs.Y, rect.Right - vs.X, rect.Bottom - vs.Y))!;
        // A freehand selection also returns a path. The cropped bitmap is clipped to that polygon
        // and then replaced by the result.
        if (sel.ResultPath is { } path)
        {
            var clipped = ImageEffects.ClipToPolygon(bmp, path);
            bmp.Dispose();
            bmp = clipped;
        }
        // The window title is only present when a window was picked in WindowObject mode.
        return new CaptureResult(bmp, mode, sel.ResultWindow?.Title);
    }

    /// <summary>
    /// Lässt einen Bildschirmbereich (oder ein Fenster) wählen. Liefert <c>null</c>
    /// bei Abbruch. <c>hint</c> wird während der Auswahl als Hinweis angezeigt.
    /// </summary>
    public static PixelRect? PickArea(string? hint, bool allowWindows = true)
    {
        PixelRect vs = ScreenCapture.VirtualScreen;
        using var screen = ScreenCapture.Capture(vs, false);
        // Uses the same dialog as Select, but the cursor is left out of the screenshot and the
        // magnifier is off. The 800 and 600 fill the slots where Select passes FixedWidth and
        // FixedHeight.
        var sel = new RegionSelectWindow(screen, vs,
            allowWindows ? SelectKind.WindowObject : SelectKind.Rectangle,
            allowWindows ? WindowFinder.TopLevelWindows(true) : null,
            800, 600, false, hint);
        // Even on success ResultRect may be null or empty; the caller has to check.
        return sel.ShowDialog() == true ? sel.ResultRect : null;
    }

    /// <summary>Lässt eine Farbe auf dem Schirm aufgreifen.</summary>
    public static (int X, int Y, SkiaSharp.SKColor Color)? PickColor()
    {
        PixelRect vs = GalleRex.Core.Capture.ScreenCapture.VirtualScreen;
        using var screen = GalleRex.Core.Capture.ScreenCapture.Capture(vs, false);
        var sel = new RegionSelectWindow(screen, vs, SelectKind.Point, null, 800, 600,
            loupe: true);
        // Returns null when the dialog is cancelled or no point was chosen.
        return sel.ShowDialog() == true && sel.ResultPoint is { } p
            ? (p.X, p.Y, sel.ResultColor) : null;
    }

    // ================================================================
    // Bildlauf-Aufnahme
    // ================================================================

    /// <summary>
    /// Lässt einen Bereich oder ein Fenster wählen und scrollt ihn dann per Mausrad ab,
    /// bis sich zweimal in Folge nichts mehr ändert, Esc gedrückt wird oder die
    /// Höchsthöhe erreicht ist. Die Teilbilder werden zu einem Bild zusammengesetzt.
    /// </summary>
    private async Task<CaptureResult?> CaptureScrollingAsync()
    {
        PixelRect rect;
        WindowInfo? targetProgram;
        PixelRect vs = ScreenCapture.VirtualScreen;
        // The selection screenshot lives only inside this block, so it is released before the long
        // scroll loop begins.
        using (SKBitmap screen = ScreenCapture.Capture(vs, false))
        {
            var sel = new RegionSelectWindow(screen, vs, SelectKind.WindowObject,
                WindowFinder.TopLevelWindows(true), 800, 600, true,
                L.T("Bereich mit Bildlauf anklicken (z. B. Seiteninhalt im Browser) – oder aufziehen · danach Esc stoppt den Bildlauf"));
            if (sel.ShowDialog() != true || sel.ResultRect is not { } picked || picked.IsEmpty)
                return null;
            rect = picked;
            targetProgram = sel.ResultWindow;
        }

        // Zielprogramm nach vorn holen und den Mauszeiger in die Mitte des Bereichs setzen –
        // die Mausrad-Ereignisse gehen ohne Klick an das Element unter dem Zeiger.
        if (targetProgram is not null)
            WindowFinder.Activate(WindowFinder.RootOf(targetProgram.Handle));
        (int curX, int curY) = ScreenCapture.CursorPosition();
        // Integer division centres the cursor. For rect.X = 100 and Width = 801, x becomes 100 +
        // 400 = 500.
        ScreenCapture.SetCursor(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        // Gives the activated program time to come to the front before the first frame is grabbed.
        await Task.Delay(250);

        const int maxWheelClicks = 400;     // Obergrenze der Bildlauf-Schritte
        const int stableNeeded = 2;         // zweiter Lauf in Folge ohne Veränderung
        Notify("Bildlauf-Aufnahme", L.T("Läuft … Esc stoppt."));

        using var esc = new TempHotkeys.EscapeWatch();  // Esc beendet den Bildlauf; bisherige Teilbilder bleiben erhalten
        using var stitcher = new ScrollStitcher();
        // The first frame is added before any scrolling, so the result always contains at least
        // the visible area.
        var first = ScreenCapture.Capture(rect, false);
        await Task.Run(() => stitcher.Add(first));   // Zusammensetzen außerhalb des UI-Threads
        int stable = 0;
        // The loop stops at the click limit, on Esc, after stableNeeded frames in a row that add
        // nothing, or when the stitched height reaches MaxHeight.
        for (int click = 0; click < maxWheelClicks && !esc.Pressed; click++)
        {
            ScreenCapture.SendWheel(-3);  // drei Rasten nach unten
            await Task.Delay(320);        // dem Programm Zeit für den Bildlauf lassen
            // Checked again after the wait so a frame is not grabbed after Esc was pressed.
            if (esc.Pressed)
                break;
            SKBitmap frame = ScreenCapture.Capture(rect, false);
            int added = await Task.Run(() => stitcher.Add(frame));

            // Example: added values 0 and then 0 end the loop on the second frame, while 0, 12, 0
            // reset the counter in between and scrolling continues.
            if (added == 0) { if (++stable >= stableNeeded) break; }   // Ende: kein neuer Inhalt mehr
            else stable = 0;
            if (stitcher.TotalHeight >= stitcher.MaxHeight) break;
        }
        // Runs after the loop, whichever condition ended it, before the final image is assembled.
        ScreenCapture.SetCursor(curX, curY);    // Nutzer-Mauszeiger zurück
        // The stitched image is built off the UI thread. The stitcher itself is disposed by its
        // using when the method exits.
        SKBitmap result = await Task.Run(stitcher.Result);
        return new CaptureResult(result, CaptureMode.Scrolling, targetProgram?.Title);
    }

    // ================================================================
    // Ausgabe
    // ================================================================

    public void Deliver(CaptureResult r)
    {
        try
        {
            // The extra clipboard copy is skipped when the clipboard is already the output, so the
            // image is not copied twice.
            if (S.AlsoCopyToClipboard && S.Output != CaptureOutput.Clipboard)
                CaptureOutputs.CopyToClipboard(r.Image);

            switch (S.Output)
            {
                case CaptureOutput.Editor:
                    new CaptureEditorWindow(r.Image, r.WindowTitle, CaptureSettings.ModeName(r.Mode)).Show();
                    // The early return skips the Dispose below, so the bitmap stays alive for the
                    // editor.
                    return;                                       // der Editor räumt seine Kopie ab

                case CaptureOutput.Clipboard:
                    CaptureOutputs.CopyToClipboard(r.Image);
                    Notify(L.T("In die Zwischenablage kopiert"), $"{r.Image.Width} × {r.Image.Height} px");
                    break;

                case CaptureOutput.File:
                    // SaveAuto also advances the counter. Clicking the balloon opens Explorer with
                    // the saved file selected.
                    string path = SaveAuto(r.Image, r.WindowTitle, CaptureSettings.ModeName(r.Mode));
                    Notify(L.T("Aufnahme gespeichert"), path, () => ShowInExplorer(path));
                    break;

                case CaptureOutput.Printer:
                    CaptureOutputs.Print(r.Image, "GalleRex Aufnahme");
                    break;

                case CaptureOutput.Email:
                    // The attachment name uses the same template and counter as file saving, but
                    // the counter is not incremented here.
                    string name = CaptureNaming.Format(
                        S.NameTemplate, DateTime.Now, S.Counter, r.WindowTitle, CaptureSettings.ModeName(r.Mode));
                    string? err = CaptureOutputs.Email(
                        new[] { CaptureOutputs.TempAttachment(r.Image, name) },
                        L.T(""), nint.Zero);
                    // A non-null return is treated as a message for the user and shown as
                    // information.
                    if (err is not null)
                        System.Windows.MessageBox.Show(err, "GalleRex",
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    break;
            }
            // Every output except the editor is finished with the bitmap here.
            r.Image.Dispose();
        }
        catch (Exception ex)
        {
            r.Image.Dispose();
            System.Windows.MessageBox.Show(
                L.T("Die Aufnahme konnte nicht ausgegeben werden:\n\n") + ex.Message,
                "GalleRex", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Speichert die Aufnahme im eingestellten Ordner unter dem nächsten Namen
    /// aus der Namensvorlage und erhöht danach den Zähler.
    /// </summary>
    public static string SaveAuto(SKBitmap img, string? title, string? modeName)
    {
        string path = CaptureNaming.NextPath(S.SaveFolder, S.NameTemplate, OutputFormatInfo.Extension(S.Format),
            S.Counter, title, modeName);
        CaptureOutputs.SaveImage(img, path, S.Format, S.Quality);
        // Incremented only after SaveImage succeeds. If saving throws, the counter stays the same
        // and the exception reaches the caller.
        S.Counter++;
        // Persisted right away so the next name stays unique even if the app is closed without an
        // orderly exit.
        App.Settings.Save();
        return path;
    }

    public static void ShowInExplorer(string path)
    {
        // The path is quoted after /select, so Explorer selects the file even when the path
        // contains spaces. A failure to start Explorer is ignored.
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch { }
    }

    // ================================================================

    public void Dispose()
    {
        // An older service that is disposed after a newer one has taken over does not clear the
        // newer Instance.
        if (ReferenceEquals(Instance, this))
            Instance = null;
        _hotkeys?.Dispose();
        _hotkeys = null;
        _panel?.Close();
        _panel = null;
        _tray?.Dispose();
        _tray = null;
        Recorder.Dispose();
        CaptureInstance.Release();        // Einzelinstanz wieder freigeben
        App.Settings.Save();
    }
}
