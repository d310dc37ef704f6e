/*
 * Immutable positional record whose value equality compares all eight fields.
 */
namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// TurnoverDiscount may be omitted by callers, leaving it null.
/// </summary>
public sealed record FiscalTaxDraft(
    int Type,
    string Name,
    string Letter,
    decimal Rate,
    decimal Turnover,
    decimal SourceSum,
    decimal Sum,
    decimal? TurnoverDiscount = null);
