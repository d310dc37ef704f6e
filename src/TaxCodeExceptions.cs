/*
 * The not-found exception carries no message, while the conflict exception passes the message
 * given at construction to the base Exception.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed class TaxCodeNotFoundException : Exception;

public sealed class TaxCodeConflictException(string message) : Exception(message);
