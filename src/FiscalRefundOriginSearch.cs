/*
 * Records for a refund-origin search: requested product items, candidate matches, a fetched
 * document and the response's fiscal number, plus a static request check.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record FiscalRefundOriginItem(
    string Code,
    string Barcode,
    string Name,
    decimal Quantity,
    decimal Price);

public sealed record FiscalRefundOriginSearchRequest(IReadOnlyList<FiscalRefundOriginItem> Products);

public static class FiscalRefundOriginSearchRequestValidator
{
    /// <summary>
    /// A null request or Products list fails; 1 to 100 items pass only when each is non-null with a
    /// non-blank Name, Quantity above zero and Price zero or more; Code and Barcode go unchecked.
    /// </summary>
    public static bool IsValid(FiscalRefundOriginSearchRequest? request)
        => request?.Products is { Count: > 0 and <= 100 } products &&
           products.All(item => item is not null &&
                                !string.IsNullOrWhiteSpace(item.Name) &&
                                item.Quantity > 0 &&
                                item.Price >= 0);
}

public sealed record FiscalRefundOriginMatch(
    string FiscalNumber,
    DateTimeOffset DocumentDate,
    int MatchedRows,
    int StableIdentifierMatches,
    decimal AvailableQuantity);

public sealed record FiscalRefundOriginDocument(
    string DocumentType,
    string FiscalNumber,
    string DocumentDateUtc,
    byte[] Payload);

public sealed record RefundOriginSearchResponse(string FiscalNumber);
