/*
 * Tests UpdateService.ParseManifest on JSON built by the Manifest helper, using a fixed manifest
 * address as the base for relative download links. Valid input comes back with the version parsed,
 * the link resolved, the hash upper-cased and the notes trimmed. A two-part version, a link on
 * another host or a malformed hash each raise InvalidDataException with a fixed message. The last
 * test runs VerifyDownloadedFile on a small temporary file, first with the file's real digest and
 * then with a copy of the manifest that holds a different digest.
 */
using System.Security.Cryptography;
using GalmeLia.Services;

namespace GalmeLia.Tests;

public class UpdateManifestTests
{
    private static readonly Uri Source = new("https://callator.pl/downloads/ps-master-soft/update.json");
    /// <summary>
    /// This is 64 hex characters, the length of a SHA-256 digest in hex, so it passes the format
    /// check.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    /// <summary>
    /// Values are inserted without escaping, and the notes have spaces at both ends so the trimming
    /// can be checked.
    /// </summary>
    private static string Manifest(string version, string url, string sha256) =>
        $$"""{"version":"{{version}}","downloadUrl":"{{url}}","notes":" Poprawki ","sha256":"{{sha256}}"}""";

    [Fact]
    public void RelativeDownloadLinkIsResolvedAgainstTheManifest()
    {
        var manifest = UpdateService.ParseManifest(Manifest("2.1.0", "pliki/setup.exe", Hash), Source);

        Assert.Equal(new Version(2, 1, 0), manifest.Version);
        // The link is resolved against the manifest's own address, so update.json is dropped and
        // pliki/setup.exe is appended to its folder.
        Assert.Equal(new Uri("https://callator.pl/downloads/ps-master-soft/pliki/setup.exe"), manifest.DownloadUri);
        Assert.Equal(new string('A', 64), manifest.Sha256);
        Assert.Equal("Poprawki", manifest.Notes);
    }

    [Theory]
    [InlineData("2.1", "setup.exe", "Manifest aktualizacji nie zawiera poprawnego numeru wersji.")]
    [InlineData("2.1.0", "https://example.org/setup.exe", "Niebezpieczny adres pobierania. Aktualizacje mogą pochodzić wyłącznie z callator.pl przez HTTPS.")]
    public void BadVersionOrForeignLinkIsRejected(string version, string url, string message)
    {
        var error = Assert.Throws<InvalidDataException>(() => UpdateService.ParseManifest(Manifest(version, url, Hash), Source));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void MalformedHashIsRejected()
    {
        var error = Assert.Throws<InvalidDataException>(() => UpdateService.ParseManifest(Manifest("2.1.0", "setup.exe", "xyz"), Source));
        Assert.Equal("Suma SHA-256 w manifeście ma niepoprawny format.", error.Message);
    }

    [Fact]
    public void FileWhoseHashDiffersIsRejected()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, [1, 2, 3]);
        var manifest = UpdateService.ParseManifest(Manifest("2.1.0", "setup.exe", Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 }))), Source);
        // The `with` expression copies the record and changes only the expected hash, so path and
        // version stay the same for the second call.
        var other = manifest with { Sha256 = Hash.ToUpperInvariant() };

        // The successful result reports the verified file's length, which is 3 bytes here.
        Assert.Equal(3, UpdateService.VerifyDownloadedFile(path, manifest).Length);
        var error = Assert.Throws<InvalidDataException>(() => UpdateService.VerifyDownloadedFile(path, other));
        Assert.Equal("Suma SHA-256 pobranego instalatora jest niezgodna. Plik został odrzucony.", error.Message);
        File.Delete(path);
    }
}
