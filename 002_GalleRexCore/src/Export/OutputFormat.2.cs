using System.Text.Json.Serialization;

namespace GalleRex.Core.Export;

/// <summary>The four export targets.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OutputFormat
{
    /// <summary>Lossless PNG.</summary>
    Png,

    /// <summary>JPEG at a chosen quality.</summary>
    Jpeg,

    /// <summary>WebP, lossy, at a chosen quality.</summary>
    WebpLossy,

    /// <summary>WebP, lossless.</summary>
    WebpLossless
}
