/*
 * Picks, from a list of fiscal history documents, the sale that a requested refund most likely
 * came from. Find keeps sale and refund documents dated within 14 days before now, parses their
 * XML payloads into normalized rows, and gives each sale its own ledger of AvailableProduct rows.
 * Quantities already refunded against that sale through ORDERRETNUM are subtracted first, then the
 * grouped requested items are taken from what is left. Sales that cannot absorb either step are
 * dropped, the rest are ranked, and the best one is returned, or null if none qualifies.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Brilelor.Windows.Infrastructure;

public static class FiscalRefundOriginFinder
{
    /// <summary>
    /// Registration is process-wide and runs once before the class is first used, so XML payloads
    /// whose declaration names a legacy code page can be decoded by the reader in ParseDocument.
    /// </summary>
    static FiscalRefundOriginFinder()
    {
        // Registers the extra code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    // Finds one sale that still has enough unreturned items for the requested list.
    public static FiscalRefundOriginMatch? Find(
        IReadOnlyList<FiscalRefundOriginDocument> documents,
        IReadOnlyList<FiscalRefundOriginItem> requestedItems,
        DateTimeOffset now)
    {
        // The request must hold 1 to 100 entries; this is checked before grouping, so 100 lines
        // that merge into fewer groups are still accepted.
        if (requestedItems.Count > 100 || requestedItems.Count == 0)
        {
            throw new ArgumentException("Потрібно передати від 1 до 100 позицій повернення.", nameof(requestedItems));
        }

        if (requestedItems.Any(item => string.IsNullOrWhiteSpace(item.Name) || item.Quantity <= 0 || item.Price < 0))
        {
            throw new ArgumentException("Позиції повернення мають містити назву, додатну кількість і невід'ємну ціну.", nameof(requestedItems));
        }

        var groups = GroupRequestedItems(requestedItems);
        // The window is inclusive at both ends: a document exactly 14 days old or dated exactly
        // now is kept.
        var threshold = now.ToUniversalTime().AddDays(-14);
        var sales = new List<ParsedDocument>();
        var refunds = new List<ParsedDocument>();

        foreach (var document in documents)
        {
            if (!document.DocumentType.Equals("sale", StringComparison.OrdinalIgnoreCase) &&
                !document.DocumentType.Equals("refund", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A date without an offset is read as UTC. An unparsable date aborts the whole search,
            // even for a document outside the window, because parsing comes before the window
            // check.
            if (!DateTimeOffset.TryParse(
                    document.DocumentDateUtc,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsedDate))
            {
                throw new InvalidDataException("Фіскальна історія містить документ без коректної дати.");
            }

            var dateUtc = parsedDate.ToUniversalTime();

            // Documents outside the window are skipped without parsing their content.
            if (dateUtc < threshold || dateUtc > now.ToUniversalTime())
            {
                continue;
            }

            // A sale without a fiscal number could never be linked by a refund or reported in a
            // match, so it is dropped; refunds are kept without one.
            if (document.DocumentType.Equals("sale", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(document.FiscalNumber))
            {
                continue;
            }

            // Only in-window documents are parsed, and a malformed payload throws
            // InvalidDataException for the whole call rather than skipping that document.
            var parsed = ParseDocument(document, dateUtc);
            if (parsed.IsTesting)
            {
                continue;
            }

            if (document.DocumentType.Equals("sale", StringComparison.OrdinalIgnoreCase))
            {
                sales.Add(parsed);
            }
            else
            {
                refunds.Add(parsed);
            }
        }

        var matches = new List<FiscalRefundOriginMatch>();

        foreach (var sale in sales)
        {
            // A refund is tied to a sale only by an ORDERRETNUM
            // that equals the sale's fiscal number.
            var relatedRefunds = refunds
                .Where(refund => string.Equals(
                    NormalizeIdentifier(refund.OriginalFiscalNumber),
                    NormalizeIdentifier(sale.FiscalNumber),
                    StringComparison.Ordinal))
                .ToArray();
            // Each sale gets fresh AvailableProduct rows, so quantities consumed while testing one
            // sale never affect another.
            var available = sale.Items.Select(item => new AvailableProduct(item)).ToArray();
            var mismatched = false;

            // Earlier refunds are subtracted row by row. For example, a sale row of 3 and a refund
            // row of 5 consume 3 here, and the remaining 2 go to the name-and-price fallback.
            foreach (var refundItem in relatedRefunds.SelectMany(refund => refund.Items))
            {
                var remaining = refundItem.Quantity;
                foreach (var row in available.Where(item => Matches(item.Product, refundItem)))
                {
                    var consumed = Math.Min(row.RemainingQuantity, remaining);
                    row.RemainingQuantity -= consumed;
                    remaining -= consumed;
                    if (remaining == 0)
                    {
                        break;
                    }
                }

                // If the main match was not enough, the rest is taken
                // from rows with the same name and price.
                if (remaining > 0)
                {
                    // Rows already used up in the first pass yield zero here, so only rows with
                    // quantity left actually absorb the remainder.
                    foreach (var row in available.Where(item => MatchesByNameAndPrice(item.Product, refundItem)))
                    {
                        var consumed = Math.Min(row.RemainingQuantity, remaining);
                        row.RemainingQuantity -= consumed;
                        remaining -= consumed;
                        if (remaining == 0)
                        {
                            break;
                        }
                    }
                }

                // A refunded quantity the sale cannot account for disqualifies the sale entirely,
                // and the rest of its refund rows are not checked.
                if (remaining > 0)
                {
                    mismatched = true;
                    break;
                }
            }

            if (mismatched)
            {
                continue;
            }

            // Both figures are taken before the requested quantities are consumed below, so they
            // describe what the sale still offers, not what is left after this return.
            var availableQuantity = available
                .Where(item => groups.Any(requested => Matches(item.Product, requested)))
                .Sum(item => item.RemainingQuantity);
            var matchedRows = available.Count(item => item.RemainingQuantity > 0 && groups.Any(requested => Matches(item.Product, requested)));

            // Stable matches count only for documents that cover
            // all requested items.
            var stableIdentifierMatches = 0;
            var canFullyReturn = true;
            // Groups consume rows greedily in request order; a row shared by two groups serves the
            // earlier group first, and this can make a later group fall short.
            foreach (var requested in groups)
            {
                var remaining = requested.Quantity;
                var hasStableMatch = false;

                foreach (var row in available.Where(item => Matches(item.Product, requested)))
                {
                    var consumed = Math.Min(row.RemainingQuantity, remaining);

                    // Exhausted rows do not affect the stable-match flag.
                    if (consumed == 0)
                    {
                        continue;
                    }

                    row.RemainingQuantity -= consumed;
                    remaining -= consumed;
                    // A group counts as stable if at least one row it actually drew from matched
                    // by code or barcode; rows matched only by name and price do not count.
                    hasStableMatch |= HasStableIdentifierMatch(row.Product, requested);

                    if (remaining == 0)
                    {
                        break;
                    }
                }

                if (remaining > 0)
                {
                    canFullyReturn = false;
                    break;
                }

                if (hasStableMatch)
                {
                    stableIdentifierMatches++;
                }
            }

            if (!canFullyReturn)
            {
                continue;
            }

            matches.Add(new FiscalRefundOriginMatch(sale.FiscalNumber, sale.DocumentDate, matchedRows, stableIdentifierMatches, availableQuantity));
        }

        // Ranking prefers more stable-identifier groups, then more matching rows, then more
        // remaining quantity, and finally the most recent sale.
        return matches
            .OrderByDescending(candidate => candidate.StableIdentifierMatches)
            .ThenByDescending(candidate => candidate.MatchedRows)
            .ThenByDescending(candidate => candidate.AvailableQuantity)
            .ThenByDescending(candidate => candidate.DocumentDate)
            .FirstOrDefault();
    }

    private static IReadOnlyList<RequestedItem> GroupRequestedItems(IReadOnlyList<FiscalRefundOriginItem> items)
    {
        // Lines are merged by code if present, else by barcode, else by name plus rounded price. A
        // merged group keeps the first line's fields with the summed quantity; for example, codes
        // " a1" with 1 and "A1" with 2 become one group A1 with 3.
        return items
            .Select(item => new RequestedItem(
                NormalizeIdentifier(item.Code),
                NormalizeIdentifier(item.Barcode),
                NormalizeName(item.Name),
                decimal.Round(item.Price, 2, MidpointRounding.AwayFromZero),
                item.Quantity))
            .GroupBy(
                item => item.Code is not null
                    ? $"code:{item.Code}"
                    : item.Barcode is not null
                        ? $"barcode:{item.Barcode}"
                        : $"name:{item.Name}\nprice:{item.Price.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                StringComparer.Ordinal)
            .Select(group => group.First() with { Quantity = group.Sum(item => item.Quantity) })
            .ToArray();
    }

    /// <summary>
    /// Only XmlException is wrapped; InvalidDataException thrown by the checks inside passes
    /// through unchanged.
    /// </summary>
    private static ParsedDocument ParseDocument(FiscalRefundOriginDocument document, DateTimeOffset documentDate)
    {
        try
        {
            using var stream = new MemoryStream(document.Payload, writable: false);
            // DTDs are refused and no external resolver is used, so the payload cannot pull in
            // outside content.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var xml = XDocument.Load(reader);

            // The first CHECKHEAD anywhere in the tree is used, matched by local name regardless
            // of namespace or letter case.
            var head = xml.Descendants().FirstOrDefault(element => IsElement(element, "CHECKHEAD"))
                ?? throw new InvalidDataException("Фіскальний документ не містить CHECKHEAD.");
            var testing = ReadChild(head, "TESTING");
            // A missing or blank TESTING means a normal document; any other value must parse as a
            // boolean, case-insensitively, or the document is rejected.
            if (!string.IsNullOrWhiteSpace(testing) && !bool.TryParse(testing, out _))
            {
                throw new InvalidDataException("Фіскальний документ містить некоректний режим тестування.");
            }

            // Items are the direct ROW children of every CHECKBODY section, concatenated in
            // document order.
            var items = xml.Descendants()
                .Where(element => IsElement(element, "CHECKBODY"))
                .SelectMany(section => section.Elements().Where(element => IsElement(element, "ROW")))
                .Select(ReadItem)
                .ToArray();

            // The fiscal number is taken from the document record, not from the XML, and is
            // trimmed so it can be compared with refunds' ORDERRETNUM.
            return new ParsedDocument(
                document.FiscalNumber?.Trim() ?? "",
                documentDate,
                ReadChild(head, "ORDERRETNUM"),
                bool.TryParse(testing, out var isTesting) && isTesting,
                items);
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("Фіскальна історія містить документ із некоректним XML.", exception);
        }
    }

    /// <summary>
    /// Converts one ROW into a normalized ProductItem, or throws if it cannot be used for matching.
    /// </summary>
    private static ProductItem ReadItem(XElement row)
    {
        var amountText = ReadChild(row, "AMOUNT");
        var priceText = ReadChild(row, "PRICE");

        // AMOUNT and PRICE are parsed with invariant culture and NumberStyles.Number, so "." is
        // the decimal point and "," is read as a group separator. Quantity must be above zero and
        // price zero or more.
        if (!decimal.TryParse(amountText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var quantity) ||
            quantity <= 0 ||
            !decimal.TryParse(priceText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var price) ||
            price < 0)
        {
            throw new InvalidDataException("Фіскальна позиція містить некоректні кількість або ціну.");
        }

        var name = ReadChild(row, "NAME");
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidDataException("Фіскальна позиція не містить назви товару.");
        }

        // A missing CODE or BARCODE becomes null; the price is rounded the same way as requested
        // prices (12.345 becomes 12.35), so the two can be compared with ==.
        return new ProductItem(
            NormalizeIdentifier(ReadChild(row, "CODE")),
            NormalizeIdentifier(ReadChild(row, "BARCODE")),
            NormalizeName(name),
            decimal.Round(price, 2, MidpointRounding.AwayFromZero),
            quantity);
    }

    private static bool Matches(ProductItem documentItem, RequestedItem requested)
    {
        // If both sides have a code or barcode, only these decide the match.
        if (requested.HasStableIdentifier && documentItem.HasStableIdentifier)
        {
            return HasStableIdentifierMatch(documentItem, requested);
        }

        return string.Equals(documentItem.Name, requested.Name, StringComparison.Ordinal) &&
               documentItem.Price == requested.Price;
    }

    /// <summary>
    /// Used only for matching refund rows against sale rows. When both rows carry identifiers that
    /// differ, this returns false without trying name and price; that case is left to the fallback
    /// pass in Find.
    /// </summary>
    private static bool Matches(ProductItem first, ProductItem second)
    {
        if (first.HasStableIdentifier && second.HasStableIdentifier)
        {
            return first.Code is not null && string.Equals(first.Code, second.Code, StringComparison.Ordinal) ||
                   first.Barcode is not null && string.Equals(first.Barcode, second.Barcode, StringComparison.Ordinal);
        }

        return MatchesByNameAndPrice(first, second);
    }

    private static bool MatchesByNameAndPrice(ProductItem first, ProductItem second)
    {
        return string.Equals(first.Name, second.Name, StringComparison.Ordinal) &&
               first.Price == second.Price;
    }

    private static bool HasStableIdentifierMatch(ProductItem documentItem, RequestedItem requested)
    {
        // A missing code or barcode in the request cannot prove a match.
        return (requested.Code is not null && string.Equals(requested.Code, documentItem.Code, StringComparison.Ordinal)) ||
               (requested.Barcode is not null && string.Equals(requested.Barcode, documentItem.Barcode, StringComparison.Ordinal));
    }

    /// <summary>
    /// Looks only at direct children and takes the first match; Value includes the text of nested
    /// elements, and null means the element is absent.
    /// </summary>
    private static string? ReadChild(XElement parent, string name)
    {
        return parent.Elements().FirstOrDefault(element => IsElement(element, name))?.Value.Trim();
    }

    private static bool IsElement(XElement element, string name)
    {
        return element.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims, turns blank into null and uppercases, so " ab12 " and "AB12" compare equal and a
    /// blank code counts as no identifier.
    /// </summary>
    private static string? NormalizeIdentifier(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed.ToUpperInvariant();
    }

    private static string NormalizeName(string value)
    {
        // NFKC folds compatibility characters, the split collapses any run of whitespace, and the
        // result is uppercased; "  Coffee   latte " becomes "COFFEE LATTE".
        return string.Join(' ', value.Normalize(NormalizationForm.FormKC).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    }

    /// <summary>
    /// A grouped request line: normalized identifiers and name, a price rounded to two decimals,
    /// and the summed quantity.
    /// </summary>
    private sealed record RequestedItem(
        string? Code,
        string? Barcode,
        string Name,
        decimal Price,
        decimal Quantity)
    {
        public bool HasStableIdentifier => Code is not null || Barcode is not null;
    }

    /// <summary>
    /// A normalized receipt row; Quantity is the amount on the document and is never changed after
    /// parsing.
    /// </summary>
    private sealed record ProductItem(
        string? Code,
        string? Barcode,
        string Name,
        decimal Price,
        decimal Quantity)
    {
        public bool HasStableIdentifier => Code is not null || Barcode is not null;
    }

    /// <summary>
    /// OriginalFiscalNumber is the raw trimmed ORDERRETNUM and is normalized only when refunds are
    /// compared with sales.
    /// </summary>
    private sealed record ParsedDocument(
        string FiscalNumber,
        DateTimeOffset DocumentDate,
        string? OriginalFiscalNumber,
        bool IsTesting,
        IReadOnlyList<ProductItem> Items);

    /// <summary>
    /// Mutable per-sale counter of how much of a sale row is still unreturned; Find lowers it first
    /// for earlier refunds and then for the request.
    /// </summary>
    private sealed class AvailableProduct
    {
        public AvailableProduct(ProductItem product)
        {
            Product = product;
            RemainingQuantity = product.Quantity;
        }

        public ProductItem Product { get; }
        public decimal RemainingQuantity { get; set; }
    }
}
