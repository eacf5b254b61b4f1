using SkiaSharp;

namespace GalleRex.Core.Imaging;

/// <summary>Lossless transformations of an existing file on disk.</summary>
public enum LosslessOp
{
    /// <summary>Rotate 90° clockwise.</summary>
    RotateRight,
    /// <summary>Rotate 90° counter-clockwise.</summary>
    RotateLeft,
    /// <summary>Rotate 180°.</summary>
    Rotate180,
    /// <summary>Mirror horizontally (left↔right).</summary>
    FlipHorizontal,
    /// <summary>Mirror vertically (top↔bottom).</summary>
    FlipVertical
}
