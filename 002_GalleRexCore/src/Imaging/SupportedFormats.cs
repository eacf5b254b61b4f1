/*
 * Decides which files the viewer can open and save by their extension, and turns extensions into
 * display names for formats and hints about missing Windows codecs. The readable set and the raw
 * set are separate. A static constructor merges the raw set into the readable one, so `All` and
 * `IsSupported` include raw files while `IsRaw` still sees only raw files. Set lookups ignore
 * case. The name and hint methods lowercase the extension first because their `switch` and `is`
 * patterns compare exactly.
 */
using GalleRex.Core.Localization;

namespace GalleRex.Core.Imaging;

/// <summary>Which files the engine can open — by extension.</summary>
public static class SupportedFormats
{
    /// <summary>The camera raw formats. Also part of <see cref="All"/>.</summary>
    public static readonly IReadOnlySet<string> RawExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".3fr", ".ari", ".arw", ".bay", ".cap", ".cr2", ".cr3", ".crw", ".dcr", ".dcs", ".dng", ".drf", ".eip",
        ".erf", ".fff", ".iiq", ".k25", ".kdc", ".mef", ".mos", ".mrw", ".nef", ".nrw", ".orf", ".ori", ".pef",
        ".ptx", ".pxn", ".raf", ".raw", ".rw2", ".rwl", ".sr2", ".srf", ".srw", ".x3f"
    };

    /// <summary>
    /// Holds the non-raw formats at first. The static constructor adds every raw extension before
    /// any member can be read.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // the classics
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".webp", ".bmp", ".dib", ".gif",
        // TIFF, icons
        ".tif", ".tiff", ".ico", ".cur",
        // HEIF/HEIC, AVIF, JPEG XL
        ".heic", ".heif", ".hif", ".avif", ".jxl",
        // JPEG XR
        ".jxr", ".wdp", ".hdp",
        // DDS, TGA, PCX, Photoshop, metafiles, CorelDRAW
        ".dds", ".tga", ".pcx", ".psd", ".psb", ".wmf", ".emf", ".cdr",
        // vector and PostScript
        ".svg", ".svgz", ".ai", ".eps", ".epsf", ".epsi"
    };

    // The formats that can be saved.
    private static readonly HashSet<string> Writable = new(StringComparer.OrdinalIgnoreCase)
    {".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".webp", ".bmp", ".dib", ".gif", ".tif", ".tiff"};

    /// <summary>
    /// Copies `RawExtensions` into `Extensions` so that a raw extension such as ".NEF" also counts
    /// as openable.
    /// </summary>
    static SupportedFormats()
    {
        foreach (var ext in RawExtensions) Extensions.Add(ext);
    }

    public static IReadOnlyCollection<string> All => Extensions;

    /// <summary>
    /// `Path.GetExtension` keeps the leading dot, so "a.JPG" gives ".JPG" and matches
    /// case-insensitively. A path with no extension gives an empty string, which matches no entry.
    /// </summary>
    public static bool IsSupported(string path) => Extensions.Contains(Path.GetExtension(path));

    /// <summary>Whether the file is one of the camera raw formats.</summary>
    public static bool IsRaw(string path) => RawExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Only the common raster formats are writable. Raw, vector, HEIF, AVIF and the other readable
    /// formats are never saved.
    /// </summary>
    public static bool CanWrite(string path) => Writable.Contains(Path.GetExtension(path));

    /// <summary>The container behind the extension, for showing to the user as-is format names (deliberately not translated: "WebP" and "JPEG" are nobody's word).</summary>
    public static string FormatName(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // All raw formats share one generic name except DNG. For example, ".NEF" becomes ".nef",
        // is found in the raw set and returns "RAW".
        if (RawExtensions.Contains(ext)) return ext == ".dng" ? "DNG" : "RAW";
        // An extension missing from both lists returns "?".
        return ext switch
        {
            ".jpg" or ".jpe" or ".jpeg" or ".jfif" => "JPEG",
            ".png" => "PNG",
            ".webp" => "WebP",
            ".bmp" or ".dib" => "BMP",
            ".gif" => "GIF",
            ".tif" or ".tiff" => "TIFF",
            ".ico" => "ICO",
            ".cur" => "CUR",
            ".hif" or ".heif" or ".heic" => "HEIC",
            ".avif" => "AVIF",
            ".jxl" => L.T("JPEG XL"),
            ".wdp" or ".hdp" or ".jxr" => L.T("JPEG XR"),
            ".dds" => "DDS",
            ".tga" => "TGA",
            ".pcx" => "PCX",
            ".psd" => "PSD",
            ".psb" => "PSB",
            ".wmf" => "WMF",
            ".emf" => "EMF",
            ".cdr" => L.T("CorelDRAW-Vorschau"),
            ".svg" or ".svgz" => "SVG",
            ".ai" => "Illustrator",
            ".eps" or ".epsf" or ".epsi" => "EPS",
            _ => "?"
        };
    }

    /// <summary>Names the Windows extension that supplies the codec a format needs — raw formats, HEIF/HEIC, AVIF and JPEG XL; null for all others.</summary>
    public static string? CodecHint(string path)
    {
        var l = Path.GetExtension(path).ToLowerInvariant();
        // The checks run in order: raw first, then HEIF/HEIC, AVIF and JPEG XL. For example,
        // ".HIF" is lowercased to ".hif" and gets the HEIF plus HEVC hint.
        return RawExtensions.Contains(l) ? L.T("«Raw-Bilderweiterung» (Raw Image Extension)") : (l is ".heic" or ".heif" or ".hif") ? L.T("«HEIF-Bilderweiterungen» und «HEVC-Videoerweiterungen»") : l is ".avif" ? L.T("«AV1 Video Extension» (und ggf. «HEIF-Bilderweiterungen»)") : l is ".jxl" ? L.T("«JPEG XL Image Extension»") : null;
    }
}
