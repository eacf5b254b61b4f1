namespace GalleRex.Core.Capture;

/// <summary>Layout axis for joining images.</summary>
public enum JoinDirection { Horizontal, Vertical }

/// <summary>Alignment along the cross axis.</summary>
public enum JoinAlign { Start, Center, End }
