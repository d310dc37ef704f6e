/*
 * Immutable records hold shift history, document history, paged results and a document's content;
 * timestamps and sums are kept as strings, and the content record pairs a document record with its
 * raw payload bytes.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

public sealed record HistoryShiftRecord(
    string Id,
    string FiscalNumber,
    string FiscalShiftNumber,
    string State,
    string OpenedAtUtc,
    string? ClosedAtUtc,
    string? DpsShiftId,
    string? OpenShiftFiscalNumber,
    string? CloseShiftFiscalNumber,
    string? ZReportFiscalNumber,
    string OpenName,
    string CloseName,
    string Source,
    bool Testing,
    int ImportedDocumentCount,
    string? ImportKey);

public sealed record HistoryDocumentRecord(
    string Id,
    string DocumentType,
    string DocumentClass,
    string? FiscalNumber,
    string? OfflineFiscalNumber,
    string DocumentDateUtc,
    string TotalSum,
    string DeliveryStatus);

/// <summary>
/// TotalCount is nullable, so a page can still report through HasMore that more items follow when
/// no total is known.
/// </summary>
public sealed record HistoryPage<T>(
    IReadOnlyList<T> Items,
    long? TotalCount,
    bool HasMore);

/// <summary>
/// Every member after Payload defaults to null, so a document and its payload alone build a valid
/// instance.
/// </summary>
public sealed record HistoryDocumentContent(
    HistoryDocumentRecord Document,
    byte[] Payload,
    string? ShiftOpenedAtUtc = null,
    string? FiscalRegisterId = null,
    decimal? OpeningCashBalance = null,
    FiscalReportLastReceipt? LastReceipt = null);
