/*
 * Immutable record of one tax's type, name, letter, percent, sign flag, turnovers and sums.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record PeriodicTax(int Type, string Name, string Letter, decimal Percent, bool Sign, decimal Turnover,
    decimal TurnoverDiscount, decimal SourceSum, decimal Sum);
