/*
 * One published release as the update check reads it from the releases service: its version, tag,
 * title, notes, web page and the files attached to it. A checksum is the SHA-256 in hex, or null
 * when the service publishes none.
 */
namespace GalleRex.Core.Update;

public sealed record ReleaseInfo(Version Version, string Tag, string Title, string Notes, string PageUrl,
    IReadOnlyList<ReleaseAsset> Assets);

public sealed record ReleaseAsset(string Name, string Url, long Size, string? Checksum);
