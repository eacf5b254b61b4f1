using GalleRex.Core.Imaging;
using SkiaSharp;

namespace GalleRex.Core.Tests;

public class ImagingTests
{
    [Fact]
    public void PngRoundTripsThroughImageLoader()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "a.png");
        using (var bmp = new SKBitmap(4, 3)) { bmp.Erase(SKColors.Red); File.WriteAllBytes(path, bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray()); }
        using var loaded = ImageLoader.Load(path);
        Assert.Equal((4, 3), (loaded.Width, loaded.Height));
        Assert.Equal(SKColorType.Bgra8888, loaded.ColorType);
        Assert.Equal(SKColors.Red, loaded.GetPixel(1, 1));
    }
}
