using GalleRex.Core.Capture;

using SkiaSharp;

namespace GalleRex.App.Capture;

/// <summary>Ergebnis einer Aufnahme: Bild, Aufnahme-Modus und ggf. Fenstertitel.</summary>
public sealed record CaptureResult(SKBitmap Image, CaptureMode Mode, string? WindowTitle);
