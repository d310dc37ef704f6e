/*
 * Immutable records describing a fiscal receipt for display: headline strings, labelled fields and
 * titled field groups, with a flag marking a Z report.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record FiscalReceiptView(
    string? Title,
    string? FiscalNumber,
    string? Date,
    string? TotalSum,
    IReadOnlyList<FiscalDocumentField> HeaderFields,
    IReadOnlyList<FiscalDocumentField> TotalFields,
    IReadOnlyList<FiscalDocumentGroup> Payments,
    IReadOnlyList<FiscalDocumentGroup> Products,
    IReadOnlyList<FiscalDocumentGroup> OtherGroups,
    bool IsZReport);

/// <summary>
/// Value may be null while Name and Label may not, so a field can carry a label without a value.
/// </summary>
public sealed record FiscalDocumentField(string Name, string Label, string? Value);

public sealed record FiscalDocumentGroup(string Title, IReadOnlyList<FiscalDocumentField> Fields);
