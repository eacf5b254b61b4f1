/*
 * Sends files to the Windows recycle bin through the shell's SHFileOperation, after checking that
 * every path lies on a fixed local drive. Delete checks all paths first and then hands the whole
 * batch to one shell operation. A non-zero result and a user abort both become exceptions.
 * DeletePermanently bypasses the bin.
 */
using System.Runtime.InteropServices;

namespace GalleRex.Core.Files;

/// <summary>
/// Löschen in den Windows-Papierkorb – ein aus der App heraus gelöschtes Bild
/// soll wiederherstellbar bleiben.
/// </summary>
public static class RecycleBin
{
    public static bool IsSupported(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // UNC paths are rejected outright.
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return false; // Netzlaufwerke kommen meist ohne Papierkorb
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root)) return false;
            var drive = new DriveInfo(root);
            // Only fixed drives count; removable and other drive types, as well as any path error,
            // give false.
            return drive.DriveType == DriveType.Fixed;
        }
        catch { return false; }
    }

    /// <summary>Mehrere Dateien in einer Aktion in den Papierkorb (ein Rückgängig-Schritt).</summary>
    public static void Delete(IReadOnlyCollection<string> paths)
    {
        // An empty collection does nothing.
        if (paths.Count == 0)
            return;

        // Every path is checked before the call, so one unsupported path fails the whole batch
        // before any file is touched.
        foreach (var path in paths)
        {
            if (!IsSupported(path))
                throw new InvalidOperationException(GalleRex.Core.Localization.L.F("Für «{0}» ist kein Papierkorb verfügbar.", path));
        }

        // The shell expects full paths, each ended by a null character, with one more null at the
        // end. Allow-undo sends the files to the bin, and the other flags keep the shell from
        // showing confirmations, progress or error dialogs.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = string.Join('\0', paths.Select(Path.GetFullPath)) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI
        };

        var rc = SHFileOperation(ref op);
        // A non-zero return code is reported in hexadecimal.
        if (rc != 0)
            throw new IOException(GalleRex.Core.Localization.L.F("Löschen in den Papierkorb fehlgeschlagen (Code 0x{0:X}).", rc));
        // The shell sets this flag when part of the operation was cancelled.
        if (op.fAnyOperationsAborted)
            throw new OperationCanceledException(GalleRex.Core.Localization.L.T("Löschen abgebrochen."));
    }

    /// <summary>Endgültig löschen – nur für bewusst gewählte Sonderfälle.</summary>
    public static void DeletePermanently(IEnumerable<string> paths)
    {
        // Files are deleted one after another; an exception stops the loop, and later files stay
        // in place.
        foreach (var path in paths)
            File.Delete(path);
    }

    /// <summary>
    /// Operation and flag values passed to SHFileOperation.
    /// </summary>
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// Field order and Unicode strings must match the native structure expected by the Unicode
    /// entry point; hwnd stays zero, so no owner window is given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }
}
