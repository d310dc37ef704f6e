/*
 * Immutable record grouping a document's identifiers, type fields, optional total and raw payload
 * bytes.
 */
namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Record equality compares Payload by array reference, not content.
/// </summary>
public sealed record HistoryDocumentInsert(
    string Id,
    string? CompanyId,
    string? RegisterId,
    string? LocalShiftId,
    string? DpsShiftId,
    string? DocumentType,
    string? DocumentClass,
    string? CheckDocumentType,
    string? CheckDocumentSubtype,
    string? FiscalNumber,
    string? OfflineFiscalNumber,
    string? DocumentDateUtc,
    decimal? TotalSum,
    string? PayloadSha256,
    byte[] Payload);
