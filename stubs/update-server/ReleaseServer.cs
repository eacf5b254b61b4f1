/*
 * Stand-in for the releases service the update check asks (GitHub's release API), for runs and
 * tests on this machine. Start reads a folder of release files, takes the highest version found in
 * their names (GalleRex-Setup-1.2.0.exe, GalleRex-1.2.0-portable.zip) and computes size and
 * SHA-256 of each file of that version once. It then answers GET /releases/latest with the
 * release JSON and GET /download/<tag>/<name> with the file as it is on disk at that moment, on
 * 127.0.0.1 only.
 */
namespace GalleRex.Stubs;

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public sealed partial class ReleaseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private string _folder = "";
    private byte[] _latest = [];

    /// <summary>Serves the release in <paramref name="folder"/>; port 0 takes a free one. Returns the base URL.</summary>
    public string Start(string folder, int port = 0)
    {
        _folder = folder;
        if (port == 0)
        {
            // HttpListener cannot bind port 0, so a free port is borrowed from a socket first.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(url + "/");
        _listener.Start();

        var files = Directory.GetFiles(folder)
            .Select(f => (Path: f, Match: VersionInName().Match(Path.GetFileName(f))))
            .Where(f => f.Match.Success)
            .Select(f => (f.Path, Version: Version.Parse(f.Match.Value)))
            .ToList();
        Version version = files.Count > 0 ? files.Max(f => f.Version)! : new Version(0, 0, 0);
        string tag = "v" + version.ToString(3);
        _latest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            tag_name = tag,
            name = "GalleRex " + version.ToString(3),
            body = "- Stand-in release served from " + folder,
            html_url = url + "/releases/tag/" + tag,
            assets = files.Where(f => f.Version == version).Select(f => new
            {
                name = Path.GetFileName(f.Path),
                browser_download_url = url + "/download/" + tag + "/" + Uri.EscapeDataString(Path.GetFileName(f.Path)),
                size = new FileInfo(f.Path).Length,
                digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f.Path))),
            }),
        });
        _ = Task.Run(Serve);
        return url;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        using HttpListenerResponse response = context.Response;
        string path = context.Request.Url!.AbsolutePath;
        byte[]? body = null;
        if (path == "/releases/latest")
        {
            response.ContentType = "application/json";
            body = _latest;
        }
        else if (path.StartsWith("/download/", StringComparison.Ordinal))
        {
            string file = Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(path)));
            if (File.Exists(file))
            {
                response.ContentType = "application/octet-stream";
                body = File.ReadAllBytes(file);
            }
        }
        if (body is null)
        {
            response.StatusCode = 404;
            body = Encoding.UTF8.GetBytes("{\"message\":\"Not Found\"}");
        }
        response.ContentLength64 = body.Length;
        try
        {
            response.OutputStream.Write(body);
        }
        catch (HttpListenerException)
        {
            // The client went away.
        }
    }

    public void Dispose() => _listener.Close();

    [GeneratedRegex(@"\d+\.\d+\.\d+")]
    private static partial Regex VersionInName();
}
