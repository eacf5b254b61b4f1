/*
 * Builds a tabbed settings dialog that edits the shared capture settings object in place: output
 * and file naming, capture options, global hotkeys, video recording, icon appearance and start
 * with Windows. Most controls are filled from the settings when the dialog is built and written
 * back only by Save, which then persists all settings and closes with a positive result. The icon
 * combos are the exception: they write to the settings at once for a live preview, and a Closed
 * handler restores the captured old values unless the dialog ended with a true result. While the
 * window is open the capture service's hotkeys are suspended, and they are applied again when it
 * closes, whether or not anything was saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalleRex.App.Capture;

/// <summary>
/// Settings for the capture tool and the video recorder.
/// </summary>
public sealed class CaptureSettingsWindow : Windows.SmallDialog
{
    /// <summary>
    /// Per-user Windows Run registry key; IsAutostart and SetAutostart test and write the value
    /// named by RunName under it.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "GalleRex Aufnahme";

    private readonly ComboBox _unsaved;
    private readonly ComboBox _output;
    private readonly ComboBox _format, _audio, _vquality, _fps;
    private readonly ComboBox _iconSet, _iconSize;
    /// <summary>
    /// Icon set and size as they were when the dialog opened, kept so a live preview can be undone
    /// on cancel.
    /// </summary>
    private readonly Core.Appearance.IconSet _oldIconSet;
    private readonly Core.Appearance.IconSizeLevel _oldIconSize;
    private readonly CheckBox _alsoClip, _cursor, _hide, _loupe, _hotkeysOn, _vcursor, _autostart;
    private readonly TextBox _folder, _template, _quality, _fixedW, _fixedH, _vfolder, _counter;
    private readonly TextBlock _preview, _hotkeyStatus;
    /// <summary>
    /// The live capture settings object, not a copy, so every assignment in Save and PreviewIcons
    /// is seen by the rest of the program before the file is written.
    /// </summary>
    private readonly CaptureSettings _s = App.Settings.Capture;
    /// <summary>
    /// Hotkey text boxes by settings key (a capture mode name or the recorder key); Save reads each
    /// box's Tag back into the hotkey table.
    /// </summary>
    private readonly Dictionary<string, TextBox> _hotkeyBoxes = new();

    public CaptureSettingsWindow() : base(Core.Localization.L.T("Aufnahme – Einstellungen"))
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MaxWidth = 900;

        var tabs = new TabControl { Width = 560, Height = 400 };

        // ---- Output ------------------------------------------------------------------------
        var output = Ui.FormGrid();
        // The combo's index is cast directly to and from the output enum, so the item order must
        // match the enum's value order.
        _output = Ui.Combo(System.Enum.GetValues<CaptureOutput>().Select(CaptureSettings.OutputName), (int)_s.Output);
        _alsoClip = new CheckBox { Content = Core.Localization.L.T("Zusätzlich immer in die Zwischenablage kopieren"), IsChecked = _s.AlsoCopyToClipboard };
        // The three items must stay in the same order as the unsaved-close enum values, because
        // the selected index is cast to that enum in Save.
        _unsaved = Ui.Combo(new[]
        {
            Core.Localization.L.T("Nachfragen"), Core.Localization.L.T("Ohne Rückfrage im Aufnahmeordner speichern"), Core.Localization.L.T("Ohne Rückfrage verwerfen"),
        }, (int)_s.EditorUnsavedClose);
        _folder = new TextBox { Text = _s.SaveFolder };
        _template = new TextBox { Text = _s.NameTemplate };
        _counter = new TextBox { Text = _s.Counter.ToString(), Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
        _preview = Text("", true);
        _format = Ui.Combo(System.Enum.GetValues<Core.Export.OutputFormat>().Select(Core.Export.OutputFormatInfo.DisplayName).ToList(), (int)_s.Format);
        _quality = new TextBox { Text = _s.Quality.ToString(), Width = 80, HorizontalAlignment = HorizontalAlignment.Left };

        Ui.Row(output, Core.Localization.L.T("Nach der Aufnahme"), _output);
        Ui.Row(output, "", _alsoClip);
        Ui.Row(output, Core.Localization.L.T("Editor ungespeichert schliessen"), _unsaved);
        Ui.Row(output, Core.Localization.L.T("Aufnahmeordner"), FolderRow(_folder, Core.Localization.L.T("Aufnahmeordner")));
        Ui.Row(output, Core.Localization.L.T("Dateiname"), _template);
        Ui.Row(output, "", Text(Core.Localization.L.T("Platzhalter: {datum} {zeit} {jahr} {monat} {tag} {fenster} {modus} {n} {n:3}"), true));
        Ui.Row(output, Core.Localization.L.T("Zähler {n}"), _counter);
        Ui.Row(output, Core.Localization.L.T("Beispiel"), _preview);
        Ui.Row(output, Core.Localization.L.T("Format"), _format);
        Ui.Row(output, Core.Localization.L.T("Qualität (JPEG/WebP)"), _quality);
        // Any change to the template, counter or format rebuilds the sample file name.
        _template.TextChanged += delegate { UpdatePreview(); };
        _counter.TextChanged += delegate { UpdatePreview(); };
        _format.SelectionChanged += delegate { UpdatePreview(); };
        tabs.Items.Add(Tab(Core.Localization.L.T("Ausgabe"), output));

        // ---- Capture -----------------------------------------------------------------------
        var cap = Ui.FormGrid();
        _cursor = new CheckBox { Content = Core.Localization.L.T("Mauszeiger mit aufnehmen"), IsChecked = _s.IncludeCursor };
        _hide = new CheckBox { Content = Core.Localization.L.T("Eigene Fenster (GalleRex) vor der Aufnahme ausblenden"), IsChecked = _s.HideOwnWindows };
        _loupe = new CheckBox { Content = Core.Localization.L.T("Lupe bei der Bereichsauswahl zeigen"), IsChecked = _s.ShowMagnifier };
        _fixedW = new TextBox { Text = _s.FixedWidth.ToString(), Width = 80 };
        _fixedH = new TextBox { Text = _s.FixedHeight.ToString(), Width = 80, Margin = new Thickness(6, 0, 0, 0) };
        var fixedRow = new StackPanel { Orientation = Orientation.Horizontal };
        fixedRow.Children.Add(_fixedW);
        fixedRow.Children.Add(new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center });
        fixedRow.Children.Add(_fixedH);
        fixedRow.Children.Add(new TextBlock { Text = " px", VerticalAlignment = VerticalAlignment.Center });

        Ui.Row(cap, "", _cursor);
        Ui.Row(cap, "", _hide);
        Ui.Row(cap, "", _loupe);
        Ui.Row(cap, Core.Localization.L.T("Bereich fester Grösse"), fixedRow);
        Ui.Row(cap, "", Text(Core.Localization.L.T("Die Aufnahmeleiste, Lupe, Lineal und Steuerfenster erscheinen nie in Aufnahmen. Die Verzögerung wird direkt in der Aufnahmeleiste gewählt."), true));
        tabs.Items.Add(Tab(Core.Localization.L.T("Aufnahme"), cap));

        // ---- Hotkeys -----------------------------------------------------------------------
        var hk = Ui.FormGrid();
        _hotkeysOn = new CheckBox { Content = new TextBlock { Text = Core.Localization.L.T("Systemweite Tastenkürzel verwenden, solange das Aufnahme-Werkzeug läuft"), TextWrapping = TextWrapping.Wrap }, IsChecked = _s.HotkeysEnabled };
        Ui.Row(hk, "", _hotkeysOn);
        // One row per capture mode, keyed by the mode's enum name so HotkeyName can parse it back
        // when reporting failures.
        foreach (var (mode, _) in CapturePanel.Modes)
            AddHotkeyRow(hk, mode.ToString(), CaptureSettings.ModeName(mode));
        AddHotkeyRow(hk, CaptureSettings.RecorderHotkey, Core.Localization.L.T("Bildschirmvideo aufnehmen"));
        _hotkeyStatus = Text("", true);
        Ui.Row(hk, "", _hotkeyStatus);
        // Keys the running capture service could not register are listed in warning colour; with
        // no service running the list is empty and the usage hint is shown instead.
        var failed = CaptureService.Instance?.FailedHotkeys ?? [];
        if (failed.Count > 0)
        {
            _hotkeyStatus.Text = Core.Localization.L.T("Nicht verfügbar (von einem anderen Programm belegt): ") + string.Join(", ", failed.Select(HotkeyName));
            _hotkeyStatus.SetResourceReference(TextBlock.ForegroundProperty, "Warn");
        }
        else _hotkeyStatus.Text = Core.Localization.L.T("Feld anklicken und Tastenkombination drücken. Rücktaste/Entf löscht das Kürzel.");

        var reset = new Button { Content = Core.Localization.L.T("Standard wiederherstellen"), HorizontalAlignment = HorizontalAlignment.Left };
        // Writes the default combination into both the Tag, which Save reads, and the visible
        // text; defaults whose key has no box are skipped.
        reset.Click += delegate
        {
            foreach (var (key, value) in CaptureSettings.DefaultHotkeys())
                if (_hotkeyBoxes.TryGetValue(key, out var box))
                {
                    box.Tag = value;
                    box.Text = HotkeyManager.Display(value);
                }
        };
        Ui.Row(hk, "", reset);
        tabs.Items.Add(Tab(Core.Localization.L.T("Tastenkürzel"), new ScrollViewer { Content = hk, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));

        // ---- Video -------------------------------------------------------------------------
        var vid = Ui.FormGrid();
        // A stored rate missing from the list makes IndexOf return -1, which Max turns into the
        // first entry; for example a stored 24 shows as 10 and is saved as 10 unless changed.
        _fps = Ui.Combo(new List<string> { "10", "15", "20", "25", "30" }, System.Math.Max(0, System.Array.IndexOf(new[] { 10, 15, 20, 25, 30 }, _s.VideoFps)));
        _vquality = Ui.Combo(new List<string> { Core.Localization.L.T("Klein (geringe Datenrate)"), Core.Localization.L.T("Mittel"), Core.Localization.L.T("Hoch") }, (int)_s.VideoQuality);
        _audio = Ui.Combo(new List<string> { Core.Localization.L.T("Kein Ton"), Core.Localization.L.T("Systemton (was zu hören ist)"), Core.Localization.L.T("Mikrofon") }, (int)_s.VideoAudio);
        _vcursor = new CheckBox { Content = Core.Localization.L.T("Mauszeiger aufnehmen"), IsChecked = _s.VideoCursor };
        _vfolder = new TextBox { Text = _s.VideoFolder };
        Ui.Row(vid, Core.Localization.L.T("Bilder pro Sekunde"), _fps);
        Ui.Row(vid, Core.Localization.L.T("Qualität"), _vquality);
        Ui.Row(vid, Core.Localization.L.T("Ton"), _audio);
        Ui.Row(vid, "", _vcursor);
        Ui.Row(vid, Core.Localization.L.T("Videoordner"), FolderRow(_vfolder, Core.Localization.L.T("Videoordner")));
        Ui.Row(vid, "", Text(Core.Localization.L.T("MP4 mit H.264 und AAC über Media Foundation von Windows – keine zusätzliche Software nötig."), true));
        tabs.Items.Add(Tab(Core.Localization.L.T("Video"), vid));

        // ---- Appearance --------------------------------------------------------------------
        var look = Ui.FormGrid();
        _oldIconSet = _s.IconSet;
        _oldIconSize = _s.IconSize;
        _iconSet = Ui.Combo(System.Enum.GetValues<Core.Appearance.IconSet>().Select(Services.IconService.SetName), (int)_s.IconSet);
        _iconSize = Ui.Combo(System.Enum.GetValues<Core.Appearance.IconSizeLevel>().Select(Services.IconService.SizeName), (int)_s.IconSize);
        var iconPreview = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Preview strip of the capture bar's mode icons at size 16 and the first eight editor tool
        // icons at size 17, redrawn when CaptureIcons reports a change.
        foreach (var (_, icon) in CapturePanel.BarModes)
            iconPreview.Children.Add(new Border { Margin = new Thickness(0, 0, 10, 6), Child = Ui.Icon(icon, 16) });
        foreach (var (tool, icon, _) in CaptureEditorWindow.ToolList.Take(8))
            iconPreview.Children.Add(new Border { Margin = new Thickness(0, 0, 10, 6), Child = Ui.Icon(icon, 17, CaptureEditorWindow.ToolKey(tool)) });
        Ui.Row(look, Core.Localization.L.T("Symbole"), _iconSet);
        Ui.Row(look, Core.Localization.L.T("Symbolgrösse"), _iconSize);
        Ui.Row(look, Core.Localization.L.T("Vorschau"), iconPreview);
        Ui.Row(look, "", Text(Core.Localization.L.T("Gilt für Aufnahmeleiste, Editor und Video-Steuerung – unabhängig von den Symbolen des Bildbetrachters. Farbige Symbole stammen aus «Segoe UI Emoji»; fehlt eines, erscheint das moderne Symbol."), true));
        // The combo boxes preview live; an unsaved preview is undone when the dialog closes.
        _iconSet.SelectionChanged += delegate { PreviewIcons(); };
        _iconSize.SelectionChanged += delegate { PreviewIcons(); };
        // Only a true DialogResult keeps the previewed icons; closing by Cancel or the window
        // frame restores the old set and size and tells listeners to redraw.
        Closed += delegate
        {
            if (DialogResult != true)
            {
                _s.IconSet = _oldIconSet;
                _s.IconSize = _oldIconSize;
                CaptureIcons.NotifyChanged();
            }
        };
        tabs.Items.Add(Tab(Core.Localization.L.T("Darstellung"), look));

        // ---- Start -------------------------------------------------------------------------
        var start = Ui.FormGrid();
        // The checkbox reflects the registry as it is now, not a stored setting.
        _autostart = new CheckBox { Content = new TextBlock { Text = Core.Localization.L.T("Aufnahme-Werkzeug beim Anmelden an Windows im Infobereich starten"), TextWrapping = TextWrapping.Wrap }, IsChecked = IsAutostart() };
        Ui.Row(start, "", _autostart);
        Ui.Row(start, "", Text(Core.Localization.L.T("Alternativ: «GalleRex.exe --capture» startet direkt das Aufnahme-Werkzeug ohne Bildbetrachter."), true));
        tabs.Items.Add(Tab(Core.Localization.L.T("Start"), start));

        var save = MakeButton(Core.Localization.L.T("Speichern"), delegate { Save(); }, true, true, false);
        var cancel = MakeButton(Core.Localization.L.T("Abbrechen"), delegate { DialogResult = false; }, false, false, true);

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(tabs);
        panel.Children.Add(ButtonRow(save, cancel));
        Content = panel;

        // Fills the sample name once, because the TextChanged handlers only fire on later edits.
        UpdatePreview();
        // Stop the capture tool's own hotkeys while this page is open, so the settings can change
        // the very key combinations they are typed with.
        Loaded += delegate { CaptureService.Instance?.SuspendHotkeys(); };
        // Runs for every close, so the hotkeys come back with whatever the settings hold at that
        // point, whether saved or not.
        Closed += delegate { CaptureService.Instance?.ApplyHotkeys(); };
    }

    /// <summary>
    /// Turns a failed hotkey key into a readable label: a mode name if it parses as a capture mode,
    /// the recorder label for the recorder key, otherwise the raw key.
    /// </summary>
    private static string HotkeyName(string key)
        => System.Enum.TryParse<CaptureMode>(key, out var mode) ? CaptureSettings.ModeName(mode)
           : key == CaptureSettings.RecorderHotkey ? Core.Localization.L.T("Bildschirmvideo aufnehmen")
           : key;

    /// <summary>
    /// Adds a read-only box that records a key combination instead of taking typed text; the raw
    /// combination string lives in Tag and the display form in Text.
    /// </summary>
    private void AddHotkeyRow(Grid g, string key, string label)
    {
        // A missing entry leaves value null, which becomes an empty Tag, meaning no hotkey.
        _s.Hotkeys.TryGetValue(key, out var value);
        var box = new TextBox
        {
            Text = HotkeyManager.Display(value ?? ""), Tag = value ?? "",
            IsReadOnly = true, IsReadOnlyCaretVisible = false, Width = 220, HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Shared handler for key-down and key-up; the final key is combined with whatever
        // modifiers are held at that moment.
        void change(KeyEventArgs e, bool up)
        {
            // Combos with Alt/F10 arrive as SystemKey
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier pressed alone is ignored, so the combination is only taken once the
            // non-modifier key arrives.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
                or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin) return;
            // Key-ups of all other keys return without marking the event handled.
            if (up && key != Key.Snapshot) return;   // only Print Screen is taken on key-up
            e.Handled = true;
            // Backspace or Delete with no modifiers clears the hotkey; with modifiers held they
            // are recorded like any other key.
            if ((key == Key.Back || key == Key.Delete) && Keyboard.Modifiers == ModifierKeys.None)
            {
                box.Tag = "";
                box.Text = "–";
                return;
            }
            // Tab and Escape are released back to the window so they keep their normal role, such
            // as moving focus; they can therefore never be recorded as a hotkey.
            if (key == Key.Tab || key == Key.Escape) { e.Handled = false; return; }
            var combo = key == Key.Snapshot ? FormatPrint(Keyboard.Modifiers)
                : HotkeyManager.Format(Keyboard.Modifiers, key);
            box.Tag = combo;
            box.Text = HotkeyManager.Display(combo);
        }
        box.PreviewKeyDown += delegate(object _, KeyEventArgs e) { change(e, false); };
        box.PreviewKeyUp += delegate(object _, KeyEventArgs e) { change(e, true); };
        _hotkeyBoxes[key] = box;
        Ui.Row(g, label, box);
    }

    /// <summary>
    /// Builds the text for the A key and replaces its final character with PrintScreen, so this
    /// relies on that text ending in the one-character key name; if Format gave Ctrl+A, the result
    /// would be Ctrl+PrintScreen.
    /// </summary>
    private static string FormatPrint(ModifierKeys mods)
    {
        var text = HotkeyManager.Format(mods, Key.A);
        return text[..^1] + "PrintScreen";
    }

    private static TabItem Tab(string header, UIElement content)
        => new() { Header = header, Content = new Border { Padding = new Thickness(12), Child = content } };

    /// <summary>
    /// The button is docked right and added first, so the text box added last fills the remaining
    /// width.
    /// </summary>
    private DockPanel FolderRow(TextBox box, string title)
    {
        var button = new Button { Content = "…", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += delegate
        {
            // The dialog opens at the typed folder only if it exists; otherwise the starting
            // folder is left to the system.
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title, InitialDirectory = System.IO.Directory.Exists(box.Text) ? box.Text : null };
            if (dialog.ShowDialog(this) == true) box.Text = dialog.FolderName;
        };
        var row = new DockPanel();
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
        row.Children.Add(box);
        return row;
    }

    /// <summary>
    /// Shows what a capture would be named now, using a fixed sample window name and mode label.
    /// </summary>
    private void UpdatePreview()
    {
        // A counter that does not parse yields 0, and Max raises it to 1; for example an empty
        // field previews as counter 1.
        int.TryParse(_counter.Text, out var n);
        // No selection (-1) is treated as the first output format when picking the extension.
        var ext = GalleRex.Core.Export.OutputFormatInfo.Extension((GalleRex.Core.Export.OutputFormat)System.Math.Max(0, _format.SelectedIndex));
        _preview.Text = GalleRex.Core.Capture.CaptureNaming.Sanitize(GalleRex.Core.Capture.CaptureNaming.Format(_template.Text, System.DateTime.Now, System.Math.Max(1, n), "Explorer", Core.Localization.L.T("Rechteckiger Bereich"))) + ext;
    }

    /// <summary>
    /// Only the presence of the value counts, not its content; any registry error is reported as
    /// not enabled.
    /// </summary>
    private static bool IsAutostart()
    {
        try { using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue(RunName) != null; }
        catch { return false; }
    }

    /// <summary>
    /// Enabling writes the quoted path of the running executable followed by the capture and tray
    /// arguments; disabling deletes the value only if it exists, and creating the key means a
    /// missing Run key is not an error.
    /// </summary>
    private static void SetAutostart(bool on)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(RunName, "\"" + (System.Environment.ProcessPath ?? "") + "\" --capture --tray");
        else if (key.GetValue(RunName) != null) key.DeleteValue(RunName);
    }

    /// <summary>
    /// Writes the chosen icon set and size straight into the live settings and notifies listeners
    /// so open capture windows redraw at once; the Closed handler reverts this on cancel.
    /// </summary>
    private void PreviewIcons()
    {
        _s.IconSet = (Core.Appearance.IconSet)System.Math.Max(0, _iconSet.SelectedIndex);
        _s.IconSize = (Core.Appearance.IconSizeLevel)System.Math.Max(0, _iconSize.SelectedIndex);
        CaptureIcons.NotifyChanged();
    }

    /// <summary>
    /// An empty or blank template stops the save before any setting is touched, leaving the dialog
    /// open.
    /// </summary>
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_template.Text))
        {
            MessageBox.Show(this, Core.Localization.L.T("Die Dateinamen-Vorlage darf nicht leer sein."), "GalleRex");
            return;
        }

        _s.Output = (CaptureOutput)_output.SelectedIndex;
        _s.AlsoCopyToClipboard = _alsoClip.IsChecked == true;
        _s.EditorUnsavedClose = (UnsavedCloseAction)System.Math.Max(0, _unsaved.SelectedIndex);
        _s.SaveFolder = _folder.Text.Trim();
        _s.NameTemplate = _template.Text.Trim();
        // A counter that does not parse keeps the old value, and one below 1 is raised to 1; for
        // example 0 is saved as 1.
        _s.Counter = int.TryParse(_counter.Text, out var n) ? System.Math.Max(1, n) : _s.Counter;
        _s.Format = (GalleRex.Core.Export.OutputFormat)_format.SelectedIndex;
        // Quality is clamped to 1..100, so 150 saves as 100; text that does not parse keeps the
        // old value.
        _s.Quality = int.TryParse(_quality.Text, out var q) ? System.Math.Clamp(q, 1, 100) : _s.Quality;
        _s.IncludeCursor = _cursor.IsChecked == true;
        _s.HideOwnWindows = _hide.IsChecked == true;
        _s.ShowMagnifier = _loupe.IsChecked == true;
        // Fixed capture sizes are clamped to 16..16000 pixels each, so 8 saves as 16; text that
        // does not parse keeps the old value.
        _s.FixedWidth = int.TryParse(_fixedW.Text, out var fw) ? System.Math.Clamp(fw, 16, 16000) : _s.FixedWidth;
        _s.FixedHeight = int.TryParse(_fixedH.Text, out var fh) ? System.Math.Clamp(fh, 16, 16000) : _s.FixedHeight;
        _s.HotkeysEnabled = _hotkeysOn.IsChecked == true;
        // Copies every box's Tag, so cleared boxes store an empty string rather than removing the
        // key.
        foreach (var (key, box) in _hotkeyBoxes)
            _s.Hotkeys[key] = (box.Tag as string) ?? "";
        // The item text is parsed, so the rate list's entries must remain plain integers.
        _s.VideoFps = int.Parse((string)_fps.SelectedItem);
        _s.VideoQuality = (Core.Capture.VideoQuality)_vquality.SelectedIndex;
        _s.VideoAudio = (Core.Capture.AudioSource)_audio.SelectedIndex;
        _s.VideoCursor = _vcursor.IsChecked == true;
        _s.VideoFolder = _vfolder.Text.Trim();
        // Registry writes happen only when the checkbox differs from the current state; a failure
        // is shown to the user but the remaining settings are still saved.
        try
        {
            if ((_autostart.IsChecked == true) != IsAutostart()) SetAutostart(_autostart.IsChecked == true);
        }
        catch (System.Exception e) { MessageBox.Show(this, Core.Localization.L.T("Autostart konnte nicht geändert werden:\n") + e.Message, "GalleRex"); }

        // Icon set and size are not assigned here because PreviewIcons already put them into the
        // settings, so this call persists them as well.
        App.Settings.Save();
        DialogResult = true;
    }
}
