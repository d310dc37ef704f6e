using System;
using System.Text.Json.Serialization;

namespace Brilelor.Windows.Infrastructure
{
    /// <summary>
    /// Header of a periodic report.
    /// </summary>
    /// <param name="FromDate">Start date of the period</param>
    /// <param name="ToDate">End date of the period</param>
    /// <param name="OrderDate">Date of the operation</param>
    /// <param name="Tin">Tax number of the ПРРО owner</param>
    /// <param name="Ipn">Individual tax number of the ПРРО owner</param>
    /// <param name="OrganizationName">Name of the ПРРО owner</param>
    /// <param name="PointName">Name of the point of sale</param>
    /// <param name="PointAddress">Address of the point of sale</param>
    /// <param name="LocalPrroNumber">Local ПРРО serial number</param>
    /// <param name="FiscalPrroNumber">Fiscal ПРРО serial number</param>
    /// <param name="CashierName">Cashier's name</param>
    public sealed record PeriodicReportHead(
        DateTimeOffset FromDate,
        DateTimeOffset ToDate,
        DateTimeOffset OrderDate,
        string Tin,
        string Ipn,
        string OrganizationName,
        string PointName,
        string PointAddress,
        [property: JsonPropertyName("localrroNumber")] long LocalPrroNumber,
        [property: JsonPropertyName("fiscalrroNumber")] long FiscalPrroNumber,
        string CashierName);
}
