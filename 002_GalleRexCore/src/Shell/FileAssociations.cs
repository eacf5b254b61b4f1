/*
 * Sorts the formats the image loader supports into four groups for a default-app dialog, and asks
 * the Windows shell which program opens an extension today. Groups filters each fixed list against
 * SupportedFormats.All, so a format is offered only when the loader knows it. CurrentExe and
 * CurrentAppName share one private Query that calls AssocQueryString in shlwapi. IsAssociatedWith
 * builds on CurrentExe and compares paths.
 */
using System.Runtime.InteropServices;
using System.Text;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;

namespace GalleRex.Core.Shell;

/// <summary>Eine Gruppe von Formaten, die sich gemeinsam als Standard anbieten lässt.</summary>
public sealed record AssociationGroup(string Name, IReadOnlyList<string> Extensions, bool Preselected);

/// <summary>
/// Vorgeschlagene Zusammenstellung der Formate in Gruppen, plus die aktuelle
/// Standard-App eines Formats.
/// </summary>
public static class FileAssociations
{
    /// <summary>Gängige Bildformate, standardmässig vorgewählt.</summary>
    public static readonly IReadOnlyList<string> Common = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff", ".heic", ".heif", ".avif", ".jxl", ".svg" };

    /// <summary>Arbeitsdateien aus Grafikprogrammen.</summary>
    public static readonly IReadOnlyList<string> WorkFiles = new[] { ".psd", ".psb", ".cdr", ".ai", ".eps" };

    private enum AssocStr
    {
        Executable = 2,
        FriendlyAppName = 4,
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(int flags, AssocStr str, string assoc, string? extra, StringBuilder? outBuf, ref uint outLen);

    public static IReadOnlyList<AssociationGroup> Groups()
    {
        // Lowercased set of every supported extension. Each group below is drawn from it, so the
        // lists still match when the case differs.
        var known = SupportedFormats.All.Select(e => e.ToLowerInvariant()).ToHashSet();
        var raw = SupportedFormats.RawExtensions.Select(e => e.ToLowerInvariant()).Where(known.Contains).OrderBy(e => e).ToList();
        var common = Common.Where(known.Contains).ToList();
        var work = WorkFiles.Where(known.Contains).ToList();
        var used = common.Concat(work).Concat(raw).ToHashSet();
        // Everything not claimed by the common, work or RAW lists ends up in the sorted rest
        // group. For example, a supported .xyz that is listed nowhere else lands here.
        var rest = known.Where(e => !used.Contains(e)).OrderBy(e => e).ToList();

        // Names go through L.T each time this runs, so calling again after a language switch
        // yields translated names. Only the common group is preselected.
        return new[]
        {
            new AssociationGroup(L.T("Gängige Bildformate"), common, true),
            new AssociationGroup(L.T("Weitere Bildformate"), rest, false),
            new AssociationGroup(L.T("Arbeitsdateien (Photoshop, CorelDRAW, Illustrator, EPS)"), work, false),
            new AssociationGroup(L.T("Kamera-RAW"), raw, false),
        };
    }

    /// <summary>
    /// Der vollständige Pfad der App, die das Format heute öffnet, über die Shell-API AssocQueryString.
    /// </summary>
    public static string? CurrentExe(string ext) => Query(ext, AssocStr.Executable);

    public static string? CurrentAppName(string ext) => Query(ext, AssocStr.FriendlyAppName);

    /// <summary>
    /// Gehört das Format dem übergebenen Programm?
    /// </summary>
    public static bool IsAssociatedWith(string ext, string exePath)
    {
        var current = CurrentExe(ext);
        if (string.IsNullOrEmpty(current))
        {
            return false;
        }
        try
        {
            // GetFullPath normalises relative parts and dot segments before the case-insensitive
            // comparison. A path it rejects counts as not associated.
            return string.Equals(Path.GetFullPath(current), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string? Query(string ext, AssocStr what)
    {
        try
        {
            uint len = 0;
            const int flags = 0x420;  // ASSOCF_INIT_IGNOREUNKNOWN | ASSOCF_NOTRUNCATE
            // The first call passes no buffer and only asks for the needed length, which the API
            // reports with the return value 1 (S_FALSE). Any other result, or a length of zero,
            // means there is no association.
            if (AssocQueryString(flags, what, ext, null, null, ref len) != 1 || len == 0)
            {
                return null;
            }
            // The length from the first call includes the terminating null, so the second call,
            // which must return 0 (S_OK), fits into this buffer.
            var buf = new StringBuilder((int)len);
            return AssocQueryString(flags, what, ext, null, buf, ref len) == 0 ? buf.ToString() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
