/*
 * Holds one license check result; the validity end, unlimited flag, license type and payment link
 * may be null.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record BrilelorLicenseCheckRecord(
    string Ticket,
    DateTimeOffset ReceivedAt,
    DateTimeOffset? ValidUntil,
    bool? Unlimited,
    string? LicenseType,
    bool Allowed,
    string Status,
    string? PaymentUrl);
