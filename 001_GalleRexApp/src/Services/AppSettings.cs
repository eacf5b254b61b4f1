/*
 * Holds every persisted preference as one object graph that System.Text.Json reads from and writes
 * to AppPaths.SettingsFile. Nested classes group the settings of single features. Their property
 * initializers are the defaults, and these also apply to any property missing from a partial file,
 * since the serializer only sets properties present in the JSON. Load and Save swallow all errors:
 * a broken file yields defaults, and a failed save leaves the previous file as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalleRex.App.Capture;
using GalleRex.Core;
using GalleRex.Core.Export;
using GalleRex.Core.Files;

namespace GalleRex.App.Services;

/// <summary>Kontaktabzug-Einstellungen.</summary>
public sealed class ContactSheetSettings
{
    public int Columns { get; set; } = 4;
    public int Rows { get; set; } = 5;
    public bool Landscape { get; set; }
    public bool ShowName { get; set; } = true;
    public bool ShowDetails { get; set; }
    public bool Header { get; set; } = true;
}

/// <summary>Massenkonvertierung-Einstellungen.</summary>
public sealed class ConvertSettings
{
    public ConvertFormat Format { get; set; }
    public int Quality { get; set; } = 90;
    public bool SameFolder { get; set; } = true;
    public string? Target { get; set; }
    public bool Resize { get; set; }
    public int MaxEdge { get; set; } = 1920;
    public ConvertConflict Conflict { get; set; }
}

/// <summary>Comic/Manga-Einstellungen.</summary>
public sealed class ComicSettings
{
    public bool Spread { get; set; } = true;
    public bool Rtl { get; set; }
}

/// <summary>Duplikatsuche-Einstellungen.</summary>
public sealed class DuplicateSettings
{
    public bool Recursive { get; set; }
    public bool Similar { get; set; } = true;
    public int Level { get; set; } = 12;
}

/// <summary>Diashow-Einstellungen.</summary>
public sealed class SlideshowSettings
{
    public double IntervalSeconds { get; set; } = 4.0;
    public bool Loop { get; set; } = true;
    public bool Fade { get; set; } = true;
    public bool Random { get; set; }
    public bool ShowInfo { get; set; }
}

/// <summary>Fotoimport-Einstellungen.</summary>
public sealed class ImportSettings
{
    public string? Source { get; set; }
    public string? Target { get; set; }
    public ImportFolders Folders { get; set; }
    public ImportNames Names { get; set; }
    public bool Videos { get; set; } = true;
}

/// <summary>
/// App-Einstellungen als JSON.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Static hook queried by Save; when it returns true, capture settings are taken from the file
    /// instead of from this instance.
    /// </summary>
    public static System.Func<bool>? KeepCaptureFromDisk { get; set; }

    public double ThumbSize { get; set; } = 150;
    public double TreeWidth { get; set; } = 230;
    public double PreviewWidth { get; set; } = 380;
    public bool ShowPreview { get; set; } = true;
    public bool ConfirmDelete { get; set; } = true;
    /// <summary>
    /// NaN means no saved position; writing it needs the named-literal number handling configured
    /// below.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 860;
    public CaptureSettings Capture { get; set; } = new();
    public string Theme { get; set; } = "Dunkel";
    public string Language { get; set; } = "auto";
    public List<string> RecentImages { get; set; } = new();
    public List<string> FavoriteFolders { get; set; } = new();
    public string? LastFolder { get; set; }
    public bool ConfirmLosslessRotate { get; set; } = true;
    public SortMode Sort { get; set; }
    public bool SortDescending { get; set; }
    public System.Guid? LastProfileId { get; set; }
    public string? LastCopyTarget { get; set; }
    public bool ContinueToNextFolder { get; set; } = true;
    public string? LastExportFolder { get; set; }
    public SlideshowSettings Slideshow { get; set; } = new();
    public ImportSettings Import { get; set; } = new();
    public ContactSheetSettings ContactSheet { get; set; } = new();
    public bool WindowMaximized { get; set; }
    public bool CaptureWithProgram { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public System.DateTime? LastUpdateCheck { get; set; }
    public string? SkippedUpdate { get; set; }
    public ConvertSettings Convert { get; set; } = new();
    public ComicSettings Comic { get; set; } = new();
    public DuplicateSettings Duplicates { get; set; } = new();
    /// <summary>
    /// With no initializer, this starts at the enum's zero value; IconService.Apply replaces
    /// undefined values with Modern.
    /// </summary>
    public GalleRex.Core.Appearance.IconSet IconSet { get; set; }
    public GalleRex.Core.Appearance.IconSizeLevel IconSize { get; set; } = GalleRex.Core.Appearance.IconSizeLevel.Mittel;
    public double MenuFontSize { get; set; } = GalleRex.Core.Appearance.IconCatalog.DefaultMenuFontSize;

    /// <summary>
    /// AllowNamedFloatingPointLiterals is required because the NaN window position defaults would
    /// otherwise make serialization throw, and Save would then silently write nothing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static AppSettings Load()
    {
        try
        {
            // A file containing only the JSON literal null deserializes to null, which is replaced
            // by defaults.
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Json) ?? new();
        }
        catch
        {
            // Defekte Einstellungen → Defaults
        }
        // Reached when the file is missing, or when reading or parsing it threw.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Capture-Einstellungen von der Platte übernehmen,
            // nur die eigenen Editor-Werte behalten.
            if ((KeepCaptureFromDisk?.Invoke() ?? false) && File.Exists(AppPaths.SettingsFile))
            {
                // Only the Capture part of the stored file is used; if that part is null, the
                // in-memory Capture is saved unchanged.
                var existing = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Json)?.Capture;
                if (existing is not null)
                {
                    existing.EditorColor = Capture.EditorColor;
                    existing.EditorStrokeWidth = Capture.EditorStrokeWidth;
                    existing.EditorFontSize = Capture.EditorFontSize;
                    // Replaces this instance's Capture object, so after Save the in-memory
                    // settings hold the values read from disk, apart from the three editor fields
                    // copied above.
                    Capture = existing;
                }
            }

            string tmp = AppPaths.SettingsFile + ".tmp";
            // The settings are written to a temporary file first and then moved over the target,
            // so an interrupted write never truncates the existing settings file.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
        }
        catch
        {
            // Einstellungen sind nicht kritisch
        }
    }
}
