/*
 * Represents each pending edit as an immutable record that carries a localized label for display
 * and produces its result through ImageOps. The label is computed from the record's parameters
 * when it is constructed. Apply must return a new bitmap and leave its input unchanged.
 */
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;
using SkiaSharp;
using L = GalleRex.Core.Localization.L;

namespace GalleRex.Core.Editing
{
    /// <summary>Eine angewandte, aber noch nicht gespeicherte Änderung.</summary>
    public abstract record EditOp(string Label)
    {
        /// <summary>Erzeugt ein neues Bitmap; das Eingabebitmap wird nicht verändert.</summary>
        public abstract SKBitmap Apply(SKBitmap input);
    }

    /// <summary>
    /// The label is fixed from Clockwise at construction; as records, two RotateOps with the same
    /// direction compare equal.
    /// </summary>
    public sealed record RotateOp(bool Clockwise) : EditOp(Clockwise ? L.T("Drehen 90° rechts") : L.T("Drehen 90° links"))
    {
        public override SKBitmap Apply(SKBitmap input) => ImageOps.Rotate90(input, Clockwise);
    }

    public sealed record Rotate180Op() : EditOp(L.T("Drehen 180°"))
    {
        public override SKBitmap Apply(SKBitmap input) => ImageOps.Rotate180(input);
    }

    public sealed record FlipOp(bool Horizontal) : EditOp(Horizontal ? L.T("Horizontal spiegeln") : L.T("Vertikal spiegeln"))
    {
        /// <summary>
        /// True selects FlipHorizontal and false selects FlipVertical; there is no combined flip.
        /// </summary>
        public override SKBitmap Apply(SKBitmap input) => Horizontal ? ImageOps.FlipHorizontal(input) : ImageOps.FlipVertical(input);
    }

    /// <summary>Zuschnitt auf das angegebene Rechteck.</summary>
    public sealed record CropOp(SKRectI Rect) : EditOp(L.F("Zuschnitt {0} × {1}", Rect.Width, Rect.Height))
    {
        /// <summary>
        /// The label shows the rectangle's width and height, e.g. 800 × 600 for a rectangle from
        /// (100,50) to (900,650).
        /// </summary>
        public override SKBitmap Apply(SKBitmap input) => ImageOps.Crop(input, Rect);
    }
}
