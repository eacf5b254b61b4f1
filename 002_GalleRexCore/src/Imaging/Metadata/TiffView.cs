/*
 * Reads and patches TIFF structures inside a byte array, either standalone or embedded in a
 * container such as the EXIF block of a JPEG. Open checks the byte-order mark and the magic, and
 * fixes the byte order used by every later read and write. Ifd0 gives the first directory, and
 * ReadIfd returns its bounds-checked entries plus the next-IFD offset for walking the chain.
 * String, UInt, Rational and Double then convert an entry's value. NextIfdFieldPos together with
 * WriteU32 lets a caller rewrite a chain link in place, and ReadIfd skips malformed entries
 * instead of throwing.
 */
using System.Buffers.Binary;
using System.Text;

namespace GalleRex.Core.Imaging.Metadata;

/// <summary>
/// Lesender = schreibender Blick auf einen TIFF-Block (Little-Endian 'II*\0' oder
/// Big-Endian 'MM\0*') — Basis für EXIF (im JPEG) und TIFF-IFDs (GeoTIFF). Alle
/// Offsets sind relativ zu <see cref="Start"/>; in Blöcken eingebetteter TIFFs
/// (EXIF) zeigen sie relativ zum TIFF-Anfang, nicht zur Containerdatei.
/// </summary>
internal sealed class TiffView
{
    /// <summary>
    /// This is the caller's array itself, not a copy, so WriteU16 and WriteU32 change it in place
    /// for everyone holding the same array.
    /// </summary>
    public readonly byte[] Data;
    /// <summary>
    /// Absolute index of the byte-order mark in Data; every offset stored inside the TIFF is added
    /// to it.
    /// </summary>
    public readonly int Start;
    public readonly bool Little;

    private TiffView(byte[] data, int start, bool little)
    {
        Data = data;
        Start = start;
        Little = little;
    }

    public static TiffView? Open(byte[] data, int start = 0)
    {
        // Eight bytes is the minimum header: two byte-order bytes, the 16-bit magic and the 32-bit
        // offset of the first IFD.
        if (data.Length - start < 8) return null;
        bool little;
        if (data[start] == (byte)'I' && data[start + 1] == (byte)'I') little = true;
        else if (data[start] == (byte)'M' && data[start + 1] == (byte)'M') little = false;
        else return null;
        // Magic 42 oder eine der Raw-Varianten.
        var view = new TiffView(data, start, little);
        // The magic can only be read once the byte order is known, which is why the view is built
        // before this check.
        var magic = view.U16(start + 2);
        if (magic != 42 && magic != 0x4F52 && magic != 0x5352 && magic != 0x55) return null;
        return view;
    }

    /// <summary>Offset des ersten IFD (relativ zum TIFF-Anfang).</summary>
    public int Ifd0 => (int)Math.Min(int.MaxValue, U32(Start + 4));

    public ushort U16(int pos) =>
        Little ? BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(pos))
               : BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(pos));

    public uint U32(int pos) =>
        Little ? BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(pos))
               : BinaryPrimitives.ReadUInt32BigEndian(Data.AsSpan(pos));

    public void WriteU16(int pos, ushort v)
    {
        if (Little) BinaryPrimitives.WriteUInt16LittleEndian(Data.AsSpan(pos), v);
        else BinaryPrimitives.WriteUInt16BigEndian(Data.AsSpan(pos), v);
    }

    public void WriteU32(int pos, uint v)
    {
        if (Little) BinaryPrimitives.WriteUInt32LittleEndian(Data.AsSpan(pos), v);
        else BinaryPrimitives.WriteUInt32BigEndian(Data.AsSpan(pos), v);
    }

    private static int TypeSize(ushort type) => type switch
    {
        1 => 1,    // BYTE
        2 => 1,    // ASCII
        3 => 2,    // SHORT
        4 => 4,    // LONG
        5 => 8,    // RATIONAL: zwei LONGs
        6 => 1,    // SBYTE
        7 => 1,    // UNDEFINED
        8 => 2,    // SSHORT
        9 => 4,    // SLONG
        10 => 8,   // SRATIONAL
        11 => 4,   // FLOAT
        12 => 8,   // DOUBLE
        _ => 0,
    };

    /// <summary>
    /// Liest ein IFD an relativem Offset: Eintraege + naechsten-IFD-Zeiger.
    /// Werte ueber 4 Byte werden als Daten-Bereich geholt. Defekte Eintraege
    /// werden uebersprungen (kein Throw).
    /// </summary>
    public List<TiffEntry> ReadIfd(int relOffset, out int nextIfd)
    {
        nextIfd = 0;
        var entries = new List<TiffEntry>();
        long pos = Start + (long)relOffset;
        // A zero or negative offset ends an IFD chain, so a next-IFD pointer of 0 yields an empty
        // list here.
        if (relOffset <= 0 || pos + 2 > Data.Length) return entries;
        int count = U16((int)pos);
        // Each entry takes 12 bytes: tag, type, count and a 4-byte value-or-offset field. A count
        // above 1000, or a table running past the end, drops the whole IFD.
        if (count > 1000 || pos + 2 + count * 12L > Data.Length) return entries;
        for (int i = 0; i < count; i++)
        {
            int ep = (int)pos + 2 + i * 12;
            ushort tag = U16(ep);
            ushort type = U16(ep + 2);
            uint cnt = U32(ep + 4);
            int size = TypeSize(type);
            // Unknown types and counts above one million are skipped one entry at a time, and the
            // rest of the table is still read.
            if (size == 0 || cnt > 1_000_000) continue;
            long total = (long)size * cnt;
            // Values of at most 4 bytes sit inline in the entry's last field; larger ones sit at
            // Start plus the stored offset. For example, SHORT with count 2 is 4 bytes and inline,
            // while count 3 is 6 bytes and is read through the offset.
            long valuePos = total <= 4 ? ep + 8 : Start + U32(ep + 8);
            if (valuePos < 0 || valuePos + total > Data.Length) continue;
            // ValueOffset is absolute in Data, and the entry's own position ep is passed along as
            // well.
            entries.Add(new TiffEntry(tag, type, cnt, (int)valuePos, ep));
        }
        long after = pos + 2 + (long)count * 12;
        if (after + 4 <= Data.Length)
            nextIfd = (int)Math.Min(int.MaxValue, U32((int)after));
        return entries;
    }

    /// <summary>Position des auf ein IFD folgenden naechsten-IFD-4-Byte-Felds.</summary>
    public int NextIfdFieldPos(int relOffset)
    {
        // Uses the same layout arithmetic as ReadIfd but without its entry-count limit. It returns
        // an absolute position in Data, usable with WriteU32, or -1 when the field lies outside
        // the array.
        long pos = Start + (long)relOffset;
        if (relOffset <= 0 || pos + 2 > Data.Length) return -1;
        int count = U16((int)pos);
        long after = pos + 2 + (long)count * 12;
        return after + 4 <= Data.Length ? (int)after : -1;
    }

    /// <summary>Liest einen ASCII-Wert (Typ 2, getrimmt um Null/Whitespace).</summary>
    public string? String(TiffEntry e)
    {
        // BYTE and UNDEFINED are accepted as text too. The bytes are decoded as UTF-8 and cut at
        // the first NUL, so padding after a terminator is dropped.
        if (e.Type != 2 && e.Type != 7 && e.Type != 1) return null;
        string s = Encoding.UTF8.GetString(Data, e.ValueOffset, (int)e.Count);
        int nul = s.IndexOf('\0');
        if (nul >= 0) s = s.Substring(0, nul);
        s = s.Trim();
        // Empty or whitespace-only values become null.
        return s.Length == 0 ? null : s;
    }

    /// <summary>Ganzzahl-Wert (BYTE/SHORT/LONG/SBYTE/SSHORT/SLONG), Index bei Arrays.</summary>
    public uint? UInt(TiffEntry e, int index = 0)
    {
        // index is checked against Count, so arrays are read element by element. Types not listed,
        // such as rationals or floats, give null.
        if (index >= e.Count) return null;
        // SBYTE and SSHORT are sign-extended before the cast, so 0xFFFF comes back as 0xFFFFFFFF;
        // SLONG is returned as its raw bits.
        return e.Type switch
        {
            1 or 7 => Data[e.ValueOffset + index],
            3 => U16(e.ValueOffset + index * 2),
            4 => U32(e.ValueOffset + index * 4),
            6 => (uint)(sbyte)Data[e.ValueOffset + index],
            8 => (uint)((short)U16(e.ValueOffset + index * 2)),
            9 => U32(e.ValueOffset + index * 4),
            _ => null,
        };
    }

    /// <summary>Rational (zaehler, nenner), unsigned (RATIONAL) oder signed
    /// (SRATIONAL). SHORT/LONG als (wert, 1).</summary>
    public (long n, long d)? Rational(TiffEntry e, int index = 0)
    {
        if (index >= e.Count) return null;
        int p = e.ValueOffset + index * 8;
        if (e.Type == 5) return ((long)U32(p), (long)U32(p + 4));
        // SRATIONAL halves are reinterpreted as int, so the sign survives the widening to long.
        if (e.Type == 10) return ((int)U32(p), (int)U32(p + 4));
        // SHORT and LONG map to a fraction with denominator 1.
        if (e.Type is 3 or 4) return ((long)(UInt(e, index) ?? 0), 1);
        return null;
    }

    public double? Double(TiffEntry e, int index = 0)
    {
        if (index >= e.Count) return null;
        // FLOAT is the 32-bit pattern reinterpreted, not numerically converted.
        if (e.Type == 11) return BitConverter.Int32BitsToSingle((int)U32(e.ValueOffset + index * 4));
        if (e.Type == 12)
        {
            var a = U32(e.ValueOffset + index * 8);
            var b = U32(e.ValueOffset + index * 8 + 4);
            // U32 already swaps each word by byte order, so in little-endian data the first word
            // is the low half and in big-endian data the high half.
            return BitConverter.Int64BitsToDouble(
                Little ? (((long)b) << 32) | a : (((long)a) << 32) | b);
        }
        var r = Rational(e, index);
        // Falls back to Rational, where a zero denominator gives null instead of infinity; for
        // example, 1/250 yields 0.004.
        if (r is null || r.Value.d == 0) return null;
        return (double)r.Value.n / r.Value.d;
    }
}
