using System.Text;
using System.Text.RegularExpressions;
using GalleRex.Core.Capture;
using GalleRex.Core.Files;
using SkiaSharp;

namespace GalleRex.Core.Tests;

public class JobsTests
{
    private static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    private static SKBitmap Solid(int w, int h, SKColor color)
    {
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        bmp.Erase(color);
        return bmp;
    }

    private static void WritePng(string path, SKBitmap bmp) =>
        File.WriteAllBytes(path, bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray());

    [Fact]
    public void RenameSwapsChainsResolvesConflictsAndCarriesMetadata()
    {
        var dir = TempDir();
        string P(string n) => Path.Combine(dir, n);
        foreach (var n in new[] { "1", "2", "3", "0" }) File.WriteAllText(P(n + ".png"), n);
        var store = new MetadataStore(P("meta.json"));
        store.SetRating(P("1.png"), 5);
        store.SetRating(P("2.png"), 2);
        store.SetRating(P("3.png"), 4);

        // "#" counts 2, 1, 0: 1 and 2 swap names, 3 wants the name of the foreign file 0.png.
        var files = new List<string> { P("1.png"), P("2.png"), P("3.png") };
        var plan = BatchRename.Plan(files, new RenameOptions { Pattern = "#", Start = 2, Step = -1 });
        Assert.Equal([RenameStatus.Ok, RenameStatus.Ok, RenameStatus.Conflict], plan.Select(p => p.Status));
        Assert.Equal(RenameStatus.Invalid, BatchRename.Plan(files, new RenameOptions { Pattern = "a:b" })[0].Status);

        var skipped = BatchRename.Execute(plan.Where(p => p.Status == RenameStatus.Conflict).ToList(), false, store);
        Assert.Equal(FileOpStatus.Skipped, skipped[0].Status);

        var results = BatchRename.Execute(plan, true, store);
        Assert.All(results, r => Assert.Equal(FileOpStatus.Done, r.Status));
        Assert.Equal(P("0 (2).png"), results[2].Target);
        Assert.Equal(("2", "1", "3", "0"), (File.ReadAllText(P("1.png")), File.ReadAllText(P("2.png")),
            File.ReadAllText(P("0 (2).png")), File.ReadAllText(P("0.png"))));
        Assert.Equal((2, 5, 4), (store.Get(P("1.png")).Rating, store.Get(P("2.png")).Rating, store.Get(P("0 (2).png")).Rating));
        Assert.Empty(Directory.GetFiles(dir, "*.rename-tmp"));
    }

    private static SKBitmap Scene(int w, int h, bool other)
    {
        var bmp = Solid(w, h, SKColors.White);
        using var c = new SKCanvas(bmp);
        c.Scale(w / 100f, h / 80f);
        using var paint = new SKPaint { Color = other ? SKColors.DarkGreen : SKColors.Navy, IsAntialias = true };
        if (other) { c.DrawRect(0, 40, 100, 40, paint); c.DrawCircle(75, 20, 15, paint); }
        else { c.DrawRect(0, 0, 40, 80, paint); c.DrawCircle(70, 55, 20, paint); }
        return bmp;
    }

    [Fact]
    public void DuplicatesFindIdenticalAndSimilarAndSuggestKeepingTheLargest()
    {
        var dir = TempDir();
        string P(string n) => Path.Combine(dir, n);
        using (var a = Scene(200, 160, false)) WritePng(P("a.png"), a);
        File.Copy(P("a.png"), P("b.png"));
        File.SetLastWriteTime(P("b.png"), DateTime.Now.AddDays(1));
        using (var small = Scene(100, 80, false)) WritePng(P("c.png"), small);
        using (var d = Scene(200, 160, true)) WritePng(P("d.png"), d);
        File.WriteAllText(P("notes.txt"), "x");

        var files = DuplicateFinder.CollectFiles(dir, false, default);
        Assert.Equal(4, files.Count);

        var identical = DuplicateFinder.Find(files, DuplicateMode.Identical, 12, null, default);
        Assert.Equal(["a.png", "b.png"], Assert.Single(identical).Files.Select(f => Path.GetFileName(f.Path)));

        var similar = Assert.Single(DuplicateFinder.Find(files, DuplicateMode.Similar, 12, null, default));
        Assert.Equal(["a.png", "b.png", "c.png"], similar.Files.Select(f => Path.GetFileName(f.Path)));
        Assert.Equal(200, similar.Files[0].Width);

        // a wins over its newer copy b and the smaller c.
        Assert.Equal(["b.png", "c.png"], DuplicateFinder.SuggestRemoval(similar).Select(f => Path.GetFileName(f.Path)));
    }

    [Fact]
    public void EffectsChangeSizeAndPixels()
    {
        using var src = Solid(200, 100, SKColors.Red);

        using (var b = ImageEffects.Border(src, 3, SKColors.Black))
            Assert.Equal((206, 106, SKColors.Black, SKColors.Red), (b.Width, b.Height, b.GetPixel(0, 0), b.GetPixel(3, 3)));

        using (var s = ImageEffects.Shadow(src, 6, 10))
        {
            Assert.Equal((226, 126), (s.Width, s.Height));
            Assert.Equal((0, SKColors.Red), (s.GetPixel(0, 0).Alpha, s.GetPixel(20, 20)));
            Assert.True(s.GetPixel(213, 60).Alpha > 0);   // shadow right of the picture
        }
        using (var s = ImageEffects.Shadow(src, 6, 10, null, SKColors.White))
            Assert.Equal(SKColors.White, s.GetPixel(0, 0));

        using (var r = ImageEffects.RoundCorners(src, 10))
            Assert.Equal((0, SKColors.Red), (r.GetPixel(0, 0).Alpha, r.GetPixel(100, 50)));

        using (var t = ImageEffects.TornEdges(src, EdgeSides.Bottom, 10, 1))
        {
            Assert.Equal((200, 100), (t.Width, t.Height));
            Assert.Contains(Enumerable.Range(0, 200), x => t.GetPixel(x, 99).Alpha == 0);
            Assert.All(Enumerable.Range(0, 200), x => Assert.Equal(255, t.GetPixel(x, 0).Alpha));
        }

        using (var c = ImageEffects.Caption(src, "Hallo Welt", true, 14))
        {
            Assert.Equal((200, 128, SKColors.Red), (c.Width, c.Height, c.GetPixel(0, 28)));
            Assert.Contains(Enumerable.Range(0, 200 * 28), i => c.GetPixel(i % 200, i / 200).Red < 128);
        }

        using (var w = ImageEffects.TextWatermark(src, "© 2026"))
            Assert.Contains(Enumerable.Range(100, 100), x => w.GetPixel(x, 85) != SKColors.Red);

        using (var mark = Solid(400, 400, SKColors.Blue))
        using (var w = ImageEffects.ImageWatermark(src, mark))
        {
            // The mark shrinks to 25 × 25 and sits 4 px from the lower right corner.
            var p = w.GetPixel(185, 85);
            Assert.True(p.Blue > 120 && p.Red < 120, p.ToString());
            Assert.Equal(SKColors.Red, w.GetPixel(160, 85));
        }

        using (var clip = ImageEffects.ClipToPolygon(src, [new(0, 0), new(200, 0), new(0, 100)]))
            Assert.Equal((SKColors.Red, 0), (clip.GetPixel(20, 20), clip.GetPixel(190, 90).Alpha));
    }

    [Theory]
    [InlineData(false, 34)]
    [InlineData(true, 44)]
    public void JoinPlacesPicturesWithGapAndAlignment(bool match, int width)
    {
        using var red = Solid(10, 10, SKColors.Red);
        using var blue = Solid(20, 20, SKColors.Blue);
        using var joined = ImageJoiner.Join([red, blue], JoinDirection.Horizontal, 4, SKColors.White, JoinAlign.Center, match);
        Assert.Equal((width, 20), (joined.Width, joined.Height));
        Assert.Equal(match ? SKColors.Red : SKColors.White, joined.GetPixel(5, 2));
        Assert.Equal(SKColors.Red, joined.GetPixel(5, 10));
        Assert.Equal(SKColors.Blue, joined.GetPixel(width - 2, 10));
    }

    [Fact]
    public void PdfHasOnePagePerPicture()
    {
        using var a = Solid(300, 200, SKColors.Red);
        using var b = Solid(100, 400, SKColors.Blue);
        using var c = Solid(2000, 100, SKColors.Green);
        var pdf = PdfWriter.Create([a, b, c], PdfPageSize.A4Auto, 88, 28f, "Test");
        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF", text);
        Assert.Equal(3, Regex.Count(text, @"/Type /Page\b"));
    }

    [Fact]
    public void SiblingFolderFollowsNaturalOrderAndSkipsFoldersWithoutPictures()
    {
        var root = TempDir();
        string D(string n) => Path.Combine(root, n);
        foreach (var n in new[] { "Tag 1", "Tag 2", "Tag 9", "Tag 10" }) Directory.CreateDirectory(D(n));
        foreach (var n in new[] { "Tag 1", "Tag 9", "Tag 10" }) File.WriteAllText(Path.Combine(D(n), "x.jpg"), "");
        File.WriteAllText(Path.Combine(D("Tag 2"), "x.txt"), "");

        Assert.Equal(D("Tag 9"), FolderNavigator.Sibling(D("Tag 1"), 1));
        Assert.Equal(D("Tag 10"), FolderNavigator.Sibling(D("Tag 9"), 1));
        Assert.Equal(D("Tag 1"), FolderNavigator.Sibling(D("Tag 9"), -1));
        Assert.Null(FolderNavigator.Sibling(D("Tag 10"), 1));
    }
}
