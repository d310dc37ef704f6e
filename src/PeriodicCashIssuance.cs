/*
 * Immutable record holding a cash issuance sum, its commission and the order count.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record PeriodicCashIssuance(decimal Sum, decimal Commission, int OrdersCount);
