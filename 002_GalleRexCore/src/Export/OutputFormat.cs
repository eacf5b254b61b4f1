/*
 * Defines the export output formats, serialized by name in JSON, and the per-format facts other
 * code relies on: extension, labels, lossiness and alpha support.
 */
using System.Text.Json.Serialization;

namespace GalleRex.Core.Export;

/// <summary>Unterstützte Ausgabeformate der Export-Engine.</summary>
/// <summary>The four export targets.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OutputFormat
{
    /// <summary>Lossless PNG.</summary>
    Png,
    /// <summary>JPEG at a chosen quality.</summary>
    Jpeg,
    /// <summary>WebP, lossy, at a chosen quality.</summary>
    WebpLossy,
    /// <summary>WebP, lossless.</summary>
    WebpLossless
}

/// <summary>Geteilte Format-Eigenschaften für Export, Anzeige und Codec-Auswahl.</summary>
public static class OutputFormatInfo
{
    /// <summary>
    /// Both WebP modes share the .webp extension.
    /// </summary>
    public static string Extension(OutputFormat f) => f switch
    {
        OutputFormat.Png => ".png",
        OutputFormat.Jpeg => ".jpg",
        _ => ".webp",
    };

    public static string DisplayName(OutputFormat f) => f switch
    {
        OutputFormat.Png => "PNG",
        OutputFormat.Jpeg => "JPEG",
        OutputFormat.WebpLossy => Localization.L.T("WebP (verlustbehaftet)"),
        OutputFormat.WebpLossless => Localization.L.T("WebP (verlustfrei)"),
        _ => f.ToString(),
    };

    /// <summary>Kurzname für UI-Zeilen, z. B. Batch-Vorschau.</summary>
    public static string ContainerName(OutputFormat f) => f switch
    {
        OutputFormat.Png => "PNG",
        OutputFormat.Jpeg => "JPEG",
        _ => "WebP",
    };

    /// <summary>
    /// Lossy formats get the quality search in ExportEngine.Render; JPEG is the only format without
    /// alpha.
    /// </summary>
    public static bool IsLossy(OutputFormat f) => f is OutputFormat.Jpeg or OutputFormat.WebpLossy;
    public static bool SupportsAlpha(OutputFormat f) => f != OutputFormat.Jpeg;
}
