/*
 * Finds the TIFF-structured EXIF block inside an image by checking its first bytes, then reads
 * camera, exposure, date, orientation, lens and GPS fields from it into an ExifInfo. Read is the
 * entry point. FindTiff picks a container walker for JPEG segments, PNG chunks, WebP RIFF chunks
 * or a raw TIFF file, and returns the TIFF bytes with the offset where they begin. Parse then
 * turns those bytes into an ExifInfo. When no block is found, the WPF imaging decoder is tried
 * instead. Any exception ends as null, so callers get either a result or nothing.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace GalleRex.Core.Imaging.Metadata;

/// <summary>EXIF-Lesen mit App-eigenem TIFF-Reader.
/// Anker per Magicbytes: JPEG-APP1, TIFF, PNG eXIf, WebP EXIF. Fallback für HEIC/TGA: System-WIC.</summary>
public static class ExifReader
{
    /// <summary>
    /// Caps the bytes read from a raw TIFF file and the size of a PNG or WebP EXIF chunk that is
    /// accepted, so a large or corrupt length cannot force a huge allocation.
    /// </summary>
    private const int MaxTiffRead = 8 * 1024 * 1024;
    public static ExifInfo? Read(string path)
    {
        try
        {
            var anchor = FindTiff(path);
            // Once a block has been located, a failed parse returns null directly; WIC is tried
            // only when FindTiff found nothing.
            if (anchor != null)
            {
                return Parse(anchor.Value.tiff, anchor.Value.start);
            }

            return ReadWithWic(path);
        }
        catch (Exception)
        {
            // I/O errors, truncated reads (ReadExactly throws at end of stream) and malformed data
            // all end here as null.
            return null;
        }
    }

    internal static (byte[] tiff, int start)? FindTiff(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Files shorter than 16 bytes give a shorter head, which is why each branch checks
        // head.Length before indexing.
        var head = new byte[Math.Min(16L, f.Length)];
        f.ReadExactly(head);
        // The raw TIFF branch reads from the current position, so the stream must be rewound after
        // sniffing.
        f.Position = 0;

        // JPEG
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8)
        {
            var seg = JpegExifSegment(f);
            return seg is null ? null : (seg, 0);
        }

        // TIFF — Little (II) oder Big (MM) Endian
        if (head.Length >= 4 && ((head[0] == 0x49 && head[1] == 0x49) || (head[0] == 0x4D && head[1] == 0x4D)))
        {
            var data = new byte[(int)Math.Min(f.Length, MaxTiffRead)];
            f.ReadExactly(data);
            // Only the first MaxTiffRead bytes are read, and the buffer is kept only if TiffView
            // accepts its header.
            return TiffView.Open(data, 0) is null ? null : (data, 0);
        }

        // PNG eXIf
        if (head.Length >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
        {
            var t = PngExif(f);
            return t is null ? null : (t, 0);
        }

        // WebP EXIF — Payload beginnt nach dem "Exif\0\0"-Präfix im EXIF-Chunk.
        if (head.Length >= 12
            && Encoding.ASCII.GetString(head, 0, 4) == "RIFF"
            && Encoding.ASCII.GetString(head, 8, 4) == "WEBP")
        {
            var t = WebpExif(f);
            // The chunk may or may not carry the six-byte prefix, so start is 6 when its first
            // four bytes spell Exif and 0 otherwise.
            return t is null ? null : (t, t.Length >= 6 && Encoding.ASCII.GetString(t, 0, 4) == "Exif" ? 6 : 0);
        }

        return null;
    }

    private static byte[]? JpegExifSegment(Stream s)
    {
        var sig = new byte[4];
        // Starts right after the two-byte start-of-image marker.
        s.Position = 2;
        // Needs room for a marker plus its two-byte length.
        while (s.Position + 4 <= s.Length)
        {
            s.ReadExactly(sig, 0, 2);
            if (sig[0] != 0xFF)
            {
                return null;
            }

            var m = sig[1];
            if (m == 0xFF)
            {
                // A fill byte: step back one so the next read treats this 0xFF as the marker
                // prefix.
                s.Position -= 1;
                continue;
            }

            // These markers have no length field, so the walk moves straight on to the next one.
            if (m == 0x01 || (m >= 0xD0 && m <= 0xD8))
            {
                continue;
            }

            // End of image or start of scan: EXIF is not searched for inside or after the
            // compressed image data.
            if (m == 0xD9 || m == 0xDA)
            {
                return null;
            }

            s.ReadExactly(sig, 0, 2);
            // Big-endian length that counts its own two bytes; for example, bytes 0x00 0x10 give
            // 16, so the body is 14 bytes.
            var len = (sig[0] << 8) | sig[1];
            if (len < 2)
            {
                return null;
            }

            // len >= 8 guarantees a body of at least six bytes, enough for the header check.
            if (m == 0xE1 && len >= 8)
            {
                var body = new byte[len - 2];
                s.ReadExactly(body);
                if (body.Length > 6 && body[0] == 0x45 && body[1] == 0x78 && body[2] == 0x69
                    && body[3] == 0x66 && body[4] == 0x00)
                {
                    // Drops the six-byte header so the TIFF data starts at offset 0. An APP1 body
                    // without the header has already been consumed, and the loop continues with
                    // the next marker.
                    return body[6..];
                }
            }
            else { s.Position += len - 2; }
        }

        return null;
    }

    private static byte[]? PngExif(Stream s)
    {
        // Skips the eight-byte PNG signature.
        s.Position = 8;
        var hdr = new byte[8];
        // Twelve bytes cover a chunk's length, type and CRC.
        while (s.Position + 12 <= s.Length)
        {
            s.ReadExactly(hdr);
            var len = BinaryPrimitives.ReadUInt32BigEndian(hdr);
            var type = Encoding.ASCII.GetString(hdr, 4, 4);
            if (type == "eXIf" && len < MaxTiffRead)
            {
                var d = new byte[(int)len];
                s.ReadExactly(d);
                return d;
            }

            // The search stops at the first IDAT or IEND, so an eXIf chunk placed after the image
            // data is not found.
            if (type == "IDAT" || type == "IEND")
            {
                return null;
            }

            // The length excludes the type and CRC, so the skip adds the four CRC bytes. An
            // oversized eXIf chunk is skipped the same way.
            s.Position += len + 4;
        }

        return null;
    }

    private static byte[]? WebpExif(Stream s)
    {
        // Skips the twelve-byte RIFF, size and WEBP header.
        s.Position = 12;
        var hdr = new byte[8];
        while (s.Position + 8 <= s.Length)
        {
            s.ReadExactly(hdr);
            var len = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(4));
            if (Encoding.ASCII.GetString(hdr, 0, 4) == "EXIF" && len < MaxTiffRead)
            {
                var d = new byte[(int)len];
                s.ReadExactly(d);
                return d;
            }

            // RIFF chunks are padded to even length; for example, len 7 skips 8 bytes.
            s.Position += len + (len & 1);
        }

        return null;
    }

    internal static ExifInfo? Parse(byte[] data, int start)
    {
        var t = TiffView.Open(data, start);
        if (t is null)
        {
            return null;
        }

        var ifd0 = t.ReadIfd(t.Ifd0, out _);
        // These pointer tags lead to the EXIF and GPS sub-directories; if one is missing, its list
        // is empty and every later lookup in it yields null.
        var exifIfd = FindEntry(ifd0, 34665) is { } x && t.UInt(x, 0) is { } xp ? t.ReadIfd((int)xp, out _) : [];
        var gps = FindEntry(ifd0, 34853) is { } g && t.UInt(g, 0) is { } gp ? t.ReadIfd((int)gp, out _) : [];

        double? lat = null, lon = null, alt = null;
        // Both coordinates need three values (degrees, minutes, seconds) before any position is
        // set.
        if (FindEntry(gps, 2) is { } la && FindEntry(gps, 4) is { } lo && la.Count >= 3 && lo.Count >= 3)
        {
            // For example, the values 47, 22 and 30 give 47 + 22/60 + 30/3600 = 47.375.
            lat = ReadDegrees(la, ref t);
            lon = ReadDegrees(lo, ref t);
            if (ReadString(gps, 1, ref t) == "S")
            {
                lat = -lat;
            }

            if (ReadString(gps, 3, ref t) == "W")
            {
                lon = -lon;
            }

            // A position of exactly 0,0 is treated as absent.
            if (lat == 0 && lon == 0)
            {
                lat = lon = null;
            }

            // Altitude is read only for a valid position, and a reference value of 1 makes it
            // negative.
            if (lat != null && ReadDouble(gps, 6, ref t) is { } av)
            {
                alt = ReadUInt(gps, 5, ref t) == 1 ? -av : av;
            }
        }

        // Takes the first of the two ISO tags that holds a non-zero value.
        var isoN = ReadUInt(exifIfd, 34855, ref t) is { } i1 && i1 > 0 ? (int?)i1
            : ReadUInt(exifIfd, 34867, ref t) is { } i2 && i2 > 0 ? (int?)i2 : null;
        var lens = ReadString(exifIfd, 42036, ref t);
        // Prefixes the maker unless the lens name already starts with it, ignoring case; for
        // example, maker M and lens 50mm give M 50mm.
        if (lens != null && ReadString(exifIfd, 42035, ref t) is { } mk && !lens.StartsWith(mk, StringComparison.OrdinalIgnoreCase))
        {
            lens = mk + " " + lens;
        }

        // Orientation defaults to 1 outside 1–8, the capture date falls back through three date
        // tags, and only bit 0 of the flash value decides FlashFired.
        return new ExifInfo
        {
            Make = ReadString(ifd0, 0x010F, ref t),
            Model = ReadString(ifd0, 0x0110, ref t),
            Orientation = ReadUInt(ifd0, 0x0112, ref t) is { } o && o is >= 1 and <= 8 ? (int)o : 1,
            Software = ReadString(ifd0, 0x0131, ref t),
            Artist = ReadString(ifd0, 0x013B, ref t),
            Copyright = ReadString(ifd0, 0x8298, ref t),
            Description = ReadString(ifd0, 0x010E, ref t),
            Taken = ParseDate(ReadString(exifIfd, 0x9003, ref t)) ?? ParseDate(ReadString(exifIfd, 0x9004, ref t)) ?? ParseDate(ReadString(ifd0, 0x0132, ref t)),
            ExposureTime = ReadDouble(exifIfd, 0x829A, ref t),
            FNumber = ReadDouble(exifIfd, 0x829D, ref t),
            Iso = isoN,
            FocalLength = ReadDouble(exifIfd, 0x920A, ref t),
            FocalLength35 = ReadUInt(exifIfd, 0xA405, ref t) is { } f1 && f1 > 0 ? (int?)f1 : null,
            ExposureBias = ReadDouble(exifIfd, 0x9204, ref t),
            FlashFired = ReadUInt(exifIfd, 0x9209, ref t) is { } fl ? (fl & 1) == 1 : null,
            Lens = lens,
            Latitude = lat, Longitude = lon, Altitude = alt
        };
    }

    internal static DateTime? ParseDate(string? s)
    {
        // Only the first 19 characters are parsed, so trailing characters such as a terminator are
        // ignored; shorter strings return null.
        if (string.IsNullOrWhiteSpace(s) || s.Length < 19)
        {
            return null;
        }

        return DateTime.TryParseExact(s[..19], "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dt) ? dt : null;
    }

    #region WIC — ausschliesslich hier
    /// <remarks>Einziger Ort mit Windows-Codec-Zugriff: dient als Fallback für Formate, deren Magicbytes im Anker nicht stehen (HEIC, TGA).</remarks>
    private static ExifInfo? ReadWithWic(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Only the first frame is used, and DelayCreation avoids decoding pixels just to get its
        // metadata.
        var frame = System.Windows.Media.Imaging.BitmapDecoder
            .Create(s, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation | System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
        if (frame.Metadata is not System.Windows.Media.Imaging.BitmapMetadata md)
        {
            return null;
        }

        // Returns null when the query is absent or throws.
        object? W(string q) => Safe(() => md.ContainsQuery(q) ? md.GetQuery(q) : null);
        // Tries each tag first under the directory root and then under the JPEG APP1 path.
        object? T(ushort tag) => W($"/ifd/exif/{{ushort={tag}}}") ?? W($"/app1/ifd/exif/{{ushort={tag}}}");

        var info = new ExifInfo
        {
            Make = Safe(() => md.CameraManufacturer)?.Trim(),
            Model = Safe(() => md.CameraModel)?.Trim(),
            Software = Safe(() => md.ApplicationName)?.Trim(),
            Copyright = Safe(() => md.Copyright)?.Trim(),
            Taken = Safe(() => md.DateTaken) is { } dt && DateTime.TryParse(dt, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.None, out var dd) ? dd : null,
            ExposureTime = RationalToDouble(T(0x829A)), FNumber = RationalToDouble(T(0x829D)),
            Iso = ToIso(T(0x8827)), FocalLength = RationalToDouble(T(0x920A))
        };
        // Returns null when ExifInfo reports IsEmpty.
        return info.IsEmpty ? null : info;
    }
    #endregion

    internal static TiffEntry? FindEntry(List<TiffEntry> l, ushort tag)
    {
        // Linear search in which the first entry with the tag wins if a tag is repeated.
        foreach (var e in l)
        {
            if (e.Tag == tag)
            {
                return e;
            }
        }

        return null;
    }

    private static string? ReadString(List<TiffEntry> l, ushort tag, ref TiffView t) => FindEntry(l, tag) is { } e ? t.String(e) : null;
    private static double? ReadDouble(List<TiffEntry> l, ushort tag, ref TiffView t) => FindEntry(l, tag) is { } e ? t.Double(e, 0) : null;
    private static uint? ReadUInt(List<TiffEntry> l, ushort tag, ref TiffView t) => FindEntry(l, tag) is { } e ? t.UInt(e, 0) : null;
    /// <summary>
    /// A missing degree, minute or second value counts as 0.
    /// </summary>
    private static double ReadDegrees(TiffEntry e, ref TiffView t) => (t.Double(e, 0) ?? 0) + (t.Double(e, 1) ?? 0) / 60 + (t.Double(e, 2) ?? 0) / 3600;

    /// <summary>Sicherer Getter: liefert bei einer Ausnahme den Standardwert.</summary>
    internal static T? Safe<T>(Func<T?> f)
    {
        // Swallows every exception, including ones thrown by the property getters.
        try { return f(); } catch { return default; }
    }

    /// <summary>Rational → Double. WIC liefert ulong (Nenner << 32 | Zähler) oder mitunter negative Longs.</summary>
    internal static double? RationalToDouble(object? o)
    {
        switch (o)
        {
            // The denominator sits in the high 32 bits; for example, (2 << 32) | 1 gives 1/2 =
            // 0.5. A zero denominator falls through to null.
            case ulong u when u >> 32 != 0: return (double)(uint)u / (uint)(u >> 32);
            // The signed form splits the value the same way but reads both halves as int.
            case long x when x >> 32 != 0: return (double)(int)x / (int)(x >> 32);

            default: return null;
        }
    }

    /// <summary>ISO in allen WIC-Formen: ushort/uint/int/ushort-Array.</summary>
    internal static int? ToIso(object? o) => o switch
    {
        ushort u => u,
        uint u => (int)u,
        int i => i,
        ushort[] a when a.Length > 0 => a[0],

        _ => null
    };
}
