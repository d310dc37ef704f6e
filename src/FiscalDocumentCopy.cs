/*
 * Immutable value records that carry fiscal document copies, shift fiscal documents and shift
 * history rows between callers, with times and numbers kept as strings.
 */
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Generated record equality compares Payload by array reference, so two copies holding identical
/// bytes in different arrays are unequal.
/// </summary>
public sealed record FiscalDocumentCopy(
    string DocumentType,
    byte[] Payload,
    string FiscalNumber,
    string OfflineFiscalNumber,
    string CreatedAtUtc,
    string DeliveryStatus);

public sealed record BrilelorShiftFiscalDocument(
    string DocumentType,
    byte[] Payload,
    string FiscalNumber,
    string DocumentDateUtc);

public sealed record HistoryShiftInsert(
    string CompanyId,
    string RegisterId,
    string ShiftNumber,
    string DpsShiftId,
    string OpenShiftFiscalNumber,
    string CloseShiftFiscalNumber,
    string ZReportFiscalNumber,
    string OpenedAtUtc,
    string ClosedAtUtc,
    string OpenName,
    string CloseName,
    bool Testing);
