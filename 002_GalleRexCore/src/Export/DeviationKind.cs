namespace GalleRex.Core.Export;

/// <summary>
/// "Dateien konvertieren" deviation classification: how an input file deviates from the
/// conversion target.
/// </summary>
public enum DeviationKind { Format, AspectRatio, Dimensions, FileSize, Unreadable }
