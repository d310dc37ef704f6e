/*
 * Immutable result records for fetching history shifts and for importing history.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record HistoryShiftFetchResult(
    IReadOnlyList<HistoryShiftRecord> Shifts,
    string Diagnostic);

/// <summary>
/// DocumentCount and Diagnostic are optional and default to zero and null.
/// </summary>
public sealed record HistoryImportResult(
    int Imported,
    int Skipped,
    IReadOnlyList<string> Failed,
    int DocumentCount = 0,
    string? Diagnostic = null);
