/*
 * Immutable record of currency exchange totals, commissions and document counts, compared by value
 * like any record.
 */
namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Details and Taxes are typed as object, so their shape is not fixed here.
/// </summary>
public sealed record PeriodicCurrencyExchange(decimal TotalInAdvance, decimal TotalInAttach, decimal TotalSurrCollection,
    decimal Commission, int CalculationDocumentsCount, decimal AcceptedInNational, decimal IssuedInNational,
    decimal CommissionInNational, int TransferDocumentsCount, object Details, object Taxes);
