/*
 * Batch rename after a pattern. Plan turns RenameOptions into one RenameItem per file without
 * touching the disk: "{name}" stands for the old name, a run of '#' for the counter padded to that
 * many digits, then Find/Replace and the extension case apply. Execute renames the planned files in
 * two steps, first each to a temporary name and then to its target, so chains and swaps (a → b
 * while b → a) cannot overwrite one another, and carries each file's MetadataStore entry along.
 */
using System.Text.RegularExpressions;
using GalleRex.Core.Localization;

namespace GalleRex.Core.Files;

public static partial class BatchRename
{
    /// <summary>Characters Windows does not allow in a file name.</summary>
    private static readonly char[] InvalidChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    [GeneratedRegex("#+")]
    private static partial Regex CounterRun();

    /// <summary>Plant die Umbenennung; Ziele, die eine fremde Datei oder mehrere Dateien der Auswahl tragen, bleiben Konflikte.</summary>
    public static List<RenameItem> Plan(List<string> files, RenameOptions options, Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        // Files of the batch itself free their names, so a target held by one of them is no
        // foreign file; comparison ignores case as on Windows.
        var selfPaths = new HashSet<string>(files.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        var planned = files.Select((f, i) => (file: f, name: NewName(f, options, options.Start + i * options.Step))).ToList();

        var shared = planned.Where(p => Valid(p.name))
                            .GroupBy(p => Target(p.file, p.name), StringComparer.OrdinalIgnoreCase)
                            .Where(g => g.Count() > 1)
                            .Select(g => g.Key)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var result = new List<RenameItem>();
        foreach (var (file, newName) in planned)
        {
            if (!Valid(newName))
            {
                result.Add(new RenameItem(file, newName, file, RenameStatus.Invalid, L.T("Ungültiger Dateiname")));
                continue;
            }
            result.Add(Classify(file, newName, Target(file, newName), shared, selfPaths, exists));
        }
        return result;
    }

    /// <summary>
    /// The status of one planned rename, shared with DateTools.PlanRename: unchanged (ordinal, so a
    /// change only in letter case is a rename), a target several files share, a target a foreign
    /// file holds, or ok.
    /// </summary>
    internal static RenameItem Classify(string file, string newName, string target, ISet<string> shared,
        ISet<string> selfPaths, Func<string, bool> exists)
    {
        if (string.Equals(Path.GetFileName(file), newName, StringComparison.Ordinal))
            return new RenameItem(file, newName, target, RenameStatus.Unchanged, L.T("Unverändert"));
        if (shared.Contains(target))
            return new RenameItem(file, newName, target, RenameStatus.Conflict, L.T("Name kommt mehrfach vor"));
        if (exists(target) && !selfPaths.Contains(target))
            return new RenameItem(file, newName, target, RenameStatus.Conflict, L.T("Datei existiert bereits"));
        return new RenameItem(file, newName, target, RenameStatus.Ok, "");
    }

    /// <summary>
    /// Benennt nach dem Plan um. Mit <paramref name="resolveConflicts"/> bekommen Konflikte einen
    /// freien Namen mit Suffix, sonst bleiben sie stehen. Ein Ergebnis je Planeintrag, in dessen Reihenfolge.
    /// </summary>
    public static List<FileOpResult> Execute(List<RenameItem> plan, bool resolveConflicts, MetadataStore metadata)
    {
        var done = new Dictionary<RenameItem, FileOpResult>(ReferenceEqualityComparer.Instance);
        // Clean renames go first, so a resolved conflict never takes a name that a clean one needs.
        var moving = plan.Where(p => p.Status == RenameStatus.Ok || (resolveConflicts && p.Status == RenameStatus.Conflict))
                         .OrderBy(p => p.Status == RenameStatus.Ok ? 0 : 1)
                         .ToList();

        var staged = new List<(RenameItem Item, string Temp)>();
        foreach (var p in moving)
        {
            var temp = Path.Combine(Path.GetDirectoryName(p.Source) ?? "", "." + Guid.NewGuid().ToString("N") + ".rename-tmp");
            try
            {
                File.Move(p.Source, temp);
                metadata.Move(p.Source, temp);
                staged.Add((p, temp));
            }
            catch (Exception ex) { done[p] = new FileOpResult(p.Source, null, FileOpStatus.Failed, ex.Message); }
        }

        foreach (var (p, temp) in staged)
        {
            var target = p.NewPath;
            try
            {
                if (File.Exists(target))
                {
                    // Only a file outside the plan, or one that stayed, can still hold the name here.
                    if (!resolveConflicts) throw new IOException(L.T("Datei existiert bereits"));
                    target = FileNaming.UniquePath(target);
                }
                File.Move(temp, target);
                metadata.Move(temp, target);
                done[p] = new FileOpResult(p.Source, target, FileOpStatus.Done);
            }
            catch (Exception ex)
            {
                // Back under the old name, or a free one beside it if another file took that name.
                var back = FileNaming.UniquePath(p.Source);
                try { File.Move(temp, back); metadata.Move(temp, back); } catch { }
                done[p] = new FileOpResult(p.Source, back == p.Source ? null : back, FileOpStatus.Failed, ex.Message);
            }
        }

        return plan.Select(p => done.TryGetValue(p, out var r) ? r
            : new FileOpResult(p.Source, null, FileOpStatus.Skipped, p.Message)).ToList();
    }

    private static string NewName(string file, RenameOptions o, int counter)
    {
        var name = o.Pattern.Replace("{name}", Path.GetFileNameWithoutExtension(file), StringComparison.OrdinalIgnoreCase);
        // "###" with counter 7 gives "007"; a longer number is written in full.
        name = CounterRun().Replace(name, m => counter.ToString("D" + m.Length, System.Globalization.CultureInfo.InvariantCulture));
        if (o.Find.Length > 0) name = name.Replace(o.Find, o.Replace, StringComparison.Ordinal);
        var ext = Path.GetExtension(file);
        ext = o.ExtensionCase switch
        {
            ExtensionCase.Lower => ext.ToLowerInvariant(),
            ExtensionCase.Upper => ext.ToUpperInvariant(),
            _ => ext
        };
        return name.Trim() + ext;
    }

    /// <summary>Windows refuses names with these characters, control characters, and names ending in a dot or space.</summary>
    private static bool Valid(string newName) =>
        Path.GetFileNameWithoutExtension(newName).Length > 0 &&
        newName.IndexOfAny(InvalidChars) < 0 && !newName.Any(char.IsControl) &&
        !newName.EndsWith('.') && !newName.EndsWith(' ');

    private static string Target(string file, string newName) =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file) ?? "", newName));
}
