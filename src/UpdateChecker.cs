/*
 * Checks for updates and downloads installer packages from one fixed server. The shared manifest
 * step first checks the build channel, then reads the manifest path and public key from
 * configuration. It downloads at most 64 KiB and hands the bytes to EvaluateManifest, turning
 * network, timeout and format failures into result values. CheckAsync and GetVerifiedManifestAsync
 * expose that result. DownloadAvailablePackageAsync fetches the manifest again, streams the
 * package to a temporary file, and checks its length and SHA-256 against the payload before moving
 * it into place. Nothing is cached between calls.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

// Fetches and verifies the update manifest. The build channel is fixed in the binary,
// and server configuration cannot change it.
public sealed partial class UpdateChecker
{
    private const string StableChannel = "stable";
    private const string LocalChannel = "local";
    /// <summary>
    /// Every manifest and package address is resolved relative to this base; configuration and
    /// payload supply only a path under it.
    /// </summary>
    private static readonly Uri BrilelorServer = new("https://update-server.example/");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 65,536 bytes, enforced through Content-Length when present and again while reading.
    /// </summary>
    private const int MaximumManifestBytes = 64 * 1024;

    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly string _buildChannel;
    private readonly string _buildVersion;

    public UpdateChecker(
        HttpClient httpClient,
        IConfiguration configuration,
        string? buildChannel = null,
        string? buildVersion = null)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        // Explicit arguments override the compiled build info; null falls back to it.
        _buildChannel = buildChannel ?? BrilelorBuildInfo.UpdateChannel;
        _buildVersion = buildVersion ?? BrilelorBuildInfo.Version;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        return (await FetchVerifiedManifestAsync(cancellationToken)).Result;
    }

    public Task<VerifiedUpdateManifest> GetVerifiedManifestAsync(CancellationToken cancellationToken)
        => FetchVerifiedManifestAsync(cancellationToken);

    /// <summary>
    /// Throws UpdatePackageUnavailableException unless the status is exactly "updateAvailable" with
    /// a payload, InvalidDataException for a bad path, size or hash, and HttpRequestException for a
    /// failed or wrongly sized response.
    /// </summary>
    public async Task<DownloadedUpdatePackage> DownloadAvailablePackageAsync(
        string updatesDirectory,
        CancellationToken cancellationToken)
    {
        var verifiedManifest = await FetchVerifiedManifestAsync(cancellationToken);
        if (verifiedManifest.Result.Status != "updateAvailable" || verifiedManifest.Payload is null)
        {
            throw new UpdatePackageUnavailableException(verifiedManifest.Result.Message);
        }
        // The payload's package path passes the same checks as the manifest path, so it can only
        // point under the fixed server.
        if (!TryResolveServerPath(verifiedManifest.Payload.PackagePath, out var packageUri))
        {
            throw new InvalidDataException("The update package path is invalid.");
        }

        Directory.CreateDirectory(updatesDirectory);
        // Version 1.4.2 gives Brilelor-Setup-1.4.2.exe.
        string fileName = "Brilelor-Setup-" + verifiedManifest.Payload.Version + ".exe";
        string packagePath = Path.Combine(updatesDirectory, fileName);
        // A unique temporary name beside the final file keeps partial downloads off the final
        // name, and CreateNew below fails rather than reuse an existing file.
        string temporaryPath = packagePath + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(
                packageUri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // Content-Length is checked only when sent; without it, the running count below
            // enforces the size.
            if (!response.IsSuccessStatusCode
                || (response.Content.Headers.ContentLength is { } contentLength
                    && contentLength != verifiedManifest.Payload.SizeBytes))
            {
                throw new HttpRequestException("The update package response is incomplete or has an unexpected size.");
            }

            await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
            long totalBytes = 0;
            byte[] actualHash;
            await using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920];
                while (true)
                {
                    int bytesRead = await input.ReadAsync(buffer, cancellationToken);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    totalBytes += bytesRead;
                    // Stops as soon as the count passes the signed size, so an oversized body is
                    // never fully written.
                    if (totalBytes > verifiedManifest.Payload.SizeBytes)
                    {
                        throw new InvalidDataException("The update package is larger than its signed manifest.");
                    }
                    hash.AppendData(buffer, 0, bytesRead);
                    await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                }
                await output.FlushAsync(cancellationToken);

                // The hash covers exactly the bytes written; the file is closed when this block
                // ends, before it is moved.
                actualHash = hash.GetHashAndReset();
            }

            // Accepts upper- or lower-case hex; a malformed string throws FormatException, which
            // the catch below also handles.
            byte[] expectedHash = Convert.FromHexString(verifiedManifest.Payload.Sha256);
            // FixedTimeEquals returns false when the lengths differ, so a hash of the wrong length
            // fails here too.
            if (totalBytes != verifiedManifest.Payload.SizeBytes
                || !CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
            {
                throw new InvalidDataException("The update package failed its signed size or SHA-256 check.");
            }

            // Overwrite replaces an earlier download of the same version.
            File.Move(temporaryPath, packagePath, overwrite: true);
            return new DownloadedUpdatePackage(
                packagePath,
                fileName,
                verifiedManifest.Payload.Version,
                Convert.ToHexString(actualHash));
        }
        catch
        {
            // Any exception, cancellation included, removes the partial temporary file before
            // being rethrown.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            throw;
        }
    }

    /// <summary>
    /// Expected failures become "unavailable" or "invalidManifest" results with no payload;
    /// cancellation requested by the caller still propagates.
    /// </summary>
    private async Task<VerifiedUpdateManifest> FetchVerifiedManifestAsync(CancellationToken cancellationToken)
    {
        string currentVersion = _buildVersion;
        string channel = _buildChannel;

        // The channel is fixed in the binary and cannot be changed by server configuration (fail closed).
        if (!string.Equals(channel, StableChannel, StringComparison.Ordinal)
            && !string.Equals(channel, LocalChannel, StringComparison.Ordinal))
        {
            return new VerifiedUpdateManifest(
                new UpdateCheckResult("unavailable", channel, currentVersion, null, "Для цього каналу оновлення не налаштовані."),
                null);
        }

        var manifestPath = _configuration["Brilelor:Updates:ManifestPath"];
        var publicKeyPem = _configuration["Brilelor:Updates:PublicKeyPem"];
        // A missing or rejected path, or a blank key, is reported without any network request.
        if (!TryResolveServerPath(manifestPath, out Uri manifestUri)
            || string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return new VerifiedUpdateManifest(
                new UpdateCheckResult("unavailable", channel, currentVersion, null, "Сервер оновлень ще не налаштований."),
                null);
        }

        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(
                manifestUri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // A response without Content-Length passes here; ReadManifestBytesAsync still enforces
            // the cap.
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentLength is > MaximumManifestBytes)
            {
                return new VerifiedUpdateManifest(
                    Unavailable(channel, currentVersion),
                    null);
            }

            // Evaluation runs inside the try, so JsonException or InvalidDataException thrown
            // while evaluating becomes an invalidManifest result.
            return EvaluateManifest(await ReadManifestBytesAsync(response.Content, cancellationToken), publicKeyPem, channel, StableChannel, currentVersion);
        }
        catch (HttpRequestException)
        {
            return new VerifiedUpdateManifest(Unavailable(channel, currentVersion), null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new VerifiedUpdateManifest(Unavailable(channel, currentVersion), null);
        }
        catch (JsonException)
        {
            return new VerifiedUpdateManifest(InvalidManifest(channel, currentVersion), null);
        }
        catch (InvalidDataException)
        {
            return new VerifiedUpdateManifest(InvalidManifest(channel, currentVersion), null);
        }
    }

    /// <summary>
    /// The cap is checked before each chunk is buffered: with 60 KiB held, another 8 KiB read
    /// throws, while a body of exactly 64 KiB is accepted.
    /// </summary>
    private static async Task<byte[]> ReadManifestBytesAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using Stream stream = await content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[8 * 1024];
        while (true)
        {
            int read = await stream.ReadAsync(chunk, cancellationToken);
            if (read == 0)
            {
                return buffer.ToArray();
            }
            if (buffer.Length + read > MaximumManifestBytes)
            {
                throw new InvalidDataException("The update manifest exceeds the maximum allowed size.");
            }

            buffer.Write(chunk, 0, read);
        }
    }

    /// <summary>
    /// Accepts only three dot-separated decimal parts without leading zeros: "1.2.3" passes, while
    /// "1.02.3", "1.2", "+1.2.3" and "1.2.3-beta" fail. NumberStyles.None rejects signs and
    /// whitespace, and values beyond int range fail TryParse. On failure version is 0.0.0.
    /// </summary>
    private static bool TryParseReleaseVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        string[] parts = value.Split('.');
        if (parts.Length != 3 || parts.Any(static part => part.Length == 0
            || (part.Length > 1 && part[0] == '0')
            || !int.TryParse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _)))
        {
            return false;
        }

        version = new Version(
            int.Parse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Accepts only relative paths starting with "api/" and free of backslashes, query, fragment
    /// and "." or ".." segments. A path such as "api/updates/manifest.json" resolves under the
    /// fixed server base; on rejection uri is left as the base itself.
    /// </summary>
    private static bool TryResolveServerPath(string? path, out Uri uri)
    {
        uri = BrilelorServer;
        if (string.IsNullOrWhiteSpace(path)
            || !path.StartsWith("api/", StringComparison.Ordinal)
            || path.Contains('\\') || path.Contains('?') || path.Contains('#')
            || path.Split('/').Any(static segment => segment is "." or "..")
            || !Uri.TryCreate(path, UriKind.Relative, out var relative))
        {
            return false;
        }

        uri = new Uri(BrilelorServer, relative);
        return true;
    }

    private static UpdateCheckResult Unavailable(string channel, string currentVersion)
        => new("unavailable", channel, currentVersion, null, "Не вдалося перевірити оновлення. Спробуйте пізніше.");

    private static UpdateCheckResult InvalidManifest(string channel, string currentVersion)
        => new("invalidManifest", channel, currentVersion, null, "Маніфест оновлення не пройшов перевірку підпису або формату.");
}
