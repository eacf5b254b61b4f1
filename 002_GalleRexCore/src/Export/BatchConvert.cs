namespace GalleRex.Core.Export;

/// <summary>The target format a batch conversion converts every supported image into.</summary>
public enum ConvertFormat { Jpeg, Png, Webp, WebpLossless, Bmp, Tiff }

/// <summary>
/// A name collision with an existing file in the target folder: <see cref="NewName"/> keeps both
/// under a new name; <see cref="Skip"/> leaves the existing file alone.
/// </summary>
public enum ConvertConflict { NewName, Skip }
