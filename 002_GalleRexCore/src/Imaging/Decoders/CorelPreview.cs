/*
 * Pulls an embedded preview bitmap out of a drawing-program file and returns it as complete image
 * file bytes. Extract inspects the first 12 bytes and sends ZIP containers to FromZip, which keeps
 * the decodable preview entry with the most pixels. RIFF files go to FromRiff, which walks the
 * chunk tree with FindDisp and wraps the found DIB in a BMP file header via DibToBmp. Both paths
 * cap how much they read with MaxPreviewBytes, and the RIFF walk is also bounded by a shared chunk
 * budget. Every failure ends in an ImageLoadException with a user-facing message.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using GalleRex.Core.Localization;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>
/// Eingebettete Miniaturansicht einer CorelDRAW-Datei: aus ZIP-Containern
/// (Vorschau-Bild als Zip-Eintrag) oder aus dem 'DISP'-Chunk von RIFF-Dateien.
/// </summary>
internal static class CorelPreview
{
    // Härtung gegen Zip-Bomben/DoS: ein fremder Render-Thread-Absturz beendet die
    // ganze App, daher tunlichst wichtig — nie die ganze ZIP/RIFF puffern.
    private const long MaxPreviewBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Total number of chunk headers FindDisp may read across all nesting levels, so a file made of
    /// tiny chunks cannot keep the walk going indefinitely.
    /// </summary>
    private const int MaxRiffChunks = 100_000;

    public static byte[] Extract(string path)
    {
        // Opened with ReadWrite and Delete sharing so the file can be read while another program
        // still holds it open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                      FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length < 12)
            throw new ImageLoadException(L.T("Keine CorelDRAW-Datei oder unbekannte Version."), null);
        Span<byte> head = stackalloc byte[12];
        fs.ReadExactly(head);
        // Both readers start from the beginning: the ZIP reader finds its directory itself, and
        // FromRiff reads the size at offset 4.
        fs.Position = 0;
        // 'PK' marks a ZIP container; otherwise the file must be RIFF with a form type beginning
        // with 'CDR'.
        if (head[0] == (byte)'P' && head[1] == (byte)'K')
            return FromZip(fs);
        // CDR (RIFF) mit Vorschau-DISP.
        if (head[0] == (byte)'R' && head[1] == (byte)'I' && head[2] == (byte)'F' && head[3] == (byte)'F'
            && head[8] == (byte)'C' && head[9] == (byte)'D' && head[10] == (byte)'R')
            return FromRiff(fs);
        throw new ImageLoadException(L.T("Keine CorelDRAW-Datei oder unbekannte Version."), null);
    }

    private static byte[] FromZip(Stream fs)
    {
        ZipArchive zip;
        // leaveOpen leaves the FileStream to Extract, which disposes it; an unreadable archive
        // directory becomes a user message.
        try { zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: true); }
        catch (InvalidDataException ex)
        { throw new ImageLoadException(L.T("Datei beschädigt oder Format nicht erkannt."), ex); }
        using (zip)
        {
            // Größte plausible Preview-Datei, nicht die erstbeste: CDR-Archive
            // enthalten Thumbnails in mehreren Größen, nimm die größte Kachel.
            var entries = zip.Entries
                .Where(e => e.Length > 0 && e.Length <= MaxPreviewBytes
                            && IsPreviewName(e.FullName))
                .OrderByDescending(e => e.Length).ToList();
            byte[]? best = null;
            long bestPixels = 0;
            // Only the eight largest candidates are decoded. Each is buffered within the size cap
            // and only its header is parsed by SKCodec to get the pixel count, so the winner is
            // the entry with the most pixels rather than the most bytes.
            foreach (var entry in entries.Take(8))
            {
                try
                {
                    using var es = entry.Open();
                    // Length is at most MaxPreviewBytes here, so the int capacity cast cannot
                    // overflow.
                    using var ms = new MemoryStream((int)entry.Length);
                    // If the decompressed data grows past the cap, this throws
                    // InvalidDataException, which the catch below turns into trying the next
                    // entry.
                    CopyLimited(es, ms, MaxPreviewBytes);
                    var b = ms.ToArray();
                    // Entries named like previews but not starting with a PNG, BMP or JPEG
                    // signature are skipped before Skia sees them.
                    if (!LooksLikeImage(b)) continue;
                    using var c = SkiaSharp.SKCodec.Create(new SkiaSharp.SKMemoryStream(b));
                    if (c == null) continue;
                    long px = (long)c.Info.Width * c.Info.Height;
                    // On equal pixel counts the earlier entry, which has more bytes, is kept.
                    if (px <= bestPixels) continue;
                    best = b; bestPixels = px;
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException)
                { /* beschädigte Kachel: nächste versuchen */ }
            }
            if (best != null) return best;
        }
        throw new ImageLoadException(L.T("Diese CorelDRAW-Datei enthält kein Vorschaubild."), null);
    }

    private static bool IsPreviewName(string name)
    {
        // Backslashes are normalised and case is folded so both tests work on any archive naming.
        // A name must have an image extension and contain 'thumbnail' or 'preview'.
        var n = name.Replace('\\', '/').ToLowerInvariant();
        var ext = Path.GetExtension(n);
        bool imgExt = ext is ".png" or ".bmp" or ".jpg" or ".jpeg";
        bool previewName = n.Contains("thumbnail") || n.Contains("preview");
        return imgExt && previewName;
    }

    // Streamt in festen Puffern: nie den ganzen Inhalt in ein einzelnes Array
    // ziehen (MemoryStream-Verdopplung/>2 GB). Bricht ab, sobald die Obergrenze reißt.
    private static void CopyLimited(Stream from, Stream to, long max)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            // Checked before writing, so no more than max bytes ever reach the destination.
            if (total > max) throw new InvalidDataException("Vorschau zu gross");
            to.Write(buffer, 0, read);
        }
    }

    private static bool LooksLikeImage(byte[] d)
    {
        // Data of 8 bytes or fewer is rejected outright, which also keeps the four index reads in
        // range.
        if (d.Length <= 8) return false;
        bool png = d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G';
        bool bmp = d[0] == 'B' && d[1] == 'M';
        bool jpg = d[0] == 0xFF && d[1] == 0xD8;
        return png || bmp || jpg;
    }

    // --- CDR RIFF -------------------------------------------------------------

    /// <summary>'DISP'-Chunk lokalisieren und als BMP-Inhalt
    /// (inkl. 14-Byte-Dateikopf) zurückgeben.</summary>
    private static byte[] FromRiff(Stream fs)
    {
        // The RIFF size at offset 4 counts from byte 8, so 8 plus that size is the end of the
        // form. The end is clamped to the file length when the header claims more.
        long end = Math.Min(fs.Length, 8 + ReadU32(fs, 4));
        var budget = MaxRiffChunks;
        // Scanning starts at 12, after the 'RIFF' tag, the size and the form type.
        var found = FindDisp(fs, 12, end, 0, ref budget);
        if (found is null)
            throw new ImageLoadException(L.T("Diese CorelDRAW-Datei enthält kein Vorschaubild."), null);
        return DibToBmp(found);
    }

    /// <summary>Sucht den 'DISP'-Chunk; steigt dabei bis zu zwei Ebenen in
    /// 'LIST'-Chunks ab, begrenzt auf den Bereich bis <paramref name="end"/>
    /// und das Chunk-Budget.</summary>
    private static byte[]? FindDisp(Stream fs, long pos, long end, int depth, ref int budget)
    {
        Span<byte> h = stackalloc byte[8];
        // budget is decremented on every loop test, including in nested calls through ref, so the
        // limit applies to the whole walk.
        while (pos + 8 <= end && budget-- > 0)
        {
            fs.Position = pos;
            fs.ReadExactly(h);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(h[4..]);
            long payload = pos + 8;
            // Chunk payloads are padded to even length; a size of 5 puts the next header 8 + 6
            // bytes further on.
            long next = payload + size + (size & 1);
            if (h[0] == 'D' && h[1] == 'I' && h[2] == 'S' && h[3] == 'P')
            {
                // A declared size above the cap or past the file ends the search with no preview
                // rather than throwing.
                if (size > MaxPreviewBytes || payload + size > fs.Length) return null;
                var d = new byte[size];
                // After the header read the stream already sits at the payload, so no reposition
                // is needed.
                fs.ReadExactly(d);
                return d;
            }
            if (h[0] == 'L' && h[1] == 'I' && h[2] == 'S' && h[3] == 'T' && depth < 2
                && size >= 4)
            {
                // Skips the 4-byte list type and bounds the nested walk by the list's own end, so
                // a child cannot read past its parent.
                var inner = FindDisp(fs, payload + 4, Math.Min(next, end), depth + 1, ref budget);
                if (inner != null) return inner;
            }
            pos = next;
        }
        return null;
    }

    private static uint ReadU32(Stream s, long at)
    {
        s.Position = at;
        Span<byte> b = stackalloc byte[4];
        s.ReadExactly(b);
        return BinaryPrimitives.ReadUInt32LittleEndian(b);
    }

    /// <summary>
    /// DIB aus dem 'DISP'-Chunk → vollständige BMP-Datei (14-Byte-Dateikopf
    /// vorangestellt).
    /// </summary>
    internal static byte[] DibToBmp(byte[] d)
    {
        // 'DISP'-Block beginnt vereinzelt mit Ausrichtungs-Null-Byte(n), danach
        // der reine DIB-Inhalt ab dem 40-Byte-Info-Header. Gezielte Strukturprüfung.
        for (int o = 0; o <= 16 && o + 40 <= d.Length; o++)
        {
            // Tries start offsets 0 to 16 and takes the first one holding a 40-byte info header
            // with positive width, plausible height, one plane, a standard bit depth and at most
            // 256 palette entries.
            var s = d.AsSpan(o);
            if (BinaryPrimitives.ReadUInt32LittleEndian(s) != 40) continue; // biSize
            int w = BinaryPrimitives.ReadInt32LittleEndian(s[4..]);
            int h = BinaryPrimitives.ReadInt32LittleEndian(s[8..]);
            ushort planes = BinaryPrimitives.ReadUInt16LittleEndian(s[12..]);
            ushort bits = BinaryPrimitives.ReadUInt16LittleEndian(s[14..]);
            uint compression = BinaryPrimitives.ReadUInt32LittleEndian(s[16..]);
            uint clrUsed = BinaryPrimitives.ReadUInt32LittleEndian(s[32..]);
            if (w <= 0 || w > 20000 || h == 0 || Math.Abs(h) > 20000) continue;
            if (planes != 1 || bits is not (1 or 4 or 8 or 16 or 24 or 32)) continue;
            if (clrUsed > 256) continue;
            // Palette entries are 4 bytes each and exist only up to 8 bits per pixel; a
            // colours-used value of 0 means the full 1 << bits table.
            int palette = bits <= 8 ? (clrUsed != 0 ? (int)clrUsed : 1 << bits) * 4 : 0;
            int masks = compression == 3 ? 12 : 0; // BI_BITFIELDS: drei Masken
            int dibLen = d.Length - o;
            var bmp = new byte[14 + dibLen];
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
            // The pixel data offset adds the file header, masks, info header and palette. For
            // example, 8 bits with clrUsed 0 gives 14 + 0 + 40 + 1024 = 1078.
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 14 + masks + 40 + palette);
            // Everything from the info header on is copied unchanged; leading padding bytes are
            // dropped, which is why dibLen is d.Length - o.
            s.CopyTo(bmp.AsSpan(14));
            return bmp;
        }
        throw new ImageLoadException(L.T("Diese CorelDRAW-Datei enthält kein Vorschaubild."), null);
    }
}
