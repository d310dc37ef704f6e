using System.Collections.Generic;

namespace Brilelor.Windows.Infrastructure
{
    /// <summary>
    /// Сводка периодического отчёта (продажи или возвраты).
    /// </summary>
    /// <param name="Sum">Общая сумма</param>
    /// <param name="PawnshopSumIssued">Сумма, выданная ломбардом</param>
    /// <param name="PawnshopSumReceived">Сумма, полученная ломбардом</param>
    /// <param name="RoundSum">Округленная сумма</param>
    /// <param name="NoRoundSum">Не округленная сумма</param>
    /// <param name="OrdersCount">Количество чеков</param>
    /// <param name="TotalCurrencyCost">Общая валютная стоимость</param>
    /// <param name="TotalCurrencySum">Общая сумма в валюте</param>
    /// <param name="TotalCurrencyCommission">Общая валютная комиссия</param>
    /// <param name="PayForms">Список форм оплат</param>
    /// <param name="Taxes">Список налогов</param>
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
