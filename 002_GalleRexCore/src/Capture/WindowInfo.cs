/*
 * Immutable description of a pickable window: handle, bounds, title, class, depth.
 */
namespace GalleRex.Core.Capture;

public sealed record WindowInfo(nint Handle, PixelRect Bounds, string Title, string ClassName, int Depth);
