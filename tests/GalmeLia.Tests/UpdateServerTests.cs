/*
 * Runs UpdateService end to end against a local update server that serves the folder named by
 * GALMELIA_UPDATE_ROOT. Each test first publishes an installer and an update.json that points to
 * it. It then calls CheckAsync and, when a download is tested, passes the returned manifest to
 * DownloadAndVerifyAsync. Downloads are expected in an Updates folder under local application
 * data, named after the version. No .download-* temporary files may remain afterwards, whether
 * verification passes or fails.
 */
using System.Security.Cryptography;
using GalmeLia.Services;

namespace GalmeLia.Tests;

/// <summary>
/// Runs against the update server's stand-in that ./test.sh starts for callator.pl; the tests write the
/// files that it serves.
/// </summary>
public class UpdateServerTests
{
    /// <summary>
    /// The variable is read once, when the class is first used; without it, every test fails during
    /// type initialization with this message.
    /// </summary>
    private static readonly string Root = Environment.GetEnvironmentVariable("GALMELIA_UPDATE_ROOT")
        ?? throw new InvalidOperationException("Run the tests through ./test.sh, which starts the update server's stand-in.");

    private static readonly string Updates = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PS Master Soft", "Updates");

    /// <summary>
    /// This records each progress value in the order it was reported, so the whole sequence can be
    /// checked after the download.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    /// <summary>
    /// Each call overwrites the shared update.json; xUnit runs tests of one class one after another
    /// by default, so publications do not overlap.
    /// </summary>
    private static void Publish(string version, byte[] installer, string sha256)
    {
        File.WriteAllBytes(Path.Combine(Root, $"setup-{version}.exe"), installer);
        File.WriteAllText(Path.Combine(Root, "update.json"),
            $$"""{"version":"{{version}}","downloadUrl":"setup-{{version}}.exe","notes":"Nowa wersja z poprawkami.","sha256":"{{sha256}}"}""");
    }

    [Fact]
    public async Task NewerVersionIsFoundDownloadedAndVerified()
    {
        // Random content means no leftover file from an earlier run can pass the hash check.
        var installer = RandomNumberGenerator.GetBytes(300_000);
        var sha256 = Convert.ToHexString(SHA256.HashData(installer));
        // The hash is published in lower case but compared below against an upper-case digest, so
        // the service must accept either case.
        Publish("9.1.0", installer, sha256.ToLowerInvariant());
        var service = new UpdateService();
        var progress = new Recorder();

        var check = await service.CheckAsync();
        var downloaded = await service.DownloadAndVerifyAsync(check.Manifest, progress);

        Assert.True(check.IsUpdateAvailable);
        Assert.Equal(new Version(9, 1, 0), check.Manifest.Version);
        Assert.Equal("Nowa wersja z poprawkami.", check.Manifest.Notes);
        // The last report is exactly 1, and every earlier report stays within 0 to 0.99, so only
        // the final report signals completion.
        Assert.Equal(1, progress.Values[^1]);
        Assert.All(progress.Values[..^1], value => Assert.InRange(value, 0, 0.99));
        Assert.Equal(Path.Combine(Updates, "PS-Master-Soft-Setup-9.1.0.exe"), downloaded.FilePath);
        // The returned length and digest must describe the file that was saved.
        Assert.Equal((300_000L, sha256), (downloaded.Length, downloaded.Sha256));
        Assert.Equal(installer, File.ReadAllBytes(downloaded.FilePath));
        Assert.Empty(Directory.GetFiles(Updates, ".download-*"));
    }

    [Fact]
    public async Task SameVersionIsNoUpdate()
    {
        var installer = RandomNumberGenerator.GetBytes(10);
        Publish("1.0.0", installer, Convert.ToHexString(SHA256.HashData(installer)));

        var check = await new UpdateService().CheckAsync();

        Assert.False(check.IsUpdateAvailable);
        Assert.Equal(new Version(1, 0, 0, 0), check.CurrentVersion);
    }

    [Fact]
    public async Task InstallerWithOtherBytesIsRejected()
    {
        // The advertised hash is that of the single byte 1, so the 1000 downloaded bytes cannot
        // match it.
        Publish("9.2.0", RandomNumberGenerator.GetBytes(1000), Convert.ToHexString(SHA256.HashData(new byte[] { 1 })));
        var service = new UpdateService();
        var check = await service.CheckAsync();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndVerifyAsync(check.Manifest));

        Assert.Equal("Suma SHA-256 pobranego instalatora jest niezgodna. Plik został odrzucony.", error.Message);
        // A rejected installer must be neither kept under its final name nor left behind as a
        // temporary file.
        Assert.False(File.Exists(Path.Combine(Updates, "PS-Master-Soft-Setup-9.2.0.exe")));
        Assert.Empty(Directory.GetFiles(Updates, ".download-*"));
    }
}
