using System.Collections.Generic;

namespace Brilelor.Windows.Infrastructure
{
    /// <summary>
    /// Periodic report of a software cash register (PRRO).
    /// </summary>
    /// <param name="Head">Report header</param>
    /// <param name="Sales">Sales summary</param>
    /// <param name="Refunds">Refunds summary</param>
    /// <param name="CashIssuanceOperations">Cash issuance operations from the register</param>
    /// <param name="CurrencyExchangeOperations">Currency exchange operations</param>
    /// <param name="FuelOperations">Fuel operations</param>
    /// <param name="Body">Report body with the receipt entries</param>
    /// <param name="ZReportTotals">Z reports for the period</param>
    public sealed record FiscalPeriodicReport(
        PeriodicReportHead Head,
        PeriodicReportSummary Sales,
        PeriodicReportSummary Refunds,
        PeriodicCashIssuance CashIssuanceOperations,
        PeriodicCurrencyExchange CurrencyExchangeOperations,
        PeriodicFuelOperations FuelOperations,
        PeriodicReportBody Body,
        IReadOnlyList<PeriodicZReportTotal> ZReportTotals);
}
