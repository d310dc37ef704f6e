/*
 * Defines the data shapes exchanged with the Brilelor server: a license check response, a shift
 * closure report built from payment and tax group summaries, and an exception holding a failed
 * call's HTTP status and optional retry delay. BrilelorServerEndpoints derives the license check
 * and shift closure URIs from one fixed base address.
 */
using System.Net;
using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

public sealed record BrilelorLicenseResponse(
    bool Allowed,
    string Status,
    string PaymentLink,
    string ReportToken,
    DateTimeOffset? ValidUntil = null,
    bool? Unlimited = null,
    string? LicenseTicket = null,
    string? LicenseType = null);

public sealed record ShiftPaymentSummary(
    string Type,
    int Code,
    string Name,
    decimal Amount);

public sealed record ShiftTaxGroupSummary(
    string Code,
    string Name,
    decimal Amount,
    decimal? TaxAmount);

public sealed record ShiftClosureReport(
    string ReportId,
    string CashRegisterId,
    string ShiftNumber,
    DateTimeOffset OpenedAt,
    DateTimeOffset ClosedAt,
    IReadOnlyList<ShiftPaymentSummary> Payments,
    IReadOnlyList<ShiftTaxGroupSummary> TaxGroups);

public sealed class BrilelorApiException : Exception
{
    /// <summary>
    /// The message carries only the numeric status code, e.g. HttpStatusCode.TooManyRequests gives
    /// "Brilelor API returned HTTP 429."
    /// </summary>
    private static string CreateMessage(HttpStatusCode statusCode)
        => $"Brilelor API returned HTTP {(int)statusCode}.";

    public BrilelorApiException(HttpStatusCode statusCode, TimeSpan? retryAfter)
        : base(CreateMessage(statusCode))
    {
        StatusCode = statusCode;
        // A null RetryAfter means no delay was given when the exception was created.
        RetryAfter = retryAfter;
    }

    public HttpStatusCode StatusCode { get; }

    public TimeSpan? RetryAfter { get; }
}

/// <summary>
/// The Brilelor server addresses. The host is fixed: neither configuration nor environment changes it.
/// </summary>
public sealed class BrilelorServerEndpoints
{
    private static readonly Uri BrilelorServer = new("https://license-server.example/");

    public BrilelorServerEndpoints(IConfiguration configuration, IHostEnvironment environment)
    {
    }

    /// <summary>
    /// The base address ends with a slash, so each relative path is appended after it instead of
    /// replacing its last segment.
    /// </summary>
    public Uri License { get; } = new(BrilelorServer, "api/license/check");

    /// <summary>
    /// Built the same way as License, against the same base address.
    /// </summary>
    public Uri SubmitShiftClosure { get; } = new(BrilelorServer, "api/shift-closures");
}
