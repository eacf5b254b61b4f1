/*
 * Export profiles and their store and checker, the export engine with a file-size limit, file
 * conversion and the contact-sheet layout.
 */
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using GalleRex.Core.Imaging;
using SkiaSharp;

namespace GalleRex.Core.Tests;

public class ExportTests
{
    /// <summary>Random pixels, so that encoded sizes are large and follow quality and size.</summary>
    private static SKBitmap Noise(int w, int h)
    {
        // The fixed seed makes every run produce the same pixels, so encoded sizes repeat.
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        var rnd = new Random(1);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                bmp.SetPixel(x, y, new SKColor((byte)rnd.Next(256), (byte)rnd.Next(256), (byte)rnd.Next(256)));
        return bmp;
    }

    [Fact]
    public void ProfilesGetTheirOwnIdsAndKeepThemThroughSaveAndLoad()
    {
        var profiles = ProfileStore.SampleProfiles();
        profiles.Add(new ExportProfile { Name = "Neu" });
        var ids = profiles.Select(p => p.Id).ToList();
        // Each sample profile and the newly added one must have an id that is neither empty nor
        // shared.
        Assert.DoesNotContain(Guid.Empty, ids);
        Assert.Equal(ids.Count, ids.Distinct().Count());

        // The "sub" folder does not exist yet, so Save has to create it.
        var store = new ProfileStore(Path.Combine(TestFiles.Dir(), "sub", "profiles.json"));
        store.Save(profiles);
        var loaded = store.Load();
        Assert.Equal(ids, loaded.Select(p => p.Id));
        // The third sample profile's first variant: lossy WebP, at most 1600 wide, at most 250 KB,
        // and no fixed width.
        var web = loaded[2].Variants[0];
        Assert.Equal((OutputFormat.WebpLossy, 1600, 250, (int?)null), (web.Format, web.MaxWidth, web.MaxFileSizeKB, web.Width));
    }

    [Fact]
    public void MissingOrCorruptProfileFileGivesAnEmptyListAndKeepsTheBrokenOne()
    {
        var dir = TestFiles.Dir();
        var missing = Path.Combine(dir, "new", "profiles.json");
        Assert.Empty(new ProfileStore(missing).Load());
        // Loading a missing file yields an empty list and leaves the file created.
        Assert.True(File.Exists(missing));

        var file = TestFiles.Write(dir, "profiles.json", "{ kaputt"u8.ToArray());
        Assert.Empty(new ProfileStore(file).Load());
        // The unreadable content is kept beside the file as ".defekt", and the file itself is
        // reset to an empty array.
        Assert.Equal("{ kaputt", File.ReadAllText(file + ".defekt"));
        Assert.Equal("[]", File.ReadAllText(file));
    }

    [Fact]
    public void CheckReportsEachKindOfDeviation()
    {
        var samples = ProfileStore.SampleProfiles();
        var banner = samples[1].Variants[0];                  // PNG 1200 x 300
        var web = samples[2].Variants[0];                     // WebP, max. 1600 wide, 250 KB
        var square = new ExportVariant { Format = OutputFormat.Png, AspectRatio = "1:1" };
        // Reduces the checker's findings to their kinds, in the order the checker reports them.
        DeviationKind[] Kinds(ImageHeader h, ExportVariant v) => ProfileChecker.Check(h, v).Select(d => d.Kind).ToArray();

        Assert.Empty(Kinds(new ImageHeader(1200, 300, "PNG", 1000), banner));
        // Against a 1200x300 PNG, a 1200x310 JPEG deviates in format, in ratio (about 3.87 instead
        // of 4) and in size, reported in that order.
        Assert.Equal([DeviationKind.Format, DeviationKind.AspectRatio, DeviationKind.Dimensions],
            Kinds(new ImageHeader(1200, 310, "JPEG", 1000), banner));
        // A width of 1700 exceeds the 1600 limit, and 300_000 bytes exceed the 250 KB limit.
        Assert.Equal([DeviationKind.Dimensions, DeviationKind.FileSize], Kinds(new ImageHeader(1700, 100, "WebP", 300_000), web));
        Assert.Empty(Kinds(new ImageHeader(1000, 995, "PNG", 1), square));  // within 1 %
        Assert.Equal([DeviationKind.AspectRatio], Kinds(new ImageHeader(100, 90, "PNG", 1), square));
        // A file that does not exist yields exactly one finding, of kind Unreadable.
        Assert.Equal(DeviationKind.Unreadable, Assert.Single(ProfileChecker.CheckFile(Path.Combine(TestFiles.Dir(), "none.png"), square)).Kind);
    }

    [Fact]
    public void RenderWithAProfileVariantGivesAFileThatPassesTheCheck()
    {
        var banner = ProfileStore.SampleProfiles()[1].Variants[0];
        using var src = TestFiles.Picture(400, 200);
        var r = ExportEngine.Render(src, banner);
        // A 400x200 source is cut to a centred 4:1 band, 400x100 from y 50 to 150. That band is
        // then scaled up three times to 1200x300.
        Assert.Equal(new SKRectI(0, 50, 400, 150), r.Crop);  // centred 4:1
        Assert.Equal((1200, 300, true), (r.Width, r.Height, r.Upscaled));
        var path = TestFiles.Write(TestFiles.Dir(), "a" + banner.FileSuffix + r.Extension, r.Data);
        Assert.Empty(ProfileChecker.CheckFile(path, banner));
    }

    [Fact]
    public void RenderLowersQualityToMeetTheFileSizeLimit()
    {
        using var src = Noise(300, 200);
        var v = new ExportVariant { Format = OutputFormat.Jpeg, AspectRatio = "1:1", MaxWidth = 150, Quality = 60 };
        // The 1:1 crop and the 150 width limit give 150x150. The size at quality 60 sets the bar.
        long at60 = ExportEngine.Render(src, v).Data.Length;
        v.Quality = 90;
        // The limit is one KB above the quality-60 size (for example 12_345 bytes gives 13 KB).
        // Starting from 90, the engine must lower quality but need not go below 60, and it does
        // not have to shrink the image.
        v.MaxFileSizeKB = (int)(at60 / 1000) + 1;
        var r = ExportEngine.Render(src, v);
        Assert.Equal((150, 150, false), (r.Width, r.Height, r.DownscaledToMeetSize));
        Assert.True(r.SizeTargetMet);
        Assert.InRange(r.QualityUsed!.Value, 60, 89);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LosslessOverTheLimitIsShrunkOnlyWhenAllowed(bool allow)
    {
        using var src = Noise(200, 200);
        // Random PNG pixels barely compress, so 200x200 is far over 30 KB. Lossless output has no
        // quality to lower, so only a downscale can meet the limit.
        var v = new ExportVariant { Format = OutputFormat.Png, MaxFileSizeKB = 30, AllowDownscaleToMeetSize = allow };
        var r = ExportEngine.Render(src, v);
        Assert.Equal(allow, r.SizeTargetMet);
        Assert.Equal(allow, r.DownscaledToMeetSize);
        Assert.Equal(allow, r.Width < 200);
        // When downscaling is not allowed, the result suggests a smaller size instead of applying
        // it.
        Assert.Equal(!allow, r.SuggestedSize is { Width: > 0 and < 200 });
    }

    [Theory]
    [InlineData(ConvertFormat.Jpeg, "a.jpg", SKEncodedImageFormat.Jpeg)]
    [InlineData(ConvertFormat.Webp, "a.webp", SKEncodedImageFormat.Webp)]
    [InlineData(ConvertFormat.Png, "a (2).png", SKEncodedImageFormat.Png)]  // never onto the source
    public void ConvertFileWritesTheTargetFormat(ConvertFormat f, string name, SKEncodedImageFormat encoded)
    {
        var dir = TestFiles.Dir();
        var src = TestFiles.Write(dir, "a.png", TestFiles.Png(8, 8));
        // MaxEdge 4 halves the 8x8 source. A PNG target would land on a.png itself, so it becomes
        // "a (2).png" even under Skip.
        var r = ImageConverter.ConvertFile(src, new ConvertOptions { Format = f, Conflict = ConvertConflict.Skip, MaxEdge = 4 });
        Assert.Equal((FileOpStatus.Done, Path.Combine(dir, name), null), (r.Status, r.Target, r.Message));
        using var codec = SKCodec.Create(r.Target);
        Assert.Equal((encoded, 4, 4), (codec.EncodedFormat, codec.Info.Width, codec.Info.Height));
    }

    [Fact]
    public void ConvertFileSkipsOrRenamesAnExistingTarget()
    {
        var dir = TestFiles.Dir();
        var src = TestFiles.Write(dir, "a.png", TestFiles.Png(4, 4));
        var o = new ConvertOptions { Format = ConvertFormat.Jpeg, TargetFolder = Path.Combine(dir, "out") };
        // The first run writes out/a.jpg. Skip then leaves it alone, NewName writes "a (2).jpg",
        // and a missing source fails.
        Assert.Equal(FileOpStatus.Done, ImageConverter.ConvertFile(src, o).Status);
        o.Conflict = ConvertConflict.Skip;
        Assert.Equal(FileOpStatus.Skipped, ImageConverter.ConvertFile(src, o).Status);
        o.Conflict = ConvertConflict.NewName;
        Assert.Equal(Path.Combine(dir, "out", "a (2).jpg"), ImageConverter.ConvertFile(src, o).Target);
        Assert.Equal(FileOpStatus.Failed, ImageConverter.ConvertFile(Path.Combine(dir, "none.png"), o).Status);
    }

    [Fact]
    public void ContactSheetLaysOutAnEqualGrid()
    {
        var o = new ContactSheetOptions();
        var cells = ContactSheet.Cells(o);
        // Default options give 20 cells per page, so 21 images need 2 pages and 0 images need 0
        // pages.
        Assert.Equal((20, 2, 0), (cells.Count, ContactSheet.PageCount(21, o), ContactSheet.PageCount(0, o)));
        Assert.Equal((40, 64), (cells[0].X, cells[0].Y));
        // Cells 0 and 3 share a row and cell 4 sits under cell 0, so rows hold four cells. The
        // last column ends 40 from the right edge, matching the left margin of 40.
        Assert.Equal(cells[0].Y, cells[3].Y);
        Assert.Equal(cells[0].X, cells[4].X);
        Assert.Equal(ContactSheet.A4Width - 40, cells[3].X + cells[3].Width, 6);
        // Inside each cell, the image area is 15 shorter than the cell.
        Assert.Equal(cells[0].Height - 15, cells[0].ImageHeight, 6);
        Assert.Equal(370, ContactSheet.LoadEdge(o));
        var (w, h) = ContactSheet.Fit(4000, 3000, 200, 200);
        // 4000x3000 fitted into 200x200 keeps 4:3, giving 200x150.
        Assert.Equal((200, 150), (w, h));
    }
}
