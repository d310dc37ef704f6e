/*
 * Describes a stored tax code with its resolved components; a save request lists components only
 * as strings.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record TaxCodeRecord(
    string Id,
    string Letter,
    string? Type,
    decimal Rate,
    IReadOnlyList<TaxCodeComponentRecord> Components);

public sealed record TaxCodeComponentRecord(
    string Letter,
    string? Type,
    decimal Rate);

public sealed record TaxCodeSaveRequest(
    string Letter,
    string? Type,
    decimal Rate,
    IReadOnlyList<string> Components);

/// <summary>
/// With no body, it has only the parameterless constructor and Exception's default message.
/// </summary>
public sealed class TaxCodeCompanyNotFoundException : Exception;
