/*
 * Turns a fiscal Z-report or X-report into a fixed-width, plain-text receipt, with Ukrainian
 * labels and money written with a decimal comma. A Z-report arrives as raw XML bytes; if the bytes
 * are not a readable ZREP document, they are handed to FiscalCheckFormatter instead. An X-report
 * arrives as JSON totals and registrar state, and RenderX first rebuilds it as a ZREP element tree
 * with the same element names. Both kinds then go through RenderReport, so they share one layout.
 * Element and property lookups ignore case and accept alternative names, and missing or
 * unparseable values become zero or a placeholder text.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace Brilelor.Windows.Infrastructure;

public static class FiscalZReportFormatter
{
    /// <summary>
    /// Default width, and the value ResolveWidth falls back to when the requested width is null or
    /// out of range.
    /// </summary>
    public const int LineWidth = 57;
    public const int MinLineWidth = 16;
    public const int MaxLineWidth = 128;

    public static string Render(
        byte[] xml,
        string? fiscalNumber = null,
        DateTimeOffset? shiftOpenedAt = null,
        decimal openingCashBalance = 0m,
        FiscalReportLastReceipt? lastReceipt = null,
        int width = LineWidth)
    {
        // The width is checked before parsing, so a bad width throws even when the XML would have
        // gone to the fallback formatter.
        ValidateWidth(width);
        // False when the bytes are not well-formed XML, carry a DTD, or have a root other than
        // ZREP.
        if (!TryReadReport(xml, out XElement? root))
        {
            return FiscalCheckFormatter.Render(xml, fiscalNumber, width, fallbackTitle: "Z-ЗВІТ");
        }

        // The current Ukrainian time is used only when the report head has no parseable
        // ORDERDATE/ORDERTIME and no TIMESTAMP/DATETIME.
        return RenderReport(root!, fiscalNumber, shiftOpenedAt, DpsFiscalProtocol.UkrainianNow(), "Z-ЗВІТ", showFiscalReportNumber: true, footerTitle: "ФІСКАЛЬНИЙ ЧЕК", openingCashBalance: openingCashBalance, lastReceipt: lastReceipt, width: width);
    }

    /// <summary>
    /// Never throws, unlike ValidateWidth; for example, null gives 57, 200 gives 57, and 16 gives
    /// 16.
    /// </summary>
    public static int ResolveWidth(long? requested) =>
        requested is >= MinLineWidth and <= MaxLineWidth ? (int)requested.Value : LineWidth;

    public static decimal? CalculateClosingCashBalance(byte[] xml, decimal openingCashBalance)
    {
        // Null here means the report could not be read, which is different from a computed balance
        // of zero.
        if (!TryReadReport(xml, out XElement? root))
        {
            return null;
        }

        return ClosingCashBalance(root!, openingCashBalance);
    }

    /// <summary>
    /// No report number is printed and the footer says СЛУЖБОВИЙ ЧЕК; otherwise the layout matches
    /// the Z-report exactly.
    /// </summary>
    public static string RenderX(
        JsonNode totals,
        FiscalRegistrarRecord registrar,
        JsonNode state,
        DateTimeOffset generatedAt,
        decimal openingCashBalance = 0m,
        DateTimeOffset? shiftOpenedAt = null,
        FiscalReportLastReceipt? lastReceipt = null,
        (decimal Input, decimal Output)? serviceTotals = null,
        int width = LineWidth)
    {
        ValidateWidth(width);
        // The totals may keep their figures under a "Totals" object or at the top level; if there
        // is no such object, the root itself is used.
        JsonNode section = FindJson(totals, "Totals") ?? totals;
        JsonNode? realization = FindJson(section, "Real");
        JsonNode? returning = FindJson(section, "Ret");
        JsonNode? cash = FindJson(section, "Cash");
        // ORDERDATE and ORDERTIME hold Ukrainian wall-clock time, and RenderReport reads the
        // printed report time back from them rather than from generatedAt.
        DateTimeOffset reportTime = DpsFiscalProtocol.ToUkrainianTime(generatedAt);
        // FirstJsonValue yields an empty string when no name has a value; FirstValue later treats
        // an empty element as absent, so "НЕМАЄ ІНФОРМАЦІЇ" is printed unless lastReceipt is
        // given.
        var head = new XElement("ZREPHEAD",
            new XElement("ORGNM", registrar.OrganizationName),
            new XElement("POINTNM", registrar.PointName),
            new XElement("POINTADDR", registrar.PointAddress),
            new XElement("CASHIER", registrar.CashierName),
            new XElement("ORDERDATE", reportTime.ToString("ddMMyyyy", CultureInfo.InvariantCulture)),
            new XElement("ORDERTIME", reportTime.ToString("HHmmss", CultureInfo.InvariantCulture)),
            new XElement("CASHREGISTERNUM", registrar.FiscalNumber),
            new XElement("TIN", registrar.Tin),
            new XElement("IPN", registrar.Ipn ?? string.Empty),
            new XElement("OFFLINE", registrar.ManualOffline ? "true" : "false"),
            new XElement("LASTFISCALNUM", FirstJsonValue(state, "LastFiscalNum", "LastReceiptFiscalNumber") ?? string.Empty),
            new XElement("LASTFISCALRECEIPTCREATEAT", FirstJsonValue(state, "LastFiscalReceiptCreateAt", "LastReceiptCreateAt") ?? string.Empty));
        // The shift-open time comes from the explicit argument first, then the state, then the
        // totals; an unparseable value counts as missing, and the next source is tried.
        DateTimeOffset? openedAt = shiftOpenedAt
            ?? ReadJsonDateTime(state, "Opened", "OpenedAt", "OpenDate", "ShiftOpenedAt", "ShiftOpenDate")
            ?? ReadJsonDateTime(totals, "Opened", "OpenedAt", "OpenDate", "ShiftOpenedAt", "ShiftOpenDate");
        // Explicit service totals win over JSON values; invariant formatting keeps a decimal
        // point, so ReadMoney can parse the value back.
        string serviceInput = serviceTotals?.Input.ToString(CultureInfo.InvariantCulture)
            ?? FirstJsonValue(section, "ServiceInput", "SERVICEINPUT") ?? "0";
        string serviceOutput = serviceTotals?.Output.ToString(CultureInfo.InvariantCulture)
            ?? FirstJsonValue(section, "ServiceOutput", "SERVICEOUTPUT") ?? "0";
        XElement root = new("ZREP",
            head,
            ReadJsonSummary("ZREPREALIZ", realization),
            ReadJsonSummary("ZREPRETURN", returning),
            new XElement("ZREPCASH",
                new XElement("SUM", JsonText(cash, "Sum") ?? "0"),
                new XElement("ORDERSCNT", JsonText(cash, "OrdersCount") ?? "0")),
            new XElement("ZREPBODY",
                new XElement("SERVICEINPUT", serviceInput),
                new XElement("SERVICEOUTPUT", serviceOutput)));
        // Written only when known; RenderReport receives openedAt directly anyway, so this element
        // matters only to readers of the XML tree.
        if (openedAt.HasValue)
        {
            root.Add(new XElement("Opened", openedAt.Value.ToString("O", CultureInfo.InvariantCulture)));
        }

        return RenderReport(root, registrar.FiscalNumber, openedAt, generatedAt, "X-ЗВІТ", showFiscalReportNumber: false, footerTitle: "СЛУЖБОВИЙ ЧЕК", openingCashBalance: openingCashBalance, lastReceipt: lastReceipt, width: width);
    }

    private static void ValidateWidth(int width)
    {
        // Both bounds are inclusive: 16 and 128 pass, 15 and 129 throw.
        if (width is < MinLineWidth or > MaxLineWidth)
        {
            throw new ArgumentOutOfRangeException(nameof(width), $"Report width must be between {MinLineWidth} and {MaxLineWidth}.");
        }
    }

    /// <summary>
    /// A null summary still gives SUM and ORDERSCNT of "0", empty PAYFORMS and TAXES, and RNDSUM
    /// "0", so RenderReport always finds the section.
    /// </summary>
    private static XElement ReadJsonSummary(string name, JsonNode? summary)
    {
        var element = new XElement(name,
            new XElement("SUM", JsonText(summary, "Sum") ?? "0"),
            new XElement("ORDERSCNT", JsonText(summary, "OrdersCount") ?? "0"));
        var payForms = new XElement("PAYFORMS");
        foreach (JsonNode row in JsonRows(summary, "PayForm", "PayForms"))
        {
            string? rawCode = JsonText(row, "PayFormCode", "Code");
            // A missing or non-integer code becomes -1 for NormalizeName, but PAYFORMCD keeps the
            // raw text, and ReadPayments parses it again.
            int code = int.TryParse(rawCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : -1;
            string payFormName = FirstJsonValue(row, "PayFormName", "Name") ?? "Інша форма оплати";
            payForms.Add(new XElement("ROW",
                new XElement("PAYFORMCD", rawCode ?? string.Empty),
                new XElement("PAYFORMNM", FiscalPaymentForms.NormalizeName(code, payFormName)),
                new XElement("SUM", JsonText(row, "Sum") ?? "0")));
        }
        element.Add(payForms);
        var taxes = new XElement("TAXES");
        foreach (JsonNode tax in JsonRows(summary, "Tax", "Taxes"))
        {
            taxes.Add(new XElement("ROW",
                new XElement("TYPE", JsonText(tax, "Type") ?? "0"),
                new XElement("NAME", FirstJsonValue(tax, "Name") ?? string.Empty),
                new XElement("LETTER", FirstJsonValue(tax, "Letter") ?? string.Empty),
                new XElement("PRC", JsonText(tax, "Prc", "Rate") ?? "0"),
                new XElement("SIGN", JsonText(tax, "Sign") ?? "false"),
                new XElement("TURNOVER", JsonText(tax, "Turnover") ?? "0"),
                new XElement("SUM", JsonText(tax, "Sum") ?? "0")));
        }
        element.Add(taxes);
        // Names are tried in order, and the first one present wins even if its value is blank,
        // because JsonText does not skip blanks.
        element.Add(new XElement("RNDSUM", JsonText(summary, "Rounding", "RoundSum", "RndSum") ?? "0"));
        string? noRound = JsonText(summary, "NoRndSum", "NoRoundSum");
        // NORNDSUM is added only when the JSON has it, so NoRoundTotal can fall back to total plus
        // rounding.
        if (noRound is not null)
        {
            element.Add(new XElement("NORNDSUM", noRound));
        }

        return element;
    }

    private static IEnumerable<JsonNode> JsonRows(JsonNode? node, params string[] names)
    {
        // Takes the first name whose value is an array; a name present with a non-array value is
        // skipped, and no match gives an empty sequence.
        JsonArray? array = names.Select(name => FindJson(node, name)).FirstOrDefault(value => value is JsonArray) as JsonArray;
        // Null array entries are dropped, so the callers' row lookups only see real nodes.
        return array?.Where(row => row is not null).Select(row => row!) ?? [];
    }

    /// <summary>
    /// Unlike JsonText, this skips blank values and tries the next name.
    /// </summary>
    private static string? FirstJsonValue(JsonNode? node, params string[] names)
    {
        // Names are tried in argument order, and a whitespace-only value is skipped but a
        // non-blank value is returned untrimmed.
        foreach (string name in names)
        {
            string? value = JsonText(node, name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    private static string? JsonText(JsonNode? node, params string[] names) =>
        names.Select(name => FindJson(node, name)).FirstOrDefault(value => value is not null)?.ToString();

    private static DateTimeOffset? ReadJsonDateTime(JsonNode? node, params string[] names)
    {
        string? value = FirstJsonValue(node, names);
        // A value without an offset gets the machine's local offset because of AssumeLocal.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset parsed)
            ? parsed
            : null;
    }

    private static JsonNode? FindJson(JsonNode? node, string name)
    {
        // Arrays, plain values and null have no properties, so every lookup into them gives null.
        if (node is not JsonObject obj)
        {
            return null;
        }

        // The first key that matches ignoring case wins, in property order; an absent key gives
        // null through the default pair.
        return obj.FirstOrDefault(property => property.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    private static string RenderReport(XElement root, string? fiscalNumber, DateTimeOffset? shiftOpenedAt, DateTimeOffset generatedAt, string reportTitle, bool showFiscalReportNumber, string footerTitle, decimal openingCashBalance, FiscalReportLastReceipt? lastReceipt, int width)
    {
        XElement? head = Child(root, "ZREPHEAD");
        XElement? realization = Child(root, "ZREPREALIZ");
        XElement? returning = Child(root, "ZREPRETURN");
        // A fiscal number in the report head takes precedence over the caller's fiscalNumber.
        string? reportFiscalNumber = FirstValue(head, "ORDERTAXNUM", "NUMFISCAL", "REPORTTAXNUMBER") ?? fiscalNumber;
        DateTimeOffset reportAt = ReadReportDate(head) ?? generatedAt;
        DateTimeOffset? openedAt = shiftOpenedAt ?? ReadDateTime(root, "OPENED", "SHIFTOPENAT", "SHIFTOPENEDAT");
        // A missing or unparseable OFFLINE value counts as online; only a value bool.TryParse
        // reads as true prints ОФЛАЙН.
        bool online = !ReadBoolean(head, "OFFLINE");
        decimal total = ReadMoney(realization, "SUM"), returnTotal = ReadMoney(returning, "SUM");
        // Only realization taxes are summed, for the "СУМА БЕЗ ПДВ" line; for example, SUM 120
        // with tax rows 15 and 5 prints 100,00.
        decimal tax = SumRows(realization, "TAXES", "SUM");
        decimal round = ReadMoney(realization, "RNDSUM", "ROUNDSUM", "ROUNDING"), returnRound = ReadMoney(returning, "RNDSUM", "ROUNDSUM", "ROUNDING");
        decimal cash = CashPayments(realization), returnCash = CashPayments(returning);
        var (serviceIn, serviceOut) = ServiceTotals(root);
        // Computed from root with the same formula that CalculateClosingCashBalance uses, so the
        // printed closing balance matches what that method returns.
        decimal closingBalance = ClosingCashBalance(root, openingCashBalance);
        // A supplied lastReceipt overrides the head for the time, which is converted to Ukrainian
        // time; its number falls back to the head only when it is null.
        string? lastReceiptAt = lastReceipt is null
            ? FirstValue(head, "LASTFISCALRECEIPTCREATEAT", "LASTRECEIPTCREATEAT")
            : DpsFiscalProtocol.ToUkrainianTime(lastReceipt.CreatedAt).ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        string? lastReceiptNumber = lastReceipt?.FiscalNumber ?? FirstValue(head, "LASTFISCALRECEIPTNUMBER", "LASTFISCALNUM");
        var lines = new List<string>();
        AppendDivider(lines, width);
        AppendCentered(lines, FirstValue(head, "ORGNM", "ORGNAME"), width);
        AppendCentered(lines, FirstValue(head, "POINTNM", "POINTNAME"), width);
        AppendCentered(lines, FirstValue(head, "POINTADDR", "ADDR"), width);
        AppendCentered(lines, JoinLabel("Касир: ", FirstValue(head, "CASHIER", "CASHIERNAME")), width);
        AppendDivider(lines, width);
        // Only the Z-report shows its fiscal number, with "—" when no number is known.
        AppendCentered(lines, showFiscalReportNumber
            ? $"{reportTitle} № {reportFiscalNumber ?? "—"} {(online ? "ОНЛАЙН" : "ОФЛАЙН")}"
            : $"{reportTitle} {(online ? "ОНЛАЙН" : "ОФЛАЙН")}", width);
        AppendCentered(lines, $"ЗА {reportAt:dd-MM-yyyy}", width);
        AppendPair(lines, "ЗАПИС ЗРОБЛЕНО", reportAt.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture), width);
        AppendPair(lines, "ОСТАННІЙ ФІСКАЛЬН. ЧЕК", lastReceiptAt ?? "НЕМАЄ ІНФОРМАЦІЇ", width);
        AppendPair(lines, "НОМЕР ОСТАНЬОГО ФІСКАЛЬН. ЧЕКА", lastReceiptNumber ?? "НЕМАЄ ІНФОРМАЦІЇ", width);
        // Shift-open time is printed in Ukrainian time, as the other times of the report.
        AppendPair(lines, "ЗМІНА ВІДКРИТА", openedAt.HasValue ? DpsFiscalProtocol.ToUkrainianTime(openedAt.Value).ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) : "НЕМАЄ ІНФОРМАЦІЇ", width);
        AppendDivider(lines, width);
        AppendCentered(lines, "РЕАЛІЗАЦІЯ", width);
        AppendCentered(lines, SectionDivider(width), width);
        AppendPair(lines, "СУМА БЕЗ ПДВ", FormatMoney(total - tax), width);
        AppendCentered(lines, SectionDivider(width), width);
        AppendPair(lines, "ЗАГАЛЬНИЙ ОБОРОТ", FormatMoney(total), width);
        AppendPair(lines, "ЗАОКРУГЛЕННЯ", FormatMoney(round), width);
        AppendPair(lines, "ОБОРОТ БЕЗ ЗАОКРУГЛЕННЯ", FormatMoney(NoRoundTotal(realization, total, round)), width);
        AppendCentered(lines, SectionDivider(width), width);
        AppendCentered(lines, "ОДЕРЖАНО ВІД КЛІЄНТІВ ЗА ФОРМАМИ ОПЛАТИ", width);
        AppendPaymentRows(lines, realization, width);
        AppendCentered(lines, "ЗАГАЛЬНИЙ ПІДСУМОК РОЗРАХ. ОПЕРАЦІЙ", width);
        // The grand total is the sum of the payment rows, or the section SUM when there are no
        // rows.
        AppendPair(lines, string.Empty, FormatMoney(PaymentTotal(realization, total)), width);
        AppendPair(lines, "КІЛЬКІСТЬ ЧЕКІВ", ReadCount(realization).ToString(CultureInfo.InvariantCulture), width);
        AppendDivider(lines, width);
        AppendCentered(lines, "ПОВЕРНЕННЯ", width);
        AppendCentered(lines, SectionDivider(width), width);
        AppendPair(lines, "ЗАГАЛЬНИЙ ОБОРОТ", FormatMoney(returnTotal), width);
        AppendPair(lines, "ЗАОКРУГЛЕННЯ", FormatMoney(returnRound), width);
        AppendPair(lines, "ОБОРОТ БЕЗ ЗАОКРУГЛЕННЯ", FormatMoney(NoRoundTotal(returning, returnTotal, returnRound)), width);
        AppendCentered(lines, SectionDivider(width), width);
        AppendCentered(lines, "ВИДАНО КЛІЄНТАМ ЗА ФОРМАМИ ОПЛАТИ", width);
        AppendPaymentRows(lines, returning, width);
        AppendCentered(lines, "ЗАГАЛЬНИЙ ПІДСУМОК РОЗРАХ. ОПЕРАЦІЙ", width);
        AppendPair(lines, string.Empty, FormatMoney(PaymentTotal(returning, returnTotal)), width);
        AppendPair(lines, "КІЛЬКІСТЬ ЧЕКІВ", ReadCount(returning).ToString(CultureInfo.InvariantCulture), width);
        AppendDivider(lines, width);
        AppendCentered(lines, "ГОТІВКОВІ КОШТИ В КАСІ", width);
        AppendPair(lines, "ПОЧАТКОВИЙ ЗАЛИШОК", FormatMoney(openingCashBalance), width);
        // Only payment-form code 0 counts as cash in this block and in ВИРУЧКА.
        AppendPair(lines, "ПРОДАЖ", FormatMoney(cash), width);
        AppendPair(lines, "ПОВЕРНЕННЯ", FormatMoney(returnCash), width);
        AppendPair(lines, "СЛУЖБОВЕ ВНЕСЕННЯ", FormatMoney(serviceIn), width);
        AppendPair(lines, "СЛУЖБОВЕ ВИЛУЧЕННЯ", FormatMoney(serviceOut), width);
        AppendPair(lines, "КІНЦЕВИЙ ЗАЛИШОК", FormatMoney(closingBalance), width);
        AppendDivider(lines, width);
        AppendCentered(lines, "ВИРУЧКА", width);
        // Cash takings are cash sales minus cash returns, without the opening balance or service
        // movements.
        AppendPair(lines, "ГОТІВКА", FormatMoney(cash - returnCash), width);
        AppendDivider(lines, width);
        // The registrar number is taken from the head only; the fiscalNumber argument is not used
        // here.
        AppendPair(lines, "ФН ПРРО " + (FirstValue(head, "CASHREGISTERNUM", "REGISTRARNUMFISCAL") ?? "—"), string.Empty, width);
        AppendPair(lines, "ЄДРПОУ " + (FirstValue(head, "TIN") ?? "—"), string.Empty, width);
        AppendPair(lines, "ПН " + (FirstValue(head, "IPN") ?? string.Empty), string.Empty, width);
        AppendDivider(lines, width);
        AppendCentered(lines, "BrileLor", width);
        AppendCentered(lines, footerTitle, width);
        // Lines are joined with the platform newline, and there is no trailing newline.
        return string.Join(Environment.NewLine, lines);
    }

    private static void AppendPaymentRows(List<string> lines, XElement? section, int width)
    {
        var paymentRows = ReadPayments(section).ToList();

        // With no payment rows, one ГОТІВКА line of 0,00 is printed so the block is never empty.
        if (paymentRows.Count == 0)
        {
            AppendPair(lines, "ГОТІВКА", FormatMoney(0), width);
            return;
        }

        foreach (var (_, name, sum) in paymentRows)
        {
            AppendPair(lines, name, FormatMoney(sum), width);
        }
    }

    private static IEnumerable<(int Code, string Name, decimal Sum)> ReadPayments(XElement? section)
    {
        // PAYFORMS or PAYFORM is accepted as the container, and only its ROW children are read, in
        // document order.
        XElement? payForms = Child(section, "PAYFORMS", "PAYFORM");
        if (payForms is null)
        {
            yield break;
        }

        foreach (XElement payForm in payForms.Elements().Where(element => element.Name.LocalName.Equals("ROW", StringComparison.OrdinalIgnoreCase)))
        {
            string? rawCode = FirstValue(payForm, "PAYFORMCD", "CODE");
            // As in ReadJsonSummary, a bad or missing code becomes -1, so such rows never count as
            // cash.
            int code = int.TryParse(rawCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : -1;
            yield return (code, FiscalPaymentForms.NormalizeName(code, FirstValue(payForm, "PAYFORMNM", "PAYFORMNAME")), ReadMoney(payForm, "SUM"));
        }
    }

    /// <summary>
    /// Rows with code 0 are summed; for example, code 0 for 50 and code 1 for 70 give 50.
    /// </summary>
    private static decimal CashPayments(XElement? section) =>
        ReadPayments(section).Where(payment => payment.Code == 0).Sum(payment => payment.Sum);

    /// <summary>
    /// Without NORNDSUM the value is derived; for example, a total of 99.98 with rounding 0.02
    /// gives 100,00.
    /// </summary>
    private static decimal NoRoundTotal(XElement? section, decimal total, decimal round) =>
        FirstValue(section, "NORNDSUM", "NOROUNDSUM") is null ? total + round : ReadMoney(section, "NORNDSUM", "NOROUNDSUM");

    private static (decimal Input, decimal Output) ServiceTotals(XElement root)
    {
        XElement? body = Child(root, "ZREPBODY");
        return (ReadMoney(body, "SERVICEINPUT"),
            ReadMoney(body, "SERVICEOUTPUT"));
    }

    /// <summary>
    /// For example, opening 100 + cash 500 − cash returns 50 + service in 200 − service out 300
    /// gives 450.
    /// </summary>
    private static decimal ClosingCashBalance(XElement root, decimal openingCashBalance)
    {
        var service = ServiceTotals(root);
        decimal cash = CashPayments(Child(root, "ZREPREALIZ"));
        decimal returnCash = CashPayments(Child(root, "ZREPRETURN"));

        return openingCashBalance + cash - returnCash + service.Input - service.Output;
    }

    private static decimal PaymentTotal(XElement? section, decimal fallback)
    {
        var payments = ReadPayments(section).ToList();
        // With no rows, the fallback is returned; with rows, their sum replaces the section SUM
        // even if the two differ.
        return payments.Count == 0 ? fallback : payments.Sum(payment => payment.Sum);
    }

    private static decimal SumRows(XElement? section, string subsectionName, string valueName)
    {
        XElement? subsection = Child(section, subsectionName);
        // A missing subsection gives zero, and rows whose value is missing or unparseable add
        // zero.
        return subsection?.Elements()
            .Where(element => element.Name.LocalName.Equals("ROW", StringComparison.OrdinalIgnoreCase))
            .Sum(row => ReadMoney(row, valueName)) ?? decimal.Zero;
    }

    private static int ReadCount(XElement? element)
    {
        string? value = FirstValue(element, "ORDERSCNT", "ORDERSCOUNT");
        // A missing or non-integer count prints as 0.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ? count : 0;
    }

    private static decimal ReadMoney(XElement? element, params string[] names)
    {
        string? value = FirstValue(element, names);
        // Invariant culture with NumberStyles.Number expects a decimal point; anything missing or
        // unparseable becomes zero instead of failing.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed)
            ? parsed
            : decimal.Zero;
    }

    private static string? FirstValue(XElement? element, params string[] names)
    {
        foreach (string name in names)
        {
            // Values are trimmed and blank ones skipped, and names are tried in argument order, so
            // an earlier name wins even if it appears later in the document.
            string? value = Child(element, name)?.Value.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    private static XElement? Child(XElement? parent, params string[] names)
    {
        if (parent is null)
        {
            return null;
        }

        // With several names, this returns the first child in document order that matches any of
        // them, and the namespace is ignored.
        return parent.Elements().FirstOrDefault(element =>
            names.Any(name => element.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool ReadBoolean(XElement? element, params string[] names) =>
        bool.TryParse(FirstValue(element, names), out bool value) && value;

    private static DateTimeOffset? ReadDateTime(XElement? element, params string[] names)
    {
        string? value = FirstValue(element, names);
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset parsed)
            ? parsed
            : null;
    }

    private static DateTimeOffset? ReadReportDate(XElement? head)
    {
        string? date = FirstValue(head, "ORDERDATE");
        // The date and time are joined into one ddMMyyyyHHmmss string; a missing time means
        // midnight, and a missing date makes the exact parse fail, so TIMESTAMP or DATETIME is
        // tried instead.
        string? time = FirstValue(head, "ORDERTIME") ?? "000000";

        return DateTimeOffset.TryParseExact(
                date + time,
                "ddMMyyyyHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out DateTimeOffset parsed)
            ? parsed
            : ReadDateTime(head, "TIMESTAMP", "DATETIME");
    }

    private static bool TryReadReport(byte[] xml, out XElement? root)
    {
        root = null;
        // Only XmlException is caught, so malformed XML or a DTD returns false, while other
        // exceptions reach the caller.
        try
        {
            // Registering the code-pages provider lets the reader decode legacy single-byte
            // encodings that the XML declaration may name.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            using var stream = new MemoryStream(xml);
            // With DTD processing prohibited, a document that contains a DTD throws XmlException
            // here and is treated as unreadable.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };
            using var reader = XmlReader.Create(stream, settings);
            var document = XDocument.Load(reader);
            // The root name is compared ignoring case and namespace, and any other root gives
            // false and the fallback.
            if (document.Root?.Name.LocalName.Equals("ZREP", StringComparison.OrdinalIgnoreCase) != true)
            {
                return false;
            }

            root = document.Root;
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    private static string FormatMoney(decimal value) =>
        value.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

    private static string? JoinLabel(string label, string? value) =>
        string.IsNullOrWhiteSpace(value) ? label.TrimEnd() : label + value;

    private static void AppendDivider(List<string> lines, int width) =>
        lines.Add(string.Join(' ', Enumerable.Repeat("-", (width + 1) / 2)));

    private static string SectionDivider(int width) =>
        Center(" - - - - - - - - - - - - - - - - ", width);

    private static void AppendCentered(List<string> lines, string? value, int width)
    {
        // Blank values add no line at all, so missing header fields leave no empty rows.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        foreach (string line in Wrap(value.Trim(), width))
        {
            lines.Add(Center(line, width));
        }
    }

    /// <summary>
    /// For example, width 57 with "ПРОДАЖ" and "500,00" gives 6 + 45 spaces + 6; an empty label
    /// wraps to no lines, so the value alone is right-aligned.
    /// </summary>
    private static void AppendPair(List<string> lines, string label, string value, int width)
    {
        string[] leftLines = Wrap(label.Trim(), width).ToArray();
        string[] rightLines = Wrap(value.Trim(), width).ToArray();
        int lineCount = Math.Max(leftLines.Length, rightLines.Length);
        var paired = new List<string>(lineCount);
        for (int index = 0; index < lineCount; index++)
        {
            string left = index < leftLines.Length ? leftLines[index] : string.Empty;
            string right = index < rightLines.Length ? rightLines[index] : string.Empty;
            // At least one space is kept, so a row can exceed the width, which triggers the
            // fallback below.
            int spaces = Math.Max(1, width - left.Length - right.Length);
            paired.Add(left + new string(' ', spaces) + right);
        }

        if (paired.All(row => row.Length <= width))
        {
            lines.AddRange(paired);
            return;
        }

        // Fallback: the label lines go first, then each value line right-aligned; for example, at
        // width 16 a 10-character label with an 8-character value needs 19 characters, so it takes
        // two lines.
        lines.AddRange(leftLines);
        lines.AddRange(rightLines.Select(line => line.PadLeft(width)));
    }

    private static string Center(string value, int width)
    {
        if (value.Length >= width)
        {
            return value[..width];
        }

        // Only leading spaces are added, and an odd remainder goes uncounted on the right; for
        // example, "ВИРУЧКА" at width 57 gets 25 leading spaces.
        int left = (width - value.Length) / 2;
        return new string(' ', left) + value;
    }

    private static IEnumerable<string> Wrap(string value, int width)
    {
        while (value.Length > width)
        {
            // The search runs backward from index width, so a space exactly at width still gives a
            // full-width chunk; for example, at width 16 "ЗАГАЛЬНИЙ ПІДСУМОК" splits at index 9.
            int split = value.LastIndexOf(' ', width);
            // Without a usable space (none, or only at index 0), the word is cut hard at width
            // characters.
            if (split < 1)
            {
                split = width;
            }

            yield return value[..split];
            value = value[split..].TrimStart();
        }

        // An empty input yields no lines, which AppendCentered and AppendPair rely on to drop
        // blank parts.
        if (value.Length > 0)
        {
            yield return value;
        }
    }
}
