/*
 * Builds a periodic fiscal report for one registrar over a period of at most 366 days, from stored
 * XML documents, and renders it as fixed-width text. Build checks the period, resolves the
 * registrar through FiscalService and loads that registrar's document contents from
 * LocalDataStore. It then hands them to Aggregate, which parses each payload once and sorts
 * documents by DocumentType into sales, refunds, cash movements and Z reports. Amounts are read
 * through small helpers that look up tags under several alternative names, ignoring case.
 * RenderText lays the resulting report out in lines of 53 or 80 characters. Apart from the two
 * injected services used by Build, every member is static and shares no state.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Brilelor.Windows.Infrastructure;

public sealed class FiscalPeriodicReportService
{
    /// <summary>
    /// Source of the raw document payloads; it is queried only in Build.
    /// </summary>
    private readonly LocalDataStore _store;
    /// <summary>
    /// Supplies the registrar lookup and the OwnerId that scopes the store query.
    /// </summary>
    private readonly FiscalService _fiscalService;

    public FiscalPeriodicReportService(LocalDataStore store, FiscalService fiscal)
    {
        _store = store;
        _fiscalService = fiscal;
    }

    /// <summary>
    /// Throws FiscalRequestException 400 for a bad period and 404 when the company has no such
    /// registrar; in both cases the store is never queried.
    /// </summary>
    public FiscalPeriodicReport Build(
        string companyId,
        string fiscalNumber,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        // Rejects a reversed range or a span over 366 days, so a full leap year passes and one
        // extra day fails.
        if (from > to || to - from > TimeSpan.FromDays(366))
        {
            throw new FiscalRequestException(400, "Період має бути коректним і не перевищувати 12 місяців.");
        }

        var registrar = _fiscalService.FindRegistrar(companyId, fiscalNumber)
                        ?? throw new FiscalRequestException(404, "ФН не належить компанії.");
        // The store receives the same from/to bounds that Aggregate later validates again and
        // prints in the report head.
        var documents = _store.ListRegisterDocumentContents(
            _fiscalService.OwnerId,
            companyId,
            fiscalNumber,
            from,
            to);
        return Aggregate(registrar, from, to, documents);
    }

    /// <summary>
    /// Public and static so it can run without the services. It repeats the period check for that
    /// reason, and generatedAt lets a caller fix the order date instead of taking the current
    /// Ukrainian time.
    /// </summary>
    public static FiscalPeriodicReport Aggregate(
        FiscalRegistrarRecord registrar,
        DateTimeOffset from,
        DateTimeOffset to,
        IEnumerable<HistoryDocumentContent> documents,
        DateTimeOffset? generatedAt = null)
    {
        if (from > to || to - from > TimeSpan.FromDays(366))
        {
            throw new FiscalRequestException(400, "Період має бути коректним і не перевищувати 12 місяців.");
        }

        // Each payload is parsed once here and reused by every later query. A payload that fails
        // to parse throws and aborts the whole aggregation.
        var parsed = documents
            .Select(document => (document, root: ReadXml(document.Payload)))
            .ToArray();
        // DocumentType is matched by exact, case-sensitive string comparison, and a type not named
        // in these filters is left out of the report.
        var sales = BuildSummary(parsed.Where(item =>
            item.document.Document.DocumentType == "sale"));
        var refunds = BuildSummary(parsed.Where(item =>
            item.document.Document.DocumentType is "refund" or "storno"));
        // Cash-in and cash-out add absolute values, so a negative sum in the XML still counts as a
        // positive movement.
        var cashIn = parsed
            .Where(item => item.document.Document.DocumentType == "cash-in")
            .Sum(item => Math.Abs(DocumentSum(item.root)));
        var cashOut = parsed
            .Where(item => item.document.Document.DocumentType == "cash-out")
            .Sum(item => Math.Abs(DocumentSum(item.root)));
        // Kept as an array because both its sum and its count feed PeriodicCashIssuance.
        var issuedCash = parsed
            .Where(item => item.document.Document.DocumentType == "cash-withdrawal")
            .ToArray();
        var zTotals = parsed
            .Where(item => item.document.Document.DocumentType == "zrep")
            .Select(item => BuildZTotal(item.document.Document, item.root))
            .ToArray();

        var generated = generatedAt ?? DpsFiscalProtocol.UkrainianNow();
        var head = new PeriodicReportHead(
            from,
            to,
            generated,
            registrar.Tin,
            registrar.Ipn,
            registrar.OrganizationName,
            registrar.PointName,
            registrar.PointAddress,
            registrar.CashDeskNumber,
            ParseFiscalNumber(registrar.FiscalNumber),
            registrar.CashierName);

        // Newest first; RenderText relies on this order to pick the first and last Z report
        // numbers.
        var totals = zTotals
            .OrderByDescending(item => item.ZReportCreatedAt)
            .ToArray();
        // Only sales, refunds, cash issuance sum and count, cash-in/out and Z totals come from
        // documents; the currency exchange and fuel sections, and the second cash issuance amount,
        // are filled with zeros and nulls.
        return new FiscalPeriodicReport(
            head,
            sales,
            refunds,
            new PeriodicCashIssuance(
                issuedCash.Sum(item => Math.Abs(DocumentSum(item.root))),
                decimal.Zero,
                issuedCash.Length),
            new PeriodicCurrencyExchange(
                decimal.Zero,
                decimal.Zero,
                decimal.Zero,
                decimal.Zero,
                0,
                decimal.Zero,
                decimal.Zero,
                decimal.Zero,
                0,
                null,
                null),
            new PeriodicFuelOperations(null, null),
            new PeriodicReportBody(cashIn, cashOut, null),
            totals);
    }

    /// <summary>
    /// Any width other than 53 or 80 throws FiscalRequestException 400. Lines are collected in
    /// order and joined with Environment.NewLine.
    /// </summary>
    public static string RenderText(FiscalPeriodicReport report, int paperWidth = 53)
    {
        if (paperWidth is not 53 and not 80)
        {
            throw new FiscalRequestException(400, "Ширина паперу має бути 53 або 80.");
        }

        var width = paperWidth;
        var lines = new List<string>();
        // For width 53, 27 dashes joined by spaces make exactly 53 characters. For width 80, 40
        // dashes make 79, so PadRight adds a space and the slice keeps the line exactly width
        // long.
        var separator = string.Join(' ', Enumerable.Repeat("-", (width + 1) / 2)).PadRight(width)[..width];
        // Fixed dash pattern; AppendSummary trims it and centres it again.
        var dashSeparator = Center(" - - - - - - - - - - - - - - - - ", width);
        // All three dates are converted to Ukrainian time before formatting, so printed days
        // follow that zone, not the stored offset.
        var from = DpsFiscalProtocol.ToUkrainianTime(report.Head.FromDate);
        var to = DpsFiscalProtocol.ToUkrainianTime(report.Head.ToDate);
        var ordered = DpsFiscalProtocol.ToUkrainianTime(report.Head.OrderDate);

        Add(lines, separator);
        // Organisation, point and address, each cut into width-sized pieces so nothing is lost.
        foreach (var headerLine in new[] { report.Head.OrganizationName, report.Head.PointName, report.Head.PointAddress })
        {
            // A null field becomes empty and prints no line; a long one is split into consecutive
            // width-sized pieces.
            foreach (var part in (headerLine ?? string.Empty).Trim().Chunk(width))
            {
                Add(lines, Center(new string(part), width));
            }
        }
        Add(lines, Center("ПЕРІОДИЧНИЙ ЗВІТ", width));
        Add(lines, Center("ПОВНИЙ", width));
        // The totals are sorted newest first, so "first" (З №) is the oldest Z report of the period
        // and "last" (ПО №) the newest. With no Z reports, both lines print "—".
        var first = report.ZReportTotals.LastOrDefault();
        var last = report.ZReportTotals.FirstOrDefault();
        AddPair(lines, "З № " + (first?.ZReportFiscalNumber ?? "—"), from.ToString("dd.MM.yy", CultureInfo.InvariantCulture), width);
        AddPair(lines, "ПО № " + (last?.ZReportFiscalNumber ?? "—"), to.ToString("dd.MM.yy", CultureInfo.InvariantCulture), width);
        // OrderDate is the report's generation time taken in Aggregate.
        AddPair(lines, "ЗАПИС ДО ФП ЗАНЕСЕНО", ordered.ToString("dd.MM.yy HH:mm", CultureInfo.InvariantCulture), width);
        // FiscalPrroNumber prints as 0 when the registrar's fiscal number was not a plain run of
        // digits.
        AddPair(lines, $" ФН {report.Head.FiscalPrroNumber}", string.Empty, width);
        AddPair(lines, " ПН " + (report.Head.Ipn ?? string.Empty), string.Empty, width);
        Add(lines, separator);
        Add(lines, Center("РЕАЛІЗАЦІЯ", width));
        AppendSummary(lines, report.Sales, width, dashSeparator, "ОДЕРЖАНО ВІД КЛІЄНТІВ ЗА ФОРМАМИ ОПЛАТИ");
        Add(lines, separator);
        Add(lines, Center("ПОВЕРНЕННЯ", width));
        AppendSummary(lines, report.Refunds, width, dashSeparator, "ВИДАНО КЛІЄНТАМ ЗА ФОРМАМИ ОПЛАТИ");
        Add(lines, Center("ВИРУЧКА", width));
        // Revenue per pay form is its sales sum minus refunds with the same code and name; for
        // example, cash sales of 1000 with cash refunds of 150 print "850,00". A refund form that
        // has no matching sales form is not printed here.
        foreach (var form in report.Sales.PayForms)
        {
            var refund = report.Refunds.PayForms
                .Where(item => item.Code == form.Code && item.Name == form.Name)
                .Sum(item => item.Sum);
            AddPair(lines, form.Name, Money(form.Sum - refund), width);
        }
        Add(lines, Center("ПІДСУМКИ ЗА Z-ЗВІТАМИ", width));
        // Each Z report prints its Ukrainian-time day and its sales minus returns, newest first.
        foreach (var total in report.ZReportTotals)
        {
            var date = DpsFiscalProtocol.ToUkrainianTime(total.ZReportCreatedAt);
            AddPair(lines, date.ToString("dd.MM.yy", CultureInfo.InvariantCulture), Money(total.TotalSum), width);
        }
        Add(lines, separator);

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Prints one block per tax, then overall turnover and rounding, then the pay forms and the
    /// operations total, using the caller's heading for the pay forms section.
    /// </summary>
    private static void AppendSummary(
        List<string> lines,
        PeriodicReportSummary summary,
        int width,
        string separator,
        string paymentHeading)
    {
        foreach (var tax in summary.Taxes)
        {
            // Name, letter and rate share one line; AddPair cuts the label when it would not fit
            // the width.
            AddPair(lines, $"{tax.Name}                       *{tax.Letter} {Money(tax.Percent)}%", string.Empty, width);
            AddPair(lines, "ОБОРОТ ПО ПОДАТКУ", Money(tax.Turnover), width);
            AddPair(lines, "ОБОРОТ ПО ЗНИЖКАХ", Money(tax.TurnoverDiscount), width);
            AddPair(lines, "СУМА ПОДАТКУ ВІД ОБОР", Money(tax.Sum), width);
            // Amount without VAT is turnover minus tax, e.g. 120,00 turnover with 20,00 tax prints
            // 100,00.
            AddPair(lines, "СУМА БЕЗ ПДВ", Money(tax.Turnover - tax.Sum), width);
        }
        Add(lines, Center(separator.Trim(), width));
        AddPair(lines, "ЗАГАЛЬНИЙ ОБОРОТ", Money(summary.Sum), width);
        AddPair(lines, "ЗАОКРУГЛЕННЯ", Money(summary.RoundSum), width);
        AddPair(lines, "ОБОРОТ БЕЗ ЗАОКРУГЛЕННЯ", Money(summary.NoRoundSum), width);
        Add(lines, Center(separator.Trim(), width));
        Add(lines, Center(paymentHeading, width));
        foreach (var payForm in summary.PayForms)
        {
            AddPair(lines, payForm.Name, Money(payForm.Sum), width);
        }
        Add(lines, Center("ЗАГАЛЬНИЙ ПІДСУМОК РОЗРАХ. ОПЕРАЦІЙ", width));
        // Prefers the sum over pay forms and falls back to the summary total only when no pay form
        // rows exist.
        AddPair(lines, string.Empty, Money(summary.PayForms.Count == 0 ? summary.Sum : summary.PayForms.Sum(payForm => payForm.Sum)), width);
        AddPair(lines, "КІЛЬКІСТЬ ЧЕКІВ", summary.OrdersCount.ToString(CultureInfo.InvariantCulture), width);
    }

    /// <summary>
    /// Totals a set of documents of one kind. Document sums are absolute, so refunds come out
    /// positive, while rounding and pawnshop amounts keep their sign. OrdersCount is the number of
    /// documents.
    /// </summary>
    private static PeriodicReportSummary BuildSummary(
        IEnumerable<(HistoryDocumentContent Content, XElement Root)> documents)
    {
        var parsed = documents.ToArray();
        var sum = parsed.Sum(item => Math.Abs(DocumentSum(item.Root)));
        var roundSum = parsed.Sum(item => Decimal(item.Root, "RNDSUM", "ROUNDSUM", "ROUNDING"));
        // Uses the NORNDSUM tag from the totals section when it parses. Otherwise it rebuilds the
        // value as document sum plus rounding, e.g. 100,00 with rounding -0,02 gives 99,98, then
        // takes the absolute value.
        var noRoundSum = parsed.Sum(item =>
        {
            var total = Child(item.Root, "CHECKTOTAL", "TOTAL") ?? item.Root;
            var value = Text(total, "NORNDSUM", "NOROUNDSUM");
            return decimal.TryParse(
                value,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var parsedValue)
                ? Math.Abs(parsedValue)
                : Math.Abs(DocumentSum(item.Root) + Decimal(total, "RNDSUM", "ROUNDSUM", "ROUNDING"));
        });

        // Pay rows are grouped by code and normalized name. A missing code becomes 0 and a missing
        // name takes the default label before normalization, and each group adds the absolute SUM
        // or PAYFORMSUM.
        var payForms = parsed
            .SelectMany(item => Rows(item.Root, "CHECKPAY", "PAYFORMS", "PAYFORM"))
            .GroupBy(row =>
            {
                var code = Integer(row, "PAYFORMCD", "CODE");
                var name = Text(row, "PAYFORMNM", "PAYFORMNAME", "NAME") ?? "Інша форма оплати";
                return (Code: code, Name: FiscalPaymentForms.NormalizeName(code, name));
            })
            .Select(group => new PeriodicPayForm(
                group.Key.Code,
                group.Key.Name,
                group.Sum(row => Math.Abs(Decimal(row, "SUM", "PAYFORMSUM")))))
            .ToArray();

        // Tax rows merge only when type, name, letter, rate and sign all match; a difference in
        // any of them gives a separate line.
        var taxes = new Dictionary<(int Type, string Name, string Letter, decimal Percent, bool Sign), TaxAccumulator>();
        foreach (var item in parsed)
        {
            var rows = Rows(item.Root, "TAXES", "CHECKTAX")
                .Select(ReadTaxRow)
                .ToArray();
            // A document without tax rows adds nothing to the tax lines but is still counted in
            // the totals above.
            if (rows.Length == 0)
            {
                continue;
            }

            var total = Child(item.Root, "CHECKTOTAL", "TOTAL") ?? item.Root;
            var sourceDiscount = Math.Abs(Decimal(total, "DISCOUNTSUM", "DISCOUNT"));
            var explicitDiscount = rows.Sum(row => row.TurnoverDiscount);
            // Discount not yet shown on rows, floored at zero, e.g. DISCOUNTSUM 30 with 10 on rows
            // leaves 20.
            var undistributedDiscount = Math.Max(0, sourceDiscount - explicitDiscount);
            // Rows that carry no discount of their own receive the leftover. When every row has
            // one but something is still left, all rows become candidates.
            var discountRows = rows
                .Select((row, index) => (Row: row, Index: index))
                .Where(item => !item.Row.HasTurnoverDiscount)
                .ToArray();
            if (discountRows.Length == 0 && undistributedDiscount > 0)
            {
                discountRows = rows
                    .Select((row, index) => (Row: row, Index: index))
                    .ToArray();
            }

            // First guess per candidate is turnover minus its SOURCESUM, floored at zero. Without
            // SOURCESUM the fallback is TURNOVER itself, which gives zero.
            var allocatedDiscounts = discountRows
                .Select(item => Math.Max(
                    0,
                    item.Row.Turnover - Math.Abs(DecimalWithFallback(
                        item.Row.Element,
                        "SOURCESUM",
                        "SOURCE_SUM",
                        "TURNOVER"))))
                .ToArray();

            var allocatedTotal = allocatedDiscounts.Sum();
            // The guesses are kept only when there is a leftover and they add up to it exactly.
            // Otherwise the leftover is split in proportion to turnover, which yields all zeros
            // when the leftover is zero.
            allocatedDiscounts = undistributedDiscount > 0 && allocatedTotal == undistributedDiscount
                ? allocatedDiscounts
                : AllocateDiscount(
                    undistributedDiscount,
                    discountRows.Select(item => item.Row.Turnover).ToArray());

            // Keyed by position in rows, so rows that are not candidates get zero through
            // GetValueOrDefault.
            var allocatedByRow = discountRows
                .Select((item, index) => (item.Index, Discount: allocatedDiscounts[index]))
                .ToDictionary(item => item.Index, item => item.Discount);

            for (var index = 0; index < rows.Length; index++)
            {
                var row = rows[index];
                var rowDiscount = row.TurnoverDiscount + allocatedByRow.GetValueOrDefault(index);
                var key = (row.Type, row.Name, row.Letter, row.Percent, row.Sign);
                if (!taxes.TryGetValue(key, out var accumulator))
                {
                    accumulator = new TaxAccumulator(row.Type, row.Name, row.Letter, row.Percent, row.Sign);
                    taxes.Add(key, accumulator);
                }

                // Accumulated turnover is net of discount, e.g. turnover 200 with a 20 discount
                // adds 180 to Turnover and 20 to TurnoverDiscount.
                accumulator.Turnover += row.Turnover - rowDiscount;
                accumulator.TurnoverDiscount += rowDiscount;
                // SourceSum falls back through SOURCESUM, SOURCE_SUM, TURNOVER and finally SUM,
                // taking the first that parses.
                accumulator.SourceSum += Math.Abs(DecimalWithFallback(row.Element, "SOURCESUM", "SOURCE_SUM", "TURNOVER", "SUM"));
                accumulator.Sum += Math.Abs(Decimal(row.Element, "SUM"));
            }
        }

        var taxList = taxes.Values
            .Select(row => new PeriodicTax(
                row.Type,
                row.Name,
                row.Letter,
                row.Percent,
                row.Sign,
                row.Turnover,
                row.TurnoverDiscount,
                row.SourceSum,
                row.Sum))
            .ToList();
        // When no document had tax rows, a single zero-rate VAT line with letter А carries the
        // whole sum as turnover and source sum.
        if (taxList.Count == 0)
        {
            taxList.Add(new PeriodicTax(0, "ПДВ", "А", 0m, false, sum, 0m, sum, 0m));
        }

        return new PeriodicReportSummary(
            sum,
            parsed.Sum(item => Decimal(item.Root, "PAWNSHOPSUMISSUED")),
            parsed.Sum(item => Decimal(item.Root, "PAWNSHOPSUMRECEIVED")),
            roundSum,
            noRoundSum,
            parsed.Length,
            0m,
            0m,
            0m,
            payForms,
            taxList);
    }

    /// <summary>
    /// Splits a discount in proportion to turnovers, rounded to cents away from zero. The last
    /// entry takes the remainder, so the parts add up to the discount exactly; for example, 10,00
    /// over 100, 200 and 300 gives 1,67, 3,33 and 5,00. A non-positive discount or total turnover,
    /// or an empty list, returns all zeros.
    /// </summary>
    private static decimal[] AllocateDiscount(decimal discount, IReadOnlyList<decimal> turnovers)
    {
        var result = new decimal[turnovers.Count];
        var totalTurnover = turnovers.Sum();
        if (discount <= 0 || totalTurnover <= 0 || turnovers.Count == 0)
        {
            return result;
        }

        var remaining = discount;
        for (var index = 0; index < turnovers.Count; index++)
        {
            var allocated = index == turnovers.Count - 1
                ? remaining
                : Math.Round(discount * turnovers[index] / totalTurnover, 2, MidpointRounding.AwayFromZero);
            // The cap stops rounding from handing out more than is left to earlier entries.
            allocated = Math.Min(allocated, remaining);
            result[index] = allocated;
            remaining -= allocated;
        }

        return result;
    }

    /// <summary>
    /// The number comes from the XML, then from the document record, then an empty string. The date
    /// comes from the report head, then the record's UTC date, then MinValue. The total is absolute
    /// sales minus absolute returns.
    /// </summary>
    private static PeriodicZReportTotal BuildZTotal(HistoryDocumentRecord document, XElement root)
    {
        var reportNumber = Text(root, "ORDERTAXNUM", "NUMFISCAL", "REPORTTAXNUMBER")
                           ?? document.FiscalNumber
                           ?? string.Empty;
        var createdAt = ReadReportDate(root) ?? ParseDate(document.DocumentDateUtc) ?? DateTimeOffset.MinValue;
        var sales = Child(root, "ZREPREALIZ", "REAL");
        var returns = Child(root, "ZREPRETURN", "RET");
        var salesSum = sales is null ? 0m : Math.Abs(Decimal(sales, "SUM"));
        var returnsSum = returns is null ? 0m : Math.Abs(Decimal(returns, "SUM"));
        return new PeriodicZReportTotal(reportNumber, createdAt, salesSum, returnsSum, salesSum - returnsSum);
    }

    /// <summary>
    /// Reads SUM from the totals section. When that section is absent or its sum is zero, it takes
    /// the first matching tag found anywhere under the root, because Child also searches
    /// descendants.
    /// </summary>
    private static decimal DocumentSum(XElement root)
    {
        var total = Child(root, "CHECKTOTAL", "TOTAL");
        var sum = total is null ? 0m : Decimal(total, "SUM", "CHECKSUM", "TOTALSUM");
        return sum != 0m ? sum : Decimal(root, "SUM", "CHECKSUM", "TOTALSUM");
    }

    private static XElement ReadXml(byte[] bytes)
    {
        // Registering the code pages provider lets the reader decode payloads whose XML
        // declaration names a non-Unicode code page.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = new MemoryStream(bytes);
        // With DTDs prohibited, a payload containing one makes loading throw; a null resolver
        // means no external resource is fetched.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader).Root
               ?? throw new InvalidDataException("Fiscal document has no XML root element.");
    }

    /// <summary>
    /// Collects the ROW children of every element, at any depth, whose name matches one of the
    /// section names, ignoring case.
    /// </summary>
    private static IEnumerable<XElement> Rows(XElement root, params string[] sectionNames)
    {
        return root
            .Descendants()
            .Where(element => sectionNames.Contains(element.Name.LocalName, StringComparer.OrdinalIgnoreCase))
            .SelectMany(section => section.Elements().Where(element =>
                element.Name.LocalName.Equals("ROW", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Matches by local name only, so namespaces are ignored. Direct children win; otherwise it
    /// takes the first match among all descendants in document order.
    /// </summary>
    private static XElement? Child(XElement root, params string[] names)
    {
        return root.Elements().FirstOrDefault(element =>
                   names.Contains(element.Name.LocalName, StringComparer.OrdinalIgnoreCase))
               ?? root.Descendants().FirstOrDefault(element =>
                   names.Contains(element.Name.LocalName, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Names are tried in the order given, and the first non-blank trimmed value wins; null when
    /// none has text.
    /// </summary>
    private static string? Text(XElement root, params string[] names)
    {
        return names
            .Select(name => Child(root, name)?.Value.Trim())
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Parses only the first non-blank value. If that one does not parse it returns zero without
    /// trying later names, unlike DecimalWithFallback.
    /// </summary>
    private static decimal Decimal(XElement root, params string[] names)
    {
        return decimal.TryParse(
            Text(root, names),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : 0m;
    }

    /// <summary>
    /// Tries each name in turn until one parses, so an unparsable first tag does not hide a later
    /// valid one; zero when none parse.
    /// </summary>
    private static decimal DecimalWithFallback(XElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (decimal.TryParse(
                    Text(root, name),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var value))
            {
                return value;
            }
        }

        return 0m;
    }

    /// <summary>
    /// Zero when the tag is missing or its text is not an invariant integer.
    /// </summary>
    private static int Integer(XElement root, params string[] names)
    {
        return int.TryParse(
            Text(root, names),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Joins ORDERDATE (ddMMyyyy) and ORDERTIME (HHmmss), with the time defaulting to midnight. The
    /// result takes the machine's local offset, and it is null when the date is missing or
    /// malformed.
    /// </summary>
    private static DateTimeOffset? ReadReportDate(XElement root)
    {
        var head = Child(root, "ZREPHEAD") ?? root;
        var date = Text(head, "ORDERDATE");
        var time = Text(head, "ORDERTIME") ?? "000000";
        return DateTimeOffset.TryParseExact(
            date + time,
            "ddMMyyyyHHmmss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// A string without an offset is read as UTC; unparsable text gives null.
    /// </summary>
    private static DateTimeOffset? ParseDate(string value)
    {
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so a sign, spaces or separators give 0.
    /// </summary>
    private static long ParseFiscalNumber(string value)
    {
        return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0L;
    }

    /// <summary>
    /// Two decimals with a comma separator, e.g. 1234.5 becomes "1234,50"; a negative value keeps
    /// its minus sign.
    /// </summary>
    private static string Money(decimal value)
    {
        return value.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    /// <summary>
    /// Turnover is TURNOVER, else SUM, taken as absolute. Type defaults to 0, name to ПДВ and
    /// letter to А, and Sign is true only when SIGN parses as a boolean true.
    /// </summary>
    private static TaxRowForDocument ReadTaxRow(XElement row)
    {
        var turnover = Math.Abs(DecimalWithFallback(row, "TURNOVER", "SUM"));
        var discountedTurnover = Math.Abs(Decimal(row, "TURNOVERDISCOUNT", "TURNOVER_DISCOUNT"));
        // The turnover after discount counts only if its tag exists and is non-zero, or if the
        // turnover is zero.
        var hasTurnoverDiscount = Child(row, "TURNOVERDISCOUNT", "TURNOVER_DISCOUNT") is not null
            && (discountedTurnover != decimal.Zero || turnover == decimal.Zero);
        // When the flag is set, the record's TurnoverDiscount field holds the row's discount:
        // turnover minus the turnover after discount. When it is not set, the field holds zero.
        var discount = hasTurnoverDiscount
            ? turnover - discountedTurnover
            : 0m;
        return new TaxRowForDocument(
            row,
            Integer(row, "TYPE"),
            Text(row, "NAME") ?? "ПДВ",
            Text(row, "LETTER") ?? "А",
            Decimal(row, "PRC", "PERCENT"),
            bool.TryParse(Text(row, "SIGN"), out var sign) && sign,
            turnover,
            hasTurnoverDiscount,
            discount);
    }

    /// <summary>
    /// Longer text is cut to width. Odd padding puts the extra space on the right, e.g. 16
    /// characters in 53 get 18 spaces left and 19 right.
    /// </summary>
    private static string Center(string value, int width)
    {
        if (value.Length >= width)
        {
            return value[..width];
        }

        var left = (width - value.Length) / 2;
        return new string(' ', left) + value + new string(' ', width - value.Length - left);
    }

    private static void Add(List<string> lines, string line)
    {
        lines.Add(line);
    }

    /// <summary>
    /// Puts the label on the left and the value right-aligned. A value too long keeps its last
    /// width characters, and the label is cut to leave at least one space before the value, e.g. a
    /// 7-character amount at width 53 leaves at most 45 label characters.
    /// </summary>
    private static void AddPair(List<string> lines, string label, string value, int width)
    {
        label = label.Trim();
        value = value.Trim();
        if (value.Length >= width)
        {
            value = value[^width..];
        }

        var left = label.Length + value.Length >= width
            ? label[..Math.Max(0, width - value.Length - 1)]
            : label;
        lines.Add(left + new string(' ', width - left.Length - value.Length) + value);
    }

    /// <summary>
    /// Identity fields are fixed at creation, and the four amounts grow as BuildSummary adds each
    /// matching row.
    /// </summary>
    private sealed class TaxAccumulator(
        int type,
        string name,
        string letter,
        decimal percent,
        bool sign)
    {
        public int Type { get; } = type;
        public string Name { get; } = name;
        public string Letter { get; } = letter;
        public decimal Percent { get; } = percent;
        public bool Sign { get; } = sign;
        public decimal Turnover { get; set; }
        public decimal TurnoverDiscount { get; set; }
        public decimal SourceSum { get; set; }
        public decimal Sum { get; set; }
    }

    /// <summary>
    /// Keeps the source element so BuildSummary can read SOURCESUM and SUM from the original row
    /// after parsing.
    /// </summary>
    private sealed record TaxRowForDocument(
        XElement Element,
        int Type,
        string Name,
        string Letter,
        decimal Percent,
        bool Sign,
        decimal Turnover,
        bool HasTurnoverDiscount,
        decimal TurnoverDiscount);
}
