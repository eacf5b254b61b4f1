/*
 * Rasterizes glyph text into square transparent bitmaps with SkiaSharp. Render first calls
 * HasGlyphs, which resolves the family through the locked Typeface cache and checks every code
 * point from CodePoints. It then sizes the text so its measured ink fills 88% of the square and
 * centers that ink. The cache keeps the typefaces; the caller owns each returned bitmap.
 */
using System.Threading;
using SkiaSharp;

namespace GalleRex.Core.Appearance;

/// <summary>
/// Renders a glyph into a square icon slot: a transparent, centered bitmap with deterministic
/// padding. Typefaces are cached by family, glyph availability is checked before rendering, and
/// the caller owns the returned bitmap.
/// </summary>
public static class GlyphRenderer
{
    /// <summary>
    /// Misses are cached as null too, so an absent family is looked up only once; the Gate lock
    /// serializes all access.
    /// </summary>
    private static readonly Dictionary<string, SKTypeface?> Faces = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lock Gate = new();

    public static SKTypeface? Typeface(string family)
    {
        lock (Gate)
        {
            if (Faces.TryGetValue(family, out var cached)) return cached;
            var typeface = SKFontManager.Default.MatchFamily(family);
            // MatchFamily may return a substitute family; a name mismatch is disposed and cached
            // as null so no other font draws the glyph.
            if (typeface is not null && !string.Equals(typeface.FamilyName, family, StringComparison.OrdinalIgnoreCase))
            {
                typeface.Dispose();
                typeface = null;
            }
            Faces[family] = typeface;
            return typeface;
        }
    }

    /// <summary>
    /// The text's Unicode code points in order, with surrogate pairs joined into one code point.
    /// Variation selectors (U+FE0E text / U+FE0F emoji) are skipped.
    /// </summary>
    public static IEnumerable<int> CodePoints(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            // A lone surrogate makes ConvertToUtf32 throw; for a valid pair the index skips past
            // the low half.
            var cp = char.ConvertToUtf32(text, i);
            if (char.IsSurrogatePair(text, i)) i++;
            if (cp is 0xFE0E or 0xFE0F) continue;
            yield return cp;
        }
    }

    /// <summary>True only when every code point in <paramref name="text"/> is rasterizable by
    /// <paramref name="family"/> — no .notdef fallback, no letter substitution.</summary>
    public static bool HasGlyphs(string family, string text)
    {
        var typeface = Typeface(family);
        if (typeface is null) return false;
        var codePoints = CodePoints(text).ToArray();
        // Empty text, or text made only of variation selectors, reports false.
        if (codePoints.Length == 0) return false;
        using var font = new SKFont(typeface, 12);
        return codePoints.All(font.ContainsGlyph);
    }

    /// <param name="text">A single glyph for an icon; a short multi-glyph string is rendered in one pass for labels.</param>
    public static SKBitmap? Render(string family, string text, int pixels, SKColor? color = null)
    {
        if (pixels is < 4 or > 1024) throw new ArgumentOutOfRangeException(nameof(pixels));
        if (!HasGlyphs(family, text)) return null;
        // Non-BMP code points must become real surrogate pairs again before the
        // result reaches DrawText, which needs a string, not a code-point enumeration.
        var rendered = string.Concat(CodePoints(text).Select(char.ConvertFromUtf32));
        using var font = new SKFont(Typeface(family), pixels) { Subpixel = true, Edging = SKFontEdging.Antialias };
        using var paint = new SKPaint { IsAntialias = true, Color = color ?? SKColors.Black };
        font.MeasureText(rendered, out var ink, paint);
        if (ink.Width <= 0 || ink.Height <= 0) return null;
        // One fill constant; every individual dimension is measured from the actual ink.
        const float targetFill = 0.88f;
        float target = pixels * targetFill;
        // The first measurement at font size pixels only gives proportions. Example: pixels 20
        // gives target 17.6; ink 10 wide and 16 tall gives scale min(1.76, 1.1) = 1.1, so font
        // size 22, and the second measurement gives the bounds used for centering.
        float scale = MathF.Min(target / ink.Width, target / ink.Height);
        font.Size = pixels * scale;
        font.MeasureText(rendered, out ink, paint);

        var bitmap = new SKBitmap(new SKImageInfo(pixels, pixels, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        // Ink bounds are relative to the text origin, so subtracting Left and Top centers the ink
        // box itself; Top is negative above the baseline, which moves y down to the baseline.
        float x = (pixels - ink.Width) / 2 - ink.Left;
        float y = (pixels - ink.Height) / 2 - ink.Top;
        canvas.DrawText(rendered, x, y, SKTextAlign.Left, font, paint);
        canvas.Flush();
        return bitmap;
    }
}
