/*
 * Flags for the screen sides an edge magnet covers; each side is one bit, so combinations are
 * OR-ed.
 */
namespace GalleRex.Core.Capture;

/// <summary>Which sides of the screen a window's edge magnet covers. Flags so any combination is
/// expressible; <see cref="All"/> is the four-sided common case.</summary>
[Flags]
public enum EdgeSides
{
    None = 0,
    Top = 1,
    Right = 2,
    Bottom = 4,
    Left = 8,
    All = Top | Right | Bottom | Left,
}
