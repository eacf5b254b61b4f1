/*
 * Sends captured bitmaps to files, the clipboard, a printer or the default mail program. Image and
 * PDF bytes are encoded first and then written through WriteAtomic, which TempAttachment reuses
 * for the PNGs that Email can attach. Email marshals file descriptors into unmanaged memory for
 * Simple MAPI and frees them on every path.
 */
using System.IO;
using System.Runtime.InteropServices;
using GalleRex.App.Services;
using GalleRex.Core.Capture;
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.App.Capture;

/// <summary>
/// Die Ausgabekanäle des Screenshot-Bereichs: Bild/PDF speichern, Zwischenablage, Drucken, E-Mail.
/// Speichern ist atomar (erst .sollavo-tmp, dann Rename) und respektiert das Überschreiben-Häkchen.
/// </summary>
public static class CaptureOutputs
{
    // ---------- Dateien ----------

    public static void SaveImage(SKBitmap bmp, string path, OutputFormat format, int quality, bool overwrite = false)
    {
        byte[] data = ImageEncoder.Encode(bmp, format, quality, true, SKColors.White);
        WriteAtomic(path, data, overwrite);
    }

    public static void SavePdf(IEnumerable<SKBitmap> images, string path, PdfPageSize size, bool overwrite = false, string title = "GalleRex")
    {
        WriteAtomic(path, PdfWriter.Create(images, size, 88, 28f, title), overwrite);
    }

    /// <summary>
    /// Writes a hidden sibling temp file and then renames it onto the target; for example,
    /// C:\Shots\a.png is staged as C:\Shots\.a.png.sollavo-tmp. With overwrite false, an existing
    /// target makes File.Move throw, so the temp file is deleted and the exception is rethrown.
    /// </summary>
    public static void WriteAtomic(string path, byte[] data, bool overwrite)
    {
        string dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        string temp = Path.Combine(dir, "." + Path.GetFileName(path) + ".sollavo-tmp");
        File.WriteAllBytes(temp, data);
        try { File.Move(temp, path, overwrite); }
        catch { try { File.Delete(temp); } catch { } throw; }
    }

    /// <summary>Format eines Bildes aus der Dateiendung ableiten (unbekannte Endungen → <paramref name="fallback"/>).</summary>
    public static OutputFormat FormatFromExtension(string path, OutputFormat fallback = OutputFormat.Png)
    {
        // Matching is case-insensitive. For "a.WEBP", a Jpeg fallback gives WebpLossless and a
        // Webp fallback stays Webp. No extension or an unknown one returns the fallback.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => OutputFormat.Png,
            ".jpg" or ".jpeg" => OutputFormat.Jpeg,
            ".webp" => fallback is OutputFormat.WebpLossy or OutputFormat.WebpLossless ? fallback : OutputFormat.WebpLossless,
            _ => fallback,
        };
    }

    // ---------- Zwischenablage, Drucken ----------

    public static void CopyToClipboard(SKBitmap bmp)
    {
        var src = BitmapConvert.ToBitmapSource(bmp);
        // A clipboard held open by another process surfaces as COMException. After five tries 80
        // ms apart, IOException is thrown. Other exceptions pass straight through.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetImage(src);
                return;
            }
            catch (COMException)
            {
                System.Threading.Thread.Sleep(80);
            }
        }
        throw new IOException(L.T("Die Zwischenablage ist von einem anderen Programm belegt."));
    }

    /// <summary>Druckt das Bild; <c>false</c> = Benutzer hat den Druckdialog abgebrochen.</summary>
    public static bool Print(SKBitmap bmp, string title)
    {
        var dlg = new System.Windows.Controls.PrintDialog();
        if (dlg.ShowDialog() != true) return false;
        var src = BitmapConvert.ToBitmapSource(bmp);
        double printW = dlg.PrintableAreaWidth, printH = dlg.PrintableAreaHeight;
        const double margin = 36;
        // Fits the image inside the printable area less 36 units on each side and never enlarges
        // it. For example, with an area of 816×1056 and an image of 1920×1080, min(744/1920,
        // 984/1080) = 0.3875, so the image is drawn at 744×418.5 at (36, 318.75).
        double scale = Math.Min(1, Math.Min((printW - 2 * margin) / src.PixelWidth,
                                            (printH - 2 * margin) / src.PixelHeight));
        double w = src.PixelWidth * scale, h = src.PixelHeight * scale;
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawImage(src, new System.Windows.Rect((printW - w) / 2, (printH - h) / 2, w, h));
        dlg.PrintVisual(visual, title);
        return true;
    }

    // ---------- E-Mail ----------

    /// <summary>
    /// Bietet die Dateien dem Standard-E-Mail-Programm als Anhang an (Simple MAPI).
    /// Der Benutzer prüft/sendet selbst — nichts wird automatisch versendet.
    /// Liefert eine Fehlermeldung oder <c>null</c>.
    /// </summary>
    public static string? Email(IReadOnlyList<string> files, string subject, nint owner)
    {
        int descSize = Marshal.SizeOf<MapiFileDescW>();
        // One contiguous array is needed because MapiMessageW.Files points at its first entry and
        // FileCount gives its length.
        nint descs = Marshal.AllocHGlobal(descSize * files.Count);
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                // Position -1 keeps the attachment out of the body text; StructureToPtr copies
                // both strings to unmanaged UTF-16 memory.
                var d = new MapiFileDescW
                {
                    Position = -1,
                    PathName = files[i],
                    FileName = Path.GetFileName(files[i]),
                };
                Marshal.StructureToPtr(d, descs + i * descSize, false);
            }
            var msg = new MapiMessageW
            {
                Subject = subject,
                NoteText = "",
                FileCount = files.Count,
                Files = descs,
            };
            int rc;
            try
            {
                // MAPI_DIALOG opens the compose window so the user sends the mail, and
                // MAPI_LOGON_UI allows a logon prompt; no session handle is passed.
                rc = MAPISendMailW(nint.Zero, owner, ref msg, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return L.T("Kein MAPI-fähiges E-Mail-Programm gefunden.");
            }
            // Success and the user cancelling both return null. Any other code becomes a message
            // that includes the number.
            return rc is 0 or MAPI_USER_ABORT
                ? null
                : L.F("Das E-Mail-Programm konnte nicht geöffnet werden (MAPI-Fehler {0}). Ist ein Standard-Mailprogramm (z. B. Outlook, Thunderbird) eingerichtet?", rc);
        }
        finally
        {
            // Frees each entry's marshaled strings before the array itself, including after the
            // early return for a missing mapi32.dll.
            for (int i = 0; i < files.Count; i++)
                Marshal.DestroyStructure<MapiFileDescW>(descs + i * descSize);
            Marshal.FreeHGlobal(descs);
        }
    }

    /// <summary>Schreibt eine Anhang-Kopie in den Temp-Ordner (Name nach unserem Schema), Pflege löscht sie wieder.</summary>
    public static string TempAttachment(SKBitmap bmp, string baseName)
    {
        string dir = Path.Combine(Path.GetTempPath(), "GalleRex", "Anhang");
        Directory.CreateDirectory(dir);
        // The base name is sanitized and passed through FileNaming.UniquePath. Because overwrite
        // is false, WriteAtomic still throws if that file exists by the time it is written.
        string path = FileNaming.UniquePath(Path.Combine(dir, CaptureNaming.Sanitize(baseName) + ".png"));
        SaveImage(bmp, path, OutputFormat.Png, 90);
        return path;
    }

    // ---------- Simple MAPI (Unicode) ----------

    private const int MAPI_LOGON_UI = 0x0001;
    private const int MAPI_DIALOG = 0x0008;
    private const int MAPI_USER_ABORT = 1;

    /// <summary>
    /// Field order and types must match the native Simple MAPI structure, because the marshaler
    /// lays them out sequentially.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDescW
    {
        public int Reserved;
        public int Flags;
        public int Position;
        public string PathName;
        public string FileName;
        public nint FileType;
    }

    /// <summary>
    /// Strings left unset, such as MessageType, marshal as null pointers. RecipCount stays 0, so no
    /// recipient is filled in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessageW
    {
        public int Reserved;
        public string Subject;
        public string NoteText;
        public string MessageType;
        public string DateReceived;
        public string ConversationID;
        public int Flags;
        public nint Originator;
        public int RecipCount;
        public nint Recips;
        public int FileCount;
        public nint Files;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int MAPISendMailW(nint session, nint uiParam, ref MapiMessageW message, int flags, int reserved);
}
