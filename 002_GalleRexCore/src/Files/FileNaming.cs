/*
 * Free file names: UniquePath appends " (2)", " (3)", ... before the extension until the name is
 * neither on disk nor taken by the caller's own test.
 */
namespace GalleRex.Core.Files;

public static class FileNaming
{
    public static string UniquePath(string path) => UniquePath(path, _ => false);

    public static string UniquePath(string path, Func<string, bool> taken)
    {
        if (!File.Exists(path) && !Directory.Exists(path) && !taken(path)) return path;
        string dir = Path.GetDirectoryName(path) ?? "", name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate) && !taken(candidate)) return candidate;
        }
    }

    /// <summary>Same file on Windows: full paths compared ignoring case.</summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
