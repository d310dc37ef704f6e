/*
 * Fetches a release manifest, checks its RSA-PSS signature, and then downloads and checks the
 * package it describes. GetVerifiedReleaseAsync reads a size-capped JSON envelope and checks the
 * signature over the Base64 payload bytes. It then parses that payload and turns it into a
 * BridgeRelease only if every field passes the shared validators. DownloadAndVerifyPackageAsync
 * runs those same validators again on the descriptor. It streams the package into a temporary file
 * while hashing it, and renames the file to its final name only after the size and SHA-256 match.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Retrieves the signed bridge release manifest and verifies the downloaded package
/// against it. Package installation side effects stay outside this downloader.
/// </summary>
public sealed class BridgeReleaseVerifier
{
    /// <summary>
    /// Manifest cap of 64 KiB (65,536 bytes), applied both to the advertised Content-Length and to
    /// the bytes actually read.
    /// </summary>
    private const int MaximumManifestBytes = 64 * 1024;
    /// <summary>
    /// Package cap of 512 MiB; any signed SizeBytes must fall between 1 and this value.
    /// </summary>
    private const long MaximumPackageBytes = 512L * 1024L * 1024L;
    private static readonly Uri DefaultServer = new("https://releases.example/");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Matches the part of the path after the product prefix: an optional
    /// "packages/MAJOR.MINOR.PATCH/" folder, then one file name ending in ".exe". The file name may
    /// not contain slash, backslash, percent, question mark or hash. \z anchors the true end of the
    /// string, so a trailing newline is rejected. Example: "packages/1.2.3/setup.exe" and
    /// "Setup.EXE" match, while "packages/01.2.3/setup.exe" and "a/b.exe" do not.
    /// </summary>
    private static readonly Regex PackagePathSuffixPattern = new("^(packages/(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)/)?[^/\\\\%?#]+\\.exe\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private readonly HttpClient _httpClient;
    private readonly string _publicKey;
    private readonly Uri _server;

    public BridgeReleaseVerifier(HttpClient httpClient, string publicKey, Uri? server = null)
    {
        _httpClient = httpClient;
        _publicKey = publicKey;
        _server = server ?? DefaultServer;
        if (_server.Scheme != Uri.UriSchemeHttps && !IsLoopbackHttp(_server))
        {
            throw new ArgumentException("The bridge release server must use HTTPS.", nameof(server));
        }
    }

    public async Task<BridgeRelease> GetVerifiedReleaseAsync(BridgeReleaseProduct product, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _httpClient.GetAsync(new Uri(_server, product.ManifestPath), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // When Content-Length is absent, the lifted comparison is false, so the request goes on
        // and ReadBoundedAsync enforces the cap instead.
        if (response.StatusCode != System.Net.HttpStatusCode.OK || response.Content.Headers.ContentLength > MaximumManifestBytes)
        {
            throw new HttpRequestException($"Could not retrieve the signed {product.DisplayName} release manifest.");
        }

        byte[] bodyBytes = await ReadBoundedAsync(response.Content, MaximumManifestBytes, cancellationToken);
        SignedBridgeReleaseEnvelope envelope = JsonSerializer.Deserialize<SignedBridgeReleaseEnvelope>(bodyBytes, JsonOptions) ?? throw new InvalidDataException("The bridge release envelope is empty.");
        // Both strings must be present before decoding; a whitespace-only value counts as missing.
        if (string.IsNullOrWhiteSpace(envelope.SignedPayload) || string.IsNullOrWhiteSpace(envelope.Signature))
        {
            throw new InvalidDataException("The bridge release envelope is incomplete.");
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.SignedPayload);
            signatureBytes = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("The bridge release signature is malformed.", exception);
        }

        using RSA rsa = RSA.Create();
        // The PEM key is imported again on every call into a fresh RSA instance, which is disposed
        // at the end of the method.
        rsa.ImportFromPem(_publicKey.AsSpan());
        // The signature covers the decoded payload bytes exactly as received, so nothing from the
        // payload is parsed until it has passed this check.
        if (!rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new InvalidDataException("The bridge release signature is invalid.");
        }

        BridgeReleasePayload payload = JsonSerializer.Deserialize<BridgeReleasePayload>(payloadBytes, JsonOptions) ?? throw new InvalidDataException("The signed bridge release payload is empty.");
        // The schema must be version 1 and the channel must be "stable". The product must equal
        // the requested one exactly, with case sensitivity. EnvelopeMatches then requires any
        // unsigned copy of a field on the envelope to agree with the signed value.
        if (payload.SchemaVersion != 1
            || !string.Equals(payload.Product, product.Product, StringComparison.Ordinal)
            || !string.Equals(payload.Channel, "stable", StringComparison.Ordinal)
            || !IsReleaseVersion(payload.Version)
            || !IsValidPackagePath(product, payload.PackagePath)
            || !IsLowercaseSha256(payload.Sha256)
            || payload.SizeBytes is < 1 or > MaximumPackageBytes
            || !EnvelopeMatches(envelope, payload))
        {
            throw new InvalidDataException("The signed bridge release manifest has invalid or inconsistent fields.");
        }

        return new BridgeRelease(payload.Product, payload.Version, payload.PackagePath, payload.Sha256, payload.SizeBytes);
    }

    public async Task<string> DownloadAndVerifyPackageAsync(BridgeReleaseProduct product, BridgeRelease release, string downloadDirectory, CancellationToken cancellationToken)
    {
        // These are the same checks the manifest path applies, apart from schema and channel. They
        // run again because the descriptor is a parameter and may not have come from
        // GetVerifiedReleaseAsync.
        if (!string.Equals(product.Product, release.Product, StringComparison.Ordinal) || !IsReleaseVersion(release.Version) || !IsValidPackagePath(product, release.PackagePath) || !IsLowercaseSha256(release.Sha256) || release.SizeBytes is < 1 or > MaximumPackageBytes)
        {
            throw new InvalidDataException("The bridge package release descriptor is invalid.");
        }

        Directory.CreateDirectory(downloadDirectory);
        // A random GUID name together with FileMode.CreateNew means the write never reuses or
        // truncates an existing file; a name collision throws instead.
        string temporaryPath = Path.Combine(downloadDirectory, $"{product.Product}-{Guid.NewGuid():N}.tmp");
        // The version was checked above to be three numeric parts, so this name stays in the folder.
        string packagePath = Path.Combine(downloadDirectory, product.Product + "-" + release.Version + ".exe");
        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(new Uri(_server, release.PackagePath), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A missing Content-Length passes here; the loop below still enforces the signed size.
            if (response.StatusCode != System.Net.HttpStatusCode.OK || response.Content.Headers.ContentLength is { } advertisedLength && advertisedLength != release.SizeBytes)
            {
                throw new HttpRequestException("The bridge installer response has an unexpected status or size.");
            }

            await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
            long totalBytes = 0;
            byte[] actualHash;
            await using (FileStream output = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920];
                while (true)
                {
                    int count = await input.ReadAsync(buffer, cancellationToken);
                    if (count == 0)
                    {
                        break;
                    }

                    totalBytes += count;
                    // The download stops as soon as the running count exceeds the signed size, so
                    // an oversized body is never fully written. For example, with SizeBytes 100,
                    // the read that brings the total to 101 throws.
                    if (totalBytes > release.SizeBytes)
                    {
                        throw new InvalidDataException("The bridge installer is larger than its signed size.");
                    }

                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                }

                await output.FlushAsync(cancellationToken);
                actualHash = hash.GetHashAndReset();
            }

            // A body that is too short is caught here by the exact size comparison. Because Sha256
            // was validated as lowercase hex, FromHexString cannot fail and yields 32 bytes, which
            // are compared in constant time.
            if (totalBytes != release.SizeBytes || !CryptographicOperations.FixedTimeEquals(actualHash, Convert.FromHexString(release.Sha256)))
            {
                throw new InvalidDataException("The bridge installer failed its signed size or SHA-256 check.");
            }

            // The rename happens only after both checks pass, so the final path never holds
            // unverified bytes; a previous file with the same version name is replaced.
            File.Move(temporaryPath, packagePath, overwrite: true);
            return packagePath;
        }
        catch
        {
            // Every failure, including cancellation, removes the partial file before rethrowing.
            // After a successful move the temporary path no longer exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            throw;
        }
    }

    /// <summary>
    /// Reads into memory in 8 KiB chunks and checks the limit before each write, so the buffer
    /// never grows beyond maximumBytes. With a limit of 65,536, eight full chunks fill it exactly,
    /// and any further byte throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximumBytes, CancellationToken cancellationToken)
    {
        await using Stream stream = await content.ReadAsStreamAsync(cancellationToken);
        using MemoryStream memory = new();
        byte[] buffer = new byte[8192];
        while (true)
        {
            int count = await stream.ReadAsync(buffer, cancellationToken);
            if (count == 0)
            {
                return memory.ToArray();
            }

            if (memory.Length + count > maximumBytes)
            {
                throw new InvalidDataException("The bridge release manifest exceeds the maximum allowed size.");
            }

            memory.Write(buffer, 0, count);
        }
    }

    /// <summary>
    /// The path must begin with the product's prefix, and only the remainder is matched against the
    /// suffix pattern. It must also parse as a relative URI, so combining it with the server cannot
    /// switch to another host.
    /// </summary>
    private static bool IsValidPackagePath(BridgeReleaseProduct product, string? packagePath) =>
        !string.IsNullOrWhiteSpace(packagePath)
        && packagePath.StartsWith(product.PackagePathPrefix, StringComparison.Ordinal)
        && PackagePathSuffixPattern.IsMatch(packagePath[product.PackagePathPrefix.Length..])
        && Uri.TryCreate(packagePath, UriKind.Relative, out _);

    private static bool IsReleaseVersion(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        string[] parts = value.Split('.');
        // Requires exactly three non-empty all-digit parts with no leading zero unless a part is
        // the single digit "0". So "1.0.12" passes, while "1.2", "1..3", "01.2.3" and "1.2.3-beta"
        // fail.
        return parts.Length == 3 && parts.All(part => part.Length > 0 && (part.Length == 1 || part[0] != '0') && part.All(char.IsAsciiDigit));
    }

    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Envelope fields are outside the signature. A null field is skipped, but a present one must
    /// equal the signed value exactly, or the whole manifest is refused.
    /// </summary>
    private static bool EnvelopeMatches(SignedBridgeReleaseEnvelope envelope, BridgeReleasePayload payload) =>
        (envelope.Product is null || string.Equals(envelope.Product, payload.Product, StringComparison.Ordinal))
        && (envelope.Channel is null || string.Equals(envelope.Channel, payload.Channel, StringComparison.Ordinal))
        && (envelope.Version is null || string.Equals(envelope.Version, payload.Version, StringComparison.Ordinal))
        && (envelope.PackagePath is null || string.Equals(envelope.PackagePath, payload.PackagePath, StringComparison.Ordinal))
        && (envelope.Sha256 is null || string.Equals(envelope.Sha256, payload.Sha256, StringComparison.Ordinal))
        && (envelope.SizeBytes is null || envelope.SizeBytes.Value == payload.SizeBytes);

    private static bool IsLoopbackHttp(Uri server) =>
        server.Scheme == Uri.UriSchemeHttp && server.IsLoopback;

    /// <summary>
    /// Outer JSON object: Base64 payload and signature plus optional unsigned copies of the release
    /// fields.
    /// </summary>
    private sealed record SignedBridgeReleaseEnvelope(
        string SignedPayload,
        string Signature,
        string? Product,
        string? Channel,
        string? Version,
        string? PackagePath,
        string? Sha256,
        long? SizeBytes);

    /// <summary>
    /// Signed inner document; its fields are only trusted after the signature check and the
    /// validators in GetVerifiedReleaseAsync.
    /// </summary>
    private sealed record BridgeReleasePayload(
        int SchemaVersion,
        string Product,
        string Version,
        string Channel,
        string PackagePath,
        string Sha256,
        long SizeBytes);
}
