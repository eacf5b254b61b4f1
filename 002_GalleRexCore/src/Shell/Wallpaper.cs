/*
 * Sets the Windows desktop wallpaper from any image the loader can read. Set writes a JPEG copy to
 * a fixed file in the data directory, stores the chosen placement in the user's Control
 * Panel\Desktop values, and then applies the copy through SystemParametersInfo. RegistryValues
 * maps each WallpaperStyle to the two strings Set writes, and any unlisted style gets the fill
 * values.
 */
using System.IO;
using System.Runtime.InteropServices;
using GalleRex.Core.Export;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;
using Microsoft.Win32;
using SkiaSharp;

namespace GalleRex.Core.Shell;

/// <summary>
/// Hintergrundbild des Systems: das Bild wird als JPEG-Kopie im Datenverzeichnis
/// abgelegt und von dort gesetzt. Größe/Anordnung sind die passenden
/// WallpaperStyle-/TileWallpaper-Werte (siehe RegistryValues).
/// </summary>
public static class Wallpaper
{
    private const int SPI_SETDESKWALLPAPER = 20;
    /// <summary>
    /// SPIF_UPDATEINIFILE keeps the setting across sign-ins and SPIF_SENDCHANGE tells running
    /// programs about the change. Set combines both.
    /// </summary>
    private const int SPIF_UPDATEINIFILE = 0x01;
    private const int SPIF_SENDCHANGE = 0x02;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(int action, int param, string vparam, int winIni);

    /// <summary>Registry-Belegung pro Stil: WallpaperStyle|TileWallpaper.</summary>
    public static (string Style, string Tile) RegistryValues(WallpaperStyle s) => s switch
    {
        WallpaperStyle.Fit     => ("6",  "0"),  // einpassen, proportional
        WallpaperStyle.Stretch => ("2",  "0"),  // strecken
        WallpaperStyle.Center  => ("0",  "0"),  // zentriert
        WallpaperStyle.Tile    => ("0",  "1"),  // kachelartig
        WallpaperStyle.Span    => ("22", "0"),  // alle Monitore
        _                      => ("10", "0"),  // füllen, Ausschnitt
    };

    /// <summary>
    /// Hintergrundbild von Windows setzen. Das Bild wird als JPEG-Kopie unter
    /// <see cref="AppPaths.DataDirectory"/> abgelegt, der Stil in die Registry geschrieben
    /// und das Bild dann gesetzt. Gibt die abgelegte Datei zurück.
    /// </summary>
    public static string Set(string imagePath, WallpaperStyle style)
    {
        // Every call overwrites the same file, so only the latest copy is kept.
        var target = Path.Combine(AppPaths.DataDirectory, "Hintergrundbild.jpg");

        using (var full = ImageLoader.Load(imagePath, 8000))
        {
            var bytes = ImageEncoder.Encode(full, OutputFormat.Jpeg, 95, false, SKColors.Black);
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // The bytes go to a temporary file that is then moved over the target, so an
            // interrupted write never leaves a truncated file at the path Windows uses.
            var tmp = target + ".sollavo-tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, target, overwrite: true);
        }

        var (ws, tw) = RegistryValues(style);
        // The style is written before the image is applied because Windows reads these values when
        // it sets the wallpaper. If the key can't be opened, the style is skipped without an
        // error.
        using (var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", writable: true))
        {
            desktop?.SetValue("WallpaperStyle", ws);
            desktop?.SetValue("TileWallpaper", tw);
        }

        // A failed call throws, but the copy and the style values written above stay in place.
        if (!SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, target, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE))
        {
            throw new InvalidOperationException(L.T("Windows hat das Hintergrundbild nicht übernommen."));
        }
        return target;
    }
}
