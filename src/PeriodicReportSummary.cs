using System.Collections.Generic;

namespace Brilelor.Windows.Infrastructure
{
    /// <summary>
    /// Periodic report summary (sales or refunds).
    /// </summary>
    /// <param name="Sum">Total sum</param>
    /// <param name="PawnshopSumIssued">Sum issued by the pawnshop</param>
    /// <param name="PawnshopSumReceived">Sum received by the pawnshop</param>
    /// <param name="RoundSum">Rounding amount</param>
    /// <param name="NoRoundSum">Sum without rounding</param>
    /// <param name="OrdersCount">Number of receipts</param>
    /// <param name="TotalCurrencyCost">Total currency cost</param>
    /// <param name="TotalCurrencySum">Total sum in currency</param>
    /// <param name="TotalCurrencyCommission">Total currency commission</param>
    /// <param name="PayForms">Payment forms</param>
    /// <param name="Taxes">Taxes</param>
    public sealed record PeriodicReportSummary(
        decimal Sum,
        decimal PawnshopSumIssued,
        decimal PawnshopSumReceived,
        decimal RoundSum,
        decimal NoRoundSum,
        int OrdersCount,
        decimal TotalCurrencyCost,
        decimal TotalCurrencySum,
        decimal TotalCurrencyCommission,
        IReadOnlyList<PeriodicPayForm> PayForms,
        IReadOnlyList<PeriodicTax> Taxes);
}
