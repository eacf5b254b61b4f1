/*
 * Asks the releases service for the newest release and downloads its files. FindNewerAsync reads
 * {base}/releases/latest (GitHub's release JSON) into a ReleaseInfo and returns it only when its
 * version is above the running one. PickAsset chooses the setup for an installed build and the
 * ZIP archive for a portable one. DownloadAsync streams an asset into a folder, reports the share
 * done, hashes it on the way and deletes and refuses a file whose SHA-256 differs from the
 * published one. The environment variable GALLEREX_UPDATE_URL replaces the service's base address.
 */
namespace GalleRex.Core.Update;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using GalleRex.Core.Localization;

public static class UpdateCheck
{
    /// <summary>Die Seite mit allen Versionen, für Menschen.</summary>
    public const string ReleasesPage = "https://github.com/dorveto-ch/GalleRex/releases";

    private const string Service = "https://api.github.com/repos/dorveto-ch/GalleRex";

    private static string BaseUrl =>
        Environment.GetEnvironmentVariable("GALLEREX_UPDATE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : Service;

    public static HttpClient CreateClient()
    {
        HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
        // The GitHub API refuses requests without a User-Agent.
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("GalleRex", AppInfo.VersionText));
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        return http;
    }

    /// <summary>Die neueste Version, wenn sie neuer ist als <paramref name="current"/>; sonst null.</summary>
    public static async Task<ReleaseInfo?> FindNewerAsync(HttpClient http, Version current, CancellationToken ct)
    {
        using HttpResponseMessage response = await http.GetAsync(BaseUrl + "/releases/latest", ct);
        response.EnsureSuccessStatusCode();
        using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct));
        JsonElement root = doc.RootElement;
        string tag = root.GetProperty("tag_name").GetString() ?? "";
        if (!Version.TryParse(tag.TrimStart('v', 'V'), out Version? version))
        {
            throw new InvalidDataException(L.F("Unbekannte Versionsangabe «{0}».", tag));
        }
        // Compared in three parts: the assembly's 1.0.0.0 equals the tag v1.0.0.
        version = ThreeParts(version);
        if (version <= ThreeParts(current))
        {
            return null;
        }
        List<ReleaseAsset> assets = [];
        if (root.TryGetProperty("assets", out JsonElement list))
        {
            foreach (JsonElement a in list.EnumerateArray())
            {
                string? digest = a.TryGetProperty("digest", out JsonElement d) ? d.GetString() : null;
                assets.Add(new ReleaseAsset(a.GetProperty("name").GetString() ?? "",
                    a.GetProperty("browser_download_url").GetString() ?? "", a.GetProperty("size").GetInt64(),
                    digest is not null && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? digest[7..] : null));
            }
        }
        return new ReleaseInfo(version, tag, Text(root, "name") ?? tag, Text(root, "body") ?? "",
            Text(root, "html_url") ?? ReleasesPage, assets);
    }

    /// <summary>Setup für eine installierte, ZIP-Archiv für eine portable Version; null, wenn keines dabei ist.</summary>
    public static ReleaseAsset? PickAsset(ReleaseInfo release, bool portable) =>
        release.Assets.FirstOrDefault(a => a.Name.EndsWith(portable ? ".zip" : ".exe", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lädt die Datei nach <paramref name="dir"/> und gibt ihren Pfad zurück; stimmt die Prüfsumme
    /// nicht, wird sie gelöscht und eine Ausnahme geworfen.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, ReleaseInfo release, ReleaseAsset asset, string dir,
        IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, Path.GetFileName(asset.Name));
        using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            using HttpResponseMessage response = await http.GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? asset.Size;
            await using (Stream source = await response.Content.ReadAsStreamAsync(ct))
            await using (FileStream target = File.Create(path))
            {
                byte[] buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    sha.AppendData(buffer, 0, n);
                    done += n;
                    if (total > 0)
                    {
                        progress.Report(Math.Min(1.0, (double)done / total));
                    }
                }
            }
        }
        catch
        {
            File.Delete(path);
            throw;
        }
        // Without a published checksum nothing proves the file, so it is refused like a wrong one.
        if (asset.Checksum is null || !Convert.ToHexString(sha.GetHashAndReset()).Equals(asset.Checksum, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException(asset.Checksum is null
                ? L.F("Für {0} ist keine Prüfsumme veröffentlicht; die Datei wurde gelöscht.", asset.Name)
                : L.F("Die Prüfsumme von {0} stimmt nicht mit der veröffentlichten überein; die Datei wurde gelöscht.", asset.Name));
        }
        return path;
    }

    private static Version ThreeParts(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
