/*
 * Immutable records that carry company documents, shifts and certificates as plain strings, along
 * with result types for certificate replacement and deletion. Each result type exposes a NotFound
 * shape for the case where no certificate matched.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record CompanyDocumentRecord(
    string DocumentType,
    string FiscalNumber,
    string OfflineFiscalNumber,
    string CreatedAtUtc,
    string DeliveryStatus);

public sealed record CompanyShiftRecord(
    string FiscalNumber,
    string FiscalShiftNumber,
    string State,
    string OpenedAtUtc,
    string ClosedAtUtc);

public sealed record CompanyCertificateRecord(
    string Id,
    string SerialNumber,
    string ExpiresAtUtc,
    string IssuerCommonName,
    string HolderName);

public sealed record CompanyCertificateMetadata(
    string FileName,
    string SerialNumber,
    string ExpiresAtUtc,
    string IssuerCommonName,
    string HolderName);

/// <summary>
/// Found reports whether a matching certificate existed, and UpdatedUsers and AffectedUserIds
/// describe which users were switched to the replacement.
/// </summary>
public sealed record CertificateReplacementResult(
    bool Found,
    int UpdatedUsers,
    IReadOnlyList<string> AffectedUserIds)
{
    /// <summary>
    /// Empty result: zero users updated and an empty id list rather than null.
    /// </summary>
    public static CertificateReplacementResult NotFound => new(
        Found: false,
        UpdatedUsers: 0,
        AffectedUserIds: Array.Empty<string>());
}

public sealed record CertificateDeletionResult(
    CertificateDeletionStatus Status,
    string? FileName)
{
    /// <summary>
    /// FileName is null here because no certificate file was located. Like the replacement
    /// NotFound, this builds a new instance on each access.
    /// </summary>
    public static CertificateDeletionResult NotFound => new(
        CertificateDeletionStatus.NotFound,
        null);
}
