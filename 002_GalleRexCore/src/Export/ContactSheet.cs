/*
 * Lays out contact-sheet pages as an equal grid of cells measured in 1/96-inch points, with each
 * page split into margins, a header band, the grid and a footer band. Cells produces the
 * positioned grid for one page, and every page reuses that grid. PerPage and PageCount spread an
 * image list over pages, Fit scales an image into a cell's image area, and LoadEdge turns that
 * area into the pixel edge used to render thumbnails.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalleRex.Core.Export;

/// <summary>Page layout of the contact sheet in units of 1/96 inch (an A4 page is 793.7 × 1122.5).</summary>
public sealed record ContactSheetOptions
{
    public int Columns { get; init; } = 4;
    public int Rows { get; init; } = 5;
    public double PageWidth { get; init; } = ContactSheet.A4Width;
    public double PageHeight { get; init; } = ContactSheet.A4Height;
    public double Margin { get; init; } = 40;
    public double Gap { get; init; } = 10;
    public double LineHeight { get; init; } = 12;
    public int CaptionLines { get; init; } = 1;
    public double HeaderHeight { get; init; } = 24;
    public double FooterHeight { get; init; } = 16;
}

/// <summary>Cell of a sheet: image area X/Y points from the top-left corner of the page; <see cref="Height"/> is the total height incl. caption.</summary>
public readonly record struct SheetCell(double X, double Y, double Width, double Height, double ImageHeight);

/// <summary>Layout computation for contact sheets. Points are converted to pixels via the <b>edge length</b> (long edge of a rendered cell image, see <see cref="LoadEdge"/>)
/// — so defaults and reuse do not have to encode any fixed output dpi.</summary>
public static class ContactSheet
{
    /// <summary>A4 portrait at 96 px/inch (210 × 297 mm), in points.</summary>
    public const double A4Width = 793.7007874015749;
    public const double A4Height = 1122.5196850393702;

    /// <summary>
    /// Columns and rows below 1 count as 1, so a page always holds at least one image and PageCount
    /// never divides by zero.
    /// </summary>
    public static int PerPage(ContactSheetOptions o) => System.Math.Max(1, o.Columns) * System.Math.Max(1, o.Rows);

    /// <summary>
    /// Ceiling division: with the default 4×5 grid, 21 images give (21 + 19) / 20 = 2 pages, and
    /// zero or negative counts give 0.
    /// </summary>
    public static int PageCount(int images, ContactSheetOptions o)
        => images <= 0 ? 0 : (images + PerPage(o) - 1) / PerPage(o);

    /// <summary>Equal cell grid in top-to-bottom reading order (left to right per row).</summary>
    public static List<SheetCell> Cells(ContactSheetOptions o)
    {
        int cols = System.Math.Max(1, o.Columns), rows = System.Math.Max(1, o.Rows);
        double top = o.Margin + o.HeaderHeight;
        double innerW = o.PageWidth - 2 * o.Margin;
        // Height left for the grid after both margins and the header and footer bands; with
        // defaults it is 1122.52 − 80 − 24 − 16 = 1002.52.
        double innerH = o.PageHeight - 2 * o.Margin - o.HeaderHeight - o.FooterHeight;
        // Gaps sit only between cells. Defaults give (713.70 − 30) / 4 ≈ 170.93 wide and (1002.52
        // − 40) / 5 ≈ 192.50 high, floored at 1 when margins and gaps use up the page.
        double cellW = System.Math.Max(1, (innerW - (cols - 1) * o.Gap) / cols);
        double cellH = System.Math.Max(1, (innerH - (rows - 1) * o.Gap) / rows);
        double captionH = o.LineHeight * System.Math.Max(0, o.CaptionLines);
        // Caption lines take the bottom of the cell plus 3 points of spacing, but only when there
        // is a caption; defaults leave 192.50 − 12 − 3 = 177.50 for the image.
        double imageH = System.Math.Max(1, cellH - captionH - (captionH > 0 ? 3 : 0));
        var cells = new List<SheetCell>(cols * rows);
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                cells.Add(new(o.Margin + c * (cellW + o.Gap), top + r * (cellH + o.Gap), cellW, cellH, imageH));
        return cells;
    }

    /// <summary>Size of an image fitted into the box while keeping its aspect.</summary>
    public static (double W, double H) Fit(int imageWidth, int imageHeight, double boxWidth, double boxHeight)
    {
        if (imageWidth <= 0 || imageHeight <= 0) return (boxWidth, boxHeight);
        // The smaller scale keeps both sides inside the box: 4000×3000 in 170.93×177.50 scales by
        // about 0.0427 to roughly 170.93×128.2. A missing size returns the box itself.
        double s = System.Math.Min(boxWidth / imageWidth, boxHeight / imageHeight);
        return (imageWidth * s, imageHeight * s);
    }

    /// <summary>Longest side (px) of a cell's image area at the given dpi, clamped to 64–2400.</summary>
    public static int LoadEdge(ContactSheetOptions o, int dpi = 200)
    {
        // All cells are equal and Cells always yields at least one, so the first stands for all;
        // defaults at 200 dpi give ceil(177.50 / 96 × 200) = 370 px.
        var c = Cells(o)[0];
        return (int)System.Math.Clamp(System.Math.Ceiling(System.Math.Max(c.Width, c.ImageHeight) / 96d * dpi), 64, 2400);
    }
}
