/*
 * Keeps a notification-area icon for the capture tool. A left click shows the capture panel. A
 * right click builds a WPF context menu at the mouse with the capture modes and their hotkeys, the
 * recorder toggle, the panel, the main window, settings and exit. Balloon shows a short notice and
 * stores one callback, which a click on the notice runs. CaptureService does the actual work, and
 * this class routes clicks to it.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using GalleRex.Core.Capture;
using WinForms = System.Windows.Forms;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>
/// Dauerhaftes Benachrichtigungssymbol für die Aufnahme: Klick links öffnet die schwebende
/// Aufnahmeleiste wieder (falls sie ausgeblendet wurde), Rechtsklick bietet alle Aufnahmearten
/// plus Öffnen des Hauptprogramms und Beenden des Werkzeugs.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly CaptureService _svc;
    private Action? _balloonClick;

    public TrayIcon(CaptureService svc)
    {
        _svc = svc;
        _icon = new WinForms.NotifyIcon
        {
            Text = L.T("GalleRex Aufnahme"),
            Visible = true,
        };
        try
        {
            // Takes a 16-pixel icon from the running executable. A null result or an exception
            // falls back to the generic application icon.
            _icon.Icon = Icon.ExtractIcon(Environment.ProcessPath ?? "", 0, 16) ?? SystemIcons.Application;
        }
        catch
        {
            _icon.Icon = SystemIcons.Application;
        }

        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
                _svc.ShowPanel(activate: true);
            else if (e.Button == WinForms.MouseButtons.Right)
                ShowMenu();
        };
        _icon.BalloonTipClicked += (_, _) =>
        {
            var a = _balloonClick;
            _balloonClick = null; // kein zweiter Klick bekommt noch die alte Zuordnung
            a?.Invoke();
        };
    }

    /// <summary>Kurze Sprechblase mit einer Rücksprung-Aktion, z. B. nach einer ausgelagerten Aufnahme.</summary>
    public void Balloon(string title, string text, Action onClick)
    {
        // Each call replaces any callback that has not been clicked yet.
        _balloonClick = onClick;
        // The tip is shown for 3000 ms, without an icon.
        _icon.ShowBalloonTip(3000, title, text, WinForms.ToolTipIcon.None);
    }

    private void ShowMenu()
    {
        // A new menu is built on every right click, so the recorder label and hotkey texts reflect
        // the current state and settings.
        this.menu = new ContextMenu();

        var s = App.Settings.Capture;
        foreach (var m in new[] { CaptureMode.Freehand, CaptureMode.WindowObject, CaptureMode.Region,
            CaptureMode.FullScreen, CaptureMode.CurrentMonitor, CaptureMode.FixedRegion,
            CaptureMode.Scrolling, CaptureMode.RepeatLast })
        {
            // Hotkeys are keyed by the mode's enum name. A missing or empty entry leaves the
            // gesture text blank.
            s.Hotkeys.TryGetValue(m.ToString(), out var hk);
            Add(CaptureSettings.ModeName(m), () => _svc.CaptureAsync(m),
                string.IsNullOrEmpty(hk) ? null : HotkeyManager.Display(hk));
        }
        menu.Items.Add(new Separator());
        s.Hotkeys.TryGetValue(CaptureSettings.RecorderHotkey, out var rk);
        // The label depends on whether a recording is running at the moment the menu is built.
        Add(_svc.Recorder.IsRecording ? L.T("Aufnahme stoppen") : L.T("Bildschirmvideo aufnehmen …"),
            _svc.Recorder.Toggle, string.IsNullOrEmpty(rk) ? null : HotkeyManager.Display(rk));
        menu.Items.Add(new Separator());
        Add(L.T("Aufnahmeleiste zeigen"), () => _svc.ShowPanel(activate: true));
        Add(L.T("GalleRex öffnen"), () => CaptureService.ShowMainWindow());
        Add(L.T("Einstellungen …"), () => new CaptureSettingsWindow().ShowDialog());
        menu.Items.Add(new Separator());
        Add(L.T("Aufnahme-Werkzeug beenden"), _svc.Exit);

        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        // Menüfenster beim Öffnen in den Vordergrund holen.
        menu.Opened += (_, _) =>
        {
            // Once the menu has its own window handle, that window is brought to the foreground,
            // since the click came from the tray icon and not from a WPF window.
            if (System.Windows.PresentationSource.FromVisual(menu) is
                   System.Windows.Interop.HwndSource src)
                SetForegroundWindow(src.Handle);
        };
        menu.IsOpen = true;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private ContextMenu? menu;

    /// <summary>
    /// Needs menu to be set, which ShowMenu does before its first call. Each item runs its action
    /// on click.
    /// </summary>
    private void Add(string header, Action a, string? gesture = null, bool enabled = true)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "", IsEnabled = enabled };
        item.Click += (_, _) => a();
        menu!.Items.Add(item);
    }

    public void Dispose()
    {
        // Hides the icon before disposing it, so it leaves the notification area.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
