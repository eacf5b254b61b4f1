/*
 * Counts red, green, blue and luma histograms from a BGRA buffer. It samples on a square grid so
 * that about maxSamples pixels at most are read, and it records what share of the counted pixels
 * touch 255 in any channel or are pure black.
 */
using System;

namespace GalleRex.Core.Imaging;

/// <summary>Histogram computation from BGRA pixels.</summary>
public sealed class Histogram
{
    public int[] Red { get; } = new int[256];
    public int[] Green { get; } = new int[256];
    public int[] Blue { get; } = new int[256];
    public int[] Luma { get; } = new int[256];
    public long Samples { get; private set; }

    /// <summary>Fraction of the counted samples with any channel at 255 / with all channels at 0.</summary>
    public double HighlightClip { get; private set; }
    public double ShadowClip { get; private set; }

    public static Histogram FromBgra(System.ReadOnlySpan<byte> pixels, int width, int height, int stride, int maxSamples = 1 << 20)
    {
        var h = new Histogram();
        if (width <= 0 || height <= 0)
        {
            return h;
        }

        long total = (long)width * height;
        // step is the grid spacing, ceil(sqrt(pixels / maxSamples)). For 4000x3000 = 12,000,000
        // pixels with the default 1,048,576, sqrt(11.44) ≈ 3.38 rounds up to 4, so every fourth
        // row and column is read, giving 750,000 samples.
        int step = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(total / (double)Math.Max(1, maxSamples))));

        long clippedHigh = 0, clippedLow = 0, counted = 0;
        for (int y = 0; y < height; y += step)
        {
            // Rows start at y * stride and read width * 4 bytes, so padding beyond that in each
            // row is skipped.
            var row = pixels.Slice(y * stride, width * 4);
            for (int x = 0; x < width; x += step)
            {
                int i = x * 4;
                byte b = row[i], g = row[i + 1], r = row[i + 2], a = row[i + 3];
                if (a == 0)
                {
                    continue; // fully transparent pixels are not counted
                }

                h.Red[r]++;
                h.Green[g]++;
                h.Blue[b]++;
                // The weights 77 + 150 + 29 add up to 256, and the +128 rounds the result, so the
                // index stays within 0..255. For white, (255 * 256 + 128) >> 8 = 255.
                h.Luma[(r * 77 + g * 150 + b * 29 + 128) >> 8]++;
                // A single channel at 255 already counts as clipped.
                if (r == 255 || g == 255 || b == 255)
                {
                    clippedHigh++;
                }

                if (r == 0 && g == 0 && b == 0)
                {
                    clippedLow++;
                }

                counted++;
            }
        }

        h.Samples = counted;
        // When nothing was counted, for example in a fully transparent image, both ratios are 0
        // instead of a division by zero.
        h.HighlightClip = counted > 0 ? (double)clippedHigh / counted : 0;
        h.ShadowClip = counted > 0 ? (double)clippedLow / counted : 0;
        return h;
    }
}
