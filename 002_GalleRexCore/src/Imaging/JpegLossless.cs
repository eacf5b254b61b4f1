/*
 * Rotates, mirrors and block-aligned crops baseline and progressive Huffman JPEGs without
 * re-quantizing. Every scan is decoded into per-component arrays of quantized DCT coefficients.
 * Whole 8x8 blocks are then rearranged, and the result is re-encoded as one sequential stream with
 * freshly optimized Huffman tables. Parse builds the Jpeg model, Plan derives target size and edge
 * loss, and Write or CropCore builds the remapped components that Encode serializes. File
 * operations always pass through ReplaceVerified, which decodes the output with SkiaSharp before
 * moving a temporary file over the target. Component.DcPred is mutable state shared by decoding
 * and encoding and is reset at every scan start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalleRex.Core.Imaging.Metadata;
using SkiaSharp;

namespace GalleRex.Core.Imaging;

/// <summary>
/// Verlustfreie, pixelexakte JPEG-Transformationen (EXIF-Rotation, Spiegeln und Zuschneiden). Quantisierte Koeffizienten
/// werden ohne erneute Quantisierung umgesetzt und mit optimierten Huffman-Tabellen neu geschrieben; Profile und XMP bleiben erhalten.
/// </summary>
public static class JpegLossless
{
    /// <summary>
    /// The result depends only on the name SupportedFormats.FormatName returns; the file content is
    /// not parsed here.
    /// </summary>
    public static bool IsJpeg(string path) => SupportedFormats.FormatName(path) == "JPEG";

    /// <summary>
    /// Parses only the header, so target size and trim are known without decoding any scan data;
    /// failures come back as an unsupported LosslessCheck instead of an exception.
    /// </summary>
    public static LosslessCheck Check(string path, LosslessOp op) => CheckCore(path, D4.From(op));

    /// <summary>
    /// Works purely in memory and does no decode check of the output. It throws
    /// NotSupportedException for unsupported files and InvalidOperationException when edge blocks
    /// would be dropped while allowTrim is false.
    /// </summary>
    public static byte[] Transform(byte[] jpeg, LosslessOp op, bool allowTrim)
    {
        return TransformCore(jpeg, D4.From(op), allowTrim, out _);
    }

    public static void TransformFile(string path, LosslessOp op, bool allowTrim)
    {
        // The check produced alongside the bytes supplies the dimensions the decoder must report
        // before the original is replaced.
        var result = TransformCore(File.ReadAllBytes(path), D4.From(op), allowTrim, out var check);
        ReplaceVerified(path, result, check.NewWidth, check.NewHeight);
    }

    /// <summary>EXIF-Orientierung (1–8) oder 1, wenn nicht lesbar.</summary>
    public static int ReadOrientation(string path)
    {
        // The header parse returns at the first SOS, so the orientation comes from the last Exif
        // APP1 segment seen before the image data.
        try { return Parse(File.ReadAllBytes(path), headerOnly: true).Orientation; }
        catch { return 1; }
    }

    public static LosslessCheck CheckAutoRotate(string path)
    {
        // With the identity operation only the stored orientation gets applied. An image already
        // at orientation 1 would be rewritten unchanged, so it is reported as unsupported even
        // though the check itself passed.
        var check = CheckCore(path, D4.Identity);
        if (check.Supported && ReadOrientation(path) == 1) return check with { Supported = false };
        return check;
    }

    public static void AutoRotateFile(string path, bool allowTrim)
    {
        // Composing the stored orientation with identity bakes the EXIF rotation into the blocks;
        // Write then resets the orientation tag and XMP value to 1.
        var result = TransformCore(File.ReadAllBytes(path), D4.Identity, allowTrim, out var check);
        ReplaceVerified(path, result, check.NewWidth, check.NewHeight);
    }

    private static LosslessCheck CheckCore(string path, D4 op)
    {
        try
        {
            return Plan(Parse(File.ReadAllBytes(path), headerOnly: true), op, out _);
        }
        catch (Exception ex) { return new LosslessCheck(false, Message(ex), false, 0, 0, 0); }
    }

    private static byte[] TransformCore(byte[] jpeg, D4 op, bool allowTrim, out LosslessCheck check)
    {
        // A full parse decodes every scan. Plan runs on that decoded model and hands its combined
        // transform to Write, so the reported and the written dimensions come from the same
        // calculation.
        var j = Parse(jpeg, false);
        var plan = Plan(j, op, out var final);
        if (!plan.Supported) throw new NotSupportedException(plan.Reason);
        // Plan.Perfect is false when a partial edge MCU would have to be dropped; the caller must
        // opt in through allowTrim.
        if (!plan.Perfect && !allowTrim)
            throw new InvalidOperationException(GalleRex.Core.Localization.L.T("Die Abmessungen passen nicht zum JPEG-Blockraster; der Rand müsste beschnitten werden."));
        check = plan;
        return Write(j, final);
    }

    // ---------------------------------------------------------------- crop

    /// <summary>JPEG-Abmessungen und Blockraster einer Datei, in der Anzeigeorientierung, oder null.</summary>
    public static JpegCropInfo? GetCropInfo(string path)
    {
        try
        {
            var j = Parse(File.ReadAllBytes(path), headerOnly: true);
            // Unsupported variants such as arithmetic or 12-bit files yield null here rather than
            // an exception.
            if (j.Unsupported != null) return null;
            var d = D4.FromOrientation(j.Orientation);
            // When d.T is set, width and height swap so the info is in display orientation. The
            // MCU size is 8 times the largest sampling factors, for example 16x16 for 4:2:0 with
            // Hmax = Vmax = 2.
            return new JpegCropInfo(d.T ? j.Height : j.Width, d.T ? j.Width : j.Height,
                8 * j.Hmax, 8 * j.Vmax, j.Orientation);
        }
        catch { return null; }
    }

    /// <summary>Gewünschter Ausschnitt auf die nächstgelegenen MCU-Blockgrenzen – links/oben wird abgeschnitten,
    /// rechts/unten nach innen korrigiert, sofern der Restrand für einen vollständigen Block reicht.</summary>
    public static PixelBox AlignCrop(JpegCropInfo info, PixelBox wanted)
    {
        var d = D4.FromOrientation(info.Orientation);
        // w and h are the stored file dimensions, while info.Width and info.Height are the
        // displayed ones.
        int w = d.T ? info.Height : info.Width, h = d.T ? info.Width : info.Height;
        // The wanted box is clamped in display coordinates and then mapped back into file
        // coordinates, where the MCU grid actually lies.
        var box = MapBox(Inverse(d), wanted.Clamp(info.Width, info.Height), info.Width, info.Height);
        // Liegt die unvollständige Randseite nach der Transformation am Anfang, wird die Länge auf volle Blöcke gerundet.
        bool horizEnd = (d.H && !d.T) || (d.V && d.T), vertEnd = (d.H && d.T) || (d.V && !d.T);
        // Alignment happens in file coordinates: the horizontal axis uses McuWidth, which is
        // 8*Hmax of the stored frame.
        var (x, x2) = AlignAxis(box.X, box.X + box.Width, w, info.McuWidth, horizEnd);
        var (y, y2) = AlignAxis(box.Y, box.Y + box.Height, h, info.McuHeight, vertEnd);
        // The aligned file-space box is mapped forward again, so callers receive display
        // coordinates.
        return MapBox(d, new PixelBox(x, y, x2 - x, y2 - y), w, h);
    }

    /// <summary>
    /// The start is floored to a block boundary. If the partial edge must not survive on this axis
    /// (endAligned), the length is rounded to whole blocks inside the last full block. For example,
    /// size 100, mcu 16, a=5, b=60 gives a=0, full=96, length round(60/16)*16=64, so (0,64). When
    /// no full block lies after a, a zero-length range results, which CropCore rejects.
    /// </summary>
    private static (int, int) AlignAxis(int a, int b, int size, int mcu, bool endAligned)
    {
        a = Math.Clamp(a, 0, size - 1);
        b = Math.Clamp(b, a + 1, size);
        a -= a % mcu;
        // The end stays unaligned here because a trailing partial block remains at the end after
        // the transform.
        if (!endAligned) return (a, b);
        int full = size - size % mcu;                       // letzter voller Block endet hier
        if (full <= a) return (a, a);
        int length = (int)Math.Round((double)(b - a) / mcu) * mcu;
        length = Math.Clamp(length, mcu, full - a);
        return (a, a + length);
    }

    /// <summary>
    /// Searches D4.All linearly for the element whose composition with d is Identity.
    /// </summary>
    private static D4 Inverse(D4 d) => D4.All.First(e => d.Then(e) == D4.Identity);

    /// <summary>
    /// Maps two opposite corner pixels and rebuilds the box from their minimum and distance, so the
    /// size survives a width/height swap. An empty box maps to an all-zero box.
    /// </summary>
    private static PixelBox MapBox(D4 d, PixelBox b, int w, int h)
    {
        if (b.Width <= 0 || b.Height <= 0) return new PixelBox(0, 0, 0, 0);
        var a = d.Map(b.X, b.Y, w, h);
        var c = d.Map(b.X + b.Width - 1, b.Y + b.Height - 1, w, h);
        int x = Math.Min(a.Item1, c.Item1), y = Math.Min(a.Item2, c.Item2);
        return new PixelBox(x, y, Math.Abs(a.Item1 - c.Item1) + 1, Math.Abs(a.Item2 - c.Item2) + 1);
    }

    /// <summary>Verlustfreier Zuschnitt ohne Orientierungsübernahme – siehe <see cref="CropFile"/>.</summary>
    public static byte[] Crop(byte[] jpeg, PixelBox box) => CropCore(jpeg, box, out _);

    private static byte[] CropCore(byte[] jpeg, PixelBox box, out PixelBox result)
    {
        var j = Parse(jpeg, false);
        if (j.Unsupported != null) throw new NotSupportedException(j.Unsupported);
        var d = D4.FromOrientation(j.Orientation);
        var info = new JpegCropInfo(d.T ? j.Height : j.Width, d.T ? j.Width : j.Height,
            8 * j.Hmax, 8 * j.Vmax, j.Orientation);
        // AlignCrop may shrink the box; result is what the output really contains and is returned
        // to CropFile's caller.
        result = AlignCrop(info, box);
        if (result.Width <= 0 || result.Height <= 0)
            throw new InvalidOperationException(GalleRex.Core.Localization.L.T("Der Ausschnitt ist zu klein für einen verlustfreien Zuschnitt."));
        // m is the crop in file coordinates; AlignAxis put its X and Y on block boundaries, so the
        // divisions for ox and oy below drop nothing.
        var m = MapBox(Inverse(d), result, info.Width, info.Height);
        int bw = 8 * j.Hmax, bh = 8 * j.Vmax;
        // The new frame keeps the sampling factors and quantization tables. On axes where Write
        // trims partial blocks, AlignAxis already made m a whole number of blocks, so Write drops
        // nothing more and the size matches result.
        var q = new Jpeg { Width = m.Width, Height = m.Height, Hmax = j.Hmax, Vmax = j.Vmax, Orientation = j.Orientation };
        q.Segments.AddRange(j.Segments);                    // Profile und Kommentar bleiben erhalten
        for (int t = 0; t < 4; t++) q.Quant[t] = j.Quant[t];
        // Crop size 100 with 16-pixel MCUs gives (100+15)/16 = 7 MCUs; the last one is padding.
        q.McusX = (m.Width + bw - 1) / bw;
        q.McusY = (m.Height + bh - 1) / bh;
        int ox = m.X / bw, oy = m.Y / bh;
        foreach (var c in j.Comps)
        {
            var comp = new Component
            {
                Id = c.Id, H = c.H, V = c.V, Tq = c.Tq,
                Bw = q.McusX * c.H, Bh = q.McusY * c.V,
                Coef = new short[q.McusX * c.H * q.McusY * c.V * 64],
            };
            // The MCU offset times the sampling factor gives this component's block offset, for
            // example ox=3 with H=2 starts at block column 6.
            int cox = ox * c.H, coy = oy * c.V;
            for (int by = 0; by < comp.Bh; by++)
            {
                int srcBy = coy + by;
                if (srcBy >= c.Bh) break;                   // Zufüllblock außerhalb des vollständigen Bildes
                // Rows are copied as one span per block row, limited by what remains in the source
                // row; destination blocks beyond it stay zero.
                int copy = Math.Min(comp.Bw, c.Bw - cox);
                if (copy > 0)
                    c.Coef.AsSpan((srcBy * c.Bw + cox) * 64, copy * 64)
                        .CopyTo(comp.Coef.AsSpan(by * comp.Bw * 64));
            }
            q.Comps.Add(comp);
        }
        // Writing with the stored orientation bakes it into the pixels, exactly as a rotation
        // would.
        return Write(q, d);
    }

    /// <summary>
    /// Zuschnitt nach <paramref name="source"/> nach <paramref name="target"/> schreiben; eine vorhandene
    /// Zieldatei wird nur mit <paramref name="overwrite"/> ersetzt. Rückgabe: der tatsächlich erzeugte Ausschnitt.
    /// </summary>
    public static PixelBox CropFile(string source, string target, PixelBox box, bool overwrite = false)
    {
        // The crop is fully encoded before the target is checked, so an existing target costs the
        // whole encode before the IOException.
        var result = CropCore(File.ReadAllBytes(source), box, out var crop);
        if (!overwrite && File.Exists(target))
            throw new IOException(GalleRex.Core.Localization.L.F("Die Datei «{0}» existiert bereits.", Path.GetFileName(target)));
        // ReplaceVerified moves with overwrite enabled, so the existence check above is the only
        // guard against replacing a file.
        ReplaceVerified(target, result, crop.Width, crop.Height);
        return crop;
    }

    /// <summary>Ergebnis atomar schreiben, mit dem Decoder prüfen und die vorhandene Erstellungszeit erhalten.</summary>
    private static void ReplaceVerified(string path, byte[] result, int expectW, int expectH)
    {
        // A full decode into a BGRA bitmap means malformed entropy data or wrong tables fail here,
        // before the target path is touched.
        using (var check = SKCodec.Create(new SKMemoryStream(result)))
        {
            if (check is null) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Das Ergebnis konnte nicht geprüft werden."));
            int w = check.Info.Width, h = check.Info.Height;
            if (w != expectW || h != expectH) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Das Ergebnis hat unerwartete Abmessungen."));
            using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
            if (check.GetPixels(bmp.Info, bmp.GetPixels()) != SKCodecResult.Success)
                throw new InvalidDataException(GalleRex.Core.Localization.L.T("Das Ergebnis konnte nicht geprüft werden."));
        }
        bool existed = File.Exists(path);
        // The creation time is read first because the temporary file that replaces the target
        // carries its own creation time.
        var created = existed ? File.GetCreationTimeUtc(path) : default;
        // The temporary file sits next to the target so the move stays inside the same directory.
        var tmp = path + ".sollavo-tmp";
        File.WriteAllBytes(tmp, result);
        try
        {
            File.Move(tmp, path, true);
            // A failure to restore the creation time is ignored; the replaced content remains.
            if (existed) try { File.SetCreationTimeUtc(path, created); } catch { }
        }
        catch { try { File.Delete(tmp); } catch { } throw; }
    }

    /// <summary>
    /// These types carry messages meant for the user; any other failure, such as an index error
    /// from truncated data, is reported as a corrupt file.
    /// </summary>
    private static string Message(Exception ex) => ex is NotSupportedException or InvalidDataException or IOException or UnauthorizedAccessException
        ? ex.Message : GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG.");

    // ------------------------------------------------------------- parsing

    private static readonly int[] ZigZag =
    {
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40,
        48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28, 35, 42, 49, 56, 57, 50, 43, 36,
        29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60,
        61, 54, 47, 55, 62, 63
    };

    /// <summary>
    /// One per frame component. Coef holds Bw*Bh blocks of 64 values each, padded to whole MCUs
    /// even when the image edge is partial.
    /// </summary>
    private sealed class Component
    {
        public int Id, H, V, Tq;                      // Kennung, Abtastfaktoren, Quantisierungstabelle
        public int Bw, Bh;                            // Blöcke je Zeile/Spalte (auf die MCU-Kachel aufgefüllt)
        /// <summary>
        /// DcPred is the running DC value of this component, reset at each scan and restart
        /// interval. DcTable and AcTable come from the latest scan header while decoding, and are
        /// reassigned by Encode.
        /// </summary>
        public int DcPred, DcTable, AcTable;
        public short[] Coef = Array.Empty<short>();   // quantisierte Koeffizienten, natürliche Blockreihenfolge
    }

    /// <summary>
    /// Holds a marker byte and its payload without the length field; Encode recomputes the length
    /// when writing.
    /// </summary>
    private sealed class Segment
    {
        public byte Marker;
        public byte[] Payload;
        public Segment(byte marker, byte[] payload) { Marker = marker; Payload = payload; }
    }

    /// <summary>
    /// Shared model produced by Parse and consumed by Plan, Write and CropCore; CropCore also
    /// builds one directly.
    /// </summary>
    private sealed class Jpeg
    {
        /// <summary>
        /// Hmax and Vmax are the largest sampling factors, which set the MCU size of 8*Hmax by
        /// 8*Vmax pixels.
        /// </summary>
        public int Width, Height, Precision = 8, Hmax = 1, Vmax = 1, McusX, McusY;
        /// <summary>
        /// Restart is the DRI interval in MCUs or blocks, where 0 means none; Orientation stays 1
        /// unless an Exif APP1 supplies 1 to 8.
        /// </summary>
        public int Restart, Orientation = 1;
        public bool Progressive, FrameSeen;
        public string? Unsupported;                   // Grund, falls die Datei nicht verarbeitet werden kann
        public List<Component> Comps = new();
        /// <summary>
        /// Only APPn and COM segments that appear before the first scan are kept.
        /// </summary>
        public readonly List<Segment> Segments = new();
        /// <summary>
        /// Indexed by the Tq value 0..3 from the frame header.
        /// </summary>
        public readonly ushort[][] Quant = new ushort[4][];   // natürliche Reihenfolge
        /// <summary>
        /// Indexed by the table id 0..3 from DHT; an entry is null until defined.
        /// </summary>
        public readonly Huffman?[] Dc = new Huffman[4], Ac = new Huffman[4];
    }

    /// <summary>
    /// Canonical Huffman decoder: codes of one length are consecutive, so a code is matched by
    /// comparing it with the largest code of its length.
    /// </summary>
    private sealed class Huffman
    {
        private readonly byte[] _vals;
        private readonly int[] _minCode = new int[17], _maxCode = new int[18], _valPtr = new int[17];

        /// <summary>
        /// For example, counts starting 0,2,1 give no 1-bit codes (maxCode[1] = -1), 2-bit codes 00
        /// and 01, and the 3-bit code 100, since code doubles after each length.
        /// </summary>
        public Huffman(byte[] counts, byte[] vals)
        {
            _vals = vals;
            int code = 0, p = 0;
            for (int l = 1; l <= 16; l++)
            {
                _valPtr[l] = p; _minCode[l] = code;
                code += counts[l - 1]; p += counts[l - 1];
                _maxCode[l] = counts[l - 1] > 0 ? code - 1 : -1;
                code <<= 1;
            }
            // Sentinel only; Decode never looks beyond length 16.
            _maxCode[17] = int.MaxValue;
        }

        /// <summary>
        /// Reads one bit at a time, most significant first, until the code fits a length. If
        /// nothing fits after 16 bits, the data is treated as corrupt.
        /// </summary>
        public int Decode(BitReader r)
        {
            int code = 0;
            for (int l = 1; l <= 16; l++)
            {
                code = (code << 1) | r.Bit();
                if (code <= _maxCode[l]) return _vals[_valPtr[l] + code - _minCode[l]];
            }
            throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        }
    }

    private sealed class BitReader
    {
        private byte[] _data;
        private int _pos, _bits;
        private uint _acc;
        private bool _marker;                         // ein Markercode wurde gelesen – es kommen keine Bits mehr

        public BitReader(byte[] data, int pos) { _data = data; _pos = pos; }

        /// <summary>
        /// _acc keeps shifting left and only its low _bits bits are valid, so overflowing old bits
        /// is harmless.
        /// </summary>
        public int Bit()
        {
            if (_bits == 0) Fill();
            _bits--;
            return (int)(_acc >> _bits) & 1;
        }

        /// <summary>
        /// Reads s bits as an unsigned number, first bit most significant; s = 0 gives 0.
        /// </summary>
        public int Receive(int s)
        {
            int v = 0;
            for (int i = 0; i < s; i++) v = (v << 1) | Bit();
            return v;
        }

        /// <summary>
        /// FF 00 is a stuffed data byte and yields FF. Any other FF xx is a marker: input stops,
        /// and from then on zero bytes are fed, so a truncated scan decodes as zeros instead of
        /// running past the marker.
        /// </summary>
        private void Fill()
        {
            int b = 0;
            if (!_marker && _pos < _data.Length)
            {
                b = _data[_pos];
                if (b == 0xFF)
                {
                    // At the very end of the buffer a lone FF is treated as if EOI followed.
                    int n = _pos + 1 < _data.Length ? _data[_pos + 1] : 0xD9;
                    if (n == 0x00) _pos += 2;             // stuffed FF
                    else { _marker = true; b = 0; }       // Segment endet hier
                }
                else _pos++;
            }
            _acc = (_acc << 8) | (uint)b;
            _bits += 8;
        }

        /// <summary>Neustartmarker überspringen (Restbits vor der Grenze werden verworfen).</summary>
        public void Restart()
        {
            // Bits left before the boundary are padding by definition of the format and are
            // dropped.
            _bits = 0;
            _acc = 0;
            int p = _pos;
            while (p + 1 < _data.Length && !(_data[p] == 0xFF && _data[p + 1] >= 0xD0 && _data[p + 1] <= 0xD7)) p++;
            // Skips past the RST marker itself, or stops at the end of the data when none is
            // found.
            _pos = Math.Min(_data.Length, p + 2);
            _marker = false;
        }

        /// <summary>Position des nächsten Markers hinter den verbrauchten Bitdaten.</summary>
        public int End()
        {
            // Restart markers and stuffed FF 00 pairs are skipped, so the scan ends at the next
            // real marker such as EOI, DHT or the next SOS.
            int p = _pos;
            while (p + 1 < _data.Length && !(_data[p] == 0xFF && _data[p + 1] != 0x00 && (_data[p + 1] < 0xD0 || _data[p + 1] > 0xD7))) p++;
            return p;
        }
    }

    private static Jpeg Parse(byte[] d, bool headerOnly)
    {
        // Only the SOI signature is checked up front; everything else is validated per segment.
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
            throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        var j = new Jpeg();
        int p = 2;
        bool dataSeen = false;
        // Each round needs at least a marker and a two-byte length.
        while (p + 4 <= d.Length)
        {
            if (d[p] != 0xFF) { p++; continue; }              // Padding
            byte m = d[p + 1];
            // Repeated FF bytes are fill before a marker.
            if (m == 0xFF) { p++; continue; }
            p += 2;
            if (m == 0xD9) break;                             // EOI
            if (m >= 0xD0 && m <= 0xD7 || m == 0x01) continue;// keine Längenangabe: RST, TEM
            // The big-endian length includes its own two bytes, so the payload is len - 2 bytes.
            int len = (d[p] << 8) | d[p + 1];
            if (len < 2 || p + len > d.Length) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            var s = d.AsSpan(p + 2, len - 2);
            switch (m)
            {
                case 0xC0: case 0xC1: case 0xC2:
                    // SOF0, SOF1 and SOF2 are the Huffman baseline, extended and progressive
                    // frames; only the progressive flag distinguishes them later.
                    ReadFrame(j, s, m == 0xC2);
                    break;
                case 0xC4: ReadHuffman(j, s); break;
                case 0xCC: break;                             // Arithmetiktabellen: ohne Kodierer unnötig

                case 0xC3: case 0xC5: case 0xC6: case 0xC7:
                    j.Unsupported = GalleRex.Core.Localization.L.T("Verlustfreie bzw. hierarchische JPEG-Dateien werden nicht unterstützt.");
                    return j;
                case 0xC9: case 0xCA: case 0xCB: case 0xCD: case 0xCE: case 0xCF:
                    j.Unsupported = GalleRex.Core.Localization.L.T("Arithmetisch kodierte JPEG-Dateien werden nicht unterstützt.");
                    return j;
                case 0xDB: ReadQuant(j, s); break;
                case 0xDD:
                    if (s.Length < 2) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
                    j.Restart = (s[0] << 8) | s[1];
                    break;
                case 0xDA:
                    if (!j.FrameSeen) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
                    // A header-only parse stops at the first SOS, so tables defined between later
                    // scans are never read in that mode.
                    if (headerOnly) return j;
                    dataSeen = true;
                    // DecodeScan returns the position of the marker after the entropy data, so the
                    // loop continues from there instead of adding len.
                    p = DecodeScan(j, d, s, p + len);
                    continue;
                case >= 0xE0 and <= 0xEF:
                case 0xFE:
                    // APPn und Kommentar: gültige Segmente werden unverändert weitergegeben.
                    if (!dataSeen)
                    {
                        j.Segments.Add(new Segment(m, s.ToArray()));
                        if (m == 0xE1 && ExifOrientation(s.ToArray()) is { } o) j.Orientation = o;
                    }
                    break;
                default:
                    break;
            }
            p += len;
        }
        if (!j.FrameSeen) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        // A full parse with a frame but no scan is rejected, because there would be no
        // coefficients to write.
        if (!headerOnly && !dataSeen) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        return j;
    }
    
    /// <summary>
    /// Unsupported precision or zero size sets Unsupported and returns before components are read.
    /// Parse continues, and callers check Unsupported; DecodeScan throws on it.
    /// </summary>
    private static void ReadFrame(Jpeg j, ReadOnlySpan<byte> s, bool progressive)
    {
        if (s.Length < 6) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        j.FrameSeen = true;
        j.Progressive = progressive;
        j.Precision = s[0];
        j.Height = (s[1] << 8) | s[2];
        j.Width = (s[3] << 8) | s[4];
        int n = s[5];
        if (j.Precision != 8)
        {
            j.Unsupported = GalleRex.Core.Localization.L.T("Nur JPEG-Dateien mit 8 Bit je Kanal werden unterstützt.");
            return;
        }
        if (j.Width == 0 || j.Height == 0)
        {
            j.Unsupported = GalleRex.Core.Localization.L.T("JPEG ohne Höhenangabe (DNL) wird nicht unterstützt.");
            return;
        }
        // At most four components, each taking three bytes after the six-byte header.
        if (n < 1 || n > 4 || s.Length < 6 + 3 * n) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        for (int i = 0; i < n; i++)
        {
            int o = 6 + i * 3;
            // Tq is masked to 0..3, so it always indexes Jpeg.Quant without a range check.
            var c = new Component { Id = s[o], H = s[o + 1] >> 4, V = s[o + 1] & 0xF, Tq = s[o + 2] & 0x3 };
            if (c.H < 1 || c.H > 4 || c.V < 1 || c.V > 4) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            j.Comps.Add(c);
        }
        j.Hmax = j.Comps.Max(c => c.H);
        j.Vmax = j.Comps.Max(c => c.V);
        // Rounds up to whole MCUs, for example width 1000 with Hmax 2 gives (1000+15)/16 = 63.
        j.McusX = (j.Width + 8 * j.Hmax - 1) / (8 * j.Hmax);
        j.McusY = (j.Height + 8 * j.Vmax - 1) / (8 * j.Vmax);
        foreach (var c in j.Comps)
        {
            c.Bw = j.McusX * c.H;
            c.Bh = j.McusY * c.V;
            // Rejects sizes whose coefficient array would exceed the largest .NET array before
            // anything is allocated.
            if ((long)c.Bw * c.Bh * 64 > Array.MaxLength)
                throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        }
    }

    /// <summary>
    /// One DHT segment may hold several tables; tc 0 means DC and any other value AC.
    /// </summary>
    private static void ReadHuffman(Jpeg j, ReadOnlySpan<byte> s)
    {
        int p = 0;
        while (p + 17 <= s.Length)
        {
            int tc = s[p] >> 4, th = s[p] & 0xF;
            var counts = s.Slice(p + 1, 16).ToArray();
            int n = counts.Sum(b => b);
            // The sixteen counts give the number of symbol bytes that must follow; th above 3
            // would not index the four table slots.
            if (p + 17 + n > s.Length || th > 3) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            var vals = s.Slice(p + 17, n).ToArray();
            if (tc == 0) j.Dc[th] = new Huffman(counts, vals);
            else j.Ac[th] = new Huffman(counts, vals);
            p += 17 + n;
        }
    }

    /// <summary>
    /// pq 0 means 8-bit entries and any other value 16-bit entries; entries arrive in zigzag order
    /// and are stored in natural order.
    /// </summary>
    private static void ReadQuant(Jpeg j, ReadOnlySpan<byte> s)
    {
        int p = 0;
        while (p < s.Length)
        {
            int pq = s[p] >> 4, tq = s[p] & 0x3;
            if (p + 1 + (pq == 0 ? 64 : 128) > s.Length)
                throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            var t = new ushort[64];
            for (int i = 0; i < 64; i++) t[ZigZag[i]] = pq == 0 ? s[p + 1 + i] : (ushort)((s[p + 1 + 2 * i] << 8) | s[p + 2 + 2 * i]);
            j.Quant[tq] = t;
            p += 1 + (pq == 0 ? 64 : 128);
        }
    }

    /// <summary>Liest einen Scan vollständig ein (alle Scanarten); liefert Position hinter den Bitdaten.</summary>
    private static int DecodeScan(Jpeg j, byte[] d, ReadOnlySpan<byte> hdr, int dataPos)
    {
        // Unsupported frames get as far as SOS and fail here with their reason.
        if (j.Unsupported != null) throw new NotSupportedException(j.Unsupported);
        // Coefficient arrays are allocated on the first scan only; later progressive scans refine
        // the same arrays.
        if (j.Comps[0].Coef.Length == 0)
            foreach (var c in j.Comps) c.Coef = new short[c.Bw * c.Bh * 64];
        if (hdr.Length < 1) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        int ns = hdr[0];
        if (hdr.Length < 4 + ns * 2) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        var scan = new List<Component>();
        for (int i = 0; i < ns; i++)
        {
            int cid = hdr[1 + i * 2];
            var c = j.Comps.FirstOrDefault(x => x.Id == cid) ?? throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            // Each scan header sets the table ids per component, so the values from the most
            // recent scan apply.
            c.DcTable = hdr[2 + i * 2] >> 4;
            c.AcTable = hdr[2 + i * 2] & 0xF;
            if (c.DcTable > 3 || c.AcTable > 3) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            scan.Add(c);
        }
        int p = 1 + ns * 2;
        int ss = hdr[p], se = hdr[p + 1], ah = hdr[p + 2] >> 4, al = hdr[p + 2] & 0xF;
        // Sequential scans always cover the full spectrum, whatever the header says.
        if (!j.Progressive) { ss = 0; se = 63; ah = al = 0; }
        if (se > 63 || ss > se) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
        var r = new BitReader(d, dataPos);
        // DC prediction restarts at zero in every scan.
        foreach (var c in j.Comps) c.DcPred = 0;
        // eobrun carries an end-of-band run across blocks of one scan; mcu counts coded units for
        // the restart interval.
        int eobrun = 0, mcu = 0;

        // After every Restart-th unit, except after the last one, the RST marker is skipped and
        // the predictors and EOB run are reset. With Restart 4 and 10 units, this happens after
        // units 4 and 8.
        void HandleRestart(int remaining)
        {
            if (j.Restart > 0 && ++mcu % j.Restart == 0 && remaining > 0)
            {
                r.Restart();
                foreach (var c in j.Comps) c.DcPred = 0;
                eobrun = 0;
            }
        }

        void DecodeBlock(Component c, int bx, int by)
        {
            // Padding blocks of the interleaved grid outside the allocated array are decoded but
            // not stored.
            if (bx >= c.Bw || by >= c.Bh) return;            // Zufüllblock außerhalb des vollständigen Bildes
            var coef = c.Coef.AsSpan((by * c.Bw + bx) * 64, 64);
            if (!j.Progressive)
            {
                Sequential(j, c, coef, r);
                return;
            }
            // A DC first pass stores the predicted value shifted up by al, and a refinement pass
            // ORs in one more bit at position al.
            if (ss == 0)
            {
                if (ah == 0)
                {
                    int t = j.Dc[c.DcTable]?.Decode(r) ?? throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
                    int diff = t == 0 ? 0 : Extend(r.Receive(t), t);
                    c.DcPred += diff;
                    coef[0] = (short)(c.DcPred << al);
                }
                else if (r.Bit() == 1) coef[0] |= (short)(1 << al);
                return;
            }
            // AC scans require the AC table named in the scan header.
            var ach = j.Ac[c.AcTable] ?? throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            if (ah == 0)
            {
                // A pending EOB run means this block has no further coefficients in the band.
                if (eobrun > 0) { eobrun--; return; }
                for (int k = ss; k <= se; k++)
                {
                    int sym = ach.Decode(r), rrr = sym >> 4, s0 = sym & 15;
                    if (s0 != 0)
                    {
                        k += rrr;
                        if (k > 63) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
                        coef[ZigZag[k]] = (short)(Extend(r.Receive(s0), s0) << al);
                    }
                    else if (rrr == 15) k += 15;          // 16 Nullen
                    else
                    {
                        // EOBn spans 2^rrr plus rrr extra bits of blocks, including the current
                        // one. For example, rrr=2 with extra bits 3 gives 7, leaving 6 for the
                        // following blocks.
                        eobrun = 1 << rrr;
                        if (rrr != 0) eobrun += r.Receive(rrr);
                        eobrun--;
                        return;
                    }
                }
                return;
            }
            // bit is the correction at position al and neg its negative; a magnitude grows away
            // from zero in the coefficient's own sign direction.
            int bit = 1 << al, neg = -1 << al;
            int k2 = ss;
            if (eobrun == 0)
            {
                for (; k2 <= se; k2++)
                {
                    int sym = ach.Decode(r), rrr = sym >> 4, s0 = sym & 15;
                    int newv = 0;
                    // A newly significant coefficient gets +bit or -bit from one sign bit.
                    if (s0 != 0) newv = r.Bit() == 1 ? bit : neg;
                    else if (rrr != 15)
                    {
                        eobrun = 1 << rrr;
                        if (rrr != 0) eobrun += r.Receive(rrr);
                        break;
                    }
                    // Walks forward, giving correction bits to coefficients that are already
                    // nonzero and counting down rrr on zero ones. It stops at the zero position
                    // that receives the new value.
                    while (k2 <= se)
                    {
                        ref short coef_ = ref coef[ZigZag[k2]];
                        if (coef_ != 0)
                        {
                            if (r.Bit() == 1 && (coef_ & bit) == 0) coef_ += (short)(coef_ >= 0 ? bit : neg);
                        }
                        else if (--rrr < 0) break;
                        k2++;
                    }
                    if (newv != 0 && k2 <= 63) coef[ZigZag[k2]] = (short)newv;
                }
            }
            // Inside an EOB run, coefficients that are already nonzero in the band still read one
            // correction bit each.
            if (eobrun > 0)
            {
                for (; k2 <= se; k2++)
                {
                    ref short c2 = ref coef[ZigZag[k2]];
                    if (c2 != 0 && r.Bit() == 1 && (c2 & bit) == 0) c2 += (short)(c2 >= 0 ? bit : neg);
                }
                eobrun--;
            }
        }

        if (scan.Count == 1)
        {
            // Counts only blocks covering the component's own samples, not the padded MCU grid.
            var c = scan[0];                              // nicht verschachtelter Scan: nur Blöcke innerhalb des Bildes
            int cbw = CompBlocks(j.Width, c.H, j.Hmax), cbh = CompBlocks(j.Height, c.V, j.Vmax);
            int remaining = cbw * cbh;
            for (int by = 0; by < cbh; by++)
                for (int bx = 0; bx < cbw; bx++)
                {
                    DecodeBlock(c, bx, by);
                    HandleRestart(remaining - (by * cbw + bx + 1));
                }
        }
        else
        {
            // Interleaved scans walk the full padded MCU grid; each MCU holds H*V blocks of every
            // scanned component in order.
            int remaining = j.McusX * j.McusY;
            for (int my = 0; my < j.McusY; my++)
                for (int mx = 0; mx < j.McusX; mx++)
                {
                    foreach (var c in scan)
                        for (int v = 0; v < c.V; v++)
                            for (int h = 0; h < c.H; h++)
                                DecodeBlock(c, mx * c.H + h, my * c.V + v);
                    HandleRestart(remaining - (my * j.McusX + mx + 1));
                }
        }
        // The caller continues parsing from the marker that follows the entropy data.
        return r.End();

        // Baseline block decoding. Symbol 0x00 ends the block (EOB) and 0xF0 skips 16 zeros (ZRL).
        // Otherwise the high nibble skips zeros and the low nibble gives the size of the value
        // bits.
        static void Sequential(Jpeg j, Component c, Span<short> coef, BitReader r)
        {
            var dc = j.Dc[c.DcTable] ?? throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            var ac = j.Ac[c.AcTable] ?? throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            int t = dc.Decode(r);
            int diff = t == 0 ? 0 : Extend(r.Receive(t), t);
            c.DcPred += diff;
            coef[0] = (short)c.DcPred;
            for (int k = 1; k < 64; k++)
            {
                int sym = ac.Decode(r), rs = sym >> 4, s0 = sym & 15;
                if (s0 == 0)
                {
                    if (rs != 15) break;
                    k += 15;
                }
                else
                {
                    k += rs;
                    if (k > 63) throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
                    coef[ZigZag[k]] = (short)Extend(r.Receive(s0), s0);
                }
            }
        }
    }

    /// <summary>
    /// Component samples along one axis are rounded up, then blocks are rounded up. For example,
    /// width 1000 with factor 1 of max 2 gives 500 samples and 63 blocks, while factor 2 gives 1000
    /// samples and 125 blocks.
    /// </summary>
    private static int CompBlocks(int size, int samp, int max) => ((size * samp + max - 1) / max + 7) / 8;

    /// <summary>
    /// JPEG sign extension: values below 2^(t-1) are negative. For example, t=3, v=2 gives 2 - 8 +
    /// 1 = -5.
    /// </summary>
    private static int Extend(int v, int t) => v >= 1 << (t - 1) ? v : v + ((-1) << t) + 1;

    private static int? ExifOrientation(byte[] app1)
    {
        // Expects the Exif identifier, with the TIFF header starting at offset 6.
        if (app1.Length < 14 || System.Text.Encoding.ASCII.GetString(app1, 0, 4) != "Exif") return null;
        var tiff = TiffView.Open(app1, 6);
        if (tiff == null) return null;
        foreach (var e in tiff.ReadIfd(tiff.Ifd0, out _))
            if (e.Tag == 0x0112 && tiff.UInt(e) is uint o && o is >= 1 and <= 8) return (int)o;
        return null;
    }

    // --------------------------------------------------------- transform

    /// <summary>Zielabmessungen und Randverlust einer Transformation (vor Anwendung).</summary>
    private static LosslessCheck Plan(Jpeg j, D4 op, out D4 d4)
    {
        // The stored orientation is composed with the requested operation, so the output holds the
        // final pixels and needs orientation 1.
        d4 = D4.FromOrientation(j.Orientation).Then(op);
        if (j.Unsupported != null) return new LosslessCheck(false, j.Unsupported, false, 0, 0, 0);
        int bw = 8 * j.Hmax, bh = 8 * j.Vmax;
        // horiz and vert mark the axes whose partial edge block would leave the end of the image
        // under d4; there it must be trimmed.
        bool horiz = d4.H && !d4.T || d4.V && d4.T, vert = d4.H && d4.T || d4.V && !d4.T;
        // For example, width 1001 with 16-pixel MCUs loses 1001 % 16 = 9 columns, giving cw = 992.
        int cw = horiz ? j.Width - j.Width % bw : j.Width, ch = vert ? j.Height - j.Height % bh : j.Height;
        if (cw == 0 || ch == 0) return new LosslessCheck(false, GalleRex.Core.Localization.L.T("Das Bild ist zu klein für eine verlustfreie Drehung."), false, 0, 0, 0);
        bool exact = cw == j.Width && ch == j.Height;
        // When d4.T is set, the output size swaps; the last value counts dropped columns plus
        // dropped rows.
        return new LosslessCheck(true, null, exact, d4.T ? ch : cw, d4.T ? cw : ch, (j.Width - cw) + (j.Height - ch));
    }

    private static byte[] Write(Jpeg j, D4 d)
    {
        int bw = 8 * j.Hmax, bh = 8 * j.Vmax;
        // Uses the same trimming rule as Plan, so the written size equals the planned one.
        bool horiz = d.H && !d.T || d.V && d.T, vert = d.H && d.T || d.V && !d.T;
        int cw = horiz ? j.Width - j.Width % bw : j.Width, ch = vert ? j.Height - j.Height % bh : j.Height;
        int w2 = d.T ? ch : cw, h2 = d.T ? cw : ch;
        // When d.T is set, the sampling factors and MCU extents swap along with the axes.
        int hmax = d.T ? j.Vmax : j.Hmax, vmax = d.T ? j.Hmax : j.Vmax;
        int mcusX = (w2 + 8 * hmax - 1) / (8 * hmax), mcusY = (h2 + 8 * vmax - 1) / (8 * vmax);

        // transformierte Koeffizienten im Zielblockraster aufbauen (natürliche Blockreihenfolge)
        var comps = new List<Component>();
        foreach (var c in j.Comps)
        {
            var o = new Component
            {
                Id = c.Id, H = d.T ? c.V : c.H, V = d.T ? c.H : c.V, Tq = c.Tq,
            };
            o.Bw = mcusX * o.H; o.Bh = mcusY * o.V;
            // Padding blocks that no source block maps to stay zero.
            o.Coef = new short[(long)o.Bw * o.Bh * 64];
            // olimW counts this component's blocks across the trimmed width, for example 992 * 2 /
            // 16 = 124 for H=2, hmax=2; mirroring reverses indices within this limit.
            int olimW = w2 * o.H / (8 * hmax), olimH = h2 * o.V / (8 * vmax);
            for (int oy = 0; oy < o.Bh; oy++)
                for (int ox = 0; ox < o.Bw; ox++)
                {
                    int ix = ox, iy = oy;
                    // Indices past the limit are padding and are skipped, so mirroring never pulls
                    // a partial block to the start.
                    if (d.H) { if (ix >= olimW) continue; ix = olimW - 1 - ix; }
                    if (d.V) { if (iy >= olimH) continue; iy = olimH - 1 - iy; }
                    // When d.T is set, block column and row swap before the source block is looked
                    // up.
                    int sx = d.T ? iy : ix, sy = d.T ? ix : iy;
                    if (sx >= c.Bw || sy >= c.Bh) continue;
                    var src = c.Coef.AsSpan((sy * c.Bw + sx) * 64, 64);
                    var dst = o.Coef.AsSpan((oy * o.Bw + ox) * 64, 64);
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                        {
                            // Inside the block, d.T selects the transposed coefficient.
                            int v = d.T ? src[x * 8 + y] : src[y * 8 + x];
                            // Mirroring negates coefficients of odd frequency along the mirrored
                            // axis; when a coefficient is odd along both mirrored axes, the two
                            // negations cancel through the XOR.
                            if (((d.H && (x & 1) == 1) ^ (d.V && (y & 1) == 1))) v = -v;
                            dst[y * 8 + x] = (short)v;
                        }
                }
            comps.Add(o);
        }

        // Quantisierungstabellen im Zielkoordinatensystem (Transponierung aller vorkommenden Tabellen)
        var quant = new ushort[4][];
        for (int t = 0; t < 4; t++)
        {
            var q = j.Quant[t];
            // A transposed block must be dequantized by the transposed table, or the coefficients
            // would meet the wrong step sizes.
            if (q != null) quant[t] = d.T ? Enumerable.Range(0, 64).Select(k => q[(k % 8) * 8 + (k / 8)]).ToArray() : q;
        }
        // Payloads are cloned so patching never changes the parsed model.
        var segments = j.Segments.Select(s => new Segment(s.Marker, (byte[])s.Payload.Clone())).ToList();
        foreach (var s in segments)
            if (s.Marker == 0xE1) { PatchExif(s.Payload, w2, h2); PatchXmp(s.Payload); }
        return Encode(segments, quant, comps, w2, h2, hmax, vmax, mcusX, mcusY);
    }

    /// <summary>EXIF: Orientierung und Pixelabmessungen anpassen, Miniaturansicht abkoppeln.</summary>
    private static void PatchExif(byte[] app1, int w, int h)
    {
        if (app1.Length < 14 || System.Text.Encoding.ASCII.GetString(app1, 0, 4) != "Exif") return;
        var tiff = TiffView.Open(app1, 6);
        if (tiff == null) return;
        int ifd1;
        foreach (var e in tiff.ReadIfd(tiff.Ifd0, out ifd1))
            if (e.Tag == 0x0112 && e.Type == 3) tiff.WriteU16(e.ValueOffset, 1);   // pixelgleich gedreht
        // IFD0 is read again to find the Exif sub-IFD pointer, tag 0x8769.
        foreach (var e in tiff.ReadIfd(tiff.Ifd0, out _))
            if (e.Tag == 0x8769 && tiff.UInt(e) is uint sub)
                foreach (var x in tiff.ReadIfd((int)sub, out _))
                {
                    // 0xA002 and 0xA003 are the EXIF pixel dimensions; a SHORT entry is updated
                    // only when the new value fits 16 bits.
                    uint nv = x.Tag == 0xA002 ? (uint)w : x.Tag == 0xA003 ? (uint)h : 0;
                    if (nv == 0) continue;
                    if (x.Type == 3 && nv <= 0xFFFF) tiff.WriteU16(x.ValueOffset, (ushort)nv);
                    else if (x.Type == 4) tiff.WriteU32(x.ValueOffset, nv);
                }
        // Miniaturansicht (IFD1) abkoppeln: sie wäre nach der Transformation falsch ausgerichtet.
        if (ifd1 != 0)
        {
            // Clearing IFD0's next-IFD pointer unlinks the thumbnail IFD; the thumbnail bytes
            // remain in the payload.
            int next = tiff.NextIfdFieldPos(tiff.Ifd0);
            if (next >= 0) tiff.WriteU32(next, 0);
        }
    }

    /// <summary>XMP (Standardpaket): Orientierung auf 1 setzen, sofern vorhanden.</summary>
    private static void PatchXmp(byte[] app1)
    {
        const string xmpId = "http://ns.adobe.com/xap/1.0/";
        if (app1.Length < xmpId.Length || System.Text.Encoding.ASCII.GetString(app1, 0, xmpId.Length) != xmpId) return;
        // Latin1 maps every byte to one char, so string indices are byte offsets in app1.
        var text = System.Text.Encoding.Latin1.GetString(app1);
        foreach (string tag in new[] { "tiff:Orientation=\"", "<tiff:Orientation>" })
        {
            for (int i = 0; (i = text.IndexOf(tag, i, StringComparison.Ordinal)) >= 0; i += tag.Length)
            {
                int q = i + tag.Length;
                // Only a single digit followed by a quote or '<' is replaced, in both the
                // attribute and the element form.
                if (q + 1 < text.Length && text[q] is >= '1' and <= '8' && (text[q + 1] == '"' || text[q + 1] == '<'))
                    app1[q] = (byte)'1';
            }
        }
    }

    private static byte[] Encode(List<Segment> segments, ushort[][] quant, List<Component> comps, int w, int h, int hmax, int vmax, int mcusX, int mcusY)
    {
        // Huffman-Tabellen: erste Komponente Tabelle 0, alle weiteren Tabelle 1 (DC und AC)
        for (int i = 0; i < comps.Count; i++) { comps[i].DcTable = i == 0 ? 0 : 1; comps[i].AcTable = i == 0 ? 0 : 1; }
        // Two table slots at most: slot 0 for the first component and slot 1 shared by all others.
        int tables = comps.Count > 1 ? 2 : 1;
        // Scan-Gruppen: verschachtelt, solange eine MCU höchstens 10 Blöcke hat, sonst je Komponente ein Scan
        var groups = comps.Count == 1 || comps.Sum(c => c.H * c.V) <= 10
            ? new List<List<Component>> { comps }
            : comps.Select(c => new List<Component> { c }).ToList();
        // Two passes: symbols are counted first, then tables are built and the same walk emits the
        // codes.
        var dcFreq = new long[tables][];
        var acFreq = new long[tables][];
        for (int i = 0; i < tables; i++) { dcFreq[i] = new long[257]; acFreq[i] = new long[257]; }
        // Counting and writing share Walk and Symbols, so every emitted symbol has a nonzero count
        // and therefore a code. DcTable indexes both histograms because it equals AcTable.
        foreach (var scan in groups) Walk(scan, w, h, hmax, vmax, mcusX, mcusY, (c, coef) =>
            Symbols(c, coef, (dc, sym) => (dc ? dcFreq : acFreq)[c.DcTable][sym]++, null));
        var dcTab = dcFreq.Select(BuildTable).ToArray();
        var acTab = acFreq.Select(BuildTable).ToArray();

        using var ms = new MemoryStream();
        ms.WriteByte(0xFF); ms.WriteByte(0xD8);
        void Seg(byte m, ReadOnlySpan<byte> payload)
        {
            ms.WriteByte(0xFF); ms.WriteByte(m);
            int l = payload.Length + 2;
            ms.WriteByte((byte)(l >> 8)); ms.WriteByte((byte)l);
            ms.Write(payload);
        }
        // Kept APPn and COM segments come first, before tables and frame header.
        foreach (var s in segments) Seg(s.Marker, s.Payload);
        // verwendete Quantisierungstabellen (8-bittig, sofern möglich)
        bool wide = false;
        // Only tables referenced by components are written, each under its original id.
        foreach (int tq in comps.Select(c => c.Tq).Distinct())
        {
            var q = quant[tq] ?? throw new InvalidDataException(GalleRex.Core.Localization.L.T("Datei beschädigt oder kein gültiges JPEG."));
            // Any entry above 255 forces 16-bit precision for that table.
            bool big = q.Any(v => v > 255);
            wide |= big;
            var payload = new List<byte> { (byte)((big ? 0x10 : 0) | tq) };
            for (int i = 0; i < 64; i++)
            {
                ushort v = q[ZigZag[i]];
                if (big) payload.Add((byte)(v >> 8));
                payload.Add((byte)v);
            }
            Seg(0xDB, payload.ToArray());
        }
        var frame = new List<byte> { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, (byte)comps.Count };
        foreach (var c in comps) { frame.Add((byte)c.Id); frame.Add((byte)((c.H << 4) | c.V)); frame.Add((byte)c.Tq); }
        // Baseline SOF0 permits 8-bit tables only, so any 16-bit table makes the frame extended
        // SOF1.
        Seg(wide ? (byte)0xC1 : (byte)0xC0, frame.ToArray());
        for (int t = 0; t < tables; t++)
            foreach (var (tab, tc) in new[] { (dcTab[t], 0), (acTab[t], 1) })
            {
                var payload = new List<byte> { (byte)((tc << 4) | t) };
                // Bits uses index 0 as unused, so the sixteen counts start at index 1.
                payload.AddRange(tab.Bits.Skip(1).Take(16));
                payload.AddRange(tab.Vals);
                Seg(0xC4, payload.ToArray());
            }

        foreach (var scan in groups)
        {
            var bw = new BitWriter(ms);
            var hdr = new List<byte> { (byte)scan.Count };
            foreach (var c in scan) { hdr.Add((byte)c.Id); hdr.Add((byte)((c.DcTable << 4) | c.AcTable)); }
            // Every scan is sequential: spectral range 0..63 with no successive approximation.
            hdr.AddRange(new byte[] { 0, 63, 0 });
            Seg(0xDA, hdr.ToArray());
            // Predictors restart at zero per scan, matching what a decoder assumes at SOS.
            foreach (var c in comps) c.DcPred = 0;
            Walk(scan, w, h, hmax, vmax, mcusX, mcusY, (c, coef) =>
                Symbols(c, coef, (dc, sym) => { var t = dc ? dcTab[c.DcTable] : acTab[c.AcTable]; bw.Put(t.Code[sym], t.Size[sym]); }, (bits, n) => bw.Put(bits, n)));
            // Padding of each scan must finish before the next marker is written.
            bw.Flush();
        }
        ms.WriteByte(0xFF); ms.WriteByte(0xD9);
        return ms.ToArray();
    }

    /// <summary>Scan in Codierreihenfolge abarbeiten.</summary>
    private static void Walk(List<Component> scan, int w, int h, int hmax, int vmax, int mcusX, int mcusY, Action<Component, short[]> block)
    {
        // The buffer is reused for every block, so the callback must not keep it.
        var buf = new short[64];
        void Do(Component c, int bx, int by)
        {
            Array.Copy(c.Coef, (by * c.Bw + bx) * 64, buf, 0, 64);
            block(c, buf);
        }
        foreach (var c in scan) c.DcPred = 0;
        // A single-component scan covers only blocks inside the image, matching what DecodeScan
        // reads.
        if (scan.Count == 1)
        {
            var c = scan[0];
            int cbw = CompBlocks(w, c.H, hmax), cbh = CompBlocks(h, c.V, vmax);
            for (int by = 0; by < cbh; by++)
                for (int bx = 0; bx < cbw; bx++) Do(c, bx, by);
            return;
        }
        for (int my = 0; my < mcusY; my++)
            for (int mx = 0; mx < mcusX; mx++)
                foreach (var c in scan)
                    for (int v = 0; v < c.V; v++)
                        for (int h2 = 0; h2 < c.H; h2++) Do(c, mx * c.H + h2, my * c.V + v);
    }

    /// <summary>Block in (Symbol, Zusatzbits)-Folge zerlegen – für Häufigkeitszählung und Kodierung.</summary>
    private static void Symbols(Component c, short[] coef, Action<bool, int> symbol, Action<int, int>? extra)
    {
        // DC is coded as the difference from the previous block of the same component within the
        // scan.
        int diff = coef[0] - c.DcPred;
        c.DcPred = coef[0];
        int t = BitLength(diff);
        symbol(true, t);
        // Negative values are written as v - 1 and cut to t bits by BitWriter, the inverse of
        // Extend. For example, diff -5 with t=3 gives -6, which masks to 010, and Extend(2, 3)
        // returns -5.
        if (t > 0) extra?.Invoke(diff < 0 ? diff - 1 : diff, t);
        int run = 0;
        for (int k = 1; k < 64; k++)
        {
            short v = coef[ZigZag[k]];
            if (v == 0) { run++; continue; }
            // Runs of more than 15 zeros before a nonzero value are emitted as ZRL symbols.
            while (run > 15) { symbol(false, 0xF0); run -= 16; }
            t = BitLength(v);
            symbol(false, (run << 4) | t);
            extra?.Invoke(v < 0 ? v - 1 : v, t);
            run = 0;
        }
        // EOB is emitted only when the block ends with zeros.
        if (run > 0) symbol(false, 0x00);
    }

    private static int BitLength(int v)
    {
        // Returns the magnitude category, for example 5 needs 3 bits and 0 needs none.
        v = Math.Abs(v);
        int n = 0;
        while (v > 0) { n++; v >>= 1; }
        return n;
    }

    // ----------------------------------------------- Huffman-Tabelle bauen

    private sealed class HuffTable
    {
        public byte[] Bits = new byte[33];          // 1-basiert, 1..16
        public byte[] Vals = Array.Empty<byte>();
        /// <summary>
        /// Code and Size are indexed by symbol and filled only for symbols that got a length.
        /// </summary>
        public int[] Code = new int[256];
        public int[] Size = new int[256];
    }

    /// <summary>Optimale Huffman-Tabelle aus Häufigkeiten, Codelänge auf 16 Bit begrenzt.</summary>
    private static HuffTable BuildTable(long[] freqIn)
    {
        // Works on a copy, because merging destroys the counts.
        var freq = (long[])freqIn.Clone();
        // An all-zero histogram still gets one symbol so the table is never empty.
        if (freq.All(f => f == 0)) freq[0] = 1;
        freq[256] = 1;                               // reserviertes Symbol – kein Code besteht nur aus Einsen
        var codesize = new int[257];
        var others = Enumerable.Repeat(-1, 257).ToArray();
        while (true)
        {
            // die zwei kleinsten Häufigkeiten zusammenfassen
            int c1 = -1, c2 = -1;
            long v1 = long.MaxValue;
            // Picks the smallest nonzero count; ties go to the larger index.
            for (int i = 0; i <= 256; i++) if (freq[i] != 0 && freq[i] <= v1) { v1 = freq[i]; c1 = i; }
            long v2 = long.MaxValue;
            for (int i = 0; i <= 256; i++) if (freq[i] != 0 && freq[i] <= v2 && i != c1) { v2 = freq[i]; c2 = i; }
            if (c2 < 0) break;
            // c2 is folded into c1, and every symbol in both merged chains gets one bit longer;
            // others links the chains.
            freq[c1] += freq[c2]; freq[c2] = 0;
            codesize[c1]++;
            while (others[c1] >= 0) { c1 = others[c1]; codesize[c1]++; }
            others[c1] = c2;
            codesize[c2]++;
            while (others[c2] >= 0) { c2 = others[c2]; codesize[c2]++; }
        }
        var bits = new int[33];
        // Lengths are collected per bit count, capped at 32.
        for (int i = 0; i <= 256; i++) if (codesize[i] > 0) bits[Math.Min(codesize[i], 32)]++;
        // Codes longer than 16 bits are shortened by pairs: two symbols leave length i, one moves
        // to i-1, and a shorter symbol at j becomes two at j+1. The counts stay a valid prefix
        // code.
        for (int i = 32; i > 16; i--)
            while (bits[i] > 0)
            {
                int j = i - 2;
                while (bits[j] == 0) j--;
                bits[i] -= 2; bits[i - 1]++; bits[j + 1] += 2; bits[j]--;
            }
        // Drops one code from the longest length, the one owned by the reserved symbol, so no real
        // code consists only of one bits.
        int shrink = 16;
        while (bits[shrink] == 0) shrink--;
        bits[shrink]--;                              // das reservierte Symbol wieder entfernen
        var t = new HuffTable();
        for (int i = 0; i <= 32; i++) t.Bits[i] = (byte)bits[i];
        var vals = new List<byte>();
        // Symbols are ordered by original code length, then by value; the reserved symbol 256 is
        // excluded because i stops at 255.
        for (int len = 1; len <= 32; len++)
            for (int i = 0; i < 256; i++) if (codesize[i] == len) vals.Add((byte)i);
        t.Vals = vals.ToArray();
        // Canonical codes are assigned by length: consecutive within a length, then doubled for
        // the next length, matching what Huffman.Decode expects.
        int code = 0, k = 0;
        for (int l = 1; l <= 16; l++)
        {
            for (int i = 0; i < bits[l]; i++)
            {
                int sym = t.Vals[k++];
                t.Code[sym] = code++;
                t.Size[sym] = l;
            }
            code <<= 1;
        }
        return t;
    }

    private sealed class BitWriter
    {
        private readonly Stream _out;
        private uint _acc;
        private int _n;

        public BitWriter(Stream s) { _out = s; }

        /// <summary>
        /// Bits are masked to count and appended most significant first; each full byte goes out,
        /// with 00 stuffed after FF so the data cannot form a marker.
        /// </summary>
        public void Put(int bits, int count)
        {
            if (count == 0) return;
            bits &= (1 << count) - 1;
            _acc = (_acc << count) | (uint)bits;
            _n += count;
            while (_n >= 8)
            {
                byte b = (byte)(_acc >> (_n - 8));
                _out.WriteByte(b);
                if (b == 0xFF) _out.WriteByte(0x00);
                _n -= 8;
            }
        }

        public void Flush()
        {
            // Pads the last partial byte with one bits, as the format requires before a marker.
            if (_n > 0) Put((1 << (8 - _n)) - 1, 8 - _n);
            _acc = 0; _n = 0;
        }
    }
}
