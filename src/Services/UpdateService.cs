/*
 * Checks for application updates and downloads them from a fixed pair of HTTPS host names.
 * CheckAsync fetches a JSON manifest, ParseManifest validates it into an UpdateManifest, and the
 * result compares its version with the running assembly's. DownloadAndVerifyAsync streams the
 * installer to a temporary file under a size cap and a time limit, and runs VerifyDownloadedFile,
 * which checks the SHA-256 hash and, when required, Authenticode plus the signer thumbprint. Only
 * after that does it move the file to its final name. ValidateCallatorUri guards the manifest
 * address, each address reached after redirects and the download address, and all requests share
 * one static HttpClient.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace GalmeLia.Services;

/// <summary>
/// A checked manifest: Sha256 holds 64 upper-case hex characters and DownloadUri points at callator.pl.
/// </summary>
public sealed record UpdateManifest(
    Version Version,
    Uri DownloadUri,
    string Notes,
    string Sha256,
    string SignerThumbprint,
    bool SignatureRequired);

/// <summary>
/// IsUpdateAvailable is fixed once in CheckAsync by a strict greater-than comparison, so an equal
/// version is not offered.
/// </summary>
public sealed record UpdateCheckResult(Version CurrentVersion, UpdateManifest Manifest, bool IsUpdateAvailable);

/// <summary>
/// A verified installer; SignerThumbprint is empty when the manifest required no signature.
/// </summary>
public sealed record DownloadedUpdate(string FilePath, long Length, string Sha256, string SignerThumbprint);

/// <summary>
/// Pobiera oficjalny manifest aktualizacji, weryfikuje instalator (SHA-256 oraz Authenticode)
/// i zapisuje zweryfikowany plik w katalogu aktualizacji.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Used when GALMELIA_UPDATE_MANIFEST is unset or not an absolute URI.
    /// </summary>
    public static readonly Uri DefaultManifestUri =
        new("https://callator.pl/downloads/ps-master-soft/update.json");
    /// <summary>
    /// Covers the download from the request up to the check just before the move. The hash and
    /// signature checks themselves do not observe it.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One client is shared by every instance and call, so its default headers and timeout apply to
    /// both the manifest and the installer requests.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so then any valid manifest version
    /// counts as newer.
    /// </summary>
    public Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var endpoint = ResolveManifestUri();
        // Checked before any request, so an override pointing at another host fails without
        // network traffic.
        ValidateCallatorUri(endpoint, "adres manifestu");

        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await Client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // RequestUri reflects the last address reached after redirects the handler followed, so a
        // redirect off the allowed hosts is rejected before the body is read.
        var finalUri = response.RequestMessage?.RequestUri ?? endpoint;
        ValidateCallatorUri(finalUri, "adres po przekierowaniu");

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var manifest = ParseManifest(json, finalUri);
        return new UpdateCheckResult(CurrentVersion, manifest, manifest.Version > CurrentVersion);
    }

    public static UpdateManifest ParseManifest(string json, Uri sourceUri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        ArgumentNullException.ThrowIfNull(sourceUri);

        var document = JsonSerializer.Deserialize<ManifestDocument>(
            json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // Requires at least three components, because Build is -1 when it is absent: "1.2" is
        // rejected and "1.2.3" is accepted.
        if (document is null
            || !Version.TryParse(document.Version, out var version)
            || version.Build < 0)
        {
            throw new InvalidDataException("Manifest aktualizacji nie zawiera poprawnego numeru wersji.");
        }

        // A relative URL resolves against the final manifest address, so a bare file name lands in
        // the manifest's directory. An absolute URL replaces the base entirely.
        if (string.IsNullOrWhiteSpace(document.DownloadUrl)
            || !Uri.TryCreate(sourceUri, document.DownloadUrl, out var downloadUri))
        {
            throw new InvalidDataException("Manifest aktualizacji nie zawiera poprawnego adresu pobierania.");
        }
        ValidateCallatorUri(downloadUri, "adres pobierania");

        // Surrounding whitespace and letter case are tolerated; 64 hex characters encode the 32
        // bytes of a SHA-256 hash.
        var sha256 = (document.Sha256 ?? string.Empty).Trim().ToUpperInvariant();
        if (sha256.Length != 64 || sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("Suma SHA-256 w manifeście ma niepoprawny format.");
        }

        // A missing thumbprint is accepted here; VerifyDownloadedFile rejects it only when
        // SignatureRequired is true.
        return new UpdateManifest(
            version,
            downloadUri,
            (document.Notes ?? string.Empty).Trim(),
            sha256,
            NormalizeThumbprint(document.SignerThumbprint),
            document.SignatureRequired);
    }

    public async Task<DownloadedUpdate> DownloadAndVerifyAsync(
        UpdateManifest manifest,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The record is public and can be built without ParseManifest, so the host check is
        // repeated before downloading.
        ValidateCallatorUri(manifest.DownloadUri, "adres pobierania");

        var updateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PS Master Soft",
            "Updates");
        Directory.CreateDirectory(updateDirectory);

        // One file name per version; a leftover file of the same version is replaced by the move
        // below.
        var filePath = Path.Combine(
            updateDirectory,
            $"PS-Master-Soft-Setup-{manifest.Version}.exe");
        // A random name opened with CreateNew keeps parallel or earlier downloads from sharing a
        // partial file.
        var temporaryPath = Path.Combine(updateDirectory, $".download-{Guid.NewGuid():N}.exe");

        // Limit całej operacji: nawet powolny albo celowo niedokończony strumień
        // nie może zablokować interfejsu na nieskończony czas.
        using var downloadDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels when either the caller cancels or DownloadTimeout elapses,
        // whichever comes first.
        downloadDeadline.CancelAfter(DownloadTimeout);
        var downloadToken = downloadDeadline.Token;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, manifest.DownloadUri);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await Client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, downloadToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Checked right after the headers arrive, before any body bytes are written to disk.
            ValidateCallatorUri(
                response.RequestMessage?.RequestUri ?? manifest.DownloadUri,
                "adres po przekierowaniu");

            // ContentLength is null when the server omits it. The pattern "is > max" is false for
            // null, so then only the byte count in the loop enforces the cap of 104,857,600 bytes.
            var totalBytes = response.Content.Headers.ContentLength;
            const long maximumInstallerBytes = 100L * 1024L * 1024L;
            if (totalBytes is > maximumInstallerBytes)
            {
                throw new InvalidDataException(
                    "Pakiet aktualizacji jest większy niż dozwolony limit 100 MB.");
            }

            await using var source = await response.Content
                .ReadAsStreamAsync(downloadToken)
                .ConfigureAwait(false);
            await using var destination = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            var buffer = new byte[81920];
            long downloadedBytes = 0;
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), downloadToken)
                       .ConfigureAwait(false)) > 0)
            {
                downloadedBytes += bytesRead;
                // Również przy niezgodnym Content-Length zatrzymujemy transfer,
                // zanim pakiet zapełni dysk użytkownika.
                if (downloadedBytes > maximumInstallerBytes)
                {
                    throw new InvalidDataException(
                        "Pakiet aktualizacji przekroczył limit 100 MB.");
                }
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), downloadToken)
                    .ConfigureAwait(false);
                // With a known length, 30 MB of 60 MB reports 0.5. Values are capped at 0.99, so 1
                // is reported only after verification, and without a length no intermediate
                // progress is reported.
                if (totalBytes is > 0)
                {
                    progress?.Report(Math.Min((double)downloadedBytes / totalBytes.Value, 0.99));
                }
            }

            // Rejects an empty body or a body shorter or longer than the declared length. Without
            // a declared length, any non-empty body up to the cap passes here and relies on the
            // hash check.
            if (downloadedBytes == 0 || (totalBytes is not null && downloadedBytes != totalBytes.Value))
            {
                throw new InvalidDataException("Serwer nie dostarczył kompletnego pliku instalatora.");
            }

            await destination.FlushAsync(downloadToken).ConfigureAwait(false);
            // Closing releases the FileShare.None handle so that File.OpenRead in
            // VerifyDownloadedFile can open the file.
            destination.Close();

            // Verification runs on the temporary path, so a rejected file never appears under the
            // final name.
            var downloaded = VerifyDownloadedFile(temporaryPath, manifest);
            // Stops before the move if the deadline or the caller cancelled while the synchronous
            // verification ran.
            downloadToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, filePath, overwrite: true);
            progress?.Report(1);
            // The verification result carries the temporary path, so it is rewritten to the final
            // path after the move.
            return downloaded with { FilePath = filePath };
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's own token is not cancelled, so the cancellation came
            // from the deadline or the client timeout. A cancellation by the caller propagates
            // unchanged.
            throw new TimeoutException(
                "Pobieranie aktualizacji trwało zbyt długo. Spróbuj ponownie.",
                exception);
        }
        finally
        {
            // Runs on success too. After the move the temporary file is gone, and File.Delete does
            // not throw for a missing file.
            try { File.Delete(temporaryPath); }
            catch { /* plik może nie istnieć albo pozostać zablokowany przez system */ }
        }
    }

    public static DownloadedUpdate VerifyDownloadedFile(string filePath, UpdateManifest manifest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(manifest);
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Nie znaleziono pobranego instalatora.", filePath);
        }

        if (string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            throw new InvalidDataException("Manifest nie zawiera wymaganej sumy SHA-256.");
        }

        string actualHash;
        using (var stream = File.OpenRead(filePath))
        {
            // Convert.ToHexString yields upper-case hex, which matches the form ParseManifest
            // stores.
            actualHash = Convert.ToHexString(SHA256.HashData(stream));
        }

        // Porównanie kryptograficzne bez wycieku czasowego — zamiast zwykłej równości.
        var computed = Convert.FromHexString(actualHash);
        var expected = Convert.FromHexString(manifest.Sha256);
        // FixedTimeEquals returns false for arrays of different length, as well as for differing
        // bytes.
        if (!CryptographicOperations.FixedTimeEquals(computed, expected))
        {
            throw new InvalidDataException("Suma SHA-256 pobranego instalatora jest niezgodna. Plik został odrzucony.");
        }

        var signerThumbprint = string.Empty;
        // The order is whole-file trust first, then a thumbprint in the manifest, then the
        // certificate match. When no signature is required, the signer stays empty.
        if (manifest.SignatureRequired)
        {
            if (!HasValidAuthenticodeSignature(filePath))
            {
                throw new InvalidDataException(
                    "Podpis cyfrowy instalatora jest nieprawidłowy lub nie pochodzi od zaufanego wydawcy.");
            }
            if (string.IsNullOrWhiteSpace(manifest.SignerThumbprint))
            {
                throw new InvalidDataException("Manifest wymaga podpisu, ale nie wskazuje certyfikatu autora.");
            }

            try
            {
                // CreateFromSignedFile throws CryptographicException for a file without an
                // embedded signature, which is rewrapped as InvalidDataException like the other
                // rejections.
                using var certificate = new X509Certificate2(
                    X509Certificate.CreateFromSignedFile(filePath));
                signerThumbprint = NormalizeThumbprint(certificate.Thumbprint);
            }
            catch (CryptographicException exception)
            {
                throw new InvalidDataException(
                    "Instalator nie zawiera wymaganego podpisu cyfrowego.",
                    exception);
            }

            // Both sides went through NormalizeThumbprint, so separators and letter case in the
            // manifest do not matter.
            if (!string.Equals(signerThumbprint, manifest.SignerThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Podpis instalatora nie należy do autora wskazanego w manifeście.");
            }
        }

        // Length is read from the file on disk, and Sha256 is the computed hash rather than the
        // manifest's copy.
        return new DownloadedUpdate(
            filePath,
            new FileInfo(filePath).Length,
            actualHash,
            signerThumbprint);
    }

    private static HttpClient CreateClient()
    {
        // The client timeout equals DownloadTimeout and also bounds the manifest request in
        // CheckAsync, which has no separate deadline.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PS-Master-Soft-Update/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>
    /// A GALMELIA_UPDATE_MANIFEST value that is not an absolute URI falls back to the default. Any
    /// value still has to pass the host check in CheckAsync.
    /// </summary>
    private static Uri ResolveManifestUri()
    {
        var configured = Environment.GetEnvironmentVariable("GALMELIA_UPDATE_MANIFEST");
        return Uri.TryCreate(configured, UriKind.Absolute, out var uri)
            ? uri
            : DefaultManifestUri;
    }

    private static void ValidateCallatorUri(Uri uri, string label)
    {
        // Host names must match exactly, so any subdomain other than www is rejected.
        var isKnownHost = string.Equals(uri.Host, "callator.pl", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(uri.Host, "www.callator.pl", StringComparison.OrdinalIgnoreCase);
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !isKnownHost)
        {
            throw new InvalidDataException(
                $"Niebezpieczny {label}. Aktualizacje mogą pochodzić wyłącznie z callator.pl przez HTTPS.");
        }
    }

    /// <summary>
    /// Keeps only hex digits and upper-cases them, so "ab cd:01" becomes "ABCD01" and null becomes
    /// empty.
    /// </summary>
    private static string NormalizeThumbprint(string? thumbprint) =>
        new string((thumbprint ?? string.Empty).Where(Uri.IsHexDigit).ToArray())
            .ToUpperInvariant();

    private static bool HasValidAuthenticodeSignature(string filePath)
    {
        // The pointers start at zero so that the finally block frees only the blocks that were
        // actually allocated.
        var filePathPointer = IntPtr.Zero;
        var fileInfoPointer = IntPtr.Zero;
        var trustDataPointer = IntPtr.Zero;
        try
        {
            filePathPointer = Marshal.StringToCoTaskMemUni(filePath);
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePathPointer
            };
            fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because freshly allocated memory holds no previous structure to
            // release.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, fDeleteOld: false);

            // UiChoice=2 nie wyświetla interfejsu; UnionChoice=1 wskazuje plik.
            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,
                RevocationChecks = 0,
                UnionChoice = 1,
                FileInfo = fileInfoPointer,
                StateAction = 0,
                ProviderFlags = 0,
                UiContext = 0
            };
            trustDataPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPointer, fDeleteOld: false);

            var actionId = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var result = WinVerifyTrust(IntPtr.Zero, ref actionId, trustDataPointer);
            // Only a zero result counts as valid; every non-zero code returns false.
            return result == 0;
        }
        finally
        {
            // The three blocks are freed independently, so a failure partway through setup still
            // releases whatever was allocated.
            if (trustDataPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(trustDataPointer);
            }

            if (fileInfoPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(fileInfoPointer);
            }

            if (filePathPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(filePathPointer);
            }
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(
        IntPtr window,
        ref Guid actionId,
        IntPtr trustData);

    /// <summary>
    /// Properties bind case-insensitively through the options in ParseManifest. An absent
    /// signatureRequired key leaves it false, so signature checks then run only when the manifest
    /// asks for them.
    /// </summary>
    private sealed class ManifestDocument
    {
        public string? Version { get; init; }
        public string? DownloadUrl { get; init; }
        public string? Notes { get; init; }
        public string? Sha256 { get; init; }
        public string? SignerThumbprint { get; init; }
        public bool SignatureRequired { get; init; }
    }

    /// <summary>
    /// Field order mirrors the native structure WinVerifyTrust reads, and StructSize is filled from
    /// Marshal.SizeOf, so adding, removing or reordering fields breaks the call.
    /// </summary>
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
    }

    /// <summary>
    /// Passed by pointer through WinTrustData.FileInfo; only StructSize and FilePath are set, and
    /// the other fields stay zero.
    /// </summary>
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }
}
