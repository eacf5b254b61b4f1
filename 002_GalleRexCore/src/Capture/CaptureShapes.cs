namespace GalleRex.Core.Capture;

/// <summary>Pfeilstil — where an arrow has heads.</summary>
public enum ArrowStyle { None, End, Both }

/// <summary>The three shape kinds: rectangle, rounded rectangle, ellipse.</summary>
public enum ShapeKind { Rectangle, RoundedRectangle, Ellipse }
