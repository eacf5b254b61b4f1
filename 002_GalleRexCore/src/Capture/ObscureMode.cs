namespace GalleRex.Core.Capture;

/// <summary>Weichzeichnen vs Verpixeln.</summary>
public enum ObscureMode { Blur, Pixelate }
