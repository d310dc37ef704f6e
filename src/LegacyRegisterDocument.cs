namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Документ, хранящийся в файле реестра КСА по расширенному контракту:
/// тип документа, fiscalnumber, дата и т.д.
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
