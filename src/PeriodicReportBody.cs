/*
 * Records for Z-report sales, refund and total sums, and a body of service input, service output
 * and vehicle registration number.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Brilelor.Windows.Infrastructure;

public sealed record PeriodicZReportTotal(
    [property: JsonPropertyName("zReporFiscalNumber")] string ZReportFiscalNumber,
    DateTimeOffset ZReportCreatedAt,
    decimal SalesSum,
    decimal RefundsSum,
    decimal TotalSum);

public sealed record PeriodicReportBody(decimal ServiceInput, decimal ServiceOutput, string VehicleRegistrationNumber);
