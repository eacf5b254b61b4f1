/*
 * The date tools, the photo import and the metadata store, on files in a temp folder.
 */
using GalleRex.Core.Files;

namespace GalleRex.Core.Tests;

public class FileToolsTests
{
    /// <summary>
    /// The capture time shared by the cases below: 2024-05-01 14:30:22.
    /// </summary>
    private static readonly DateTime Shot = new(2024, 5, 1, 14, 30, 22);

    [Fact]
    public void PlanRenameMarksMissingDatesSharedTargetsAndOccupiedNames()
    {
        var dir = TestFiles.Dir();
        string[] files = ["IMG_1.jpg", "2024-05-01_143022_a.jpg", "a.jpg", "none.jpg", "e.jpg"];
        var paths = files.Select(f => Path.Combine(dir, f)).ToList();
        var occupied = Path.Combine(dir, "2024-05-01_143022_e.jpg");
        // With keepName, each new name is the date prefix plus the old name. none.jpg gets no
        // date, and only the occupied path reports as existing.
        var plan = DateTools.PlanRename(paths, DateNameStyle.DashUnderscore, keepName: true,
            p => p.EndsWith("none.jpg") ? null : Shot, p => p == occupied);
        // IMG_1 renames fine. The second file already has its target name. a.jpg would take that
        // same name, so it conflicts. none.jpg has no date. e.jpg's target is occupied.
        Assert.Equal([RenameStatus.Ok, RenameStatus.Unchanged, RenameStatus.Conflict, RenameStatus.Invalid, RenameStatus.Conflict],
            plan.Select(i => i.Status));
        Assert.Equal("2024-05-01_143022_IMG_1.jpg", plan[0].NewName);
    }

    [Fact]
    public void ShiftFileMovesTheExifDatesAndSetFileDateFollowsThem()
    {
        var dir = TestFiles.Dir();
        var path = TestFiles.Write(dir, "a.jpg", TestFiles.Jpeg(16, 16, TestFiles.ExifTiff(1, Shot)));
        // Shifting by two hours rewrites the EXIF date to 16:30:22. The file date stays as it was
        // here.
        Assert.True(DateTools.ShiftFile(path, TimeSpan.FromHours(2), shiftFileDate: false));
        Assert.Equal(Shot.AddHours(2), DateTools.Taken(path));
        // The last write time is then set from the shifted EXIF date.
        Assert.True(DateTools.SetFileDateToTaken(path, alsoCreated: false));
        Assert.Equal(Shot.AddHours(2), File.GetLastWriteTime(path));

        // A JPEG without EXIF and a non-image return false, while a PNG is refused outright.
        Assert.False(DateTools.ShiftFile(TestFiles.Write(dir, "plain.jpg", TestFiles.Jpeg(8, 8)), TimeSpan.FromHours(1), false));
        Assert.False(DateTools.SetFileDateToTaken(TestFiles.Write(dir, "b.txt", [1]), false));
        Assert.Throws<NotSupportedException>(() => DateTools.ShiftFile(TestFiles.Write(dir, "c.png", TestFiles.Png(2, 2)), TimeSpan.Zero, false));
    }

    [Fact]
    public void ImportCopiesIntoDayFoldersAndSkipsWhatIsAlreadyThere()
    {
        var src = TestFiles.Dir();
        var dst = TestFiles.Dir();
        var a = TestFiles.Write(src, "a.jpg", TestFiles.Jpeg(8, 8, TestFiles.ExifTiff(1, Shot)));
        var b = TestFiles.Write(src, "sub/b.png", TestFiles.Png(2, 2));
        File.SetLastWriteTime(b, new DateTime(2023, 1, 2, 3, 4, 5));
        // A non-image file and a file in a dot folder are both left out of the scan.
        TestFiles.Write(src, "notes.txt", [1]);
        TestFiles.Write(src, ".hidden/c.jpg", TestFiles.Jpeg(8, 8));

        var files = PhotoImporter.Scan(src, videos: false);
        // Only a and b are found, including b from a subfolder, in this order.
        Assert.Equal([a, b], files);
        var options = new ImportOptions(dst);
        // Default folders are year/day. a is placed by its EXIF date; b has none, so it falls back
        // to its write time, 2023-01-02.
        var plan = PhotoImporter.Plan(PhotoImporter.Describe(files), options, PhotoImporter.ExistingOnDisk);
        PhotoImporter.Run(plan);
        Assert.All(plan, i => Assert.Equal(ImportStatus.Done, i.Status));
        Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(dst, "2024", "2024-05-01", "a.jpg")));
        Assert.True(File.Exists(Path.Combine(dst, "2023", "2023-01-02", "b.png")));

        // A second plan over the same files finds every destination already present.
        var again = PhotoImporter.Plan(PhotoImporter.Describe(files), options, PhotoImporter.ExistingOnDisk);
        Assert.All(again, i => Assert.Equal(ImportStatus.AlreadyThere, i.Status));
    }

    [Fact]
    public void PlanNumbersClashesAndSkipsOnlyTheSameFile()
    {
        var t = new DateTime(2024, 5, 1, 10, 0, 0);
        var target = Path.Combine(TestFiles.Dir(), "lib");
        // Month layout places files under <target>/2024/2024-05/.
        string At(string n) => Path.Combine(target, "2024", "2024-05", n);
        var existing = new Dictionary<string, ExistingFile> { [At("same.jpg")] = new(10, t), [At("other.jpg")] = new(99, t),
            [At("y.jpg")] = new(99, t), [At("y (2).jpg")] = new(10, t) };
        // The two x.jpg sources clash, so the second becomes "x (2).jpg". same.jpg matches the
        // existing size 10 despite the one-second difference in its last field. other.jpg differs
        // in size (99), so it gets "other (2).jpg". y.jpg differs from y.jpg (99) but matches "y
        // (2).jpg" (10).
        var plan = PhotoImporter.Plan(
            [("/card/1/x.jpg", t, true, 10L, t), ("/card/2/x.jpg", t, true, 10L, t),
             ("/card/same.jpg", t, true, 10L, t.AddSeconds(1)), ("/card/other.jpg", t, true, 10L, t), ("/card/y.jpg", t, true, 10L, t)],
            new ImportOptions(target, ImportFolders.Month), p => existing.TryGetValue(p, out var e) ? e : null);
        // y.jpg was stored as «y (2).jpg» by an earlier import, next to another y.jpg.
        Assert.Equal([At("x.jpg"), At("x (2).jpg"), At("same.jpg"), At("other (2).jpg"), At("y (2).jpg")], plan.Select(i => i.Destination));
        Assert.Equal([ImportStatus.Planned, ImportStatus.Planned, ImportStatus.AlreadyThere, ImportStatus.Planned, ImportStatus.AlreadyThere],
            plan.Select(i => i.Status));
    }

    [Fact]
    public void MetadataStoreKeepsStateThroughSaveAndFollowsMoveCopyRemove()
    {
        var dir = TestFiles.Dir();
        var file = Path.Combine(dir, "data", "metadata.json");
        string a = Path.Combine(dir, "a.jpg"), b = Path.Combine(dir, "b.jpg"), c = Path.Combine(dir, "c.jpg");
        var s = new MetadataStore(file);
        // A rating of 7 is stored as 5. The keywords are trimmed, case-insensitive duplicates and
        // empties are dropped, and the rest are sorted, giving "Alpen" and "Rom".
        s.SetRating(a, 7); s.SetMarked(a, true); s.SetLabel(a, ColorLabel.Green); s.SetKeywords(a, [" Rom", "rom", "", "Alpen"]);
        // Setting the rating back to 0 leaves b with no data, so Save writes no entry for it.
        s.SetRating(b, 3); s.SetRating(b, 0);                 // empty again: dropped
        s.Save();
        Assert.DoesNotContain("b.jpg", File.ReadAllText(file));

        var r = new MetadataStore(file);
        var m = r.Get(a);
        Assert.Equal((5, true, ColorLabel.Green), (m.Rating, m.Marked, m.Label));
        Assert.Equal(["Alpen", "Rom"], m.Keywords);
        // Copy gives c a copy of a's data, and Move carries a's data to b and clears a. Rating c
        // afterwards leaves b at 5.
        r.Copy(a, c);
        r.Move(a, b);
        r.SetRating(c, 1);
        Assert.Equal((true, 5, 1), (r.Get(a).IsEmpty, r.Get(b).Rating, r.Get(c).Rating));
        r.Remove(c);
        Assert.True(r.Get(c).IsEmpty);

        File.WriteAllText(file, "{ kaputt");
        // A corrupt file loads as an empty store instead of throwing.
        Assert.True(new MetadataStore(file).Get(b).IsEmpty);

        // A save that fails keeps the changes for the next one.
        var blocked = Path.Combine(dir, "blocked");
        // A plain file named "blocked" sits where the store's folder must go, so Save throws.
        File.WriteAllText(blocked, "");                         // a file where the folder belongs
        var t = new MetadataStore(Path.Combine(blocked, "metadata.json"));
        t.SetRating(a, 2);
        Assert.ThrowsAny<IOException>(t.Save);
        File.Delete(blocked);
        // The pending rating survived the failed save, so once the file is gone this save writes
        // it.
        t.Save();
        Assert.Equal(2, new MetadataStore(Path.Combine(blocked, "metadata.json")).Get(a).Rating);
    }
}
