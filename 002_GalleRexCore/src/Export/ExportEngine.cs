/*
 * Turns one source bitmap into one encoded export variant. Render crops the source (an explicit
 * rectangle is clamped; otherwise a centered crop matches the variant's aspect), plans the output
 * size with PlanSize, and encodes it. When a file size limit is set and missed, it first
 * binary-searches lossy quality, then binary-searches a shrink factor. It then either returns the
 * smaller image or only reports that size as SuggestedSize. All copied or resized bitmaps of one
 * call live in a cache that the finally block disposes, so repeated encodes at one size never
 * resize twice.
 */
using GalleRex.Core.Imaging;
using SkiaSharp;

namespace GalleRex.Core.Export;

public static class ExportEngine
{
    /// <summary>Standard-Crop: aktueller Bildausschnitt, zentriert auf das Seitenverhältnis.</summary>
    public static SKRectI DefaultCrop(int width, int height, ExportVariant v) =>
        CropMath.Centered(width, height, v.EffectiveAspect);

    /// <summary>
    /// Geplante Exportabmessung: exakte Breite/Höhe oder proportional aus dem Crop;
    /// MaxWidth/MaxHeight verkleinern proportional.
    /// </summary>
    public static SKSizeI PlanSize(int cropW, int cropH, ExportVariant v)
    {
        // Width resolves first. Both exact edges win outright; otherwise a single given edge fixes
        // the other edge from the crop's ratio. Example: a 4000×3000 crop with only Width 1200
        // gives 1200×900.
        double w;
        if (v.Width is > 0 && v.Height is > 0) { w = v.Width.Value; }
        else if (v.Width is > 0) { w = v.Width.Value; }
        else if (v.Height is > 0) { w = (double)v.Height.Value * cropW / cropH; }
        else { w = cropW; }

        // Height mirrors the same four cases. With both exact edges set, the crop's ratio is not
        // consulted; DefaultCrop produces a crop of that ratio through EffectiveAspect.
        double h = (v.Width is > 0 && v.Height is > 0) ? v.Height.Value
                 : (v.Width is > 0) ? (double)v.Width.Value * cropH / cropW
                 : (v.Height is > 0) ? v.Height.Value
                 : cropH;

        // Grenzen nur skalierend anwenden (Seitenverhältnis bleibt exakt).
        double factor = 1;
        // One common factor, never above 1, keeps both edges in proportion. Continuing the example
        // with MaxHeight 600, factor = 600/900 and the result is 800×600. Limits never enlarge.
        if (v.MaxWidth is > 0 && w > v.MaxWidth.Value) factor = Math.Min(factor, v.MaxWidth.Value / w);
        if (v.MaxHeight is > 0 && h > v.MaxHeight.Value) factor = Math.Min(factor, v.MaxHeight.Value / h);

        w *= factor;
        h *= factor;
        // Rounding plus the floor of 1 keeps very thin crops from producing a zero edge.
        return new SKSizeI(Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
    }

    /// <summary>
    /// cropped is owned by this method through using. Every bitmap handed out by ScaledTo is a
    /// separate copy or resize, so disposing the cache never touches cropped or source.
    /// </summary>
    public static ExportResult Render(SKBitmap source, ExportVariant v, SKRectI? crop = null, CancellationToken ct = default)
    {
        SKRectI rect = crop.HasValue
            ? CropMath.Clamp(crop.Value, source.Width, source.Height)
            : DefaultCrop(source.Width, source.Height, v);

        // Crop (ohne Hochskalierung).
        using SKBitmap cropped = rect == new SKRectI(0, 0, source.Width, source.Height)
            ? source.Copy()
            : ImageOps.Crop(source, rect);

        // Checked after the crop copy, the first costly step; Enc checks again before each encode.
        ct.ThrowIfCancellationRequested();
        SKSizeI planned = PlanSize(cropped.Width, cropped.Height, v);
        SKColor bg = ImageEncoder.ParseColor(v.Background);
        bool lossy = OutputFormatInfo.IsLossy(v.Format);
        // Out-of-range quality values are clamped, e.g. 0 becomes 1 and 120 becomes 100.
        int q = Math.Clamp(v.Quality, 1, 100);

        // Hochskalierung nötig?
        bool upscaled = planned.Width > cropped.Width || planned.Height > cropped.Height;

        // Skalierte Bitmaps cachen (Quality-Suche mit mehreren Encodes bleibt billig).
        Dictionary<(int w, int h), SKBitmap> scaledCache = [];

        // Returns one cached bitmap per size. Even the unscaled size gets its own copy, so every
        // cache entry can be disposed the same way in the finally block. Callers must not dispose
        // what it returns.
        SKBitmap ScaledTo(int w, int h)
        {
            if (!scaledCache.TryGetValue((w, h), out SKBitmap? b))
            {
                b = (w == cropped.Width && h == cropped.Height) ? cropped.Copy() : ImageOps.Resize(cropped, w, h);
                scaledCache[(w, h)] = b;
            }
            return b;
        }

        // Every encode goes through here, so cancellation is honoured between the many search
        // encodes.
        byte[] Enc(SKBitmap b, int quality)
        {
            ct.ThrowIfCancellationRequested();
            return ImageEncoder.Encode(b, v.Format, quality, v.KeepTransparency, bg);
        }

        // MinQuality is capped at the target quality, so the range [minQ, q] is never inverted;
        // e.g. MinQuality 40 with Quality 30 gives minQ 30.
        int minQ = Math.Clamp(Math.Min(v.MinQuality, q), 1, 100);
        long? max = v.MaxBytes;

        try
        {
            // 1) Basisabmessung mit Ziel-Qualität kodieren.
            SKBitmap plannedBitmap = ScaledTo(planned.Width, planned.Height);
            // This target-quality encode at the planned size is both the common result and the
            // lossless fallback in step 4.
            byte[] baseData = Enc(plannedBitmap, q);

            // Builds the result from captured state. The quality note is only added when a size
            // limit made the chosen quality matter.
            ExportResult Result(byte[] data, SKSizeI size, int? qUsed, bool downscaled, SKSizeI? suggestion)
            {
                var r = new ExportResult
                {
                    Data = data, Width = size.Width, Height = size.Height, Crop = rect, Format = v.Format,
                    QualityUsed = lossy ? qUsed : null,
                    PlannedWidth = planned.Width, PlannedHeight = planned.Height,
                    MaxBytes = max, DownscaledToMeetSize = downscaled, SuggestedSize = suggestion,
                    Upscaled = upscaled,
                };
                if (upscaled)
                    r.Notes.Add(Localization.L.F("Hochskaliert von {0}×{1}", cropped.Width, cropped.Height));
                if (downscaled)
                    r.Notes.Add(Localization.L.F("Wegen Dateigrenze verkleinert von {0}×{1}", planned.Width, planned.Height));
                if (lossy && qUsed is int usedQuality && max != null)
                    r.Notes.Add(Localization.L.F("Qualität {0}", usedQuality));
                // The transparency note checks the cropped pixels regardless of KeepTransparency,
                // since JPEG stores no alpha.
                if (v.Format == OutputFormat.Jpeg && ImageOps.HasTransparency(cropped))
                    r.Notes.Add(Localization.L.T("Transparenz auf Hintergrund gelegt (JPEG)"));
                return r;
            }

            // With no limit, or when the target-quality encode already fits, no search runs.
            if (max == null || baseData.Length <= max) return Result(baseData, planned, q, false, null);

            // 2) Verlustbehaftet: höchste passende Qualität zwischen MinQuality und Ziel-Qualität finden.
            if (lossy)
            {
                (int quality, byte[] data)? best = SearchQuality(plannedBitmap, minQ, q - 1, max.Value, Enc);
                // The search above tops out at q - 1 because q itself already failed; a hit keeps
                // the planned size.
                if (best != null) return Result(best.Value.data, planned, best.Value.quality, false, null);
            }

            // 3) Qualität an der Grenze immer noch zu groß (oder verlustfrei):
            //    höchste komprimierbare Abmessung finden.
            int qForScale = lossy ? minQ : q;
            // Lossy scaling runs at minQ because no quality fit at the planned size. The planned
            // size is known to fail at this quality, which is why SearchScale never encodes scale
            // 1.0.
            var found = SearchScale(planned, max.Value, s => Enc(ScaledTo(s.Width, s.Height), qForScale));

            // The scale search always runs, even when shrinking is disallowed, because its size
            // becomes SuggestedSize in step 4.
            if (found != null && v.AllowDownscaleToMeetSize)
            {
                // Bei der gefundenen Abmessung wieder die höchste passende Qualität suchen.
                if (lossy)
                {
                    // At the smaller size higher qualities may fit again, so the full range [minQ,
                    // q] is searched.
                    SKBitmap smallBitmap = ScaledTo(found.Value.size.Width, found.Value.size.Height);
                    (int quality, byte[] data)? qBest = SearchQuality(smallBitmap, minQ, q, max.Value, Enc);
                    if (qBest != null) return Result(qBest.Value.data, found.Value.size, qBest.Value.quality, true, null);
                }
                // Falls back to the encode SearchScale found at qForScale.
                return Result(found.Value.data, found.Value.size, qForScale, true, null);
            }

            // 4) Verkleinern nicht erlaubt (oder nichts passt): mit Mindestqualität kodieren
            //    und die gefundene Abmessung als Vorschlag mitgeben.
            byte[] final = lossy ? Enc(plannedBitmap, minQ) : baseData;
            // Data here can still exceed MaxBytes; found?.size is null when even the 2% size did
            // not fit.
            return Result(final, planned, lossy ? minQ : q, false, found?.size);
        }
        finally
        {
            // Disposes every copied or resized bitmap, plannedBitmap included, on every exit path;
            // only byte arrays leave this method.
            foreach (SKBitmap b in scaledCache.Values) b.Dispose();
        }
    }

    /// <summary>Binäre Suche: höchste Qualität in [lo, hi] mit data.Length ≤ max.</summary>
    private static (int quality, byte[] data)? SearchQuality(SKBitmap bmp, int lo, int hi, long max, Func<SKBitmap, int, byte[]> enc)
    {
        (int quality, byte[] data)? best = null;
        // Assumes encoded size grows with quality. Each fit raises the lower bound and each miss
        // lowers the upper bound, so about log2 of the range encodes run, e.g. at most 6 for [40,
        // 89]. Returns null when the range is empty or nothing fits.
        while (lo <= hi)
        {
            int q = (lo + hi) / 2;
            byte[] data = enc(bmp, q);
            if (data.Length <= max) { best = (q, data); lo = q + 1; }
            else hi = q - 1;
        }
        return best;
    }

    /// <summary>Binäre Suche: größter Skalierungsfaktor s, sodass Abmessung×s kodiert ≤ max.</summary>
    private static (SKSizeI size, byte[] data)? SearchScale(SKSizeI planned, long max, Func<SKSizeI, byte[]> enc)
    {
        // Flooring keeps a size from rounding up past the tested factor, with at least 1 pixel per
        // edge.
        SKSizeI SizeAt(double s) => new(
            Math.Max(1, (int)Math.Floor(planned.Width * s)),
            Math.Max(1, (int)Math.Floor(planned.Height * s)));

        double lo = 0, hi = 1.0;
        (SKSizeI size, byte[] data)? best = null;

        // Untergrenze prüfen: mindestens 2% der geplanten Abmessung.
        SKSizeI minSize = SizeAt(0.02);
        // If the 2% size, e.g. 40×20 for a planned 2000×1000, still exceeds max, no scale can help
        // and null is returned. Otherwise that size seeds best, so a result always exists.
        byte[] minData = enc(minSize);
        if (minData.Length > max) return null; // selbst winziges Bild passt nicht
        best = (minSize, minData);
        lo = 0.02;

        // The interval starts at 0.98 and halves each round, dropping below 0.005 after eight
        // rounds, so the ten-round cap is not reached. best always holds the largest fitting size
        // tested.
        for (int i = 0; i < 10 && hi - lo > 0.005; i++)
        {
            double mid = (lo + hi) / 2;
            SKSizeI size = SizeAt(mid);
            byte[] data = enc(size);
            if (data.Length <= max) { best = (size, data); lo = mid; }
            else hi = mid;
        }
        return best;
    }
}
