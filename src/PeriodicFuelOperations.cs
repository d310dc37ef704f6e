/*
 * Immutable record pairing fuel operation details and remains, both typed only as object.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record PeriodicFuelOperations(object Details, object Remains);
