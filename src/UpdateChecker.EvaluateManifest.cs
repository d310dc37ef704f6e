using System.Security.Cryptography;
using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class UpdateChecker
{
    /// <summary>
    /// The manifest is an envelope {signedPayload, signature}: base64 payload bytes signed with
    /// RSA-PSS SHA-256 by the key in Brilelor:Updates:PublicKeyPem. Only the payload is trusted.
    /// Throws InvalidDataException or JsonException on anything it cannot accept.
    /// </summary>
    private static VerifiedUpdateManifest EvaluateManifest(
        byte[] bytes,
        string publicKeyPem,
        string channel,
        string stableChannel,
        string currentVersion)
    {
        var envelope = JsonSerializer.Deserialize<SignedUpdateEnvelope>(bytes, JsonOptions);
        if (envelope is null || string.IsNullOrWhiteSpace(envelope.SignedPayload) || string.IsNullOrWhiteSpace(envelope.Signature))
        {
            throw new InvalidDataException("The update manifest envelope is incomplete.");
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        using RSA rsa = RSA.Create();
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.SignedPayload);
            signatureBytes = Convert.FromBase64String(envelope.Signature);
            rsa.ImportFromPem(publicKeyPem);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or CryptographicException)
        {
            throw new InvalidDataException("The update manifest signature or verification key is malformed.", exception);
        }

        if (!rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new InvalidDataException("The update manifest signature is invalid.");
        }

        var payload = JsonSerializer.Deserialize<UpdateManifestPayload>(payloadBytes, JsonOptions)
            ?? throw new InvalidDataException("The signed update payload is empty.");
        // Manifests are published for the stable channel only; the package path obeys the same
        // server path rules as the manifest path.
        if (payload.SchemaVersion != 1
            || !string.Equals(payload.Channel, stableChannel, StringComparison.Ordinal)
            || !TryParseReleaseVersion(payload.Version, out Version availableVersion)
            || !TryResolveServerPath(payload.PackagePath, out _)
            || payload.Sha256 is not { Length: 64 }
            || !payload.Sha256.All(char.IsAsciiHexDigit)
            || payload.SizeBytes < 1)
        {
            throw new InvalidDataException("The signed update manifest has invalid fields.");
        }

        // A build version that is not x.y.z stays 0.0.0, so any stable release counts as newer.
        TryParseReleaseVersion(currentVersion, out Version installedVersion);
        if (availableVersion > installedVersion)
        {
            return new VerifiedUpdateManifest(
                new UpdateCheckResult("updateAvailable", channel, currentVersion, payload.Version, $"Доступна нова версія {payload.Version}."),
                payload);
        }

        return new VerifiedUpdateManifest(
            new UpdateCheckResult("upToDate", channel, currentVersion, null, "Встановлено актуальну stable-версію."),
            null);
    }

    private sealed record SignedUpdateEnvelope(string SignedPayload, string Signature);
}
