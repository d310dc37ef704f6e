/*
 * Holds receipt filter criteria with paging and exposes the date bounds as DateTimeOffset, whose
 * offset follows each DateTime's Kind.
 */
namespace Brilelor.Windows.Infrastructure;

internal sealed record LegacyReceiptFilterRequest(
    IReadOnlyList<long> RegistrarFiscalNumbers,
    DateTime? From,
    DateTime? To,
    string? CompanyId,
    bool OnlyFiscalDocuments,
    string? FiscalNumberPart,
    int Skip,
    int Take,
    IReadOnlyList<int>? DocumentTypes)
{
    public DateTimeOffset? FromInstant => From;

    public DateTimeOffset? ToInstant => To;
}
