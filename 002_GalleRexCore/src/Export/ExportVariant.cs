/*
 * Describes one export variant as serializable settings. From them it derives the values
 * ExportEngine needs: the byte limit, the effective aspect ratio and a one-line summary.
 * Properties marked JsonIgnore are computed on each access and not stored.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace GalleRex.Core.Export;

/// <summary>
/// Eine Export-Variante: ein Zielformat mit Größen- und Qualitätsplanung.
/// Geplante Exportabmessung = Crop-Ausschnitt innerhalb MaxWidth/MaxHeight mit Skalierung.
/// </summary>
public sealed class ExportVariant
{
    public string Name { get; set; } = "Standard";
    public OutputFormat Format { get; set; }
    /// <summary>Dateiname-Suffix, z. B. "_thumbnail".</summary>
    public string FileSuffix { get; set; } = "";

    /// <summary>Exakte Breite; null = proportional aus Höhe/Crop. 0/null gemeinsam = kein exakter Wunsch.</summary>
    public int? Width { get; set; }
    /// <summary>Exakte Höhe; null = proportional aus Breite/Crop.</summary>
    public int? Height { get; set; }
    /// <summary>Maximale Breite; null = keine.</summary>
    public int? MaxWidth { get; set; }
    /// <summary>Maximale Höhe; null = keine.</summary>
    public int? MaxHeight { get; set; }
    /// <summary>Seitenverhältnis, z. B. "16:9", "1:1" oder "1.778". Leer = aus Crop.</summary>
    public string? AspectRatio { get; set; }

    /// <summary>Dateigrenze in KB (null = keine), wird beim Export eingehalten.</summary>
    public int? MaxFileSizeKB { get; set; }
    /// <summary>
    /// Uses 1000 bytes per KB, e.g. 250 gives 250000; zero or negative values mean no limit.
    /// </summary>
    [JsonIgnore] public long? MaxBytes => MaxFileSizeKB is > 0 ? MaxFileSizeKB.Value * 1000L : null;

    /// <summary>Qualität (Ziel) für verlustbehaftete Formate, 1–100.</summary>
    public int Quality { get; set; } = 90;
    /// <summary>Qualitäts-Untergrenze, bevor die Abmessung verkleinert wird.</summary>
    public int MinQuality { get; set; } = 40;
    /// <summary>
    /// KeepTransparency and Background are handed to ImageEncoder.Encode on every render;
    /// Background is first parsed by ImageEncoder.ParseColor.
    /// </summary>
    public bool KeepTransparency { get; set; } = true;
    public string Background { get; set; } = "#FFFFFF";
    /// <summary>Darf die Abmessung verkleinert werden, um die Dateigrenze einzuhalten? Standard aus.</summary>
    public bool AllowDownscaleToMeetSize { get; set; }

    /// <summary>
    /// Berechnet das tatsächliche Seitenverhältnis einer Variante. Exakte Abmessung hat Vorrang;
    /// nur teilspezifizierte Varianten fallen auf das Seitenverhältnis-Feld zurück (bzw. auf den
    /// Crop, wenn beides leer ist).
    /// </summary>
    [JsonIgnore]
    public double? EffectiveAspect
    {
        get
        {
            // Both exact edges fix the ratio and AspectRatio is ignored, e.g. 1200×800 gives 1.5.
            if (Width is > 0 && Height is > 0) return (double)Width.Value / Height.Value;
            return ParseAspect(AspectRatio);
        }
    }

    /// <summary>"16:9", "16x9", "1:1" oder Dezimalwert → Faktor; null wenn ungültig/leer.</summary>
    public static double? ParseAspect(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Splitting on ':', 'x', 'X' or '/' turns "16:9" into 16/9 ≈ 1.778. A single number like
        // "1.778" yields one part and falls through to the decimal parse; invariant culture makes
        // the dot the decimal separator.
        string[] parts = text.Split([':', 'x', 'X', '/'], StringSplitOptions.TrimEntries);
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double b)
            && a > 0 && b > 0)
            return a / b;
        // Zero, negative or malformed input such as "16:0" or "1:2:3" ends here and returns null.
        return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d > 0
            ? d
            : null;
    }

    /// <summary>
    /// A shallow copy is enough, because all members are value types or immutable strings and the
    /// copy shares nothing mutable.
    /// </summary>
    public ExportVariant Clone() => (ExportVariant)MemberwiseClone();

    /// <summary>
    /// Parts are joined with " · ". AspectRatio is listed only when EffectiveAspect would use it,
    /// i.e. when the two exact edges are not both set.
    /// </summary>
    public string Summary()
    {
        var parts = new List<string> { OutputFormatInfo.DisplayName(Format) };
        if (Width is > 0 && Height is > 0) parts.Add($"{Width}×{Height}");
        else { if (Width is > 0) parts.Add(Localization.L.F("B {0}", Width)); else if (Height is > 0) parts.Add(Localization.L.F("H {0}", Height)); }
        if (MaxWidth is > 0) parts.Add(Localization.L.F("max. B {0}", MaxWidth));
        if (MaxHeight is > 0) parts.Add(Localization.L.F("max. H {0}", MaxHeight));
        if (!string.IsNullOrWhiteSpace(AspectRatio) && !(Width is > 0 && Height is > 0))
            parts.Add(AspectRatio);
        if (MaxFileSizeKB is > 0) parts.Add($"≤ {MaxFileSizeKB} KB");
        return string.Join(" · ", parts);
    }
}
