/*
 * Groups named export variants under one optional target folder.
 */
using SkiaSharp;

namespace GalleRex.Core.Export;

/// <summary>Ein Export-Profil mit einer oder mehreren Ausgabevarianten.</summary>
public sealed class ExportProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public string? Notes { get; set; }
    /// <summary>Zielordner; null/leer = Ordner des Quellbildes. Umgebungsvariablen wie %UserProfile% werden aufgelöst.</summary>
    public string? TargetFolder { get; set; }
    public List<ExportVariant> Variants { get; set; } = [];

    /// <summary>
    /// MemberwiseClone copies Id and the strings. The variant list is rebuilt from cloned variants,
    /// so edits to the copy never reach the original's variants.
    /// </summary>
    public ExportProfile Clone()
    {
        var p = (ExportProfile)MemberwiseClone();
        p.Variants = Variants.Select(v => v.Clone()).ToList();
        return p;
    }

    public override string ToString() => Name;
}
