/*
 * Finds duplicates among picture files. Identical mode groups files by size and then by a SHA-256
 * of their content. Similar mode loads each picture small, reduces it to an ImageSignature (a
 * horizontal and a vertical difference hash over 9×9 grey values plus the mean colour) and joins
 * files whose signatures lie within the level; joined pairs chain into one group. SuggestRemoval
 * names all files of a group but the best one.
 */
using System.Security.Cryptography;
using GalleRex.Core.Imaging;
using SkiaSharp;

namespace GalleRex.Core.Files;

public static class DuplicateFinder
{
    /// <summary>Die Bilddateien eines Ordners, auf Wunsch mit Unterordnern.</summary>
    public static List<string> CollectFiles(string folder, bool recursive, CancellationToken ct)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true };
        var files = new List<string>();
        foreach (var f in Directory.EnumerateFiles(folder, "*", options))
        {
            ct.ThrowIfCancellationRequested();
            if (SupportedFormats.IsSupported(f)) files.Add(f);
        }
        return files;
    }

    /// <summary>
    /// Gruppen identischer Dateien oder ähnlicher Bilder. <paramref name="level"/> ist der größte
    /// Abstand zweier Signaturen (von 128 Bits); unlesbare Bilder fallen aus der Ähnlichkeitssuche.
    /// </summary>
    public static List<DuplicateGroup> Find(IReadOnlyList<string> files, DuplicateMode mode, int level,
        IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        var sets = mode == DuplicateMode.Identical ? Identical(files, progress, ct) : Similar(files, level, progress, ct);
        return sets.Select(s => new DuplicateGroup(s.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(Describe).ToList()))
                   .ToList();
    }

    /// <summary>
    /// Alle Dateien der Gruppe außer der besten: die meisten Pixel, dann die größte Datei, dann die
    /// älteste (meist das Original).
    /// </summary>
    public static IEnumerable<DuplicateFile> SuggestRemoval(DuplicateGroup group)
    {
        var best = group.Files.OrderByDescending(f => f.Pixels).ThenByDescending(f => f.Size).ThenBy(f => f.Modified).First();
        return group.Files.Where(f => !ReferenceEquals(f, best)).ToList();
    }

    private static List<List<string>> Identical(IReadOnlyList<string> files, IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        int done = 0;
        var groups = new List<List<string>>();
        // Only files of equal size can be equal, so only those are read.
        foreach (var bySize in files.GroupBy(f => new FileInfo(f).Length))
        {
            var same = bySize.ToList();
            if (same.Count > 1)
            {
                var byHash = new Dictionary<string, List<string>>();
                foreach (var f in same)
                {
                    ct.ThrowIfCancellationRequested();
                    string hash;
                    using (var stream = File.OpenRead(f)) hash = Convert.ToHexString(SHA256.HashData(stream));
                    if (!byHash.TryGetValue(hash, out var list)) byHash[hash] = list = [];
                    list.Add(f);
                    progress?.Report((++done, files.Count));
                }
                groups.AddRange(byHash.Values.Where(l => l.Count > 1));
            }
            else progress?.Report((done += same.Count, files.Count));
        }
        return groups;
    }

    private static List<List<string>> Similar(IReadOnlyList<string> files, int level, IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        var signatures = new ImageSignature?[files.Count];
        int done = 0;
        Parallel.For(0, files.Count, new ParallelOptions { CancellationToken = ct }, i =>
        {
            try
            {
                using var bmp = ImageLoader.Load(files[i], 256, ct);
                signatures[i] = Signature(bmp);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            progress?.Report((Interlocked.Increment(ref done), files.Count));
        });

        // Union-find over all close pairs. The mean colour may differ by 2 × level + 8 of 255 (32 at
        // the normal level 12), so a grey copy of a colour picture with the same shapes stays apart.
        var parent = Enumerable.Range(0, files.Count).ToArray();
        int Root(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (signatures[i] is not { } a) continue;
            for (int j = i + 1; j < files.Count; j++)
                if (signatures[j] is { } b && a.Distance(b) <= level && a.ColorDistance(b) <= 2 * level + 8)
                    parent[Root(j)] = Root(i);
        }
        return Enumerable.Range(0, files.Count)
                         .Where(i => signatures[i] is not null)
                         .GroupBy(Root)
                         .Where(g => g.Count() > 1)
                         .Select(g => g.Select(i => files[i]).ToList())
                         .ToList();
    }

    /// <summary>Difference hashes over a 9×9 grey thumbnail: bit set where the right (lower) neighbour is brighter.</summary>
    private static ImageSignature Signature(SKBitmap bmp)
    {
        using var small = ImageOps.Resize(bmp, 9, 9);
        var grey = new int[9, 9];
        long r = 0, g = 0, b = 0;
        for (int y = 0; y < 9; y++)
            for (int x = 0; x < 9; x++)
            {
                var c = small.GetPixel(x, y);
                grey[x, y] = c.Red * 299 + c.Green * 587 + c.Blue * 114;
                r += c.Red; g += c.Green; b += c.Blue;
            }
        ulong h = 0, v = 0;
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
            {
                int bit = y * 8 + x;
                if (grey[x + 1, y] > grey[x, y]) h |= 1UL << bit;
                if (grey[x, y + 1] > grey[x, y]) v |= 1UL << bit;
            }
        return new ImageSignature(h, v, (byte)(r / 81), (byte)(g / 81), (byte)(b / 81));
    }

    private static DuplicateFile Describe(string path)
    {
        var info = new FileInfo(path);
        int w = 0, h = 0;
        // The size is only shown; a header that cannot be read leaves it at 0.
        try { var header = ImageLoader.ReadHeader(path); (w, h) = (header.Width, header.Height); }
        catch { }
        return new DuplicateFile(path, info.Length, info.LastWriteTime, w, h);
    }
}
