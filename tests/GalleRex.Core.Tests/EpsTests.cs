using GalleRex.Core.Imaging;
using SkiaSharp;

namespace GalleRex.Core.Tests;

public class EpsTests
{
    /// <summary>Writes an EPS with the given box and body and loads it; 100 x 50 pt renders at 1024 x 512.</summary>
    static SKBitmap Load(string body, string box = "0 0 100 50")
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.eps");
        File.WriteAllText(path, $"%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: {box}\n{body}\nshowpage\n%%EOF\n");
        return ImageLoader.Load(path);
    }

    /// <summary>The pixel at a point given in the box's own coordinates (10.24 px per pt).</summary>
    static SKColor At(SKBitmap b, double x, double y) => b.GetPixel((int)(x * 10.24), b.Height - 1 - (int)(y * 10.24));

    [Fact]
    public void DrawsFilledBoxAndStrokedLineFromVectors()
    {
        // The box starts at 100 100, so its lower-left corner must land on the bitmap's bottom-left.
        using var bmp = Load("""
            1 0 0 setrgbcolor newpath 110 110 moveto 140 110 lineto 140 140 lineto 110 140 lineto closepath fill
            0 0 1 setrgbcolor 4 setlinewidth newpath 160 125 moveto 190 125 lineto stroke
            """, "100 100 200 150");
        Assert.Equal((1024, 512), (bmp.Width, bmp.Height));
        Assert.Equal(SKColors.Red, At(bmp, 25, 25));
        Assert.Equal(SKColors.White, At(bmp, 25, 45));
        Assert.Equal(SKColors.Blue, At(bmp, 75, 25));
        Assert.Equal(SKColors.White, At(bmp, 75, 30));
    }

    [Fact]
    public void IllustratorFileWithAnEmptyPdfPageDrawsItsPrivateEps()
    {
        // The stream's /Length is an indirect object (12 0 R), so the stream runs up to endstream.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.ai");
        File.WriteAllText(path, "%PDF-1.5\n1 0 obj\n<< /AIPrivateData1 5 0 R >>\nendobj\n5 0 obj\n<< /Length 12 0 R >>stream\n" +
            "%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 0 0 100 50\n1 0 0 setrgbcolor 0 0 moveto 100 0 lineto 100 50 lineto fill\n%%EOF\n" +
            "endstream\nendobj\n%%EOF\n");
        using var bmp = ImageLoader.Load(path);
        Assert.Equal(SKColors.Red, At(bmp, 90, 10));
    }

    [Fact]
    public void UnsupportedOperatorWithoutPreviewFails() =>
        Assert.Throws<ImageLoadException>(() => Load("/Helvetica findfont 12 scalefont setfont 10 10 moveto (Hi) show"));

    [Theory]
    // full circle: centre inside, box corner outside
    [InlineData("newpath 50 25 20 0 360 arc fill", 50, 25, 33, 8)]
    // clockwise quarter from 90° to 0°: the upper-right pie only
    [InlineData("newpath 50 25 moveto 50 25 20 90 0 arcn closepath fill", 58, 33, 42, 33)]
    // the curve peaks at y 32.5
    [InlineData("newpath 10 10 moveto 10 40 90 40 90 10 curveto fill", 50, 30, 50, 36)]
    // the hole of an even-odd fill
    [InlineData("0 0 moveto 100 0 lineto 100 50 lineto 0 50 lineto closepath 25 10 moveto 75 10 lineto 75 40 lineto 25 40 lineto closepath eofill", 10, 25, 50, 25)]
    // clip holds until grestore, then the later fill is drawn
    [InlineData("gsave 0 0 moveto 50 0 lineto 50 50 lineto 0 50 lineto closepath clip newpath 0 0 moveto 100 0 lineto 100 50 lineto 0 50 lineto fill grestore 75 0 moveto 100 0 lineto 100 50 lineto 75 50 lineto fill", 90, 25, 60, 25)]
    // for includes its limit, and each stripe is 5 wide
    [InlineData("0 10 90 { 0 moveto 5 0 rlineto 0 50 rlineto -5 0 rlineto closepath fill } for", 92, 25, 97, 25)]
    // a defined procedure, repeat and an accumulating translate
    [InlineData("/box { 0 0 moveto 5 0 rlineto 0 50 rlineto -5 0 rlineto closepath fill } bind def 10 { box 10 0 translate } repeat", 92, 25, 97, 25)]
    // loop with exit, stack operators and a comparison
    [InlineData("0 { dup 100 ge { exit } if dup 0 moveto 5 0 rlineto 0 50 rlineto -5 0 rlineto fill 10 add } loop pop", 92, 25, 97, 25)]
    // gsave keeps the path, so it is stroked after the fill; 20 wide, half of it outside the square
    [InlineData("0 0 moveto 50 0 lineto 50 50 lineto closepath gsave 1 setgray fill grestore 20 setlinewidth stroke", 55, 20, 35, 15)]
    public void OperatorGroupsDrawWhereExpected(string body, double inX, double inY, double outX, double outY)
    {
        using var bmp = Load(body);
        Assert.Equal(SKColors.Black, At(bmp, inX, inY));
        Assert.Equal(SKColors.White, At(bmp, outX, outY));
    }
}
