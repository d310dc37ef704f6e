namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// The check result together with the signed payload; the payload is null unless the signature
/// and every field passed.
/// </summary>
public sealed record VerifiedUpdateManifest(UpdateCheckResult Result, UpdateManifestPayload? Payload);

/// <summary>
/// The signed part of the update manifest. Sha256 is the hex digest of the package.
/// </summary>
public sealed record UpdateManifestPayload(
    int SchemaVersion,
    string Channel,
    string Version,
    string PackagePath,
    string Sha256,
    long SizeBytes);
