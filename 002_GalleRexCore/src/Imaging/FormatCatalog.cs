/*
 * Builds the fixed, ordered list of FormatDescription records, one per format or format family.
 * Every entry goes through F, which fills in the default flags and asks SupportedFormats for a
 * codec hint based on the entry's first extension. Read notes are made by joining one of four
 * shared reader phrases with sentences specific to the format. Two output-only formats, PDF and
 * MP4, come last; they are marked as not viewable and have no read note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace GalleRex.Core.Imaging;

using Localization = GalleRex.Core.Localization.L;

/// <summary>Information on an image format.</summary>
public sealed record FormatDescription(
    string Name,
    IReadOnlyList<string> Extensions,
    string Description,
    string ReadNote,
    bool CanView,
    bool CanExport,
    bool CanOverwrite,
    string? CodecHint);

/// <summary>All image formats GalleRex supports, with a short description, the possible applications and the codec used for reading.</summary>
public static class FormatCatalog
{
    /// <summary>
    /// Nothing is cached. Each call runs Localization.T again for every text and allocates a new
    /// list and new extension arrays, so a caller that needs the catalog often can keep the result.
    /// The order of the entries is the order written below and does not depend on the texts.
    /// </summary>
    public static IReadOnlyList<FormatDescription> All()
    {
        // These four phrases are shared by several entries. Where a format needs more, a single
        // space joins them to the extra sentence. For example, JPEG's note is builtin + " " + the
        // sentence about EXIF orientation, while PNG uses builtin alone.
        string builtin = Localization.T("Integrierter Decoder (SkiaSharp), immer verfügbar.");
        string wic = Localization.T("Über die Bild-Codecs von Windows (WIC), in Windows enthalten.");
        string sollavo = Localization.T("Eigener Decoder von GalleRex, immer verfügbar.");
        // The store phrase serves as the base note for HEIC/HEIF, AVIF, JPEG XL, DNG and the
        // camera RAW group. DNG and camera RAW append the same sentence about thumbnails.
        string store = Localization.T("Über Windows (WIC); benötigt eine kostenlose Erweiterung aus dem Microsoft Store.");

        // DNG is removed here because it has its own entry below; otherwise its extension would
        // appear twice. Ordinal sorting compares character codes, so the order of the RAW
        // extensions does not change with the current culture.
        var rawExt = SupportedFormats.RawExtensions.Where(e => e != ".dng")
            .OrderBy(e => e, StringComparer.Ordinal).ToArray();

        // Entries that pass no export or overwrite argument get false for both through F's
        // defaults, so ICO/CUR, HEIC, AVIF, JPEG XL, JPEG XR, DDS, TGA, PCX, PSD, the vector
        // formats and the RAW formats are view-only. Only JPEG, PNG and WebP are marked
        // exportable, while GIF, BMP and TIFF may be overwritten but not exported. PDF and MP4
        // pass an empty read note and view: false, so F gives them no codec hint.
        return
        [
            F("JPEG", [".jpg", ".jpeg", ".jpe", ".jfif"],
                Localization.T("Das verbreitetste Format für Fotos. Verlustbehaftet komprimiert: sehr kleine Dateien, aber jedes erneute Speichern kostet etwas Qualität. Keine Transparenz. Ideal für Fotos im Web und zum Weitergeben."),
                builtin + " " + Localization.T("Die EXIF-Ausrichtung der Kamera wird beachtet."),
                export: true, overwrite: true),
            F("PNG", [".png"],
                Localization.T("Verlustfrei komprimiert, mit voller Transparenz (Alphakanal). Gut für Logos, Grafiken, Bildschirmfotos und Bilder mit Text; für Fotos meist deutlich grösser als JPEG."),
                builtin, export: true, overwrite: true),
            F("WebP", [".webp"],
                Localization.T("Modernes Webformat von Google, verlustbehaftet oder verlustfrei, mit Transparenz. Bei gleicher Qualität meist kleiner als JPEG bzw. PNG; von allen aktuellen Browsern unterstützt."),
                builtin + " " + Localization.T("Animationen werden im Vollbild und in der Vorschau abgespielt."), export: true, overwrite: true),
            F("GIF", [".gif"],
                Localization.T("Älteres Format mit höchstens 256 Farben und einfacher Transparenz, bekannt für kurze Animationen. Für Fotos ungeeignet."),
                builtin + " " + Localization.T("Animationen werden im Vollbild und in der Vorschau abgespielt."), export: false, overwrite: true),
            F("BMP", [".bmp", ".dib"],
                Localization.T("Windows-Bitmap, meist unkomprimiert und daher gross. Einfach und überall lesbar, für das Web ungeeignet."),
                builtin, export: false, overwrite: true),
            F("TIFF", [".tif", ".tiff"],
                Localization.T("Flexibles Format für Druck, Archiv und Scanner; verlustfrei, oft mehrseitig und mit hoher Farbtiefe."),
                wic + " " + Localization.T("Mehrseitige Dateien zeigen zuerst die erste Seite; im Vollbild blättern Strg+Bild auf/ab oder Komma/Punkt durch die Seiten."),
                export: false, overwrite: true),
            F("ICO / CUR", [".ico", ".cur"],
                Localization.T("Windows-Symbole und Mauszeiger; eine Datei enthält meist mehrere Grössen."),
                builtin),
            F("HEIC / HEIF", [".heic", ".heif", ".hif"],
                Localization.T("Fotoformat aktueller Smartphones (v. a. iPhone): etwa halb so gross wie JPEG bei gleicher Qualität."),
                store),
            F("AVIF", [".avif"],
                Localization.T("Sehr effizientes, modernes Bildformat auf Basis des Videocodecs AV1, mit Transparenz und HDR; zunehmend im Web verbreitet."),
                store),
            F(Localization.T("JPEG XL"), [".jxl"],
                Localization.T("Nachfolger von JPEG: kleiner bei gleicher Qualität, verlustfrei oder verlustbehaftet, mit Transparenz und HDR. Bestehende JPEG-Dateien lassen sich verlustfrei umwandeln."),
                store),
            F(Localization.T("JPEG XR"), [".jxr", ".wdp", ".hdp"],
                Localization.T("Format von Microsoft (früher «HD Photo») mit hoher Farbtiefe; z. B. für HDR-Bildschirmfotos der Xbox-Spieleleiste."),
                wic),
            F("DDS", [".dds"],
                Localization.T("Texturformat von DirectX für Spiele (Texturen, Mods); oft GPU-komprimiert (BC1–BC7) und mit Mipmaps."),
                wic + " " + Localization.T("Unkomprimierte Varianten über einen eigenen Rückfall.")),
            F("TGA", [".tga"],
                Localization.T("Targa: altes, einfaches Format, in Spielen und 3D-Programmen noch für Texturen mit Transparenz verbreitet."),
                sollavo),
            F("PCX", [".pcx"],
                Localization.T("Sehr altes Format aus DOS-Zeiten (PC Paintbrush), heute selten."),
                sollavo),
            F("PSD / PSB", [".psd", ".psb"],
                Localization.T("Arbeitsdateien von Adobe Photoshop (PSB für sehr grosse Bilder) mit Ebenen."),
                sollavo + " " + Localization.T("Gezeigt wird das gespeicherte Gesamtbild; die Ebenen werden nicht einzeln geladen.")),
            F("WMF / EMF", [".wmf", ".emf"],
                Localization.T("Windows-Vektorgrafiken (Metafiles), z. B. aus Office-Cliparts oder älteren Programmen."),
                Localization.T("Über die Grafikschnittstelle von Windows (GDI), auf weissem Hintergrund gerastert.")),
            F("SVG", [".svg", ".svgz"],
                Localization.T("Vektorgrafik des Webs (Logos, Symbole, Diagramme); SVGZ ist die gepackte Form."),
                Localization.T("Über Svg.Skia auf transparentem Grund gerastert; kleine Grafiken werden scharf vergrössert. Inhalte aus dem Internet werden nicht nachgeladen.")),
            F("CorelDRAW", [".cdr"],
                Localization.T("Arbeitsdateien von CorelDRAW (Vektorgrafik)."),
                sollavo + " " + Localization.T("Gezeigt wird nur das Vorschaubild, das CorelDRAW beim Speichern in die Datei schreibt – meist klein und nicht vergrösserbar wie die Vektorgrafik. Dateien ohne Vorschaubild können nicht angezeigt werden.")),
            F("Illustrator", [".ai"],
                Localization.T("Arbeitsdateien von Adobe Illustrator (Vektorgrafik, z. B. Logos)."),
                Localization.T("Über den PDF-Renderer von Windows: Illustrator speichert seit Version 9 eine PDF-Fassung in der Datei (Option «PDF-kompatible Datei erstellen», Standard). Gerastert auf transparentem Grund, kleine Grafiken scharf vergrössert; mehrere Zeichenflächen sind Seiten: im Vollbild blättern Strg+Bild auf/ab oder Komma/Punkt durch sie. Ist die PDF-Seite leer (z. B. Export aus CorelDRAW) oder die Datei sehr alt, zeichnet GalleRex die Illustrator-Daten selbst (einfache Vektorgrafik, weisser Grund).")),
            F("EPS", [".eps", ".epsf", ".epsi"],
                Localization.T("Encapsulated PostScript: älteres Austauschformat für Vektorgrafiken und Logos aus dem Druckbereich."),
                Localization.T("Einfache Vektorgrafiken zeichnet GalleRex selbst (eigener kleiner PostScript-Interpreter, weisser Grund). Nutzt die Datei mehr (Rasterbilder, Verläufe, besondere Schriften …), wird das eingebettete Vorschaubild gezeigt; fehlt es, kann die Datei nicht angezeigt werden. Ghostscript wird wegen seiner Lizenz (AGPL) nicht verwendet.")),
            F("DNG", [".dng"],
                Localization.T("Offenes Rohdatenformat von Adobe, von manchen Kameras und Smartphones direkt geschrieben."),
                store + " " + Localization.T("Miniaturen kommen aus der eingebetteten Vorschau der Kamera.")),
            F(Localization.T("Kamera-RAW"), rawExt,
                Localization.T("Unbearbeitete Sensordaten der Kamerahersteller (Canon CR2/CR3, Nikon NEF, Sony ARW, Fujifilm RAF, Olympus ORF, Panasonic RW2 u. a.): grösster Spielraum für die Entwicklung, aber gross und herstellerabhängig."),
                store + " " + Localization.T("Miniaturen kommen aus der eingebetteten Vorschau der Kamera.")),
            F("PDF", [".pdf"],
                Localization.T("Nur Ausgabe: der Aufnahme-Editor speichert Bilder als PDF, und «Bilder zu PDF» fasst mehrere Bilder zusammen. PDF-Dateien werden nicht angezeigt."),
                "", view: false),
            F("MP4", [".mp4"],
                Localization.T("Nur Ausgabe: Bildschirmvideos werden als MP4 (H.264 mit AAC-Ton) über Media Foundation von Windows aufgenommen."),
                "", view: false),
        ];
    }

    /// <summary>
    /// F passes its flags to the record in a different order: the parameters are export, overwrite,
    /// view, but the record is built with view, export, overwrite, so named arguments at the call
    /// sites keep them apart. The codec hint is looked up with a file name made from the first
    /// extension only, for example "x" + ".jpg" gives "x.jpg" for JPEG. Later extensions in the
    /// same entry do not affect the hint. When view is false, the lookup is skipped and the hint is
    /// null.
    /// </summary>
    internal static FormatDescription F(string name, string[] ext, string desc, string read,
        bool export = false, bool overwrite = false, bool view = true)
        => new(name, ext, desc, read, view, export, overwrite, view ? SupportedFormats.CodecHint("x" + ext[0]) : null);
}
