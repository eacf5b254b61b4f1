using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalleRex.Core.Capture;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>
/// The capture tool: a small, always-on-top, draggable panel with one button
/// per capture mode plus output and delay controls.
/// </summary>
public sealed class CapturePanel : Window, ICaptureTool
{
    public static readonly (CaptureMode Mode, string Icon)[] Modes =
    [
        (CaptureMode.Freehand, "\uE76D"),       // Gesture
        (CaptureMode.WindowObject, "\uE8B3"),   // ViewFull
        (CaptureMode.Region, "\uE7A8"),         // Screenshot
        (CaptureMode.FullScreen, "\uE740"),     // FullScreen
        (CaptureMode.CurrentMonitor, "\uE7F4"), // Monitor
        (CaptureMode.FixedRegion, "\uE8A9"),    // Map
        (CaptureMode.Scrolling, "\uEC8F"),      // MultiSelect
        (CaptureMode.RepeatLast, "\uE72C"),     // Refresh
        (CaptureMode.ActiveWindow, "\uE8A7"),   // Window
    ];

    /// <summary>The modes shown in the floating bar: all but freehand.</summary>
    public static readonly (CaptureMode Mode, string Icon)[] BarModes =
        Modes.Where(m => m.Mode != CaptureMode.Freehand).ToArray();

    private readonly CaptureService _svc;
    private readonly Button _videoButton;
    private readonly TextBlock _outputText, _delayText;
    private readonly Dictionary<CaptureMode, Button> _modeButtons = new();

    /// <summary>Size of the tab stub that stays visible on the screen edge.</summary>
    private const double StripHeight = 6, StripWidth = 50, DockSnap = 14;

    private readonly Border _strip;
    private readonly System.Windows.Threading.DispatcherTimer _dockTimer;
    private bool _docked, _collapsed;

    public CapturePanel(CaptureService svc)
    {
        _svc = svc;
        Style = (Style)Application.Current.FindResource("SollavoWindow");
        Title = L.T("GalleRex Aufnahme");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = true;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 4, 3) };
        row.Children.Add(new TextBlock
        {
            Text = "\uE76F", // GripperBarHorizontal
            FontFamily = (FontFamily)FindResource("IconFont"),
            FontSize = 14,
            Margin = new Thickness(2, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.SizeAll,
            ToolTip = L.T("Leiste verschieben"),
        }.Tap(t => t.SetResourceReference(TextBlock.ForegroundProperty, "SubText")));
        foreach (var (mode, icon) in BarModes)
        {
            var b = Ui.IconButton(icon, Tip(mode), (_, _) => _svc.CaptureAsync(mode));
            _modeButtons[mode] = b;
            row.Children.Add(b);
        }
        row.Children.Add(Sep());
        _videoButton = Ui.IconButton("\uE714" /* Video */, "", (_, _) => _svc.Recorder.Toggle());
        row.Children.Add(_videoButton);

        Button? tools = null;
        tools = Ui.IconButton("\uE90F", L.T("Werkzeuge: Lupe, Farbpipette, Lineal, Fadenkreuz, PDF, Zusammenfügen …"),
            (_, _) => Ui.DropDown(tools!, ToolsMenu()));
        row.Children.Add(tools);
        row.Children.Add(Sep());

        _outputText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        Button? output = null;
        output = TextButton("\uE7C3", _outputText, L.T("Ausgabe nach der Aufnahme"),
            (_, _) => Ui.DropDown(output!, OutputMenu()));
        row.Children.Add(output);
        _delayText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        Button? delay = null;
        delay = TextButton("\uE916", _delayText, L.T("Verzögerung vor der Aufnahme"),
            (_, _) => Ui.DropDown(delay!, DelayMenu()));
        row.Children.Add(delay);
        row.Children.Add(Sep());
        row.Children.Add(Ui.IconButton("\uE713", L.T("Einstellungen des Aufnahme-Werkzeugs"), (_, _) =>
        {
            new CaptureSettingsWindow { Owner = this }.ShowDialog();
            Refresh();
        }));
        row.Children.Add(Ui.IconButton("\uE91B", L.T("GalleRex (Bildbetrachter) öffnen"),
            (_, _) => CaptureService.ShowMainWindow()));
        // "Hide" = close the panel, keep hotkeys (the app keeps running — it can
        // only be reopened from the system tray icon).
        row.Children.Add(Ui.IconButton("\uE921", L.T("In den Infobereich verkleinern (Tastenkürzel bleiben aktiv)"),
            (_, _) => _svc.HidePanel(), icon: 12));
        row.Children.Add(Ui.IconButton("\uE8BB", L.T("Aufnahme-Werkzeug beenden"), (_, _) => _svc.Exit(), icon: 12));

        var panel = new Border
        {
            BorderThickness = new Thickness(1),
            Child = row,
        };
        panel.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        panel.SetResourceReference(Border.BackgroundProperty, "Panel");

        // The docked tab: a colored stub that stays on the screen edge while
        // the rest of the panel hides behind it.
        _strip = new Border
        {
            Height = StripHeight, Width = StripWidth, HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(0, 0, 3, 3), Visibility = Visibility.Collapsed,
            Cursor = Cursors.Hand, ToolTip = L.T("Aufnahmeleiste"),
        };
        _strip.SetResourceReference(Border.BackgroundProperty, "Accent");

        Content = new StackPanel { Children = { panel, _strip } };

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState != MouseButtonState.Pressed || e.OriginalSource is Button)
                return;
            try { DragMove(); } catch { /* ignore */ }
            CheckDock();
        };
        LocationChanged += (_, _) =>
        {
            // While docked, the collapse animation and window-boundary rounding
            // push Top around by a pixel — that must never count as a move
            // (it would drag the panel off in a downward spiral).
            if (_collapsed || IsAnimating || !IsLoaded)
                return;
            App.Settings.Capture.PanelLeft = Left;
            App.Settings.Capture.PanelTop = Top;
            (App.Settings.Capture.PanelX, App.Settings.Capture.PanelY) = WindowHelper.PositionPhysical(this);
        };
        SourceInitialized += (_, _) => { WindowHelper.ExcludeFromCapture(this); RestorePhysical(); };
        Loaded += (_, _) => { Place(); CheckDock(); };
        SizeChanged += (_, _) => UpdateShape();
        MouseEnter += (_, _) => { if (_collapsed) Expand(); };
        Activated += (_, _) => { if (_collapsed) Expand(); };
        _dockTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(150),
            System.Windows.Threading.DispatcherPriority.Normal,
            (_, _) => DockTick(), Dispatcher);
        _dockTimer.Start();
        Closed += (_, _) => _dockTimer.Stop();

        // The X closes the panel (back to the tray) — closing the whole app
        // would wipe the capture history. Escape does the same via OnKey.
        Closing += (_, e) =>
        {
            if (CaptureService.Instance != null)
            {
                e.Cancel = true;
                _svc.HidePanel();
            }
        };
        // Number keys start captures while the panel is open.
        KeyDown += OnKey;

        _svc.Recorder.StateChanged += Refresh;
        Closed += (_, _) => _svc.Recorder.StateChanged -= Refresh;
        Refresh();
    }

    private static string Tip(CaptureMode m)
    {
        App.Settings.Capture.Hotkeys.TryGetValue(m.ToString(), out var h);
        return CaptureSettings.ModeName(m)
            + (string.IsNullOrEmpty(h) ? "" : " (" + HotkeyManager.Display(h) + ")");
    }

    /// <summary>Restore the remembered position onto its own monitor, by the
    /// same mapping as the capture overlay — WPF's own DPI interpretation of a
    /// negative LocationChanged coordinate can be off by a few pixels, which
    /// let the top edge drift if the panel was moved down the same way.</summary>
    private bool RestorePhysical()
    {
        var s = App.Settings.Capture;
        if (s.PanelX is not int px || s.PanelY is not int py)
            return false;
        // The saved monitor may be gone (unplugged) — keep the default spot then.
        if (!ScreenCapture.Monitors().Any(m => m.Bounds.Contains(px + 24, py + 4)))
            return false;
        WindowHelper.MovePhysical(this, px, py);
        return true;
    }

    private void Place()
    {
        // No per-monitor scale while positioning — it is computed from the
        // panel position itself and would be circular.
        if (RestorePhysical())
            return;
        var s = App.Settings.Capture;
        Rect work = SystemParameters.WorkArea;
        if (!double.IsNaN(s.PanelLeft)
            && s.PanelLeft >= SystemParameters.VirtualScreenLeft
            && s.PanelLeft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 40
            && s.PanelTop >= SystemParameters.VirtualScreenTop
            && s.PanelTop < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 20)
        {
            Left = s.PanelLeft;
            Top = s.PanelTop;
        }
        else
        {
            Left = work.Left + (work.Width - ActualWidth) / 2;
            Top = work.Top + 40;
        }
    }

    private static Border Sep()
    {
        var b = new Border { Width = 1, Margin = new Thickness(5, 4, 5, 4) };
        b.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
        return b;
    }

    private static Button TextButton(string glyph, TextBlock text, string tip, RoutedEventHandler click)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(Ui.Icon(glyph, 14));
        sp.Children.Add(text);
        sp.Children.Add(new TextBlock
        {
            Text = " \uE70D", FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),
            FontSize = 9, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 2, 0, 0),
        });
        var b = new Button
        {
            Content = sp, ToolTip = tip, Style = (Style)Application.Current.FindResource("ToolButton"),
            Padding = new Thickness(6, 5, 6, 5),
        };
        b.Click += click;
        return b;
    }

    /// <summary>Number keys 1–9 start a capture; Escape hides the panel.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        int digit = e.Key is >= Key.D1 and <= Key.D9 ? e.Key - Key.D1
                  : e.Key is >= Key.NumPad1 and <= Key.NumPad9 ? e.Key - Key.NumPad1 : -1;
        if (digit >= 0 && digit < BarModes.Length)
        {
            _ = _svc.CaptureAsync(BarModes[digit].Mode);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _svc.HidePanel();
            e.Handled = true;
        }
    }

    public void Refresh()
    {
        var s = App.Settings.Capture;
        _outputText.Text = CaptureSettings.OutputName(s.Output);
        _delayText.Text = s.DelaySeconds == 0 ? L.T("Sofort") : $"{s.DelaySeconds} s";
        bool rec = _svc.Recorder.IsRecording;
        s.Hotkeys.TryGetValue(CaptureSettings.RecorderHotkey, out var recHotkey);
        _videoButton.ToolTip = (rec ? L.T("Aufnahme beenden") : L.T("Videoaufnahme"))
            + (string.IsNullOrEmpty(recHotkey) ? "" : " (" + HotkeyManager.Display(recHotkey) + ")");
        var icon = (CaptureIcon)_videoButton.Content;
        icon.Glyph = rec ? "\uE71A" : "\uE714"; // StopRecord / Video
        if (rec)
            TextElement.SetForeground(icon, new SolidColorBrush(Color.FromRgb(224, 64, 64)));
        else
            icon.SetResourceReference(TextElement.ForegroundProperty, "Text");

        // Mode button tooltips show each mode's current hotkey.
        foreach (var (mode, b) in _modeButtons)
            b.ToolTip = Tip(mode);
    }

    // ----------------------------------------------------------- Menus

    private ContextMenu OutputMenu()
    {
        var s = App.Settings.Capture;
        var m = new ContextMenu();
        foreach (var o in Enum.GetValues<CaptureOutput>())
            m.Items.Add(Ui.Item(CaptureSettings.OutputName(o), () => { s.Output = o; App.Settings.Save(); Refresh(); },
                isChecked: s.Output == o));
        m.Items.Add(new Separator());
        m.Items.Add(Ui.Item(L.T("Zusätzlich in die Zwischenablage"),
            () => { s.AlsoCopyToClipboard = !s.AlsoCopyToClipboard; App.Settings.Save(); },
            isChecked: s.AlsoCopyToClipboard));
        m.Items.Add(Ui.Item(L.T("Mauszeiger aufnehmen"),
            () => { s.IncludeCursor = !s.IncludeCursor; App.Settings.Save(); }, isChecked: s.IncludeCursor));
        m.Items.Add(Ui.Item(L.T("Eigene Fenster ausblenden"),
            () => { s.HideOwnWindows = !s.HideOwnWindows; App.Settings.Save(); }, isChecked: s.HideOwnWindows));
        m.Items.Add(Ui.Item(L.T("Aufnahmeordner öffnen"), () =>
        {
            try
            {
                System.IO.Directory.CreateDirectory(s.SaveFolder);
                System.Diagnostics.Process.Start("explorer.exe", $"\"{s.SaveFolder}\"");
            }
            catch { }
        }));
        return m;
    }

    private ContextMenu DelayMenu()
    {
        var s = App.Settings.Capture;
        var m = new ContextMenu();
        foreach (int d in new[] { 0, 1, 3, 5, 10, 15 })
            m.Items.Add(Ui.Item(d == 0 ? L.T("Sofort") : L.F("{0} Sekunden", d),
                () => { s.DelaySeconds = d; App.Settings.Save(); Refresh(); }, isChecked: s.DelaySeconds == d));
        return m;
    }

    private ContextMenu ToolsMenu()
    {
        var m = new ContextMenu();
        m.Items.Add(Ui.WithIcon(Ui.Item(L.T("Lupe"), () => MagnifierWindow.Toggle()), "Cap.Magnifier"));
        m.Items.Add(Ui.WithIcon(Ui.Item(L.T("Farbe vom Bildschirm aufnehmen …"), ColorPickerDialog.PickAndShow), "Cap.ColorPicker"));
        m.Items.Add(Ui.WithIcon(Ui.Item(L.T("Lineal"), () => new RulerWindow().Show()), "Cap.Ruler"));
        m.Items.Add(Ui.WithIcon(Ui.Item(L.T("Fadenkreuz"), () => CrosshairWindow.Toggle()), "Cap.Crosshair"));
        m.Items.Add(new Separator());
        m.Items.Add(Ui.WithIcon(Ui.Item(L.T("Bild aus der Zwischenablage bearbeiten"), CaptureEditorWindow.OpenFromClipboard), "Cap.EditClipboard"));
        m.Items.Add(Ui.WithIcon(Ui.Item(L.T("Bilddatei bearbeiten …"), () => CaptureEditorWindow.OpenFile(this)), "Cap.EditFile"));
        m.Items.Add(Ui.WithIcon(Ui.Item(L.T("Bilder zu PDF …"), () => PdfDialog.ChooseAndShow(this)), "Cap.Pdf"));
        m.Items.Add(Ui.WithIcon(Ui.Item(L.T("Bilder zusammenfügen …"), () => JoinDialog.ChooseAndShow(this)), "Cap.Join"));
        return m;
    }

    // ----------------------------------------------------------- Edge docking

    private bool IsAnimating { get; set; }

    internal bool IsDocked => _docked;

    internal bool IsCollapsed => _collapsed;

    /// <summary>Moves the panel to the top edge of its monitor and docks it there.</summary>
    internal void DockToTop()
    {
        if (DockEdge() is double top)
        {
            Top = top;
            CheckDock();
        }
    }

    internal void RecheckDock() => CheckDock();

    /// <summary>The top screen edge (in DIPs) the panel can dock to, or null
    /// when the monitor has a taskbar on top or another monitor above it.</summary>
    private double? DockEdge()
    {
        double s = WindowHelper.Scale(this);
        int cx = (int)((Left + ActualWidth / 2) * s);
        int cy = (int)((Top + ActualHeight / 2) * s);
        var mon = ScreenCapture.MonitorAt(cx, Math.Max(cy, (int)(Top * s)));
        if (mon.WorkArea.Y != mon.Bounds.Y)
            return null;
        if (ScreenCapture.Monitors().Any(m => m.Bounds.Bottom == mon.Bounds.Y
                                              && m.Bounds.X < mon.Bounds.Right
                                              && m.Bounds.Right > mon.Bounds.X))
            return null;
        return mon.Bounds.Y / s;
    }

    private void CheckDock()
    {
        if (_collapsed)
            return;
        double? edge = DockEdge();
        bool docked = edge is double top && Top <= top + DockSnap;
        _docked = docked;
        _strip.Visibility = docked ? Visibility.Visible : Visibility.Collapsed;
        UpdateLayout();
        UpdateShape();
        if (docked)
        {
            _dockTop = edge!.Value;
            Top = _dockTop;
            App.Settings.Capture.PanelTop = Top;
            _outsideSince = DateTime.MaxValue;
        }
    }

    /// <summary>Size of the dock tab in physical pixels.</summary>
    private (int W, int H) TabPixels()
    {
        double s = WindowHelper.Scale(this);
        return ((int)Math.Round(StripWidth * s), (int)Math.Round(StripHeight * s));
    }

    private void UpdateShape()
    {
        if (!IsLoaded)
            return;
        if (!_docked)
        {
            WindowHelper.SetShape(this, []);
            return;
        }
        // The ACTUAL drawn sizes — hard-coding them left corners outside the
        // frame, so the front collapse animation tore the window apart.
        double s = WindowHelper.Scale(this);
        var (tabW, tabH) = TabPixels();
        var (full, tab) = DockTab.Layout((int)Math.Round(ActualWidth * s), (int)Math.Round(ActualHeight * s), tabW, tabH);
        WindowHelper.SetShape(this, [full, tab]);
    }

    /// <summary>Is the cursor over the panel as it is drawn right now?</summary>
    private bool CursorOverPanel()
    {
        var (cx, cy) = ScreenCapture.CursorPosition();
        var frame = WindowFinder.Bounds(WindowHelper.Handle(this));
        if (!_docked)
            return frame.Contains(cx, cy);
        var (tabW, tabH) = TabPixels();
        var tab = DockTab.TabOnScreen(frame, tabW, tabH);
        if (tab.Contains(cx, cy))
            return true;
        if (_collapsed)
            return false;
        tab = DockTab.Layout(frame.Width, frame.Height, tabW, tabH).Item1;
        tab.X = frame.X;
        tab.Y = frame.Y; // Layout is frame-relative
        return tab.Contains(cx, cy);
    }

    private void DockTick()
    {
        if (!_docked || !IsVisible || IsAnimating)
            return;
        bool anchored = CursorOverPanel()
            || Ui.OpenMenus > 0
            || OwnedWindows.Count > 0; // a dialog opened from the panel
        if (_collapsed)
        {
            if (anchored)
                Expand();
            return;
        }
        if (anchored)
        {
            _outsideSince = DateTime.MaxValue;
            return;
        }
        if (_outsideSince == DateTime.MaxValue)
        {
            _outsideSince = DateTime.Now;
            return;
        }
        // Short grace so crossing the frame edge, tooltips and brief mouse
        // blips don't collapse the bar again right after it came out.
        if (DateTime.Now - _outsideSince > TimeSpan.FromMilliseconds(700))
            Collapse();
    }

    /// <summary>Remembered animation target while docked.</summary>
    private double _dockTop;
    private DateTime _outsideSince = DateTime.MaxValue;

    private void Collapse()
    {
        if (_collapsed || !_docked)
            return;
        _collapsed = true;
        AnimateTop(_dockTop - (ActualHeight - StripHeight));
    }

    private void Expand()
    {
        if (!_collapsed)
            return;
        _collapsed = false;
        _outsideSince = DateTime.MaxValue;
        AnimateTop(_dockTop);
    }

    private void AnimateTop(double to)
    {
        IsAnimating = true;
        var animation = new DoubleAnimation(Top, to, TimeSpan.FromMilliseconds(140))
        {
            FillBehavior = FillBehavior.Stop,
            EasingFunction = new QuadraticEase(),
        };
        animation.Completed += (_, _) =>
        {
            BeginAnimation(TopProperty, null);
            Top = to;
            IsAnimating = false;
        };
        BeginAnimation(TopProperty, animation);
    }
}
