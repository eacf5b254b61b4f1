/*
 * Finds the folder beside the current one that the viewer continues into: the next or previous
 * sibling, in natural name order ("Tag 2" before "Tag 10"), that directly holds a picture.
 */
using System.Globalization;
using GalleRex.Core.Imaging;

namespace GalleRex.Core.Files;

public static class FolderNavigator
{
    private static readonly StringComparer NaturalOrder =
        StringComparer.Create(CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);

    /// <summary>Nächster (+1) oder vorheriger (−1) Nachbarordner mit Bildern; null, wenn es keinen gibt.</summary>
    public static string? Sibling(string folder, int direction)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (Path.GetDirectoryName(full) is not { } parent) return null;
        var options = new EnumerationOptions { IgnoreInaccessible = true };
        var siblings = Directory.GetDirectories(parent, "*", options)
                                .OrderBy(Path.GetFileName, NaturalOrder)
                                .ToList();
        int index = siblings.FindIndex(d => string.Equals(d, full, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return null;
        for (int i = index + Math.Sign(direction); i >= 0 && i < siblings.Count && direction != 0; i += Math.Sign(direction))
            if (Directory.EnumerateFiles(siblings[i], "*", options).Any(SupportedFormats.IsSupported))
                return siblings[i];
        return null;
    }
}
