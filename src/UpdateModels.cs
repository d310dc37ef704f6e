/*
 * Immutable records for the update flow: progress snapshots, a pending package with its hash, a
 * requested version, and attempt counts.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record UpdateProgress(string State, string Message, string CurrentVersion,
    string? AvailableVersion, DateTimeOffset UpdatedAtUtc, string? Detail = null)
{
    /// <summary>
    /// Builds the starting snapshot with state "idle", no available version and the current UTC
    /// time.
    /// </summary>
    public static UpdateProgress Idle(string version) =>
        new("idle", "Перевірка оновлень очікує запуску.", version, null, DateTimeOffset.UtcNow);
}

public sealed record PendingUpdatePackage(string FileName, string Version, string Sha256);
public sealed record PendingUpdateRequest(string Version);
public sealed record UpdateAttemptState(string Version, string Sha256, int AttemptCount, string Detail);
