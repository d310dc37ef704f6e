namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// A document stored in the register file of a КСА under the extended contract: document type,
/// fiscal number, date and so on.
/// </summary>
public sealed record LegacyRegisterDocument(
    string DocumentType,
    byte[] Payload,
    string? FiscalNumber,
    string? OfflineFiscalNumber,
    string CreatedAtUtc,
    string? DocumentDateUtc,
    string? DeliveryStatus,
    string? DocumentClass,
    string? CheckDocumentType,
    string? CheckDocumentSubtype,
    bool Storned);
