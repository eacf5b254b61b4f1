namespace GalleRex.Core.Capture;

/// <summary>Watermark placement (Anordnung).</summary>
public enum WatermarkPosition { TopLeft, TopRight, BottomLeft, BottomRight, Center, Tiled }
