/*
 * Holds one TIFF directory entry's tag, type, count and offsets.
 */
namespace GalleRex.Core.Imaging.Metadata;

internal readonly record struct TiffEntry(ushort Tag, ushort Type, uint Count, int ValueOffset, int EntryOffset);
