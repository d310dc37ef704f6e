/*
 * Wraps one boolean stating whether a register should be active.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record RegisterActiveRequest(bool Active);
