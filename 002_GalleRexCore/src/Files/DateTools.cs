/*
 * Reads a photo's shot time, builds date-based file names from it, and plans batch renames without
 * touching any file. PlanRename calls NewName, which calls Stamp, and Taken supplies the date
 * unless a caller passes its own lookup. SetFileDateToTaken copies that date onto the file's own
 * time stamps. ShiftFile reads a JPEG, has ShiftExifDates patch the date strings in a copy of its
 * bytes via FindExifTiff and ShiftEntry, and swaps the result in through a temporary file.
 */
namespace GalleRex.Core.Files;

using GalleRex.Core.Imaging;
using GalleRex.Core.Imaging.Metadata;
using GalleRex.Core.Localization;

/// <summary>
/// Datum-Funktionen: Aufnahmedatum aus EXIF, Dateien nach diesem Datum benennen,
/// Dateidatum daran anpassen.
/// </summary>
public static class DateTools
{
    /// <summary>Aufnahmedatum (DateTimeOriginal → DateTimeDigitized → DateTime); null, wenn keines da ist.</summary>
    public static DateTime? Taken(string path)
    {
        // Unsupported formats give null before any metadata is read, the same result as a photo
        // without a date.
        if (!SupportedFormats.IsSupported(path)) return null;
        return ExifReader.Read(path)?.Taken;
    }

    /// <summary>2024-05-01_143022 bzw. 2024-05-01 14.30.22 bzw. 20240501_143022.</summary>
    public static string Stamp(DateTime d, DateNameStyle style) => style switch
    {
        DateNameStyle.DashSpace => d.ToString("yyyy-MM-dd HH.mm.ss", System.Globalization.CultureInfo.InvariantCulture),
        DateNameStyle.Compact => d.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture),
        _ => d.ToString("yyyy-MM-dd_HHmmss", System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>Neuer Name für eine Datei. Mit KeepName wird ein bestehender Zeitstempel am Anfang entfernt.</summary>
    public static string NewName(string source, DateTime taken, DateNameStyle style, bool keepName)
    {
        var stamp = Stamp(taken, style);
        var name = Path.GetFileNameWithoutExtension(source);
        // Only a prefix equal to this exact stamp is removed, so renaming
        // "2024-05-01_143022_IMG_1.jpg" again with the same date and style gives the same name
        // rather than a doubled stamp.
        if (keepName && name.StartsWith(stamp, StringComparison.Ordinal))
            name = name[stamp.Length..].TrimStart(' ', '_', '-');
        // Example: "IMG_1.jpg" shot 2024-05-01 14:30:22, default style, keepName true gives
        // "2024-05-01_143022_IMG_1.jpg". If nothing is left after the strip, the name is the stamp
        // alone.
        var basePart = keepName && name.Length > 0
            ? stamp + (style == DateNameStyle.DashSpace ? " " : "_") + name
            : stamp;
        return basePart + Path.GetExtension(source);
    }

    /// <summary>Plant die Umbenennung. Bestehende Dateien unter dem Zielnamen werden nicht überschrieben – das bleibt ein Konflikt.</summary>
    public static List<RenameItem> PlanRename(IReadOnlyList<string> files, DateNameStyle style, bool keepName,
        Func<string, DateTime?>? takenOf = null, Func<string, bool>? exists = null)
    {
        takenOf ??= Taken;
        exists ??= File.Exists;
        // Full paths of the batch itself, so a target held by one of these files is not treated as
        // an existing foreign file; comparison ignores case.
        var selfPaths = new HashSet<string>(files.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        // Each date is looked up once here and reused for both passes below.
        var planned = files.Select(f => (file: f, taken: takenOf(f))).ToList();

        // Ziele, die mehrfach vorkommen, gelten für alle betroffenen Dateien als Konflikt
        var shared = planned.Where(p => p.taken is not null)
                            .Select(p => (p.file, target: Path.GetFullPath(Path.Combine(Path.GetDirectoryName(p.file)!,
                                           NewName(p.file, p.taken!.Value, style, keepName)))))
                            .GroupBy(p => p.target, StringComparer.OrdinalIgnoreCase)
                            .Where(g => g.Count() > 1)
                            .Select(g => g.Key)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Checks run in order: no date, same name, shared target, occupied target. A file that
        // already has its new name counts as Unchanged even if another file also maps to that
        // name; only the others get the clash.
        var result = new List<RenameItem>();
        foreach (var (file, takenDate) in planned)
        {
            if (takenDate is null)
            {
                // Invalid items keep the current file name and use the given path, not a full
                // path, as their target.
                result.Add(new RenameItem(file, Path.GetFileName(file), file, RenameStatus.Invalid, L.T("Kein Aufnahmedatum")));
                continue;
            }
            var newName = NewName(file, takenDate.Value, style, keepName);
            var target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, newName));

            // This test is ordinal, so a change only in letter case counts as a rename; its target
            // is its own path and is therefore not reported as an existing file.
            result.Add(BatchRename.Classify(file, newName, target, shared, selfPaths, exists));
        }
        return result;
    }

    /// <summary>Setzt Änderungsdatum (und optional Erstellungsdatum) auf das Aufnahmedatum.</summary>
    public static bool SetFileDateToTaken(string path, bool alsoCreated)
    {
        // Returns false, leaving the file as it is, when the format is unsupported or no shot time
        // is found.
        if (Taken(path) is not { } d) return false;
        File.SetLastWriteTime(path, d);
        if (alsoCreated) File.SetCreationTime(path, d);
        return true;
    }

    /// <summary>
    /// Verschiebt alle EXIF-Zeitangaben einer JPEG-Datei im Speicher um <paramref name="delta"/>.
    /// Die Länge der EXIF-Felder (19 Zeichen) bleibt unverändert; nur IFD0 und der EXIF-Block werden bearbeitet.
    /// </summary>
    public static byte[]? ShiftExifDates(byte[] jpeg, TimeSpan delta)
    {
        // All edits go to this copy, so the caller's array never changes; null is returned when
        // there is no Exif block or no date could be shifted.
        var data = (byte[])jpeg.Clone();
        var tiff = FindExifTiff(data);
        if (tiff < 0) return null;
        var view = TiffView.Open(data, tiff);
        if (view is null) return null;

        var changed = 0;
        foreach (var e in view.ReadIfd(view.Ifd0, out _))
        {
            if (DateTagsIfd0.Contains(e.Tag)) changed += ShiftEntry(data, e, delta);
            // Only the Exif directory reached from this IFD0 pointer is visited, and only the date
            // tags in the two lists are changed.
            if (e.Tag == 0x8769 && view.UInt(e, 0) is { } exif)     // ExifIFD
                foreach (var e2 in view.ReadIfd((int)exif, out _))
                    if (DateTagsExif.Contains(e2.Tag)) changed += ShiftEntry(data, e2, delta);
        }
        return changed > 0 ? data : null;
    }

    private static readonly ushort[] DateTagsIfd0 = [0x0132];
    private static readonly ushort[] DateTagsExif = [0x9003, 0x9004];

    /// <summary>Liest ein ASCII-Feld "YYYY:MM:DD HH:MM:SS" (19 Zeichen) und schreibt die verschobene Zeit in dieselben 19 Bytes.</summary>
    private static int ShiftEntry(byte[] data, TiffEntry e, TimeSpan delta)
    {
        // Only the first 19 characters are read and rewritten; longer fields keep their extra
        // bytes.
        if (e.Type != 2 || e.Count < 19) return 0;                       // ASCII, mindestens 19 Zeichen
        var s = System.Text.Encoding.ASCII.GetString(data, e.ValueOffset, 19);
        if (!DateTime.TryParseExact(s, "yyyy:MM:dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t))
            return 0;
        DateTime shifted;
        // DateTime addition throws when the sum leaves its range; such a field is left as it is
        // and not counted.
        try { shifted = t + delta; } catch (ArgumentOutOfRangeException) { return 0; }
        if (shifted.Year is < 1 or > 9999) return 0;
        // Writing exactly 19 bytes keeps the field length, so no offsets in the TIFF structure
        // move. Example: "2024:05:01 14:30:22" shifted by +2 h becomes "2024:05:01 16:30:22".
        System.Text.Encoding.ASCII.GetBytes(shifted.ToString("yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                                            0, 19, data, e.ValueOffset);
        return 1;
    }

    /// <summary>Liefert die Position des TIFF-Headers im EXIF-Segment einer JPEG-Datei, sonst -1.</summary>
    private static int FindExifTiff(byte[] d)
    {
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return -1;
        int p = 2;
        while (p + 4 <= d.Length)
        {
            if (d[p] != 0xFF) return -1;
            var marker = d[p + 1];
            // A repeated 0xFF is a fill byte; moving one byte on keeps the 0xFF marker prefix
            // aligned.
            if (marker == 0xFF) { p++; continue; }
            if (marker is (>= 0xD0 and <= 0xD8) or 0x01) { p += 2; continue; }   // Marker ohne Länge / Stand-alone
            if (marker is 0xD9 or 0xDA) return -1;                              // EOI / SOS: kein EXIF gefunden
            // The big-endian length counts its own two bytes but not the marker, so the next
            // segment starts at p + 2 + len.
            int len = ((d[p + 2] << 8) | d[p + 3]);
            if (len < 2 || p + 2 + len > d.Length) return -1;
            // The six bytes "Exif\0\0" sit at p+4 to p+9, so the TIFF header begins at p+10; len
            // >= 16 ensures the segment is long enough.
            if (marker == 0xE1 && len >= 16 && d[p + 4] == 0x45 && d[p + 5] == 0x78 &&
                d[p + 6] == 0x69 && d[p + 7] == 0x66 && d[p + 8] == 0x00)
                return p + 10;                                                  // "Exif\0\0" gefunden, danach TIFF-Header
            p += 2 + len;
        }
        return -1;
    }

    /// <summary>Schreibt die verschobenen EXIF-Zeiten zurück in die Datei.</summary>
    /// <exception cref="NotSupportedException">Die Datei ist kein JPEG.</exception>
    public static bool ShiftFile(string path, TimeSpan delta, bool shiftFileDate)
    {
        if (!JpegLossless.IsJpeg(path))
            throw new NotSupportedException(L.T("Zeitangaben können nur in JPEG-Dateien verschoben werden."));
        var result = ShiftExifDates(File.ReadAllBytes(path), delta);
        if (result is null) return false;
        // Time stamps are saved before writing, because replacing the file would otherwise change
        // them.
        var modified = File.GetLastWriteTime(path);
        var created = File.GetCreationTime(path);
        var tmp = path + ".sollavo-tmp";
        File.WriteAllBytes(tmp, result);
        // Writing to a temporary file first leaves the original untouched if writing fails; if the
        // move fails, the temporary file is removed and the error is passed on.
        try { File.Move(tmp, path, overwrite: true); }
        catch { try { File.Delete(tmp); } catch { } throw; }
        try
        {
            File.SetCreationTime(path, created);
            // With shiftFileDate the modification time moves by the same delta as the Exif dates.
            // Errors while restoring the times are ignored, since the file content has already
            // been replaced.
            File.SetLastWriteTime(path, shiftFileDate ? modified + delta : modified);
        }
        catch { }
        return true;
    }
}
