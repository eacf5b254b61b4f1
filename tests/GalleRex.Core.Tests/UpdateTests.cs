/*
 * Tests the update check against a local release server, whose address each test exposes through
 * the GALLEREX_UPDATE_URL environment variable. The tests cover finding a newer release, picking
 * the installer or portable asset, downloading it with a checksum check, and refusing releases
 * that are not newer. Each test calls Serve first and disposes the server at the end.
 */
using GalleRex.Core.Update;
using GalleRex.Stubs;

namespace GalleRex.Core.Tests;

public class UpdateTests
{
    [Fact]
    public async Task NewerReleaseIsFoundAndItsArchiveDownloadsWithMatchingChecksum()
    {
        var (server, dir) = Serve();
        using (server)
        {
            using var http = UpdateCheck.CreateClient();
            var release = await UpdateCheck.FindNewerAsync(http, new Version(1, 0, 0, 0), default);
            Assert.NotNull(release);
            Assert.Equal("1.2.0", release.Version.ToString(3));
            // The two assets are the 1.2.0 zip and the setup exe. The 1.1.0 archive in the same
            // folder is not counted.
            Assert.Equal(2, release.Assets.Count);
            Assert.Equal("GalleRex-Setup-1.2.0.exe", UpdateCheck.PickAsset(release, portable: false)!.Name);
            var asset = UpdateCheck.PickAsset(release, portable: true)!;
            Assert.Equal("GalleRex-1.2.0-portable.zip", asset.Name);

            var progress = new LastProgress();
            var file = await UpdateCheck.DownloadAsync(http, release, asset, Path.Combine(dir, "out"), progress, default);
            // The downloaded copy must match the served file byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, asset.Name)), File.ReadAllBytes(file));
            // The final progress report is 1.0, meaning the download finished.
            Assert.Equal(1.0, progress.Last);
        }
    }

    [Fact]
    public async Task FileWhoseChecksumDiffersIsRefusedAndDeleted()
    {
        var (server, dir) = Serve();
        using (server)
        {
            using var http = UpdateCheck.CreateClient();
            var release = (await UpdateCheck.FindNewerAsync(http, new Version(1, 0, 0), default))!;
            var asset = UpdateCheck.PickAsset(release, portable: false)!;
            // Changed on the server after its checksum was published.
            File.WriteAllBytes(Path.Combine(dir, asset.Name), [1, 2, 3]);
            var target = Path.Combine(dir, "out");
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateCheck.DownloadAsync(http, release, asset, target, new LastProgress(), default));
            // A file refused after download must not be left in the target folder.
            Assert.False(File.Exists(Path.Combine(target, asset.Name)));
        }
    }

    [Theory]
    [InlineData("1.2.0.0")]
    [InlineData("1.3.0")]
    public async Task OlderOrEqualReleaseIsNotOffered(string running)
    {
        var (server, _) = Serve();
        using (server)
        {
            using var http = UpdateCheck.CreateClient();
            Assert.Null(await UpdateCheck.FindNewerAsync(http, Version.Parse(running), default));
        }
    }

    /// <summary>A release folder with an older archive beside version 1.2.0, served on a free loopback port.</summary>
    private static (ReleaseServer, string) Serve()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(dir, "GalleRex-1.1.0-portable.zip"), new byte[100]);
        // The bytes repeat 0 to 255 across 300,000 bytes, so the byte comparison checks real
        // content rather than zeros.
        File.WriteAllBytes(Path.Combine(dir, "GalleRex-1.2.0-portable.zip"), Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        File.WriteAllBytes(Path.Combine(dir, "GalleRex-Setup-1.2.0.exe"), new byte[5000]);
        var server = new ReleaseServer();
        // The variable is process-wide, so each call to Serve points it at its own new server.
        Environment.SetEnvironmentVariable("GALLEREX_UPDATE_URL", server.Start(dir));
        return (server, dir);
    }

    private sealed class LastProgress : IProgress<double>
    {
        /// <summary>
        /// Each report overwrites this field, so it holds only the latest value.
        /// </summary>
        public double Last;
        public void Report(double value) => Last = value;
    }
}
