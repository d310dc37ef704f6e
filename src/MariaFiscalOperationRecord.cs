/*
 * Records a stored fiscal operation by register scope and operation key, with a request hash, an
 * optional response, and a conflict exception.
 */
namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Record equality compares ResponseBody by array reference, so copies with equal bytes are not
/// equal.
/// </summary>
public sealed record MariaFiscalOperationRecord(
    string RegisterScope,
    string OperationKey,
    string RequestSha256,
    string Status,
    int? ResponseStatus,
    string? ResponseContentType,
    byte[]? ResponseBody,
    string? Error,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool WasCreated);

public sealed class MariaFiscalOperationConflictException : Exception
{
    public MariaFiscalOperationConflictException(string message)
        : base(message)
    {
    }
}
