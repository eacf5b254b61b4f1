/*
 * EXIF reading and the lossless JPEG turn and crop, on JPEGs encoded by SkiaSharp with an APP1
 * segment the test builds.
 */
using GalleRex.Core.Imaging;
using GalleRex.Core.Imaging.Metadata;

namespace GalleRex.Core.Tests;

public class JpegTests
{
    private static readonly DateTime Shot = new(2024, 5, 1, 14, 30, 22);

    [Fact]
    public void ExifReaderReadsTheApp1Block()
    {
        var path = TestFiles.Write(TestFiles.Dir(), "a.jpg", TestFiles.Jpeg(16, 16, TestFiles.ExifTiff(6, Shot)));
        var exif = ExifReader.Read(path)!;
        Assert.Equal(("Cam", 6, Shot, 200), (exif.Make, exif.Orientation, exif.Taken, exif.Iso));
        Assert.Equal(2.8, exif.FNumber!.Value, 6);
    }

    [Fact]
    public void TransformFileTurnsClockwiseWithoutLoss()
    {
        var path = TestFiles.Write(TestFiles.Dir(), "a.jpg", TestFiles.Jpeg(32, 16));
        JpegLossless.TransformFile(path, LosslessOp.RotateRight, allowTrim: false);
        using var bmp = ImageLoader.Load(path);
        Assert.Equal((16, 32), (bmp.Width, bmp.Height));
        Assert.True(TestFiles.IsRed(bmp.GetPixel(12, 16)));
        Assert.True(TestFiles.IsBlue(bmp.GetPixel(3, 16)));
    }

    [Fact]
    public void TransformRefusesToTrimPartialBlocksUnlessAllowed()
    {
        var jpeg = TestFiles.Jpeg(20, 20);
        Assert.Throws<InvalidOperationException>(() => JpegLossless.Transform(jpeg, LosslessOp.RotateRight, allowTrim: false));
        Assert.False(JpegLossless.Check(TestFiles.Write(TestFiles.Dir(), "a.jpg", jpeg), LosslessOp.RotateRight).Perfect);
    }

    [Fact]
    public void CropFileCutsOnBlockBoundariesAndKeepsAnExistingTarget()
    {
        var dir = TestFiles.Dir();
        var src = TestFiles.Write(dir, "a.jpg", TestFiles.Jpeg(32, 32));
        var target = Path.Combine(dir, "b.jpg");
        // Asked from row 20, the box starts on the block boundary at 16.
        var box = JpegLossless.CropFile(src, target, new PixelBox(0, 20, 32, 12));
        Assert.Equal(new PixelBox(0, 16, 32, 16), box);
        using (var bmp = ImageLoader.Load(target))
        {
            Assert.Equal((32, 16), (bmp.Width, bmp.Height));
            Assert.True(TestFiles.IsBlue(bmp.GetPixel(16, 8)));
        }
        Assert.Throws<IOException>(() => JpegLossless.CropFile(src, target, box));
    }
}
