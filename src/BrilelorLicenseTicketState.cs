/*
 * Immutable record of a ticket string with optional timestamps, status and payment URL.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record BrilelorLicenseTicketState(
    string Ticket,
    DateTimeOffset? ReceivedAt,
    DateTimeOffset? SyncedAt,
    DateTimeOffset? LastAttemptAt,
    string? Status,
    string? PaymentUrl,
    DateTimeOffset? LastDocumentAt);
