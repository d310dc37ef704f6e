/*
 * Immutable record carrying a payment form's code, name and sum.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record PeriodicPayForm(int Code, string Name, decimal Sum);
