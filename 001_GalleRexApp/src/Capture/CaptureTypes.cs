/*
 * The small shared types of the capture tool: the capture modes (their names are the hotkey keys
 * of CaptureSettings.DefaultHotkeys and are parsed back with Enum.TryParse), the kinds of
 * on-screen selection, the editor's tools, what the editor does with unsaved changes on close
 * (in the order of the settings combo), and the marker of the tool windows.
 */
namespace GalleRex.App.Capture;

/// <summary>Aufnahmeart; die Namen sind zugleich die Schlüssel der Tastenkürzel.</summary>
public enum CaptureMode
{
    ActiveWindow,
    WindowObject,
    Region,
    Freehand,
    FullScreen,
    CurrentMonitor,
    FixedRegion,
    Scrolling,
    RepeatLast,
}

/// <summary>Was <see cref="RegionSelectWindow"/> auswählen lässt.</summary>
public enum SelectKind
{
    Rectangle,
    Freehand,
    WindowObject,
    Window,
    Fixed,
    Point,
}

/// <summary>Werkzeuge des Aufnahme-Editors (Reihenfolge wie <see cref="CaptureEditorWindow.ToolList"/>).</summary>
public enum EditorTool
{
    Select,
    Arrow,
    Line,
    Rectangle,
    RoundedRectangle,
    Ellipse,
    Highlight,
    Pen,
    Marker,
    Text,
    Step,
    Pixelate,
    Blur,
    Spotlight,
    Crop,
}

/// <summary>Verhalten beim Schliessen des Editors mit ungespeicherten Änderungen (Index der Auswahlliste).</summary>
public enum UnsavedCloseAction
{
    Ask,
    Save,
    Discard,
}

/// <summary>
/// Kennzeichnet die Werkzeugfenster der Aufnahme (Leiste, Lupe, Lineal …): sie nehmen sich selbst
/// von der Aufnahme aus und werden nur versteckt, wenn Windows das nicht kann.
/// </summary>
public interface ICaptureTool
{
}
