/*
 * Immutable records hold report totals: sales and returns each carry a sum, an order count and
 * payment-form and tax breakdowns, beside cash totals. A failed fiscal request is raised as an
 * exception that keeps its numeric status code.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

public sealed record ZTaxTotals(
    int Type,
    string Name,
    string Letter,
    decimal Prc,
    bool? Sign,
    decimal Turnover,
    decimal? TurnoverDiscount,
    decimal? SourceSum,
    decimal Sum);

/// <summary>
/// RoundSum and NoRoundSum default to null, so callers may leave them out.
/// </summary>
public sealed record ZPayTotals(
    decimal Sum,
    int OrdersCount,
    IReadOnlyList<ZPayFormTotals> PayForms,
    IReadOnlyList<ZTaxTotals> Taxes,
    decimal? RoundSum = null,
    decimal? NoRoundSum = null);

public sealed record FiscalReportLastReceipt(
    string FiscalNumber,
    DateTimeOffset CreatedAt);

public sealed record ZCashTotals(
    decimal Sum,
    int OrdersCount);

public sealed record ZReportTotals(
    ZPayTotals Sales,
    ZPayTotals Returns,
    ZCashTotals Cash);

public sealed class FiscalRequestException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, and the code stays readable through StatusCode.
    /// </summary>
    public FiscalRequestException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
