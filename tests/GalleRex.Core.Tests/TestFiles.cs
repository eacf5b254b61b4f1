/*
 * Input the Core tests make for themselves: a fresh temp folder, a picture drawn with SkiaSharp
 * (top half red, bottom half blue, so flips, turns and swapped channels show), and JPEGs carrying
 * an EXIF block written byte by byte.
 */
using SkiaSharp;

namespace GalleRex.Core.Tests;

internal static class TestFiles
{
    public static string Dir() => Directory.CreateTempSubdirectory("gallerex-").FullName;

    public static string Write(string dir, string name, byte[] data)
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    public static SKBitmap Picture(int w, int h)
    {
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.Blue);
        using var red = new SKPaint { Color = SKColors.Red };
        c.DrawRect(0, 0, w, h / 2f, red);
        return bmp;
    }

    public static byte[] Encode(SKBitmap bmp, SKEncodedImageFormat f) => bmp.Encode(f, 95).ToArray();

    public static byte[] Png(int w, int h) { using var b = Picture(w, h); return Encode(b, SKEncodedImageFormat.Png); }

    /// <summary>A JPEG of <see cref="Picture"/>, with an APP1 "Exif" segment right after SOI when tiff is given.</summary>
    public static byte[] Jpeg(int w, int h, byte[]? tiff = null)
    {
        using var b = Picture(w, h);
        var jpg = Encode(b, SKEncodedImageFormat.Jpeg);
        if (tiff == null) return jpg;
        int len = 2 + 6 + tiff.Length;
        byte[] app1 = [0xFF, 0xE1, (byte)(len >> 8), (byte)len, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, .. tiff];
        return [.. jpg[..2], .. app1, .. jpg[2..]];
    }

    /// <summary>
    /// Little-endian TIFF: IFD0 with Make "Cam", Orientation and the Exif pointer; the Exif IFD
    /// with FNumber 28/10, ISO 200 and DateTimeOriginal.
    /// </summary>
    public static byte[] ExifTiff(int orientation, DateTime taken)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Entry(ushort tag, ushort type, uint count, uint value) { w.Write(tag); w.Write(type); w.Write(count); w.Write(value); }
        w.Write("II*\0"u8); w.Write(8u);
        w.Write((ushort)3);                                        // IFD0 at 8, 42 bytes
        Entry(0x010F, 2, 4, BitConverter.ToUInt32("Cam\0"u8));
        Entry(0x0112, 3, 1, (uint)orientation);
        Entry(0x8769, 4, 1, 50);
        w.Write(0u);
        w.Write((ushort)3);                                        // Exif IFD at 50, 42 bytes
        Entry(0x829D, 5, 1, 92);
        Entry(0x8827, 3, 1, 200);
        Entry(0x9003, 2, 20, 100);
        w.Write(0u);
        w.Write(28u); w.Write(10u);                                // 92: FNumber
        w.Write(System.Text.Encoding.ASCII.GetBytes(taken.ToString("yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "\0"));
        return ms.ToArray();
    }

    public static bool IsRed(SKColor c) => c.Red > 200 && c.Green < 60 && c.Blue < 60;
    public static bool IsBlue(SKColor c) => c.Blue > 200 && c.Green < 60 && c.Red < 60;
}
