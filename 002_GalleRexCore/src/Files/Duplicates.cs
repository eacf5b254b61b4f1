/*
 * Records for duplicate groups: each file with size, modification time and dimensions; Pixels
 * multiplies as long.
 */
namespace GalleRex.Core.Files;

public sealed record DuplicateFile(string Path, long Size, DateTime Modified, int Width, int Height)
{
    /// <summary>Pixelzahl (Breite × Höhe).</summary>
    public long Pixels => (long)Width * Height;
}

/// <summary>Eine Gruppe von Duplikaten.</summary>
public sealed record DuplicateGroup(IReadOnlyList<DuplicateFile> Files);
