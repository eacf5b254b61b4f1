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
        for (int i = 2; ; i++)
        {
            var candidate = Numbered(path, i);
            if (!File.Exists(candidate) && !Directory.Exists(candidate) && !taken(candidate)) return candidate;
        }
    }

    /// <summary>The i-th name UniquePath tries: "a.jpg" with 2 gives "a (2).jpg".</summary>
    public static string Numbered(string path, int i) =>
        Path.Combine(Path.GetDirectoryName(path) ?? "", $"{Path.GetFileNameWithoutExtension(path)} ({i}){Path.GetExtension(path)}");

    /// <summary>Same file on Windows: full paths compared ignoring case.</summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
