/*
 * Immutable records for one queued outbox event with its attempt count, and for an outbox status
 * summary.
 */
using Microsoft.Extensions.Hosting;

namespace Brilelor.Windows.Infrastructure;

public sealed record OutboxRecord(
    string EventId,
    string CompanyId,
    string EventType,
    string PayloadJson,
    int Attempts);

public sealed record BrilelorOutboxSummary(
    int Pending,
    int NeedsAttention,
    string LastError);
