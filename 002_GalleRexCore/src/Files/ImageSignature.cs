/*
 * Signature for look-alike search: two 64-bit hashes plus three colour bytes.
 */
namespace GalleRex.Core.Files;

public readonly record struct ImageSignature(ulong H, ulong V, byte R, byte G, byte B)
{
    /// <summary>
    /// Counts differing bits over both hashes, from 0 (identical) to 128.
    /// </summary>
    public int Distance(ImageSignature o) =>
        System.Numerics.BitOperations.PopCount(H ^ o.H) +
        System.Numerics.BitOperations.PopCount(V ^ o.V);

    /// <summary>Größte Farbkomponentendifferenz gegen 0–255 (L∞).</summary>
    public int ColorDistance(ImageSignature o) =>
        Math.Max(Math.Abs(R - o.R), Math.Max(Math.Abs(G - o.G), Math.Abs(B - o.B)));
}
