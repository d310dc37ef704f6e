namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Outcome of one update check: "unavailable", "invalidManifest", "updateAvailable" or "upToDate".
/// </summary>
public sealed record UpdateCheckResult(
    string Status,
    string Channel,
    string CurrentVersion,
    string? AvailableVersion,
    string Message);
