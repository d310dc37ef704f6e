/*
 * Immutable record that carries a fiscal receipt's sums, comment, return, storno and prepayment
 * fiscal numbers, part-payment fields, and its product, payment and tax draft lists.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record FiscalReceiptInput(
    decimal? Sum,
    decimal? NoRoundSum,
    decimal? RoundSum,
    decimal? DiscountSum,
    string? Comment,
    string? ReturnFiscalNumber,
    string? StornoFiscalNumber,
    int? PartPayType,
    decimal? PartPaySum,
    decimal? PartPayPercent,
    string? PrepaymentFiscalNumber,
    IReadOnlyList<FiscalProductDraft> Products,
    IReadOnlyList<FiscalPaymentDraft> Payments,
    IReadOnlyList<FiscalTaxDraft> Taxes);
