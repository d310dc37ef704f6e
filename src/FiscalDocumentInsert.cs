/*
 * Declares immutable records for fiscal data: the fields of a document being inserted, a cash
 * balance at a report date, and a pending document's signed payload with its numbering.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Timestamps are held as strings; the final five parameters default to null, so callers may omit
/// them.
/// </summary>
public sealed record FiscalDocumentInsert(
    string Id,
    string CompanyId,
    string RegistrarId,
    string ShiftId,
    string DocumentType,
    byte[] Payload,
    string PayloadSha256,
    string PreviousHash,
    string DeliveryStatus,
    string? FiscalNumber,
    string CreatedAtUtc,
    string? AcknowledgedAtUtc,
    long? LocalNumber,
    long? OfflineSequence,
    string? OfflineFiscalNumber,
    byte[]? SignedPayload,
    bool ParticipatesInHash,
    string? DocumentClass = null,
    string? CheckDocumentType = null,
    string? CheckDocumentSubtype = null,
    string? DocumentDateUtc = null,
    decimal? TotalSum = null);

public sealed record ShiftCashBalanceCheckpoint(
    DateTimeOffset ReportDate,
    decimal CashBalance);

/// <summary>
/// SignedPayload is non-nullable here, unlike in FiscalDocumentInsert.
/// </summary>
public sealed record PendingFiscalDocument(
    string Id,
    byte[] SignedPayload,
    string DocumentType,
    long? LocalNumber,
    string? OfflineFiscalNumber);
