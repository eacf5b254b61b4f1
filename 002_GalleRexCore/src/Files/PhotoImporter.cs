/*
 * Imports photos and videos into dated folders below a target, and also keeps a short
 * recently-opened list. The import runs in stages. Scan gathers importable files, and Describe
 * reads each file's size, modification time and capture date, reporting progress. Plan then
 * decides every destination without touching the disk, and Run copies the pending items. Plan and
 * Run share the ImportItem objects: Plan sets Destination and Status, while Run may change
 * Destination again and records the outcome. FindCards supplies starting folders from removable
 * drives.
 */
using System.Globalization;
using GalleRex.Core.Imaging;
using GalleRex.Core.Imaging.Metadata;
using GalleRex.Core.Localization;

namespace GalleRex.Core.Files;

// ─── Import ───────────────────────────────────────────────────────────────────

/// <summary>Eine einzelne Datei im Importplan.</summary>
public sealed class ImportItem
{
    public required string Source { get; init; }
    /// <summary>
    /// Settable because Plan and Run may both replace it with a free, numbered path.
    /// </summary>
    public required string Destination { get; set; }
    public DateTime Date { get; init; }
    public bool DateFromExif { get; init; }
    public long Size { get; init; }
    /// <summary>
    /// Plan sets AlreadyThere for files to skip and otherwise leaves the initial value. Run copies
    /// only Planned items and sets Done or Failed.
    /// </summary>
    public ImportStatus Status { get; set; }
    /// <summary>
    /// Holds the exception message when Run fails for this item.
    /// </summary>
    public string? Message { get; set; }
}

/// <summary>Zielordner und Benennung für einen Import.</summary>
public sealed record ImportOptions(string Target, ImportFolders Folders = ImportFolders.Day, ImportNames Names = ImportNames.Keep);

/// <summary>Größe und Änderungszeit einer am Ziel schon vorhandenen Datei.</summary>
public readonly record struct ExistingFile(long Size, DateTime Modified);

/// <summary>
/// Importiert Bilder von der Kamerakarte oder einem beliebigen Ordner.
/// </summary>
/// <remarks>
/// Zwei Vorgaben sind bewusst im Kern verdrahtet:
/// <list type="bullet">
/// <item>Zielordner tragen als oberste Ebene das Aufnahmejahr (<c>2026</c>,
/// <c>2026/2026-05-15</c>, …) und als Namen Tag oder Monat.</item>
/// <item>Eine vorhandene Datei am Ziel wird nicht überschrieben: gleiche Größe und
/// gleicher Zeitstempel heißen «ist schon da» und werden übersprungen, alles andere
/// bekommt eine fortlaufende Nummer.</item>
/// </list>
/// </remarks>
public static class PhotoImporter
{
    /// <summary>
    /// Images count when SupportedFormats accepts them. Videos count only when requested and when
    /// their extension is in VideoExtensions, compared ignoring case.
    /// </summary>
    public static bool IsImportable(string path, bool videos) =>
        SupportedFormats.IsSupported(path) || (videos && VideoExtensions.Contains(Path.GetExtension(path)));

    /// <summary>Importierbare Dateien rekursiv unter <paramref name="source"/>.</summary>
    public static List<string> Scan(string source, bool videos, CancellationToken ct = default)
    {
        var results = new List<string>();
        // Walks the tree depth-first with an explicit stack instead of recursion, so a deep tree
        // does not grow the call stack.
        var pending = new Stack<string>();
        pending.Push(source);

        while (pending.Count > 0)
        {
            // Cancellation is checked once per folder.
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();

            // Files and subfolders are listed in separate try blocks, so a folder whose file
            // listing fails can still have its subfolders visited.
            try { results.AddRange(Directory.EnumerateFiles(dir).Where(f => IsImportable(f, videos))); }
            catch { /* nicht lesbar – überspringen */ }

            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    // Hidden, system and reparse-point folders are skipped, so links cannot lead
                    // the walk into loops or out of the source. A folder whose attributes cannot
                    // be read is skipped as well.
                    try { if ((File.GetAttributes(sub) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue; }
                    catch { continue; }
                    pending.Push(sub);
                }
            }
            catch { }
        }

        // Sorted so the result does not depend on the order folders came off the stack.
        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }

    /// <summary>
    /// Aufnahmezeit einer Datei. Fällt auf das Änderungsdatum zurück – und sagt das
    /// auch, damit die Oberfläche warnen kann.
    /// </summary>
    public static (DateTime Date, bool FromExif) DateOf(string path)
    {
        // Only image formats are asked for EXIF. Videos and images without a capture time fall
        // back to the last write time, with FromExif false.
        if (SupportedFormats.IsSupported(path))
        {
            var d = ExifReader.Read(path)?.Taken;
            if (d is { } taken) return (taken, true);
        }

        // If even the write time cannot be read, the current time is used.
        try { return (File.GetLastWriteTime(path), false); }
        catch { return (DateTime.Now, false); }
    }

    /// <summary>
    /// Day gives yyyy\yyyy-MM-dd, Month gives yyyy\yyyy-MM and Year gives yyyy. Any other value
    /// puts files straight into the target. The invariant culture keeps digits and calendar fixed
    /// whatever the user's settings are.
    /// </summary>
    public static string SubFolder(DateTime d, ImportFolders f) => f switch
    {
        ImportFolders.Day   => Path.Combine(d.ToString("yyyy", CultureInfo.InvariantCulture), d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        ImportFolders.Month => Path.Combine(d.ToString("yyyy", CultureInfo.InvariantCulture), d.ToString("yyyy-MM", CultureInfo.InvariantCulture)),
        ImportFolders.Year  => d.ToString("yyyy", CultureInfo.InvariantCulture),
        _ => ""
    };

    /// <summary>
    /// The stamp has the form yyyy-MM-dd_HHmmss. DatePrefix puts it before the original name, and
    /// DateOnly replaces the name with the stamp plus the lowercased extension. With DateOnly,
    /// shots from the same second share a name, and Plan's unique paths keep them apart.
    /// </summary>
    public static string FileName(string source, DateTime d, ImportNames n)
    {
        var original = Path.GetFileName(source);
        var stamp = d.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        return n switch
        {
            ImportNames.DatePrefix => stamp + "_" + original,
            ImportNames.DateOnly   => stamp + Path.GetExtension(source).ToLowerInvariant(),
            _ => original
        };
    }

    /// <summary>
    /// Plan der ganzen Action: welche Datei wohin.
    /// Reines Planen – es wird nichts angefasst.
    /// </summary>
    public static List<ImportItem> Plan(
        IEnumerable<(string Source, DateTime Date, bool DateFromExif, long Size, DateTime Modified)> files,
        ImportOptions options,
        Func<string, ExistingFile?> existing)
    {
        // Tracks destinations already given out in this plan, so two sources mapping to the same
        // name get distinct paths before anything exists on disk.
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<ImportItem>();

        foreach (var (source, date, fromExif, size, modified) in files)
        {
            var folder = Path.Combine(options.Target, SubFolder(date, options.Folders));
            var destination = Path.Combine(folder, FileName(source, date, options.Names));

            // A file counts as already imported when the destination exists with the same size and
            // a modification time within 2 seconds, and no earlier item in this plan claimed that
            // path. The tolerance absorbs timestamps rounded by the file system.
            var item = new ImportItem { Source = source, Destination = destination, Date = date, DateFromExif = fromExif, Size = size };

            // Schon da, und zwar dieselbe Datei: erneutes Importieren überschreibt nicht. The file
            // may also stand under a number that an earlier import gave it, so the numbered names
            // are checked until one is free.
            string? same = null;
            for (var (p, n) = (destination, 2); same == null && existing(p) is { } e; p = FileNaming.Numbered(destination, n++))
                if (e.Size == size && Math.Abs((e.Modified - modified).TotalSeconds) <= 2 && !planned.Contains(p)) same = p;
            if (same != null)
            {
                // Skipped items keep the name they were found under and are not added to planned.
                item.Destination = same;
                item.Status = ImportStatus.AlreadyThere;
                items.Add(item);
                continue;
            }

            // Every other item gets a free path that clashes neither with this plan nor with what
            // existing reports.
            item.Destination = FileNaming.UniquePath(destination, p => planned.Contains(p) || existing(p) != null);
            planned.Add(item.Destination);
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Liest Änderungsdatum und EXIF-Aufnahmezeit jeder Datei.
    /// Bei einem großen Ordner ist das der mit Abstand teuerste Schritt – deshalb
    /// ist er vom Planen getrennt und meldet seinen Fortschritt.
    /// </summary>
    public static List<(string Source, DateTime Date, bool DateFromExif, long Size, DateTime Modified)> Describe(
        IEnumerable<string> files, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        // Materialised once so the total for progress is known up front.
        var all = files.ToList();
        var result = new List<(string, DateTime, bool, long, DateTime)>(all.Count);
        var done = 0;

        foreach (var path in all)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                var info = new FileInfo(path);
                var (date, fromExif) = DateOf(path);
                // Size and write time come from FileInfo; Plan compares these against an existing
                // destination.
                result.Add((path, date, fromExif, info.Length, info.LastWriteTime));
            }
            catch { /* eine nicht lesbare Datei fehlt in der Liste */ }

            // Progress is reported for every file, including ones left out as unreadable, so Done
            // always reaches Total.
            progress?.Report((++done, all.Count));
        }

        return result;
    }

    /// <summary>
    /// Returns null both for a missing file and for any error, so a path that cannot be inspected
    /// counts as free.
    /// </summary>
    public static ExistingFile? ExistingOnDisk(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? new(info.Length, info.LastWriteTime) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Führt den Plan aus. Zuerst in eine temporär benannte Kopie schreiben und erst
    /// dann umbenennen – eine abgebrochene Kopie ist danach kein halbes Bild unter
    /// seinem endgültigen Namen.
    /// </summary>
    public static void Run(IReadOnlyList<ImportItem> items, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        var done = 0;
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();

            // Items that are AlreadyThere, or that have already finished, only advance the
            // progress count.
            if (item.Status == ImportStatus.Planned)
            {
                string? partial = null;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);

                    // Wurde am Ziel inzwischen etwas angelegt, wird nicht überschrieben.
                    if (File.Exists(item.Destination))
                        item.Destination = FileNaming.UniquePath(item.Destination);

                    // The partial name is derived from the final destination, so it sits in the
                    // same folder and the last step is a rename within that folder.
                    partial = item.Destination + ".sollavo-import";
                    // Overwrite lets a leftover partial file from an earlier aborted run be
                    // replaced.
                    File.Copy(item.Source, partial, overwrite: true);

                    // Comparing lengths is the only check that the copy is complete.
                    if (new FileInfo(partial).Length != new FileInfo(item.Source).Length)
                        throw new IOException(L.T("Die Kopie ist unvollständig."));

                    // With overwrite false, a file that appeared at the destination after the
                    // check above makes Move throw, and the item is marked Failed instead of being
                    // replaced.
                    File.Move(partial, item.Destination, overwrite: false);
                    // Cleared after the rename so the finally block does not delete the finished
                    // file.
                    partial = null;
                    item.Status = ImportStatus.Done;
                }
                catch (Exception ex)
                {
                    // A failure affects only this item, and the loop carries on with the next one.
                    item.Status = ImportStatus.Failed;
                    item.Message = ex.Message;
                }
                finally
                {
                    // Deletes whatever partial copy a failed step left behind; errors while
                    // deleting are ignored.
                    if (partial != null) { try { File.Delete(partial); } catch { } }
                }
            }

            progress?.Report((++done, items.Count));
        }
    }

    // ── Wechseldatenträger ────────────────────────────────────────────────────

    /// <summary>Angesteckte Kamerakarten, erkannt als bereite Wechseldatenträger.</summary>
    public static List<(string Folder, string Label)> FindCards()
    {
        var result = new List<(string, string)>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Only removable drives that are ready are listed, and any error while querying a
                // drive just skips it.
                if (drive.DriveType != DriveType.Removable || !drive.IsReady) continue;
                var dcim = Path.Combine(drive.RootDirectory.FullName, "DCIM");
                // The label is "VolumeLabel (E:)", or just "E:" when the volume has no label.
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name.TrimEnd('\\') : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})";
                // Importing starts at DCIM when the drive has one, otherwise at the drive root.
                result.Add((Directory.Exists(dcim) ? dcim : drive.RootDirectory.FullName, label));
            }
            catch { }
        }
        return result;
    }

    /// <summary>Videodateien, die beim Import mitgenommen werden können.</summary>
    public static readonly IReadOnlySet<string> VideoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mov", ".m4v", ".avi", ".mts", ".m2ts", ".3gp", ".mkv", ".wmv", ".mpg", ".mpeg" };
}

// ─── Zuletzt geöffnet ─────────────────────────────────────────────────────────

public static class RecentFiles
{
    /// <summary>
    /// Default maximum length of the list.
    /// </summary>
    public const int Capacity = 5;

    /// <summary>Datei einfügen: vorn, ohne Duplikat, auf <paramref name="capacity"/> begrenzt.</summary>
    public static void Add(List<string> list, string path, int capacity = Capacity)
    {
        // Blank or invalid paths leave the list unchanged.
        if (string.IsNullOrWhiteSpace(path)) return;
        string full;
        try { full = Path.GetFullPath(path); } catch { return; }

        // Any copy that differs only in case is removed before inserting at the front, so
        // reopening a file moves it to the top. With [a,b,c,d,e], adding c gives [c,a,b,d,e] and
        // adding f gives [f,a,b,c,d].
        list.RemoveAll(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, full);
        if (list.Count > capacity) list.RemoveRange(capacity, list.Count - capacity);
    }

    /// <summary>Ungültige, doppelte und überzählige Einträge aus den Einstellungen bereinigen.</summary>
    public static List<string> Normalize(IEnumerable<string> list, int capacity = Capacity)
    {
        var result = new List<string>();
        // Null input counts as empty. Unlike Add, entries are not turned into full paths, so
        // duplicates are only caught when they are spelled the same apart from case. The first
        // occurrence wins.
        foreach (var p in list ?? [])
        {
            if (string.IsNullOrWhiteSpace(p) || result.Any(r => string.Equals(r, p, StringComparison.OrdinalIgnoreCase))) continue;
            result.Add(p);
            // Stops as soon as the list is full.
            if (result.Count == capacity) break;
        }
        return result;
    }
}
