/*
 * Holds immutable positional records for a fiscal document draft and for per-code payment-form
 * totals, with value equality generated by the record declarations.
 */
namespace Brilelor.Windows.Infrastructure;
/// <summary>
/// Record equality compares Products, Payments and Taxes by list reference, not by item contents,
/// so two drafts with equal items in separate lists are unequal.
/// </summary>
public sealed record FiscalDocumentDraft(
    string Uid,
    int DocType,
    int? DocSubType,
    string? Tin,
    string? Ipn,
    string OrganizationName,
    string PointName,
    string PointAddress,
    DateTimeOffset CreatedAt,
    long OrderNumber,
    long CashDeskNumber,
    string? RegistrarFiscalNumber,
    string Cashier,
    string? Comment,
    bool Offline,
    bool Testing,
    string? OfflineFiscalNumber,
    string? PreviousDocumentHash,
    string? ReturnFiscalNumber,
    string? StornoFiscalNumber,
    decimal? Sum,
    decimal? NoRoundSum,
    decimal? RoundSum,
    decimal? DiscountSum,
    int? PartPayType,
    decimal? PartPaySum,
    decimal? PartPayPercent,
    string? PrepaymentFiscalNumber,
    IReadOnlyList<FiscalProductDraft> Products,
    IReadOnlyList<FiscalPaymentDraft> Payments,
    IReadOnlyList<FiscalTaxDraft> Taxes);
/// <summary>
/// Only Name is nullable here; Code and Sum must always be supplied as values.
/// </summary>
public sealed record ZPayFormTotals(
    int Code,
    string? Name,
    decimal Sum);
