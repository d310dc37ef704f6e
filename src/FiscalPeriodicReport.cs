using System.Collections.Generic;

namespace Brilelor.Windows.Infrastructure
{
    /// <summary>
    /// Периодический отчёт ПРРО.
    /// </summary>
    /// <param name="Head">Заголовок отчёта</param>
    /// <param name="Sales">Сводка по продажам</param>
    /// <param name="Refunds">Сводка по возвратам</param>
    /// <param name="CashIssuanceOperations">Операции выдачи наличных из кассы</param>
    /// <param name="CurrencyExchangeOperations">Операции обмена валюты</param>
    /// <param name="FuelOperations">Операции по топливу</param>
    /// <param name="Body">Тело отчёта с записями чеков</param>
    /// <param name="ZReportTotals">Z-отчёты за период</param>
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
