/*
 * Turns DPS shift-total and shift-state JSON, plus locally stored fiscal-document payloads, into a
 * ShiftClosureReport or a local cash balance. Build takes payment aggregates from the DPS Real and
 * Ret sections. Its tax groups come from DPS when present; otherwise they come from local receipt
 * product rows, once the number of local documents matches the DPS order counts. BuildOffline
 * takes both payments and tax groups from local documents. CalculateCashBalanceFromDocuments first
 * checks local receipts against DPS counts or totals, then adds and subtracts cash document by
 * document. JSON keys are matched case-insensitively through alias lists, and a missing or
 * unparsable required value raises InvalidDataException instead of defaulting.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Extracts DPS-reported payment sums and tax-group sums for a closed shift.
/// The protocol response is deliberately not trusted to contain a precisely
/// specified schema; it is normalized at the service boundary instead.
/// </summary>
public static class BrilelorShiftClosureBuilder
{
    /// <summary>
    /// Builds the report from a live DPS response. The shift number is looked up in state, then in
    /// totals. The opening time is looked up in state, then totals, then openingTimeFallback.
    /// shiftDocuments is consulted only when neither totals object carries a tax-group node.
    /// </summary>
    public static ShiftClosureReport Build(
        string fiscalNumber,
        string reportId,
        JsonNode? totals,
        JsonNode? state,
        DateTimeOffset closedAt,
        IReadOnlyList<BrilelorShiftFiscalDocument>? shiftDocuments = null,
        DateTimeOffset? openingTimeFallback = null)
    {
        // A null totals, a non-object totals or a missing Totals key all end here with an
        // exception, because Get returns null for each.
        var dpsTotals = Get(totals, "Totals")
                        ?? throw new InvalidDataException("DPS shift totals do not contain Totals.");

        // A closure report must carry actual shift collections rather than empty
        // defaults. A genuine idle shift can have zero aggregates, but we cannot
        // distinguish that from a malformed response safely. Fail closed instead
        // of creating a false zero-revenue official report.
        var realTotals = Get(dpsTotals, "Real");
        var returnTotals = Get(dpsTotals, "Ret");
        // One section is enough: a shift with sales but no returns passes, and AddPayments skips
        // the absent section.
        if (realTotals is null && returnTotals is null)
            throw new InvalidDataException(
                "DPS shift totals do not contain payment aggregates; no report was sent.");

        // Sale rows are appended before return rows, and DPS PayForm order is kept inside each
        // direction.
        var payments = new List<ShiftPaymentSummary>();
        AddPayments(payments, realTotals, "sale");
        AddPayments(payments, returnTotals, "return");

        // The Totals object is searched before the outer totals object, so a TaxGroups key inside
        // Totals wins over one at the top level.
        var taxNode = FindTaxGroups(dpsTotals, totals);
        // A null document list becomes an empty array. The fallback accepts an empty list only
        // when both DPS order counts are zero.
        var taxGroups = taxNode is not null
            ? ReadTaxGroups(taxNode)
            : AggregateTaxGroupsFromDocuments(shiftDocuments ?? Array.Empty<BrilelorShiftFiscalDocument>(), dpsTotals);
        // Aliases are tried in order and the first non-blank value wins. A numeric shift number
        // such as 17 comes back from FirstString as the text "17".
        var shiftNumber = FirstString(state, "ShiftNumber", "FiscalShiftNumber", "NumShift", "ShiftId")
                          ?? FirstString(totals, "ShiftNumber", "FiscalShiftNumber", "NumShift", "ShiftId");
        if (string.IsNullOrWhiteSpace(shiftNumber))
            throw new InvalidDataException("DPS shift state does not include a shift number; no report was sent.");

        // Each source is parsed on its own, so an unparsable date in state falls through to totals
        // instead of failing at once.
        var openedAt = ReadOpeningTime(state) ?? ReadOpeningTime(totals) ?? openingTimeFallback;

        if (openedAt is null)
            throw new InvalidDataException("DPS shift state does not include a valid opening time; no report was sent.");

        // Equal opening and closing times pass; only a close strictly before the opening is
        // rejected.
        if (closedAt < openedAt.Value)
            throw new InvalidDataException("The shift closing time precedes its opening time; no report was sent.");

        return new ShiftClosureReport(
            reportId, fiscalNumber, shiftNumber, openedAt.Value, closedAt, payments, taxGroups);
    }

    /// <summary>
    /// Builds the same structurally fixed report from local fiscal documents when
    /// the external DPS process is already closed after an unexpected restart.
    /// No natural-language DPS diagnostic is parsed and no amount is guessed.
    /// </summary>
    public static ShiftClosureReport BuildOffline(
        string fiscalNumber,
        string reportId,
        JsonNode? state,
        DateTimeOffset closedAt,
        IReadOnlyList<BrilelorShiftFiscalDocument> shiftDocuments,
        DateTimeOffset? openingTimeFallback)
    {
        // Unlike Build, no DPS totals exist here, so state is the only source for the shift
        // number; a null state throws.
        var shiftNumber = FirstString(state, "ShiftNumber", "FiscalShiftNumber", "NumShift", "ShiftId")
            ?? throw new InvalidDataException(
                "DPS shift state does not include a shift number for this offline closure.");
        // A date in state takes precedence over the caller's fallback; with neither, the closure
        // is refused.
        var openedAt = ReadOpeningTime(state) ?? openingTimeFallback ??
            throw new InvalidDataException(
                "The offline closure does not include a verified shift opening time.");
        if (closedAt < openedAt)
            throw new InvalidDataException("The offline shift closing time precedes its opening time.");

        // Payments and tax groups both come from the payload XML of shiftDocuments, with no count
        // check against DPS. An empty list yields empty payment and tax lists.
        return new ShiftClosureReport(
            reportId,
            fiscalNumber,
            shiftNumber,
            openedAt,
            closedAt,
            AggregatePaymentsFromDocuments(shiftDocuments),
            AggregateTaxGroupsFromDocuments(shiftDocuments));
    }

    /// <summary>
    /// Returns the first alias holding a parseable date; blank or unparsable aliases are skipped,
    /// and null means none matched.
    /// </summary>
    public static DateTimeOffset? ReadOpeningTime(JsonNode? node) =>
        FirstDate(node, "Opened", "OpenedAt", "OpenDate",
            "ShiftOpenedAt", "ShiftOpenDate");

    /// <summary>
    /// Calculates the physical-cash balance from local fiscal documents after the
    /// external DPS 5 shift has closed. No DPS request is issued.
    /// Every amount is derived from printed fiscal documents.
    /// </summary>
    public static decimal CalculateCashBalanceFromDocuments(
        IReadOnlyList<BrilelorShiftFiscalDocument> documents,
        long? expectedSalesCount = null,
        long? expectedReturnCount = null)
    {
        // Forwards with openingVerifiedByDps false, so the document list itself must contain an
        // open-shift document.
        return CalculateCashBalanceFromDocuments(
            documents, expectedSalesCount, expectedReturnCount, false);
    }

    public static decimal CalculateCashBalanceFromDocuments(
        IReadOnlyList<BrilelorShiftFiscalDocument> documents,
        long? expectedSalesCount,
        long? expectedReturnCount,
        bool openingVerifiedByDps)
    {
        // Passes no expected totals and leaves openingBalance at zero.
        return CalculateCashBalanceFromDocuments(
            documents,
            expectedSalesCount,
            expectedReturnCount,
            openingVerifiedByDps,
            null,
            null);
    }

    public static decimal CalculateCashBalanceFromDocuments(
        IReadOnlyList<BrilelorShiftFiscalDocument> documents,
        long? expectedSalesCount,
        long? expectedReturnCount,
        bool openingVerifiedByDps,
        decimal? expectedSalesTotal,
        decimal? expectedReturnTotal,
        decimal openingBalance = 0m)
    {
        // Receipt parsing is the primary source. DPS totals are an independent
        // gate, so a renamed or partially unreadable receipt fails closed rather
        // than silently changing the cash balance.
        if (expectedSalesCount is >= 0 && expectedReturnCount is >= 0)
        {
            // Only the types "sale" and "refund" are counted; storno and service documents fall
            // outside this check.
            var localSalesCount = documents.Count(document => document.DocumentType == "sale");
            var localReturnCount = documents.Count(document => document.DocumentType == "refund");
            if (localSalesCount != expectedSalesCount || localReturnCount != expectedReturnCount)
                throw new InvalidDataException(
                    "Local receipt counts do not match DPS shift totals; cash balance cannot be established.");
        }
        else if (expectedSalesTotal.HasValue && expectedReturnTotal.HasValue)
        {
            // Totals are only the gate when usable counts are not supplied. Counts take precedence
            // when both counts are non-negative.
            var localSalesTotal = SumReceiptTotals(documents, "sale");
            var localReturnTotal = SumReceiptTotals(documents, "refund");
            // Both sides are rounded to two decimals before comparing. The DPS return total is
            // compared as an absolute value because local refund totals are summed as positive;
            // for example, local refunds of 12.50 match a DPS return total of -12.5.
            if (decimal.Round(localSalesTotal, 2, MidpointRounding.ToEven)
                    != decimal.Round(expectedSalesTotal.Value, 2, MidpointRounding.ToEven)
                || decimal.Round(localReturnTotal, 2, MidpointRounding.ToEven)
                    != decimal.Round(Math.Abs(expectedReturnTotal.Value), 2, MidpointRounding.ToEven))
                throw new InvalidDataException(
                    "Local receipt totals do not match DPS shift totals; cash balance cannot be established.");
        }
        else if (expectedSalesCount is not null || expectedReturnCount is not null)
        {
            // Reached when a count is supplied but the count pair is incomplete or negative and
            // totals are missing. Supplying neither counts nor totals skips validation entirely.
            throw new InvalidDataException(
                "DPS shift totals do not contain sales and return counts or aggregate sums.");
        }

        if (openingBalance < 0)
            throw new InvalidDataException("The opening cash balance cannot be negative.");
        // Example: an opening of 100, a sale paying 50 in code-0 rows, a refund of 20 in code-0
        // rows and a cash-out of 30 give 100 + 50 - 20 - 30 = 100.
        var balance = openingBalance;
        var openDocumentSeen = false;
        // Every step only adds or subtracts, so list order does not change the sum. The negative
        // check runs once, after the loop.
        foreach (var document in documents)
        {
            switch (document.DocumentType)
            {
                case "open-shift":
                    // Only records that an opening exists; it adds nothing to the balance.
                    openDocumentSeen = true;
                    continue;
                case "sale":
                case "refund":
                    // ReadCashPayments already negates refunds, so one addition covers both types.
                    balance += ReadCashPayments(document);
                    continue;
                case "cash-in":
                    balance += ReadServiceAmount(document);
                    continue;
                case "cash-out":
                case "cash-withdrawal":
                    balance -= ReadServiceAmount(document);
                    continue;
                case "storno":
                    throw new InvalidDataException(
                        "A storno document prevents a reliable local cash-balance calculation.");
                // Reports, offline markers and the closing document carry no cash movement in this
                // calculation and are skipped.
                case "zrep":
                case "xrep":
                case "offline-begin":
                case "offline-end":
                case "close-shift":
                    continue;
                // Any other type, including an empty string, stops the calculation instead of
                // being ignored.
                default:
                    throw new InvalidDataException(
                        "Unsupported fiscal document type '" + document.DocumentType +
                        "' prevents a reliable local cash-balance calculation.");
            }
        }

        // Either an open-shift document in the list or the caller's openingVerifiedByDps flag must
        // confirm the opening.
        if (!openDocumentSeen && !openingVerifiedByDps)
            throw new InvalidDataException(
                "The active shift opening document is missing; local cash balance cannot be established.");
        // A negative running balance mid-list is tolerated; only a negative final sum is rejected.
        if (balance < 0)
            throw new InvalidDataException(
                "The calculated cash balance is negative; automatic withdrawal was not performed.");

        // Banker's rounding: 10.125 becomes 10.12 and 10.135 becomes 10.14.
        return decimal.Round(balance, 2, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Sums ReadCheckTotal over documents of one type. A null or negative total on any matching
    /// document aborts instead of being skipped, and no matching documents yield 0.
    /// </summary>
    private static decimal SumReceiptTotals(
        IReadOnlyList<BrilelorShiftFiscalDocument> documents,
        string documentType)
    {
        var total = 0m;
        foreach (var document in documents.Where(item => item.DocumentType == documentType))
        {
            var amount = DpsFiscalProtocol.ReadCheckTotal(document.Payload);
            if (amount is null || amount < 0)
                throw new InvalidDataException(
                    "A local " + documentType + " receipt has no valid total.");
            total += amount.Value;
        }
        return total;
    }

    private static decimal ReadCashPayments(BrilelorShiftFiscalDocument document)
    {
        // Only ROW elements directly under CHECKPAY count, matched by local name so namespaces do
        // not matter.
        var xml = ReadFiscalDocument(document);
        var rows = xml.Descendants()
            .Where(element =>
                element.Name.LocalName == "ROW" &&
                element.Parent?.Name.LocalName == "CHECKPAY")
            .ToArray();
        if (rows.Length == 0)
            throw new InvalidDataException(
                "A local sale or refund has no payment rows; cash balance cannot be established.");

        var cash = 0m;
        foreach (var row in rows)
        {
            // Every row is validated, including non-cash rows, so a malformed row of any payment
            // code still aborts.
            var codeText = ChildValue(row, "PAYFORMCD");
            if (!int.TryParse(codeText, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var code))
                throw new InvalidDataException(
                    "A local payment row has no valid payment code; cash balance cannot be established.");
            var amountText = ChildValue(row, "SUM");
            if (!decimal.TryParse(amountText, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var amount) || amount < 0)
                throw new InvalidDataException(
                    "A local payment row has no valid non-negative amount; cash balance cannot be established.");
            // Only rows with payment code 0 add to the cash sum; rows with other codes are checked
            // but not counted.
            if (code == 0)
                cash += amount;
        }

        // Refunds return a negated sum so the caller can add every result; a refund with 20 in
        // code-0 rows yields -20.
        return document.DocumentType == "refund" ? -cash : cash;
    }

    private static decimal ReadServiceAmount(BrilelorShiftFiscalDocument document)
    {
        // The amount must be non-negative; the caller decides whether it increases or decreases
        // the balance.
        var amount = DpsFiscalProtocol.ReadCheckTotal(document.Payload);
        if (amount is null || amount < 0)
            throw new InvalidDataException(
                "A local " + document.DocumentType +
                " document has no valid amount; cash balance cannot be established.");
        return amount.Value;
    }

    /// <summary>
    /// Appends PayForm aggregates of one DPS section under the given direction label, merging
    /// entries that share direction, code and normalized name.
    /// </summary>
    private static void AddPayments(List<ShiftPaymentSummary> result, JsonNode? totals, string direction)
    {
        // A missing section means no payments in that direction; Build has already required at
        // least one section.
        if (totals is null)
            return;

        // A populated Real or Ret section is not complete unless it includes
        // PayForm rows. Falling back through aliases such as CashSum/CardSum
        // could accidentally collapse payment forms whose DPS codes/names are
        // not the commonly documented 0..4 values. Missing sections are ignored.
        if (Get(totals, "PayForm") is not JsonArray payForms)
            throw new InvalidDataException(
                "DPS " + direction + " totals do not include PayForm aggregates.");
        foreach (var node in payForms)
        {
            // PayFormCode is preferred over Code. Either may be a JSON number or a string, because
            // ReadInt reads through FirstString.
            var code = ReadInt(node, "PayFormCode") ?? ReadInt(node, "Code")
                       ?? throw new InvalidDataException(
                           "DPS " + direction + " payment does not include a payment code.");
            var name = FirstString(node, "PayFormName", "Name")
                       ?? throw new InvalidDataException(
                           "DPS " + direction + " payment does not include a payment name.");
            // The normalized name, not the raw DPS name, goes into the merge key below and into
            // the report.
            name = FiscalPaymentForms.NormalizeName(code, name);
            var amount = ReadDecimal(node, "Sum")
                         ?? throw new InvalidDataException(
                             "DPS " + direction + " payment does not include a sum.");

            // Example: two entries with code 1, the same name and sums 30 and 12.5 become one
            // summary of 42.5.
            var existingIndex = result.FindIndex(
                payment => payment.Type == direction && payment.Code == code && payment.Name == name);
            if (existingIndex < 0)
            {
                result.Add(new ShiftPaymentSummary(direction, code, name, amount));
                continue;
            }

            var payment = result[existingIndex];
            // The record is replaced with a copy carrying the new amount, keeping its position in
            // the list.
            result[existingIndex] = payment with { Amount = payment.Amount + amount };
        }
    }

    private static IReadOnlyList<ShiftTaxGroupSummary> ReadTaxGroups(JsonNode node)
    {
        // The shift-close protocol specification defines TaxGroups as an
        // array. Treat any other shape as an incomplete final report rather
        // than uploading a partial payload whose tax schema differs from the
        // accepted protocol example.
        if (node is not JsonArray array)
            throw new InvalidDataException(
                "DPS tax-group aggregates must be an array; no report was sent.");

        var result = new List<ShiftTaxGroupSummary>();
        foreach (var item in array)
        {
            // Code is required. Name and tax amount are optional and stay null when absent.
            var code = FirstString(item, "Code", "TaxCode", "TaxLetters", "Letters")
                       ?? throw new InvalidDataException(
                           "A DPS tax group does not include a code; no report was sent.");
            var name = FirstString(item, "Name", "TaxName");
            // An Amount that is present but unparsable falls through to Sum and then Turnover
            // instead of failing.
            var amount = ReadDecimal(item, "Amount") ?? ReadDecimal(item, "Sum")
                ?? ReadDecimal(item, "Turnover")
                ?? throw new InvalidDataException(
                    "A DPS tax group does not include an amount; no report was sent.");
            var taxAmount = ReadDecimal(item, "TaxAmount") ?? ReadDecimal(item, "TaxSum");
            result.Add(new ShiftTaxGroupSummary(code, name, amount, taxAmount));
        }

        return result;
    }

    /// <summary>
    /// Falls back to local fiscal documents when DPS returns no tax groups.
    /// DPS provides the exact sales/return <c>OrdersCount</c> for its sections,
    /// and the number of local documents must agree with it before their tax
    /// groups are aggregated.
    ///
    /// This fallback is fail-closed: it never invents a value that cannot be
    /// traced to either DPS or the fiscal printer receipts.
    /// </summary>
    private static IReadOnlyList<ShiftTaxGroupSummary> AggregateTaxGroupsFromDocuments(
        IReadOnlyList<BrilelorShiftFiscalDocument> documents,
        JsonNode totals)
    {
        // With no local documents, only an idle shift is accepted. Both counts must be 0, which
        // also holds when a section is missing entirely.
        if (documents.Count == 0)
        {
            var realOrdersCount = ReadSectionOrdersCount(totals, "Real");
            var returnOrdersCount = ReadSectionOrdersCount(totals, "Ret");
            if (realOrdersCount == 0 && returnOrdersCount == 0)
                return Array.Empty<ShiftTaxGroupSummary>();
            throw new InvalidDataException(
                "DPS did not return tax groups and local shift receipts are unavailable; no report was sent.");
        }

        // Here a section that is present without a parseable OrdersCount gives null and aborts.
        var salesCount = ReadSectionOrdersCount(totals, "Real")
            ?? throw new InvalidDataException(
                "DPS did not return the sales document count needed to validate local tax groups.");
        var refundCount = ReadSectionOrdersCount(totals, "Ret")
            ?? throw new InvalidDataException(
                "DPS did not return the return document count needed to validate local tax groups.");
        // documents.Count includes every document regardless of type. For example, 3 DPS sales and
        // 1 DPS return require exactly 4 local documents.
        if (salesCount < 0 || refundCount < 0 || salesCount + refundCount != documents.Count)
            throw new InvalidDataException(
                "Local fiscal documents do not match DPS shift document counts; no tax-group report was sent.");

        return AggregateTaxGroupsFromDocuments(documents);
    }

    /// <summary>
    /// Aggregates tax-group turnover from the product rows of local fiscal
    /// documents; refunds and stornos are counted as negative amounts.
    /// </summary>
    private static IReadOnlyList<ShiftTaxGroupSummary> AggregateTaxGroupsFromDocuments(
        IReadOnlyList<BrilelorShiftFiscalDocument> documents)
    {
        var amounts = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var document in documents)
        {
            // Product rows are ROW elements directly under CHECKBODY. A document without any
            // aborts the whole aggregation.
            var rows = ReadFiscalDocument(document)
                .Descendants()
                .Where(element => element.Name.LocalName == "ROW" &&
                                  element.Parent?.Name.LocalName == "CHECKBODY")
                .ToArray();
            if (rows.Length == 0)
                throw new InvalidDataException(
                    "A local fiscal receipt has no product rows for tax-group aggregation.");

            foreach (var row in rows)
            {
                // The LETTERS text is used verbatim as an ordinal key, so codes differing in case
                // or spacing stay separate groups.
                var code = ChildValue(row, "LETTERS");
                if (string.IsNullOrWhiteSpace(code))
                    throw new InvalidDataException("A local receipt product has no DPS tax-group code.");
                var amountText = ChildValue(row, "COST");
                // No sign check is made on COST, unlike payment sums.
                if (!decimal.TryParse(amountText, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var amount))
                    throw new InvalidDataException("A local receipt product has no valid line amount.");
                // Example: a sale of 100 and a refund of 40, both under code A, leave A at 60.
                if (document.DocumentType is "refund" or "storno")
                    amount = -amount;
                amounts[code] = amounts.GetValueOrDefault(code) + amount;
            }
        }

        // Results are sorted by code. Name and tax amount stay null because only line turnover is
        // read from receipts.
        return amounts
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new ShiftTaxGroupSummary(pair.Key, null, pair.Value, null))
            .ToArray();
    }

    /// <summary>
    /// Sums local CHECKPAY rows by direction, code and normalized name into signed payment
    /// summaries.
    /// </summary>
    private static IReadOnlyList<ShiftPaymentSummary> AggregatePaymentsFromDocuments(
        IReadOnlyList<BrilelorShiftFiscalDocument> documents)
    {
        var amounts = new Dictionary<(string Type, int Code, string Name), decimal>();
        foreach (var document in documents)
        {
            var xml = ReadFiscalDocument(document);
            var rows = xml.Descendants()
                .Where(element =>
                    element.Name.LocalName == "ROW" &&
                    element.Parent?.Name.LocalName == "CHECKPAY")
                .ToArray();
            if (rows.Length == 0)
                throw new InvalidDataException(
                    "A local fiscal receipt has no payment rows for shift-report aggregation.");

            foreach (var row in rows)
            {
                var codeText = ChildValue(row, "PAYFORMCD");
                if (!int.TryParse(codeText, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var code))
                    throw new InvalidDataException(
                        "A local fiscal payment row has no valid payment code.");
                var name = ChildValue(row, "PAYFORMNM");
                if (string.IsNullOrWhiteSpace(name))
                    throw new InvalidDataException(
                        "A local fiscal payment row has no payment name.");
                name = FiscalPaymentForms.NormalizeName(code, name);
                var amountText = ChildValue(row, "SUM");
                if (!decimal.TryParse(amountText, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var amount))
                    throw new InvalidDataException(
                        "A local fiscal payment row has no valid amount.");
                // Any type other than sale, refunds included, is reported as a return and negated.
                var type = document.DocumentType == "sale" ? "sale" : "return";
                if (type == "return")
                    amount = -amount;
                var key = (type, code, name);
                amounts[key] = amounts.GetValueOrDefault(key) + amount;
            }
        }

        // Ordinal ordering puts "return" before "sale", then sorts by code and by name.
        return amounts
            .OrderBy(pair => pair.Key.Type, StringComparer.Ordinal)
            .ThenBy(pair => pair.Key.Code)
            .ThenBy(pair => pair.Key.Name, StringComparer.Ordinal)
            .Select(pair => new ShiftPaymentSummary(
                pair.Key.Type, pair.Key.Code, pair.Key.Name, pair.Value))
            .ToArray();
    }

    /// <summary>
    /// Decodes the payload and parses it as XML. Only XmlException is caught and wrapped, so
    /// callers see the same exception type as for other data faults.
    /// </summary>
    private static XDocument ReadFiscalDocument(BrilelorShiftFiscalDocument document)
    {
        try
        {
            return XDocument.Parse(
                DpsFiscalClient.Decode(document.Payload), LoadOptions.None);
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException(
                "A local fiscal document could not be parsed for shift-report aggregation.",
                exception);
        }
    }

    /// <summary>
    /// Each alias is checked in the primary node before any alias in the secondary one.
    /// </summary>
    private static JsonNode? FindTaxGroups(JsonNode primary, JsonNode? secondary)
        => Get(primary, "TaxGroups") ?? Get(primary, "TaxGroup") ?? Get(primary, "Taxes")
        ?? Get(secondary, "TaxGroups") ?? Get(secondary, "TaxGroup") ?? Get(secondary, "Taxes");

    /// <summary>
    /// Lookup is case-insensitive and takes the first match in object order. A null or non-object
    /// node, a missing key and a JSON null value all give null.
    /// </summary>
    private static JsonNode? Get(JsonNode? node, string name) =>
        node is JsonObject obj
            ? obj.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value
            : null;

    /// <summary>
    /// Takes the first direct child with that local name. Value joins all nested text, and an
    /// absent child gives null.
    /// </summary>
    private static string? ChildValue(XElement element, string name) =>
        element.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value;

    /// <summary>
    /// A missing section counts as 0 orders. A present section must carry a parseable OrdersCount,
    /// or null is returned.
    /// </summary>
    private static long? ReadSectionOrdersCount(JsonNode totals, string section)
    {
        var node = Get(totals, section);
        if (node is null)
            return 0;
        return ReadLong(totals, section, "OrdersCount");
    }

    private static long? ReadLong(JsonNode? node, string parent, string name)
    {
        // Numeric and string JSON values both pass through ToString, so 5 and "5" both parse to 5.
        var text = Get(Get(node, parent), name)?.ToString();
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Returns the first alias whose value is non-blank text, trying aliases in the order given.
    /// </summary>
    private static string? FirstString(JsonNode? node, params string[] names)
    {
        foreach (var name in names)
        {
            var item = Get(node, name);
            if (item is null)
                continue;
            try
            {
                // Throws InvalidOperationException for numbers, booleans, objects and arrays,
                // which the catch below handles.
                var value = item.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            catch (InvalidOperationException)
            {
                // Falls back to the node's text form, so the number 42 becomes "42".
                var raw = item.ToString();
                if (!string.IsNullOrWhiteSpace(raw))
                    return raw;
            }
        }
        return null;
    }

    private static int? ReadInt(JsonNode? node, string name)
    {
        var text = FirstString(node, name);
        // Integer style only: "3.0" or "1,000" yields null.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    private static decimal? ReadDecimal(JsonNode? node, string name)
    {
        var text = FirstString(node, name);
        // Allows sign, thousands separators and decimal point but no exponent; "1,234.50" parses
        // to 1234.50.
        return decimal.TryParse(
                text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    private static DateTimeOffset? FirstDate(JsonNode? node, params string[] names)
    {
        foreach (var name in names)
        {
            var value = FirstString(node, name);
            // RoundtripKind keeps the offset of an ISO 8601 value. An unparsable alias moves on to
            // the next one.
            if (DateTimeOffset.TryParse(
                    value, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var timestamp))
                return timestamp;
        }
        return null;
    }
}
