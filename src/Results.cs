/*
 * Declares immutable positional records, compared by value, that carry counts, balances and state
 * snapshots for register refresh, fiscal operator status, operator cash and the current shift
 * report.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record RegistrarRefreshResult(
    int RegistersFound,
    int ClosedRegistersFiltered,
    int RegistersSkipped,
    int InvalidRecordsRemoved);

public sealed record FiscalOperatorState(
    bool ShiftOpen,
    decimal? CashBalance,
    bool ManualOffline,
    bool CashBalanceVerified,
    string? CashBalanceError);

public sealed record OperatorCashResult(
    decimal InitialBalance,
    decimal FinalBalance,
    string FiscalNumber);

/// <summary>
/// ServiceTotals is a named value tuple, so record equality compares its sale and tip totals by
/// value; LastReceipt may be null.
/// </summary>
public sealed record CurrentShiftReportContext(
    DateTimeOffset OpenedAt,
    decimal OpeningCashBalance,
    FiscalReportLastReceipt? LastReceipt,
    (decimal SaleTotal, decimal TipTotal) ServiceTotals);
