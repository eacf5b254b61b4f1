/*
 * Keeps the current icon style, icon size and menu font size in static state, and publishes the
 * size and font to the application resources IconSize and MenuFontSize, which the UI reads. Apply
 * validates and stores the values, updates the resources and raises Changed. ApplyAndSave also
 * copies the normalized values into App.Settings and saves them. Colored icons are rendered from
 * the emoji font into bitmaps and cached.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalleRex.Core.Appearance;
using GalleRex.Core.Localization;

namespace GalleRex.App.Services;

/// <summary>Symbolstil, Symbolgröße und Menüschrift der Oberfläche.</summary>
public static class IconService
{
    private static readonly FontFamily ModernFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily ClassicFamily = new("Segoe UI Symbol");

    public static IconSet Set { get; private set; } = IconSet.Modern;
    public static IconSizeLevel Size { get; private set; } = IconSizeLevel.Mittel;
    public static double MenuFontSize { get; private set; } = IconCatalog.DefaultMenuFontSize;

    public static double IconPixels => IconCatalog.PixelSize(Size);

    /// <summary>
    /// Every set except Classic, including Color, uses the modern font family.
    /// </summary>
    public static FontFamily FontFamilyFor(IconSet set) => set == IconSet.Klassisch ? ClassicFamily : ModernFamily;

    /// <summary>Programm-Start: Stil + Größe + Menüschrift in die App-Ressourcen.</summary>
    public static void Initialize(IconSet set, IconSizeLevel size, double menuFontSize) => Apply(set, size, menuFontSize);

    /// <summary>Einstellungsdialog: ändert die UI live über die App-Ressourcen IconSize/MenuFontSize.</summary>
    public static void Apply(IconSet set, IconSizeLevel size, double menuFontSize)
    {
        // Enum values outside the defined members fall back to the defaults instead of being kept.
        Set = Enum.IsDefined(typeof(IconSet), set) ? set : IconSet.Modern;
        Size = Enum.IsDefined(typeof(IconSizeLevel), size) ? size : IconSizeLevel.Mittel;
        MenuFontSize = IconCatalog.NormalizeMenuFontSize(menuFontSize);
        // Needs a running WPF Application, since Application.Current supplies the resource
        // dictionary.
        var res = Application.Current.Resources;
        res["IconSize"] = IconPixels;
        res["MenuFontSize"] = MenuFontSize;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Einstellungsdialog-OK: Auswahl live anwenden und speichern.</summary>
    public static void ApplyAndSave(IconSet set, IconSizeLevel size, double menuFontSize)
    {
        Apply(set, size, menuFontSize);
        // Stores the validated values rather than the raw arguments, so settings never persist an
        // undefined level.
        App.Settings.IconSet = Set;
        App.Settings.IconSize = Size;
        App.Settings.MenuFontSize = MenuFontSize;
        App.Settings.Save();
    }

    public static event EventHandler? Changed;

    public static string SetName(IconSet set) => set switch
    {
        IconSet.Klassisch => L.T("Klassisch (Segoe UI Symbol)"),
        IconSet.Farbig => L.T("Farbig (Segoe UI Emoji)"),
        _ => L.T("Modern (Standard)"),
    };

    public static string SizeName(IconSizeLevel size) => size switch
    {
        IconSizeLevel.Klein => L.T("Klein"),
        IconSizeLevel.Gross => L.T("Gross"),
        _ => L.T("Mittel (Standard)"),
    };

    // Farbige Glyphen werden über GlyphRenderer.Render als BGRA-Bitmap gerastert und je Größe zwischengespeichert.
    private static readonly Dictionary<(string Key, int DevicePixels), BitmapSource?> ColorCache = new();

    /// <summary>Farbiger Catalog-Eintrag → BGRA-Bitmap bei Zielpixeln (8..256). Null bei fehlender Schrift/Glyphe.</summary>
    public static BitmapSource? ColorBitmap(IconEntry entry, int devicePixels)
    {
        // Requests outside the range are pinned: 300 becomes 256 and 4 becomes 8, so each shares
        // the cache entry of its clamped size.
        devicePixels = Math.Clamp(devicePixels, 8, 256);
        var key = (entry.Key, devicePixels);
        // Null results are cached too, so a glyph that failed to render is not rendered again for
        // that key and size.
        if (ColorCache.TryGetValue(key, out var cached)) return cached;
        BitmapSource? result = null;
        try
        {
            using var src = GlyphRenderer.Render("Segoe UI Emoji", entry.Color, devicePixels);
            if (src is not null)
            {
                var img = BitmapSource.Create(src.Width, src.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32, null,
                    src.GetPixels(), src.RowBytes * src.Height, src.RowBytes);
                // Frozen so the cached bitmap stays immutable and can be shared wherever it is
                // used.
                img.Freeze();
                result = img;
            }
        }
        catch
        {
            result = null;   // Rendern fehlgeschlagen → kein Bitmap
        }
        ColorCache[key] = result;
        return result;
    }
}
