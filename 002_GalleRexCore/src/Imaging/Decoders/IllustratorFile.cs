/*
 * Decides for each Illustrator file whether it is drawn by the PDF renderer or decoded as
 * PostScript. The decision is cached, keyed on full path, last write time and length, so that
 * ReadHeader and Load share it. A PDF-compatible file stays on the PDF path unless two things
 * hold: its AIPrivateData streams reassemble into PostScript, and its first PDF page renders fully
 * transparent. A file that is plain PostScript goes straight to the EPS decoder, and anything else
 * is rejected. The private data is found by regular expressions over a Latin-1 copy of the bytes;
 * each stream is cut out, run through its ASCIIHex, ASCII85 or Flate filters, and the parts are
 * concatenated and optionally inflated.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using GalleRex.Core.Localization;

namespace GalleRex.Core.Imaging.Decoders;

/// Adobe Illustrator (.ai). PDF-kompatible Dateien werden über den PDF-Renderer gezeichnet; ist die erste
/// PDF-Seite leer, wird die in AIPrivateDataN eingebettete EPS-Fassung verwendet. Ältere Dateien ohne
/// PDF-Teil werden direkt als PostScript dekodiert.
internal static partial class IllustratorFile
{
    /// <summary>
    /// Pdf true means render through PdfRenderer and Native is null; Pdf false carries the
    /// PostScript bytes to hand to EpsDecoder.
    /// </summary>
    private sealed record Decision(bool Pdf, byte[]? Native);
    /// <summary>
    /// Write time and length are part of the key, so a file rewritten at the same path gets a fresh
    /// decision instead of a stale one.
    /// </summary>
    private static readonly ConcurrentDictionary<(string p, DateTime m, long s), Decision> Cache = new();

    public static ImageHeader ReadHeader(string path, long size)
    {
        var d = Decide(path);
        // The EPS path reports only the decoder's width and height, with no vector flag and no
        // page count.
        if (d.Native is not null && !d.Pdf)
        {
            var (w, h) = EpsDecoder.ReadInfo(d.Native);
            return new ImageHeader(w, h, SupportedFormats.FormatName(path), size, origin: SkiaSharp.SKEncodedOrigin.TopLeft);
        }

        var (pw, ph, pg) = PdfRenderer.Info(path, 0);
        // The page count from the first page's info is passed on as the header's pages value.
        var (W, H) = SvgDecoder.TargetSize(new SkiaSharp.SKRect(0, 0, (float)pw, (float)ph), 0);
        return new ImageHeader(W, H, SupportedFormats.FormatName(path), size, origin: SkiaSharp.SKEncodedOrigin.TopLeft, vector: true, pages: pg);
    }

    public static SkiaSharp.SKBitmap Load(string path, int maxEdge, int page = 0)
    {
        var d = Decide(path);
        if (d.Native is not null && !d.Pdf)
        {
            // The EPS fallback has a single page, so any other page index is rejected.
            if (page != 0)
            {
                throw new ImageLoadException(L.T("Diese Seite gibt es nicht."));
            }
            return EpsDecoder.Decode(d.Native, maxEdge);
        }

        // Size is read for the requested page, so pages of different sizes each get their own
        // target size.
        var (w, h, _) = PdfRenderer.Info(path, page);
        var (pw, ph) = SvgDecoder.TargetSize(new SkiaSharp.SKRect(0, 0, (float)w, (float)h), maxEdge);
        return PdfRenderer.Render(path, pw, ph, page);
    }

    private static Decision Decide(string path)
    {
        var fi = new FileInfo(path);
        var key = (fi.FullName, fi.LastWriteTimeUtc, fi.Length);
        if (Cache.TryGetValue(key, out var hit))
        {
            return hit;
        }

        // The whole file is read into memory once; both the PDF test and the private-data
        // extraction work on this array.
        var file = File.ReadAllBytes(path);
        if (file.Length == 0)
        {
            throw new ImageLoadException(L.T("Datei ist leer."));
        }

        Decision d;
        if (IsPdf(file))
        {
            // Die eingebettete EPS-Fassung nur nehmen, wenn die PDF-Seite leer gerendert wird.
            byte[]? native = NativeData(file);
            // NativeData runs first and the && short-circuits, so the costly test render only
            // happens when there is an EPS version to fall back on.
            d = native is not null && PdfPageIsEmpty(path) ? new Decision(false, native) : new Decision(true, null);
        }
        else if (EpsDecoder.IsPostScript(file))
        {
            // For a pure PostScript file the whole file is the native data.
            d = new Decision(false, file);
        }
        else
        {
            throw new ImageLoadException(L.T("Diese Illustrator-Datei enthält keine PDF-Fassung. In Illustrator mit «PDF-kompatible Datei erstellen» speichern."));
        }

        // Keeps the cache bounded: once it holds more than 200 entries it is emptied completely
        // before the new entry is stored.
        if (Cache.Count > 200)
        {
            Cache.Clear();
        }

        Cache[key] = d;
        return d;
    }

    /// <summary>
    /// Searches the first 1024 bytes rather than only offset 0, so a PDF header preceded by other
    /// bytes is still found.
    /// </summary>
    private static bool IsPdf(byte[] d) =>
        Encoding.ASCII.GetString(d, 0, Math.Min(d.Length, 1024)).Contains("%PDF-", StringComparison.Ordinal);

    /// Rendert die erste PDF-Seite auf höchstens 128 Pixel Kante und prüft, ob sie völlig transparent ist.
    /// Kann die Seite nicht gerendert werden, gilt sie als leer.
    private static bool PdfPageIsEmpty(string path)
    {
        try
        {
            var (w, h, _) = PdfRenderer.Info(path, 0);
            // Example: a 612×792 page gives scale 128/792 ≈ 0.1616 and a 98×128 test bitmap.
            var scale = 128d / Math.Max(w, h);
            using var bitmap = PdfRenderer.Render(path, Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale)), 0);
            // Any pixel with nonzero alpha makes the page count as not empty, so a page painted
            // opaque white is not empty.
            return bitmap.Pixels.All(p => p.Alpha == 0);
        }
        catch (ImageLoadException)
        {
            // Only ImageLoadException is treated as an empty page; any other exception propagates
            // to the caller.
            return true;
        }
    }

    /// <summary>
    /// Matches indirect references such as "/AIPrivateData3 57 0 R", capturing the part number and
    /// the object number.
    /// </summary>
    [GeneratedRegex(@"/AIPrivateData(\d+)\s+(\d+)\s+0\s+R")]
    private static partial Regex PrivateRef();

    /// Setzt die Ströme AIPrivateData1..N in Reihenfolge zusammen, entpackt einen Teil ab
    /// %AI12_CompressedData und liefert das Ergebnis nur, wenn es PostScript ist.
    internal static byte[]? NativeData(byte[] file)
    {
        string text = Encoding.Latin1.GetString(file);
        // DistinctBy keeps the first reference for each part number, and ordering by number
        // restores the sequence 1..N; gaps in the numbering are not detected.
        var objects = PrivateRef().Matches(text)
            .Select(m => (n: int.Parse(m.Groups[1].Value), o: m.Groups[2].Value))
            .DistinctBy(r => r.n).OrderBy(r => r.n).ToList();
        if (objects.Count == 0)
        {
            return null;
        }

        using var joined = new MemoryStream();
        foreach (var (_, obj) in objects)
        {
            // One unreadable part makes the whole result null rather than a truncated join.
            var body = StreamOf(file, text, obj);
            if (body is null)
            {
                return null;
            }

            joined.Write(body);
        }

        byte[] d = joined.ToArray();

        // The marker may sit anywhere in the joined data; everything before it is dropped, and the
        // inflated bytes replace d entirely.
        int cd = d.AsSpan().IndexOf(Encoding.ASCII.GetBytes("%AI12_CompressedData"));
        if (cd >= 0)
        {
            try
            {
                d = Inflate(d.AsSpan(cd + "%AI12_CompressedData".Length).ToArray(), zlib: true);
            }
            catch (InvalidDataException)
            {
                // Inflate swallows errors once it has produced output, so this catch only fires
                // when decompression fails before yielding anything.
                return null;
            }
        }

        // The result is kept only if it looks like PostScript; returning null keeps the caller on
        // the PDF path.
        return EpsDecoder.IsPostScript(d) ? d : null;
    }

    private static byte[]? StreamOf(byte[] file, string text, string obj)
    {
        // The header must start the text or follow a CR or LF, so that "12 0 obj" cannot match
        // inside "112 0 obj"; obj holds only digits from PrivateRef, so it needs no escaping.
        var m = Regex.Match(text, @"(?:^|[\r\n])" + obj + @"\s+0\s+obj\s*<<(.*?)>>\s*stream\r?\n", RegexOptions.Singleline);
        if (!m.Success)
        {
            return null;
        }

        // The string index equals the byte offset because Latin-1 maps each byte to exactly one
        // char, which is why the text was built with that encoding.
        int start = m.Index + m.Length;
        int end = text.IndexOf("endstream", start, StringComparison.Ordinal);
        if (end < 0)
        {
            return null;
        }

        string dict = m.Groups[1].Value;
        var lm = Regex.Match(dict, @"/Length\s+(\d+)\b(?!\s+\d+\s+R)");
        // A /Length value is clamped to the bytes left after start; without one, the stream runs
        // up to the endstream keyword, including any line break before it.
        int len = lm.Success ? Math.Min(int.Parse(lm.Groups[1].Value), file.Length - start) : end - start;
        byte[] raw = file.AsSpan(start, len).ToArray();

        // Takes the text after the first "/Filter" and collects names while they end in "Decode",
        // so the chain stops at the next dictionary key; the filters are then applied in the
        // listed order.
        var filters = Regex.Matches(dict.Split("/Filter").ElementAtOrDefault(1) ?? "", @"/(\w+)").Select(f => f.Groups[1].Value)
            .TakeWhile(f => f.EndsWith("Decode", StringComparison.Ordinal)).ToList();
        try
        {
            foreach (string f in filters)
            {
                // A filter name that ends in Decode but is not handled here throws, and the part
                // then yields null.
                raw = f switch
                {
                    "ASCIIHexDecode" => AsciiHex(raw),
                    "ASCII85Decode" => Ascii85(raw),
                    "FlateDecode" => Inflate(raw, zlib: true),
                    _ => throw new InvalidDataException(f),
                };
            }
        }
        catch (InvalidDataException)
        {
            return null;
        }

        return raw;
    }

    /// <summary>
    /// Reads in 80 KiB chunks and stops with an error once the output passes 200,000,000 bytes; any
    /// InvalidDataException after some output is swallowed, so truncated or oversized streams
    /// return what was inflated so far.
    /// </summary>
    private static byte[] Inflate(byte[] d, bool zlib)
    {
        using var src = new MemoryStream(d);
        using Stream s = zlib ? new ZLibStream(src, CompressionMode.Decompress) : new DeflateStream(src, CompressionMode.Decompress);
        using var dst = new MemoryStream();
        var buf = new byte[81920];
        try
        {
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
                if (dst.Length > 200_000_000)
                {
                    throw new InvalidDataException("zu gross");
                }
            }
        }
        catch (InvalidDataException) when (dst.Length > 0)
        {
            // Bereits entpackte Daten werden verwendet.
        }

        return dst.ToArray();
    }

    private static byte[] AsciiHex(byte[] d)
    {
        // Hex digits are paired high then low; reading stops at '>', and whitespace or any other
        // non-hex byte is skipped. An odd final digit is padded with zero, so "4A3>" gives 0x4A,
        // 0x30.
        var l = new List<byte>(d.Length / 2);
        int hi = -1;
        foreach (byte c in d)
        {
            if (c == '>')
            {
                break;
            }

            int v = c is >= (byte)'0' and <= (byte)'9' ? c - '0'
                  : c is >= (byte)'a' and <= (byte)'f' ? c - 'a' + 10
                  : c is >= (byte)'A' and <= (byte)'F' ? c - 'A' + 10 : -1;
            if (v < 0)
            {
                continue;
            }
            if (hi < 0)
            {
                hi = v;
            }
            else
            {
                l.Add((byte)(hi << 4 | v));
                hi = -1;
            }
        }

        if (hi >= 0)
        {
            l.Add((byte)(hi << 4));
        }

        return l.ToArray();
    }

    /// <summary>
    /// Every five characters from '!' to 'u' form one base-85 number written out as four big-endian
    /// bytes. A leading "&lt;~" is skipped, '~' ends the data, and 'z' stands for four zero bytes
    /// only at a group boundary.
    /// </summary>
    private static byte[] Ascii85(byte[] d)
    {
        var l = new List<byte>(d.Length);
        uint acc = 0;
        int fill = 0;
        int i = 0;
        if (d.Length >= 2 && d[0] == '<' && d[1] == '~')
        {
            i = 2;
        }

        for (; i < d.Length; i++)
        {
            byte c = d[i];
            if (c == '~')
            {
                break;
            }
            if (c is 0 or 9 or 10 or 12 or 13 or 32)
            {
                continue;
            }
            if (c == 'z' && fill == 0)
            {
                l.AddRange(new byte[4]);
                continue;
            }
            if (c < '!' || c > 'u')
            {
                throw new InvalidDataException("ASCII85");
            }

            acc = acc * 85 + (uint)(c - '!');
            if (++fill == 5)
            {
                l.Add((byte)(acc >> 24));
                l.Add((byte)(acc >> 16));
                l.Add((byte)(acc >> 8));
                l.Add((byte)acc);
                acc = 0;
                fill = 0;
            }
        }

        // A partial group is padded with the highest digit (84) and only fill−1 bytes are kept, so
        // three trailing characters give two bytes and a single one gives none.
        if (fill > 0)
        {
            for (int k = fill; k < 5; k++)
            {
                acc = acc * 85 + 84;
            }

            for (int k = 0; k < fill - 1; k++)
            {
                l.Add((byte)(acc >> (24 - (8 * k))));
            }
        }

        return l.ToArray();
    }
}
