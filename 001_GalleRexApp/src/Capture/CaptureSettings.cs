/*
 * Holds the capture part's settings as mutable properties with defaults, plus two static helpers
 * that turn capture modes and output targets into display text. Each new instance builds its own
 * folders and hotkey table, so instances share no mutable state. The hotkey table uses mode names
 * as keys and key-combination strings as values, and its recorder entry uses the RecorderHotkey
 * constant as its key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalleRex.Core.Appearance;
using GalleRex.Core.Capture;
using GalleRex.Core.Export;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>Ziel einer Aufnahme.</summary>
public enum CaptureOutput
{
    /// <summary>Im bestehenden Editor öffnen.</summary>
    Editor,
    Clipboard,
    File,
    Printer,
    Email
}

/// <summary>Einstellungen des Aufnahmeteils.</summary>
public sealed class CaptureSettings
{
    /// <summary>
    /// The default is computed once for each new instance, by joining the user's Pictures folder
    /// with a fixed subfolder name.
    /// </summary>
    public string SaveFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Sollavo-Aufnahmen");

    /// <summary>
    /// The braced tokens stay literal text here; this class does not expand them.
    /// </summary>
    public string NameTemplate { get; set; } = "Aufnahme {datum} {zeit}";

    /// <summary>
    /// Nothing here limits the value to a range.
    /// </summary>
    public int Quality { get; set; } = 90;

    /// <summary>
    /// Starts at 1 and is only stored here; nothing here increments it.
    /// </summary>
    public int Counter { get; set; } = 1;

    /// <summary>Eigenes Ziel der manuell ausgewählten Aufnahmeart.</summary>
    public CaptureOutput Output { get; set; }

    /// <summary>Manuelle Aufnahmen zusätzlich in die Zwischenablage legen.</summary>
    public bool AlsoCopyToClipboard { get; set; }

    public bool HideOwnWindows { get; set; } = true;

    public bool ShowMagnifier { get; set; } = true;

    /// <summary>
    /// Together with FixedHeight this gives an 800 by 600 default; no check keeps either value
    /// positive.
    /// </summary>
    public int FixedWidth { get; set; } = 800;

    public int FixedHeight { get; set; } = 600;

    /// <summary>Baseline-Länge des Massstabs (Pixel).</summary>
    public int RulerLength { get; set; } = 800;

    public bool HotkeysEnabled { get; set; } = true;

    /// <summary>
    /// Calling DefaultHotkeys gives each instance its own dictionary, so changing one instance's
    /// table leaves other instances unchanged. RepeatLast and CurrentMonitor map to empty strings,
    /// so they have no default key combination.
    /// </summary>
    public Dictionary<string, string> Hotkeys { get; set; } = DefaultHotkeys();

    /// <summary>Standard-Hotkeys auf Basis der Drucken-Taste.</summary>
    public static Dictionary<string, string> DefaultHotkeys() => new()
    {
        ["FullScreen"] = "PrintScreen",                       // Drucken
        ["ActiveWindow"] = "Alt+PrintScreen",                 // Alt+Drucken
        ["WindowObject"] = "Shift+PrintScreen",               // Shift+Drucken
        ["Region"] = "Ctrl+PrintScreen",                      // Strg+Drucken
        ["Freehand"] = "Ctrl+Shift+PrintScreen",              // Strg+Shift+Drucken
        ["Scrolling"] = "Ctrl+Alt+PrintScreen",               // Strg+Alt+Drucken
        ["FixedRegion"] = "Ctrl+Shift+Alt+PrintScreen",       // Strg+Umschalt+Alt+Drucken
        ["RepeatLast"] = "",
        ["CurrentMonitor"] = "",
        [RecorderHotkey] = "Ctrl+Shift+F9"
    };

    public int VideoFps { get; set; } = 20;

    public VideoQuality VideoQuality { get; set; } = VideoQuality.Medium;

    public bool VideoCursor { get; set; } = true;

    public AudioSource VideoAudio { get; set; }

    /// <summary>Eigener Ordner für Videos.</summary>
    public string VideoFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Sollavo-Aufnahmen");

    public string EditorColor { get; set; } = "#E53935";

    public float EditorStrokeWidth { get; set; } = 4f;

    public float EditorFontSize { get; set; } = 22f;

    /// <summary>
    /// Format, IncludeCursor and DelaySeconds have no initializer, so they start at their zero
    /// values: the first enum member, false, and no delay.
    /// </summary>
    public OutputFormat Format { get; set; }

    public bool IncludeCursor { get; set; }

    public int DelaySeconds { get; set; }

    /// <summary>Verhalten beim Schließen des Editors mit ungespeicherten Änderungen.</summary>
    public UnsavedCloseAction EditorUnsavedClose { get; set; }

    public IconSizeLevel IconSize { get; set; } = IconSizeLevel.Mittel;

    public IconSet IconSet { get; set; }

    /// <summary>Merker für die Position des ausgeklappten Panels (Pixel, <c>NaN</c> = nicht gemerkt).</summary>
    public double PanelLeft { get; set; } = double.NaN;

    /// <summary>
    /// Like PanelLeft, NaN means not yet remembered; test it with double.IsNaN, because NaN never
    /// compares equal to itself.
    /// </summary>
    public double PanelTop { get; set; } = double.NaN;

    /// <summary>Merker für die Bildschirm-Position des ausgeklappten Panels.</summary>
    public int? PanelX { get; set; }

    /// <summary>
    /// Null means no remembered screen position, the same as for PanelX.
    /// </summary>
    public int? PanelY { get; set; }

    /// <summary>Hotkey-Kennung des optionalen Screenrecorder-Starts.</summary>
    public const string RecorderHotkey = "Recorder";

    /// <summary>
    /// Known modes go through L.T; any other value falls back to the enum name from ToString and is
    /// not translated.
    /// </summary>
    public static string ModeName(CaptureMode m) => m switch
    {
        CaptureMode.ActiveWindow => L.T("Aktives Fenster"),
        CaptureMode.WindowObject => L.T("Fenster / Objekt"),
        CaptureMode.Region => L.T("Rechteckiger Bereich"),
        CaptureMode.Freehand => L.T("Freihand-Bereich"),
        CaptureMode.FullScreen => L.T("Ganzer Bildschirm"),
        CaptureMode.CurrentMonitor => L.T("Aktueller Monitor"),
        CaptureMode.FixedRegion => L.T("Bereich fester Grösse"),
        CaptureMode.Scrolling => L.T("Bildlauf-Fenster"),
        CaptureMode.RepeatLast => L.T("Letzte Aufnahme wiederholen"),
        _ => m.ToString()
    };

    /// <summary>
    /// Email returns a fixed string without L.T, so only that label is the same in every language.
    /// </summary>
    public static string OutputName(CaptureOutput o) => o switch
    {
        CaptureOutput.Editor => L.T("Editor"),
        CaptureOutput.Clipboard => L.T("Zwischenablage"),
        CaptureOutput.File => L.T("Datei (automatisch)"),
        CaptureOutput.Printer => L.T("Drucker"),
        CaptureOutput.Email => "E-Mail",
        _ => o.ToString()
    };
}
