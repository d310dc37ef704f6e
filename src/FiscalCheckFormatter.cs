/*
 * Turns a fiscal document supplied as XML bytes into fixed-width plain text, returned as one
 * string whose lines are joined with Environment.NewLine. Render parses the bytes and dispatches
 * on the root element. Z reports go to FiscalZReportFormatter, CHECK documents go through
 * RenderCheck, and anything unreadable or unrecognised gets a short placeholder block. RenderCheck
 * appends sections to a local list in print order through shared helpers. Child, FirstValue and
 * Rows do case-insensitive lookups that ignore namespaces, the money helpers parse and format with
 * the invariant culture, and AppendPair, AppendCentered and Wrap fit text into width columns. No
 * state survives between calls.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Brilelor.Windows.Infrastructure;

public static class FiscalCheckFormatter
{
    /// <summary>
    /// Root names are compared ignoring case. fallbackTitle is shown when the document type yields
    /// no title of its own, and printerPlaceholders adds an extra centered line above the closing
    /// caption.
    /// </summary>
    public static string Render(
        byte[] xml,
        string fiscalNumber,
        int width = 53,
        bool printerPlaceholders = true,
        string? fallbackTitle = null)
    {
        if (!TryReadXml(xml, out var root))
            return RenderUnavailable(fiscalNumber, width, printerPlaceholders, fallbackTitle);

        // A Z report is rendered at FiscalZReportFormatter.LineWidth, so width,
        // printerPlaceholders and fallbackTitle do not shape that output.
        if (root.Name.LocalName.Equals("ZREP", StringComparison.OrdinalIgnoreCase))
            return FiscalZReportFormatter.Render(xml, fiscalNumber, null, 0, null, FiscalZReportFormatter.LineWidth);

        if (!root.Name.LocalName.Equals("CHECK", StringComparison.OrdinalIgnoreCase))
            return RenderUnavailable(fiscalNumber, width, printerPlaceholders, fallbackTitle);

        return RenderCheck(root, fiscalNumber, width, printerPlaceholders, fallbackTitle);
    }

    private static string RenderCheck(XElement root, string? receiptFiscalNumber, int width, bool placeholders, string? fallbackTitle)
    {
        // head may be null when CHECKHEAD is absent; every helper accepts null and yields null, so
        // the check still renders with dashes in place of missing values.
        var head = Child(root, "CHECKHEAD");
        // A missing or non-integer DOCTYPE counts as 0, a regular check. Any other value is
        // treated as a service document, which skips body, totals, payments, taxes and comment.
        var docType = ReadInt(head, "DOCTYPE") ?? 0;
        var docSubType = ReadInt(head, "DOCSUBTYPE") ?? 0;
        var isServiceDocument = docType != 0;
        var title = Title(docType, docSubType) ?? fallbackTitle;
        // The caller's number takes precedence; ORDERTAXNUM from the header is used only when the
        // argument is null or whitespace.
        var fiscalId = string.IsNullOrWhiteSpace(receiptFiscalNumber)
            ? FirstValue(head, "ORDERTAXNUM") : receiptFiscalNumber.Trim();
        // bool.TryParse accepts only "true" or "false" in any case, so a value such as "1" shows
        // the online status.
        var status = ReadBoolean(head, "OFFLINE") ? "ОФЛАЙН" : "ОНЛАЙН";
        var lines = new List<string>();
        AppendHeader(lines, head, width);
        var cashier = FirstValue(head, "CASHIER");
        if (cashier is not null) lines.AddRange(Wrap("Касир: " + cashier, width));
        // For example, DOCTYPE 0, fiscal id "123" and no OFFLINE flag give "Чек: №123 ОНЛАЙН",
        // wrapped if longer than width.
        lines.AddRange(Wrap($"{(isServiceDocument ? "Документ" : "Чек")}: №{fiscalId ?? "—"} {status}", width));
        var returnNumber = FirstValue(head, "ORDERRETNUM");
        if (returnNumber is not null) lines.AddRange(Wrap("Повернення за чеком №" + returnNumber, width));
        var stornoNumber = FirstValue(head, "ORDERSTORNUM");
        if (stornoNumber is not null) lines.AddRange(Wrap("Сторно чека №" + stornoNumber, width));

        if (title is not null)
        {
            lines.Add(string.Empty);
            AppendCentered(lines, title, width);
            lines.Add(string.Empty);
        }

        lines.Add(new('_', width));
        if (!isServiceDocument)
        {
            // Materialised because the rows are counted, printed and consulted again for the
            // payment check below.
            var rows = Rows(Child(root, "CHECKBODY")).ToArray();
            if (rows.Length > 0)
            {
                foreach (var row in rows) AppendProduct(lines, row, width);
                lines.Add(new('_', width));
            }

            // Payments, taxes and the comment are gathered separately so the closing rule is added
            // only when at least one of them produced a line.
            var footer = new List<string>();
            AppendTotals(lines, Child(root, "CHECKTOTAL"), ReadSum(root), width);
            // For subtypes 2 and 4 with no product rows, the payment block is dropped when every
            // CHECKPAY row has no PAYFORMCD or has "0". All is also true for an empty or missing
            // CHECKPAY.
            var formalPaymentIsCash = docSubType is 2 or 4 && rows.Length == 0
                && Rows(Child(root, "CHECKPAY")).All(row =>
                {
                    var code = FirstValue(row, "PAYFORMCD");
                    return code is null or "0";
                });
            if (!formalPaymentIsCash)
                AppendPayments(footer, Child(root, "CHECKPAY"), width);
            AppendTaxes(footer, Child(root, "CHECKTAX"), width);
            var comment = FirstValue(head, "COMMENT");
            if (comment is not null)
            {
                footer.Add(string.Empty);
                // Each comment line is trimmed, which also removes a trailing carriage return.
                // Blank lines disappear because Wrap yields nothing for an empty string.
                foreach (var source in comment.Split('\n'))
                    footer.AddRange(Wrap(source.Trim(), width));
            }
            if (footer.Count > 0)
            {
                lines.AddRange(footer);
                lines.Add(new('_', width));
            }
        }

        AppendPair(lines, "ДАТА", FormatDate(head), width);
        var tin = FirstValue(head, "TIN");
        // The label depends only on the trimmed length: exactly 8 characters gives "ЄДРПОУ", any
        // other length gives "ІД".
        if (tin is not null) AppendPair(lines, tin.Length == 8 ? "ЄДРПОУ" : "ІД", tin, width);
        var ipn = FirstValue(head, "IPN");
        if (ipn is not null) AppendPair(lines, "ПН", ipn, width);
        AppendPair(lines, "ФН ПРРО", FirstValue(head, "CASHREGISTERNUM") ?? "—", width);
        lines.Add(new('_', width));
        lines.Add(string.Empty);
        AppendFooter(lines, width, placeholders, isServiceDocument ? "СЛУЖБОВИЙ ДОКУМЕНТ" : "ФІСКАЛЬНИЙ ЧЕК");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The subtype only matters when docType is 0. Subtype 0 and unknown codes return null, so the
    /// caller falls back to fallbackTitle or prints no title block.
    /// </summary>
    private static string? Title(int docType, int subType) => docType switch
    {
        0 => subType switch { 1 => "ПОВЕРНЕННЯ", 2 => "ВНЕСЕННЯ КОШТІВ", 4 => "ВИНЕСЕННЯ КОШТІВ", 5 => "СТОРНО", _ => null },
        100 => "ВІДКРИТТЯ ЗМІНИ",
        101 => "ЗАКРИТТЯ ЗМІНИ",
        102 => "ПОЧАТОК ОФЛАЙН-СЕСІЇ",
        103 => "ЗАВЕРШЕННЯ ОФЛАЙН-СЕСІЇ",
        _ => null,
    };

    /// <summary>
    /// The name falls back to CODE and then to a fixed word. AMOUNT "2.500" prints as "2.5", and a
    /// missing or unparseable AMOUNT prints as "1". The cost, plus LETTERS when present, is
    /// right-aligned on the same line.
    /// </summary>
    private static void AppendProduct(List<string> lines, XElement row, int width)
    {
        lines.AddRange(Wrap(FirstValue(row, "NAME") ?? FirstValue(row, "CODE") ?? "Товар", width));
        var quantity = TryParseDecimal(FirstValue(row, "AMOUNT"), out var amount)
            ? amount.ToString("0.###", CultureInfo.InvariantCulture) : "1";
        var price = FormatMoneyValue(FirstValue(row, "PRICE"));
        var cost = FormatMoneyValue(FirstValue(row, "COST"));
        var code = FirstValue(row, "LETTERS");
        AppendPair(lines, "  " + quantity + " x " + price, code is null ? cost : cost + " " + code, width);
        // Printed only for a nonzero DISCOUNTSUM. DISCOUNTTYPE "1" selects the surcharge label and
        // a "+" prefix; every other value selects the discount label and "-".
        if (TryParseDecimal(FirstValue(row, "DISCOUNTSUM"), out var discount) && discount != 0)
        {
            var isCharge = FirstValue(row, "DISCOUNTTYPE") == "1";
            AppendPair(lines, isCharge ? "  Надбавка" : "  Знижка", (isCharge ? "+" : "-") + FormatMoney(discount), width);
        }
        var uktzed = FirstValue(row, "UKTZED");
        if (uktzed is not null) lines.AddRange(Wrap("  УКТЗЕД: " + uktzed, width));
        foreach (var label in Rows(Child(row, "EXCISELABELS")))
        {
            var text = FirstValue(label, "EXCISELABEL");
            if (text is not null) lines.AddRange(Wrap("  Акцизна марка: " + text, width));
        }
    }

    /// <summary>
    /// sum comes from ReadSum rather than from totals. The pre-rounding amount appears only
    /// together with a nonzero RNDSUM.
    /// </summary>
    private static void AppendTotals(List<string> lines, XElement? totals, decimal sum, int width)
    {
        if (TryParseDecimal(FirstValue(totals, "DISCOUNTSUM"), out var discount) && discount != 0)
            AppendPair(lines, "ЗНИЖКА", FormatMoney(discount), width);
        if (TryParseDecimal(FirstValue(totals, "RNDSUM"), out var rounding) && rounding != 0)
        {
            var beforeRounding = FirstValue(totals, "NORNDSUM");
            if (beforeRounding is not null) AppendPair(lines, "БЕЗ ЗАОКРУГЛЕННЯ", FormatMoneyValue(beforeRounding), width);
            AppendPair(lines, "ЗАОКРУГЛЕННЯ", FormatMoney(rounding), width);
        }
        AppendPair(lines, "СУМА", FormatMoney(sum) + " грн", width);
        var partial = FirstValue(totals, "PARTPAYSUM");
        if (partial is not null) AppendPair(lines, "ЧАСТКОВА ОПЛАТА", FormatMoneyValue(partial) + " грн", width);
        var prepayment = FirstValue(totals, "PARTPAYORDPREPAYNUM");
        if (prepayment is not null) lines.AddRange(Wrap("Передоплата за чеком №" + prepayment, width));
    }

    private static void AppendPayments(List<string> lines, XElement? payments, int width)
    {
        foreach (var payment in Rows(payments))
        {
            // A missing or non-integer PAYFORMCD is passed to NormalizeName as -1.
            var code = ReadInt(payment, "PAYFORMCD") ?? -1;
            var name = FiscalPaymentForms.NormalizeName(code, FirstValue(payment, "PAYFORMNM"));
            AppendPair(lines, name, FormatMoneyValue(FirstValue(payment, "SUM")) + " грн", width);
            var provided = FirstValue(payment, "PROVIDED");
            if (provided is not null) AppendPair(lines, "Отримано", FormatMoneyValue(provided), width);
            var change = FirstValue(payment, "REMAINS");
            if (change is not null) AppendPair(lines, "Решта", FormatMoneyValue(change), width);
            // Each PAYSYS row prints only the card, bank, terminal, transaction and authorisation
            // fields that are present.
            foreach (var acquire in Rows(Child(payment, "PAYSYS")))
            {
                AppendOptionalPair(lines, "  Картка", FirstValue(acquire, "ACQUIREPN"), width);
                AppendOptionalPair(lines, "  Банк", FirstValue(acquire, "ACQUIRENM"), width);
                AppendOptionalPair(lines, "  Термінал", FirstValue(acquire, "DEVICEID"), width);
                AppendOptionalPair(lines, "  Транзакція", FirstValue(acquire, "POSTRANSNUM"), width);
                AppendOptionalPair(lines, "  Код авторизації", FirstValue(acquire, "AUTHCD"), width);
            }
        }
    }

    private static void AppendTaxes(List<string> lines, XElement? taxes, int width)
    {
        foreach (var tax in Rows(taxes))
        {
            // The parts present are joined with single spaces. For example, LETTER "А" and PRC
            // "20" give "А 20.00%". With no parts at all, a generic label is used.
            var label = string.Join(' ', new[]
            {
                FirstValue(tax, "NAME"),
                FirstValue(tax, "LETTER"),
                FirstValue(tax, "PRC") is { } rate ? FormatMoneyValue(rate) + "%" : null,
            }.Where(part => part is not null));
            AppendPair(lines, label.Length == 0 ? "Податок" : label, FormatMoneyValue(FirstValue(tax, "SUM")), width);
        }
    }

    /// <summary>
    /// The three centered lines are skipped individually when missing, leaving two star rules if
    /// all are absent.
    /// </summary>
    private static void AppendHeader(List<string> lines, XElement? head, int width)
    {
        lines.Add(new('*', width));
        AppendCentered(lines, FirstValue(head, "ORGNM"), width);
        AppendCentered(lines, FirstValue(head, "POINTNM"), width);
        AppendCentered(lines, FirstValue(head, "POINTADDR"), width);
        lines.Add(new('*', width));
    }

    private static void AppendFooter(List<string> lines, int width, bool placeholders, string caption)
    {
        if (placeholders)
        {
            AppendCentered(lines, "BrileLor", width);
            lines.Add(string.Empty);
        }
        AppendCentered(lines, caption, width);
    }

    /// <summary>
    /// The closing caption is the fiscal-check one whatever the document was, since its type is
    /// unknown here.
    /// </summary>
    private static string RenderUnavailable(string? fiscalNumber, int width, bool placeholders, string? title)
    {
        var lines = new List<string> { new('*', width) };
        AppendCentered(lines, title ?? "ФІСКАЛЬНИЙ ДОКУМЕНТ", width);
        lines.Add(new('*', width));
        lines.AddRange(Wrap("Документ: №" + (fiscalNumber ?? "—"), width));
        lines.AddRange(Wrap("Друкований вигляд документа недоступний.", width));
        lines.Add(new('_', width));
        lines.Add(string.Empty);
        AppendFooter(lines, width, placeholders, "ФІСКАЛЬНИЙ ЧЕК");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Only direct children named ROW in any case are returned. A null section yields an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<XElement> Rows(XElement? section) =>
        section?.Elements().Where(row => row.Name.LocalName.Equals("ROW", StringComparison.OrdinalIgnoreCase))
        ?? [];

    /// <summary>
    /// CHECKTOTAL/SUM is used when it parses. Otherwise the CHECKPAY row sums are added, counting
    /// unparseable ones as 0; for example, "50.00" and "25.5" give 75.50.
    /// </summary>
    private static decimal ReadSum(XElement root) => TryParseDecimal(FirstValue(Child(root, "CHECKTOTAL"), "SUM"), out var sum)
        ? sum : Rows(Child(root, "CHECKPAY")).Sum(row => TryParseDecimal(FirstValue(row, "SUM"), out var value) ? value : 0m);

    /// <summary>
    /// ORDERDATE in ddMMyyyy form is concatenated with ORDERTIME in HHmmss form, and a missing time
    /// means midnight. If the date is missing or malformed, the whole parse fails and "—" is
    /// returned.
    /// </summary>
    private static string FormatDate(XElement? head)
    {
        var date = FirstValue(head, "ORDERDATE");
        var time = FirstValue(head, "ORDERTIME") ?? "000000";
        return DateTime.TryParseExact((date ?? string.Empty) + time, "ddMMyyyyHHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var value)
            ? value.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) : "—";
    }

    private static int? ReadInt(XElement? element, string name) =>
        int.TryParse(FirstValue(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : null;

    /// <summary>
    /// NumberStyles.Number with the invariant culture allows a sign and a decimal point; a comma is
    /// read as a group separator, not a decimal point.
    /// </summary>
    private static bool TryParseDecimal(string? value, out decimal amount) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);

    /// <summary>
    /// Always exactly two decimals, so 7 becomes "7.00".
    /// </summary>
    private static string FormatMoney(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text that does not parse is printed unchanged, and null becomes "0.00".
    /// </summary>
    private static string FormatMoneyValue(string? value) => TryParseDecimal(value, out var amount)
        ? FormatMoney(amount)
        : value ?? "0.00";

    private static bool ReadBoolean(XElement? element, string name) =>
        bool.TryParse(FirstValue(element, name), out var value) && value;

    /// <summary>
    /// Whitespace-only or empty elements are reported as null, so callers treat them exactly like
    /// missing ones.
    /// </summary>
    private static string? FirstValue(XElement? element, string name)
    {
        var value = Child(element, name)?.Value.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Returns the first direct child whose local name matches in any case, ignoring namespaces.
    /// </summary>
    private static XElement? Child(XElement? parent, string name)
    {
        return parent?.Elements().FirstOrDefault(element => element.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Left padding is half the free space, rounded down: at width 53, a 4-character piece gets 24
    /// spaces.
    /// </summary>
    private static void AppendCentered(List<string> lines, string? value, int width)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        foreach (var part in Wrap(value.Trim(), width))
            lines.Add(new string(' ', Math.Max(0, (width - part.Length) / 2)) + part);
    }

    private static void AppendOptionalPair(List<string> lines, string label, string? value, int width)
    {
        if (value is not null) AppendPair(lines, label, value, width);
    }

    /// <summary>
    /// The value is right-aligned with at least one space of gap: a 4-character label and a
    /// 10-character value at width 53 leave 39 spaces. When they do not fit, the label is wrapped
    /// on its own lines and the value is wrapped and right-aligned below it.
    /// </summary>
    private static void AppendPair(List<string> lines, string label, string value, int width)
    {
        var gap = width - label.Length - value.Length;
        if (gap >= 1)
        {
            lines.Add(label + new string(' ', gap) + value);
            return;
        }
        lines.AddRange(Wrap(label, width));
        foreach (var part in Wrap(value, width))
            lines.Add(part.PadLeft(width));
    }

    /// <summary>
    /// Lazily splits at the last space at or before index width, so a piece is never longer than
    /// width. If no space is found past the first character, the text is hard-cut at width. Pieces
    /// are trimmed, and an empty input yields nothing.
    /// </summary>
    private static IEnumerable<string> Wrap(string value, int width)
    {
        while (value.Length > width)
        {
            var split = value.LastIndexOf(' ', width);
            if (split < 1) split = width;
            yield return value[..split].TrimEnd();
            value = value[split..].TrimStart();
        }
        if (value.Length > 0) yield return value;
    }

    private static bool TryReadXml(byte[] xml, out XElement root)
    {
        root = null!;
        try
        {
            // Registering the code-pages provider lets the reader decode non-Unicode code-page
            // encodings named in the XML declaration.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var stream = new MemoryStream(xml);
            // DTDs are prohibited and no resolver is set, so a document containing a DTD raises
            // XmlException and is reported as unreadable.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            root = XDocument.Load(reader).Root!;
            return root is not null;
        }
        catch (XmlException)
        {
            return false;
        }
    }
}
