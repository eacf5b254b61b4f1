namespace GalleRex.Core.Capture;

/// <summary>PDF page format (Seitenformat).</summary>
public enum PdfPageSize { ImageSize, A4Portrait, A4Landscape, A4Auto }
