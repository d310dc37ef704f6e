/*
 * Exception type carrying no message or data, so callers can tell it apart only by its type.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed class CashierUsernameConflictException : Exception;
