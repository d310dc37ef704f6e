using System;

namespace Brilelor.Windows.Infrastructure
{
    /// <summary>
    /// Заголовок периодического отчёта.
    /// </summary>
    /// <param name="FromDate">Дата начала периода</param>
    /// <param name="ToDate">Дата конца периода</param>
    /// <param name="OrderDate">Дата операции</param>
    /// <param name="Tin">Налоговый номер собственника ПРРО</param>
    /// <param name="Ipn">Индивидуальный налоговый номер собственника ПРРО</param>
    /// <param name="OrganizationName">Название собственника ПРРО</param>
    /// <param name="PointName">Название точки продаж</param>
    /// <param name="PointAddress">Адрес точки продаж</param>
    /// <param name="LocalrroNumber">Local ПРРО serial number</param>
    /// <param name="FiscalrroNumber">Fiscal ПРРО serial number</param>
    /// <param name="CashierName">Имя кассира</param>
    public sealed record PeriodicReportHead(
        DateTimeOffset FromDate,
        DateTimeOffset ToDate,
        DateTimeOffset OrderDate,
        string Tin,
        string Ipn,
        string OrganizationName,
        string PointName,
        string PointAddress,
        long LocalrroNumber,
        long FiscalrroNumber,
        string CashierName);
}
