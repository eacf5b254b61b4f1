/*
 * Builds one tall image from same-sized frames taken while content scrolls down. Add hashes every
 * row and compares the hashes with the previous frame. Unchanged rows at the top and bottom mark a
 * static header and footer, FindShift finds the scroll step in the band between them, and the
 * newly revealed rows just above the footer are stored as a strip. Result stacks the first frame
 * without its footer, the strips in order, and then the footer of the last frame. Frames must be
 * added in scroll order, and Dispose frees all stored copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace GalleRex.Core.Capture;

/// <summary>
/// Full-window capture of scrollable content by vertical scrolling (scroll and
/// stitch). Frames from scrolling down are matched against the previous frame;
/// the first frame and the footer of the last frame are kept so sticky headers
/// and footers survive.
/// </summary>
public sealed class ScrollStitcher : IDisposable
{
    public int MaxHeight { get; init; } = 30000;
    public int TotalHeight { get; private set; }
    public int Frames { get; private set; }

    private SKBitmap _first;
    private SKBitmap _last;
    private ulong[] _lastHashes;
    private readonly List<SKBitmap> _strips = [];
    private int _header;
    private int _footer = -1;
    private int _width;
    private int _height;

    /// <summary>Adds a frame. Returns the vertical step of scrolling since the previous frame (0 if the content did not move).</summary>
    public int Add(SKBitmap frame)
    {
        // Adding the first frame returns its full height.
        var h = RowHashes(frame);
        if (_first is null)
        {
            _first = frame.Copy();
            _last = frame.Copy();
            _lastHashes = h;
            _width = frame.Width;
            _height = frame.Height;
            TotalHeight = frame.Height;
            Frames = 1;
            return frame.Height;
        }
        if (frame.Width != _width || frame.Height != _height) throw new ArgumentException(Localization.L.T("Alle Aufnahmen müssen gleich gross sein."));

        var from = 0;
        while (from < _height && h[from] == _lastHashes[from]) from++;
        if (from >= _height) return 0;
        var footer = 0;
        while (footer < _height - from && h[_height - 1 - footer] == _lastHashes[_height - 1 - footer]) footer++;

        var shift = FindShift(_lastHashes, h, from, _height - footer);
        if (shift <= 0) return 0;
        if (Frames == 1) _header = from;
        _footer = footer;

        var overlapEnd = _height - footer;
        // Strips are clipped to the MaxHeight budget, but the full shift is still returned. A
        // clipped strip keeps the top rows of the new band, which join the previous content.
        var strip = Math.Min(shift, MaxHeight - TotalHeight);
        if (strip <= 0) return 0;
        var bmp = new SKBitmap(new SKImageInfo(_width, strip, SKColorType.Bgra8888, frame.AlphaType));
        using (var canvas = new SKCanvas(bmp))
        using (var img = SKImage.FromBitmap(frame))
            canvas.DrawImage(img, new SKRect(0, overlapEnd - shift, _width, overlapEnd - shift + strip), new SKRect(0, 0, _width, strip), new SKSamplingOptions(SKFilterMode.Nearest), null);
        _strips.Add(bmp);
        _last?.Dispose();
        _last = frame.Copy();
        _lastHashes = h;
        TotalHeight += strip;
        Frames++;
        return shift;
    }

    public SKBitmap Result()
    {
        if (_first is null) throw new InvalidOperationException(Localization.L.T("Keine Aufnahme vorhanden."));
        // _footer is −1 until a second frame is stitched, so a single frame gives no tail.
        var tail = Math.Max(0, _footer);
        var firstH = _height - tail;
        // Example: height 1000, footer 40, and strips of 200 and 200 give 960 + 400 + 40 = 1400
        // rows.
        var total = firstH + _strips.Sum(s => s.Height) + tail;
        var bmp = new SKBitmap(new SKImageInfo(_width, total, SKColorType.Bgra8888, _first.AlphaType));
        using var canvas = new SKCanvas(bmp);
        var sampling = new SKSamplingOptions(SKFilterMode.Nearest);
        using (var img = SKImage.FromBitmap(_first))
            canvas.DrawImage(img, new SKRect(0, 0, _width, firstH), new SKRect(0, 0, _width, firstH), sampling, null);
        var y = firstH;
        foreach (var s in _strips)
        {
            using var img = SKImage.FromBitmap(s);
            canvas.DrawImage(img, 0, y, sampling, null);
            y += s.Height;
        }
        if (tail > 0 && _last is not null)
        {
            using var img = SKImage.FromBitmap(_last);
            canvas.DrawImage(img, new SKRect(0, _height - tail, _width, _height), new SKRect(0, y, _width, y + tail), sampling, null);
        }
        return bmp;
    }

    /// <summary>Returns the vertical scroll step between two frames, or 0 if they do not match.</summary>
    internal static int FindShift(ulong[] prev, ulong[] next, int from, int to)
    {
        var n = to - from;
        if (n < 8) return 0;
        var best = 0;
        var bestMatch = 0;
        // A shift d means row y of the new frame equals row y+d of the old one, so the content
        // moved up by d.
        for (var d = 1; d < n - 4; d++)
        {
            var rows = n - d;
            var match = 0;
            for (var y = from; y < to - d; y++) if (next[y] == prev[y + d]) match++;
            // A candidate needs at least 90% matching rows and an overlap of at least min(16, n/4)
            // rows; among candidates, the most matches wins.
            if (match >= rows * 0.90 && rows >= Math.Min(16, n / 4) && match > bestMatch)
            {
                bestMatch = match;
                best = d;
                // A perfect match from the top is almost certainly the real shift.
                if (match == rows && !IsUniform(next, from, to - d)) break;
            }
        }
        return best;
    }

    private static bool IsUniform(ulong[] h, int from, int to)
    {
        for (var y = from + 1; y < to; y++) if (h[y] != h[from]) return false;
        return true;
    }

    internal static unsafe ulong[] RowHashes(SKBitmap bmp)
    {
        var h = new ulong[bmp.Height];
        var p = (byte*)bmp.GetPixels();
        for (var y = 0; y < bmp.Height; y++)
        {
            // Each 32-bit pixel is XORed into a running value, which is then multiplied. This
            // assumes 4-byte pixels and uses RowBytes to step over row padding.
            ulong hash = 14695981039346656037;
            var row = (uint*)(p + y * bmp.RowBytes);
            for (var x = 0; x < bmp.Width; x++)
            {
                hash ^= row[x];
                hash *= 1099511628211;
            }
            h[y] = hash;
        }
        return h;
    }

    public void Dispose()
    {
        _first?.Dispose();
        _last?.Dispose();
        foreach (var s in _strips) s.Dispose();
        _strips.Clear();
    }
}
