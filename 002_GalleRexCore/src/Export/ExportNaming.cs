/*
 * Builds export target paths and writes export bytes to disk, with no UI dependency.
 */
namespace GalleRex.Core.Export;

/// <summary>Dateinamen und Zielpfade für Exporte ohne GUI-Abhängigkeiten.</summary>
public static class ExportNaming
{
    /// <summary>
    /// Folder precedence is: a non-blank override used as given, then the profile folder with
    /// environment variables expanded, then the source's folder. Example: source photo.jpg with
    /// suffix _thumb and WebpLossy gives photo_thumb.webp.
    /// </summary>
    public static string TargetPath(
        string sourcePath, ExportProfile profile, ExportVariant variant, string? folderOverride = null)
    {
        string dir = !string.IsNullOrWhiteSpace(folderOverride) ? folderOverride
            : !string.IsNullOrWhiteSpace(profile.TargetFolder)
                ? Environment.ExpandEnvironmentVariables(profile.TargetFolder)
                : Path.GetDirectoryName(sourcePath)!;

        string baseName = Path.GetFileNameWithoutExtension(sourcePath) + variant.FileSuffix;
        return Path.Combine(dir, baseName + OutputFormatInfo.Extension(variant.Format));
    }

    public static void Write(byte[] data, string path, bool overwrite)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!overwrite && File.Exists(path))
            throw new IOException(Localization.L.F("Datei existiert bereits: {0}", path));

        // Bytes go to a sibling temporary file first and are then moved into place, so path only
        // receives data after a complete write; a failed write or move deletes the temporary file.
        string tmp = path + ".sollavo-tmp";
        try
        {
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path, overwrite);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }
}
