/*
 * Immutable records carry a fiscal ticket's outcome, a package's accept-or-reject result, and
 * draft product and payment lines; only the ticket record derives a value.
 */
using System.Security.Cryptography;

namespace Brilelor.Windows.Infrastructure;

public sealed record FiscalTicket(
    string Uid,
    string OrderTaxNum,
    string OrderNum,
    string OfflineSessionId,
    string OfflineSeed,
    string ErrorCode,
    string ErrorText)
{
    /// <summary>
    /// Success depends only on ErrorCode: null, empty, whitespace or exactly "0" succeed, so " "
    /// passes while "00" or "1" fail.
    /// </summary>
    public bool IsSuccessful => string.IsNullOrWhiteSpace(ErrorCode) || ErrorCode == "0";
}

public sealed record DpsPackageResult(
    bool Recognized,
    bool Accepted,
    string ErrorCode,
    string ErrorText,
    string OfflineSessionId,
    string OfflineSeed);

public sealed record FiscalProductDraft(
    string Code,
    string Barcode,
    string Uktzed,
    string Name,
    decimal Quantity,
    decimal Price,
    decimal Cost,
    string Letters,
    decimal? NetCost = null,
    IReadOnlyList<string>? ExciseLabels = null);

public sealed record FiscalPaymentDraft(
    int Code,
    string Name,
    decimal Sum,
    decimal? Provided,
    decimal? Remains,
    string? PosTransactionNumber = null);
