/*
 * Builds, reads and edits the tax service's check and Z-report XML, and turns it into console text
 * and frontend JSON. New documents go through BuildDocument, which wraps a section-writing
 * callback in a schema-tagged root and encodes it as windows-1251. Edits parse with TryReadXml,
 * change the XDocument and reserialize through SaveXml, while WithOrderTaxNumber splices raw bytes
 * instead. Most lookups match elements by local name, and Child trims values and maps blanks to
 * null, so missing sections read as null rather than failing. Offline helpers derive control
 * numbers, dotted fiscal numbers and hash sources, and BuildPackage length-prefixes signed
 * documents.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Builds and reads the tax service's fiscal XML documents (checks, Z-reports and
/// offline packages) and adapts them for the console and the frontend.
/// </summary>
public static class DpsFiscalProtocol
{
    public static readonly TimeSpan MaxOfflineSession = TimeSpan.FromHours(36);
    public static readonly TimeSpan OfflineRenewLead = TimeSpan.FromHours(1);
    public static readonly TimeSpan MaxOfflineChain = TimeSpan.FromHours(168);
    /// <summary>
    /// BuildPackage accepts from 1 up to this many documents in one package.
    /// </summary>
    public const int MaxPackageDocuments = 100;
    /// <summary>
    /// BuildPackage applies this 204,800-byte cap both to each single document and to the whole
    /// package, with the 4-byte length prefixes counted.
    /// </summary>
    public const int MaxPackageBytes = 200 * 1024;

    /// <summary>
    /// Created once with exception fallbacks, so SaveXml and BuildDocument throw on any character
    /// windows-1251 cannot encode instead of writing a substitute.
    /// </summary>
    private static readonly Encoding Windows1251 = CreateWindows1251();

    /// <summary>The current time in the Ukrainian time zone.</summary>
    public static DateTimeOffset UkrainianNow() => ToUkrainianTime(DateTimeOffset.UtcNow);

    /// <summary>
    /// Keeps the same instant and only changes the offset to the one the zone has at that instant,
    /// so summer and winter values get different offsets.
    /// </summary>
    public static DateTimeOffset ToUkrainianTime(DateTimeOffset value)
        => TimeZoneInfo.ConvertTime(value, UkrainianTimeZone());

    /// <summary>
    /// Looks the zone up on every call, with no caching. The first id is the Windows zone name;
    /// when the system has no such id the IANA name is tried, and a failure there propagates to the
    /// caller.
    /// </summary>
    private static TimeZoneInfo UkrainianTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("FLE Standard Time");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Europe/Kyiv");
        }
    }

    /// <summary>
    /// Bitwise reflected CRC-32 with the standard 0xEDB88320 polynomial, an all-ones start and a
    /// final complement, one bit at a time with no lookup table. Empty input leaves the start
    /// value, whose complement is 0, so the result is 0.
    /// </summary>
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        var value = 0xffffffffU;
        foreach (var item in data)
        {
            value ^= item;
            for (var bit = 0; bit < 8; bit++)
            {
                // Branch-free step: the mask is all ones when the low bit is 1 and zero otherwise,
                // so the polynomial is XORed in only for odd values.
                var mask = unchecked((uint)-(value & 1));
                value = (value >> 1) ^ (0xedb88320 & mask);
            }
        }

        // The complemented CRC is returned with its four bytes reversed, e.g. a CRC of 0x11223344
        // comes back as 0x44332211, and OfflineControlNumber takes its digits from that reversed
        // value.
        return BinaryPrimitives.ReverseEndianness(~value);
    }

    /// <summary>
    /// Takes the CRC of the UTF-8 source in decimal, keeps its last four digits and strips leading
    /// zeros. For example 3456780912 gives "0912" and then "912"; a tail of "0000" trims to empty
    /// and becomes "1", so the result is never empty.
    /// </summary>
    public static string OfflineControlNumber(string source)
    {
        var value = Crc32(Encoding.UTF8.GetBytes(source)).ToString(CultureInfo.InvariantCulture);
        var tail = value.Length <= 4 ? value : value[^4..];
        tail = tail.TrimStart('0');
        return tail.Length == 0 ? "1" : tail;
    }

    /// <summary>
    /// Joins the three parts with dots in invariant culture, e.g. session 42, local number 7 and
    /// control 912 give "42.7.912"; ToLegacyReceiptJson splits such a three-part number to recover
    /// the session id.
    /// </summary>
    public static string OfflineFiscalNumber(string sessionId, long offlineLocalNumber, string controlNumber)
        => string.Create(CultureInfo.InvariantCulture,
            $"{sessionId}.{offlineLocalNumber}.{controlNumber}");

    /// <summary>
    /// Builds the comma-separated text for an offline document hash. The first six fields are
    /// always present; the sum follows with two decimals only when given, e.g. 12.5 as "12.50", and
    /// the previous hash only when non-empty, so a null sum with a hash makes the hash the seventh
    /// field.
    /// </summary>
    public static string OfflineHashSource(string secret, string orderDate, string orderTime,
        long orderNumber, string registrarFiscalNumber, long registrarLocalNumber,
        decimal? sum, string? previousDocumentHash)
    {
        var parts = new List<string>
        {
            secret, orderDate, orderTime,
            orderNumber.ToString(CultureInfo.InvariantCulture),
            registrarFiscalNumber,
            registrarLocalNumber.ToString(CultureInfo.InvariantCulture)
        };
        if (sum.HasValue)
            parts.Add(Money(sum.Value));
        if (!string.IsNullOrEmpty(previousDocumentHash))
            parts.Add(previousDocumentHash);
        return string.Join(',', parts);
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 digest, always 64 characters long.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Invariant culture keeps the dot as decimal separator and two places are always shown, e.g. 3
    /// becomes "3.00" and 12.5 becomes "12.50".
    /// </summary>
    public static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Three decimals for quantities, e.g. 2 becomes "2.000".
    /// </summary>
    public static string Quantity(decimal value) => value.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses a plain-text error body. The pattern needs the marker text, digits, whitespace and
    /// one non-space token; Singleline lets the description capture every following line. The code
    /// becomes digits and token joined by a space, the description the trimmed rest. A blank body
    /// or no match returns false with both outputs empty.
    /// </summary>
    public static bool TryParseServerError(string body, out string code, out string description)
    {
        code = string.Empty;
        description = string.Empty;
        if (string.IsNullOrWhiteSpace(body))
            return false;

        var match = Regex.Match(body, @"Код помилки:\s*(\d+)\s+(\S+)\r?\n?(.*)", RegexOptions.Singleline);
        if (!match.Success)
            return false;

        code = $"{match.Groups[1].Value} {match.Groups[2].Value}";
        description = match.Groups[3].Value.Trim();
        return true;
    }

    /// <summary>
    /// Finds the first TICKET element at any depth, ignoring namespaces. Fields are read untrimmed
    /// through Read and any missing field stays null, so a ticket holding only an error code still
    /// yields a ticket. Unreadable XML, a rootless document or no TICKET give null.
    /// </summary>
    public static FiscalTicket? TryParseTicket(byte[] body)
    {
        if (!TryReadXml(body, out var document) || document.Root is null)
            return null;

        var ticket = document.Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "TICKET");
        if (ticket is null)
            return null;

        return new FiscalTicket(
            Read(ticket, "UID"),
            Read(ticket, "ORDERTAXNUM"),
            Read(ticket, "ORDERNUM"),
            Read(ticket, "OFFLINESESSIONID"),
            Read(ticket, "OFFLINESEED"),
            Read(ticket, "ERRORCODE"),
            Read(ticket, "ERRORTEXT"));
    }

    /// <summary>Reads the receipt total from CHECKTOTAL/SUM.</summary>
    public static decimal? ReadCheckTotal(byte[] body)
    {
        if (!TryReadXml(body, out var document))
            return null;
        // Only the first CHECKTOTAL anywhere in the document counts, and SUM must be its direct
        // child; a missing element or unparsable text gives null.
        var total = document.Descendants().FirstOrDefault(element => element.Name.LocalName == "CHECKTOTAL");
        var value = total?.Elements().FirstOrDefault(element => element.Name.LocalName == "SUM")?.Value;
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var sum)
            ? sum
            : null;
    }

    /// <summary>
    /// Reads the SUM of a ZREP root's direct ZREPCASH section. A negative sum is treated like a
    /// missing one and gives null, while zero is kept.
    /// </summary>
    public static decimal? ReadZReportCashBalance(byte[] body)
    {
        if (!TryReadXml(body, out var document) || document.Root?.Name.LocalName != "ZREP")
            return null;
        var sum = ParseMoney(Child(Section(document.Root, "ZREPCASH"), "SUM"));
        return sum is >= 0 ? sum : null;
    }

    /// <summary>
    /// Rebuilds Z-report totals from stored signed receipts. Any storno aborts the whole rebuild
    /// with an exception. Receipts typed "sale" feed sales and "refund" feed returns; other types
    /// are skipped. Cash is left null, so BuildZReport then writes no ZREPCASH.
    /// </summary>
    public static ZReportTotals AggregateLocalZTotals(IReadOnlyList<(string Type, byte[] Signed)> receipts)
    {
        if (receipts.Any(item => item.Type == "storno"))
            throw new InvalidDataException("A storno in the shift prevents rebuilding Z-report totals locally.");
        return new ZReportTotals(
            AggregateLocalPay(receipts.Where(item => item.Type == "sale").Select(item => item.Signed).ToArray()),
            AggregateLocalPay(receipts.Where(item => item.Type == "refund").Select(item => item.Signed).ToArray()),
            null);
    }

    /// <summary>
    /// Sums one group of receipts; an empty group gives null, which WriteZPay turns into an absent
    /// section. Each receipt must parse and have a CHECKTOTAL/SUM, and every payment and tax row
    /// needs a numeric code or type, otherwise InvalidDataException stops the whole aggregation.
    /// </summary>
    private static ZPayTotals? AggregateLocalPay(IReadOnlyList<byte[]> receipts)
    {
        if (receipts.Count == 0)
            return null;
        var total = 0m;
        var rounded = 0m;
        // RNDSUM and NORNDSUM are reported only if at least one receipt had RNDSUM; otherwise both
        // stay null even though noRound is still accumulated.
        var roundedAny = false;
        var noRound = 0m;

        var forms = new List<ZPayFormTotals>();
        var taxes = new List<ZTaxTotals>();
        foreach (var body in receipts)
        {
            if (!TryReadXml(body, out var document))
                throw new InvalidDataException("A local receipt cannot be read for Z-report totals.");
            var checkTotal = document.Descendants()
                .FirstOrDefault(element => element.Name.LocalName == "CHECKTOTAL");
            var receiptTotal = ParseMoney(Child(checkTotal, "SUM"));
            if (receiptTotal is null)
                throw new InvalidDataException("A local receipt has no total for Z-report totals.");

            total += receiptTotal.Value;
            var receiptRounded = ParseMoney(Child(checkTotal, "RNDSUM"));
            if (receiptRounded is not null)
            {
                roundedAny = true;
                rounded += receiptRounded.Value;
            }
            // A receipt without NORNDSUM contributes its total plus its rounding. For example
            // totals 100.00 with RNDSUM 0.02 and 50.00 with neither give total 150.00, rounded
            // 0.02 and noRound 150.02.
            noRound += ParseMoney(Child(checkTotal, "NORNDSUM"))
                       ?? receiptTotal.Value + receiptRounded.GetValueOrDefault();

            foreach (var payment in Rows(document, "CHECKPAY"))
            {
                if (!int.TryParse(Child(payment, "PAYFORMCD"), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var code))
                    throw new InvalidDataException("A local payment row has no valid payment code for Z-report totals.");
                var name = Child(payment, "PAYFORMNM") ?? string.Empty;
                var sum = ParseMoney(Child(payment, "SUM"))
                          ?? throw new InvalidDataException("A local payment row has no sum for Z-report totals.");
                // Payment forms merge on the pair of code and name, so one code seen under two
                // names yields two rows.
                var index = forms.FindIndex(form => form.Code == code && form.Name == name);
                if (index < 0)
                    forms.Add(new ZPayFormTotals(code, name, sum));
                else
                    forms[index] = forms[index] with { Sum = forms[index].Sum + sum };
            }

            foreach (var tax in Rows(document, "CHECKTAX"))
            {
                if (!int.TryParse(Child(tax, "TYPE"), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var type))
                    throw new InvalidDataException("A local tax row has no valid type for Z-report totals.");
                var name = Child(tax, "NAME") ?? string.Empty;
                var letter = Child(tax, "LETTER");
                // Missing rate, turnover and sum count as zero, while discount and source sums
                // stay null to record that they were absent.
                var prc = ParseMoney(Child(tax, "PRC")) ?? 0m;
                // Sign is true only for the exact text "true", false for any other text and null
                // when the element is missing; null is part of the merge key.
                var sign = Child(tax, "SIGN") is { } signText ? signText == "true" : (bool?)null;
                var turnover = ParseMoney(Child(tax, "TURNOVER")) ?? 0m;
                var discount = ParseMoney(Child(tax, "TURNOVERDISCOUNT"));
                var source = ParseMoney(Child(tax, "SOURCESUM"));
                var sum = ParseMoney(Child(tax, "SUM")) ?? 0m;
                // Tax rows merge only when type, name, letter, rate and sign all match; any other
                // row is appended, keeping first-seen order.
                var index = taxes.FindIndex(candidate => candidate.Type == type && candidate.Name == name &&
                                                  candidate.Letter == letter && candidate.Prc == prc &&
                                                  candidate.Sign == sign);
                if (index < 0)
                    taxes.Add(new ZTaxTotals(type, name, letter, prc, sign, turnover, discount, source, sum));
                else
                {
                    var existing = taxes[index];
                    taxes[index] = existing with
                    {
                        Turnover = existing.Turnover + turnover,
                        TurnoverDiscount = existing.TurnoverDiscount is not null || discount is not null
                            ? existing.TurnoverDiscount.GetValueOrDefault() + discount.GetValueOrDefault()
                            : null,
                        SourceSum = existing.SourceSum is not null || source is not null
                            ? existing.SourceSum.GetValueOrDefault() + source.GetValueOrDefault()
                            : null,
                        Sum = existing.Sum + sum
                    };
                }
            }
        }

        return new ZPayTotals(
            Sum: total,
            OrdersCount: receipts.Count,
            PayForms: forms.OrderBy(form => form.Code).ToArray(),
            Taxes: taxes,
            RoundSum: roundedAny ? rounded : null,
            NoRoundSum: roundedAny ? noRound : null);
    }

    /// <summary>
    /// Packs signed documents back to back, each as a 4-byte little-endian length followed by its
    /// bytes. Fewer than 1 or more than 100 documents, an empty or oversized document, or a running
    /// total over the cap each raise a 409 FiscalRequestException.
    /// </summary>
    public static byte[] BuildPackage(IReadOnlyList<byte[]> signedDocuments)
    {
        if (signedDocuments.Count == 0 || signedDocuments.Count > MaxPackageDocuments)
            throw new FiscalRequestException(409, "Пакет офлайн-документів має містити від 1 до 100 документів.");

        using var package = new MemoryStream();
        foreach (var document in signedDocuments)
        {
            if (document.Length is <= 0 or > MaxPackageBytes)
                throw new FiscalRequestException(409,
                    "Офлайн-документ перевищує дозволений розмір пакета ДПС.");
            var length = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, document.Length);
            package.Write(length);
            package.Write(document);
            // The check runs after each write and includes the prefixes, so two 102,400-byte
            // documents make 204,808 bytes and fail although each fits alone.
            if (package.Length > MaxPackageBytes)
                throw new FiscalRequestException(409, "Пакет офлайн-документів перевищує 200 КБ.");
        }

        return package.ToArray();
    }

    /// <summary>
    /// Writes a check's sections in a fixed order: head with document type, optional totals,
    /// payments, taxes and products. Each list section is left out when empty, and its rows carry
    /// 1-based ROWNUM attributes.
    /// </summary>
    public static byte[] BuildCheck(FiscalDocumentDraft draft)
        => BuildDocument("CHECK", "check01.xsd", writer =>
        {
            writer.WriteStartElement("CHECKHEAD");
            WriteCommonHead(writer, draft, includeDocType: true);
            writer.WriteEndElement();

            // The totals block opens only when at least one of these five values is set; the
            // prepayment number alone does not open it.
            if (draft.Sum is not null || draft.RoundSum is not null || draft.NoRoundSum is not null ||
                draft.DiscountSum is not null || draft.PartPayType is not null)
            {
                writer.WriteStartElement("CHECKTOTAL");
                WriteOptionalMoney(writer, "SUM", draft.Sum);
                WriteOptionalMoney(writer, "RNDSUM", draft.RoundSum);
                WriteOptionalMoney(writer, "NORNDSUM", draft.NoRoundSum);
                WriteOptionalMoney(writer, "DISCOUNTSUM", draft.DiscountSum);
                // Part-payment sum and percent are written only together with the part-payment
                // type.
                if (draft.PartPayType is not null)
                {
                    writer.WriteElementString("PARTPAYTYPE", draft.PartPayType.Value.ToString(CultureInfo.InvariantCulture));
                    WriteOptionalMoney(writer, "PARTPAYSUM", draft.PartPaySum);
                    WriteOptionalMoney(writer, "PARTPAYPERCENT", draft.PartPayPercent);
                }
                if (!string.IsNullOrWhiteSpace(draft.PrepaymentFiscalNumber))
                    writer.WriteElementString("PARTPAYORDPREPAYNUM", draft.PrepaymentFiscalNumber);
                writer.WriteEndElement();
            }

            if (draft.Payments.Count > 0)
            {
                writer.WriteStartElement("CHECKPAY");
                for (var index = 0; index < draft.Payments.Count; index++)
                {
                    var payment = draft.Payments[index];
                    writer.WriteStartElement("ROW");
                    writer.WriteAttributeString("ROWNUM",
                        (index + 1).ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString("PAYFORMCD", payment.Code.ToString(CultureInfo.InvariantCulture));
                    // The name goes through FiscalPaymentForms.NormalizeName with the code, so the
                    // written name may differ from payment.Name.
                    writer.WriteElementString("PAYFORMNM", FiscalPaymentForms.NormalizeName(payment.Code, payment.Name));
                    writer.WriteElementString("SUM", Money(payment.Sum));
                    if (payment.Provided is not null)
                        writer.WriteElementString("PROVIDED", Money(payment.Provided.Value));
                    if (payment.Remains is not null)
                        writer.WriteElementString("REMAINS", Money(payment.Remains.Value));
                    // A POS transaction number adds a nested PAYSYS list with a single row
                    // numbered 1.
                    if (!string.IsNullOrWhiteSpace(payment.PosTransactionNumber))
                    {
                        writer.WriteStartElement("PAYSYS");
                        writer.WriteStartElement("ROW");
                        writer.WriteAttributeString("ROWNUM", "1");
                        writer.WriteElementString("POSTRANSNUM", payment.PosTransactionNumber);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            if (draft.Taxes.Count > 0)
            {
                writer.WriteStartElement("CHECKTAX");
                for (var index = 0; index < draft.Taxes.Count; index++)
                {
                    var tax = draft.Taxes[index];
                    writer.WriteStartElement("ROW");
                    writer.WriteAttributeString("ROWNUM",
                        (index + 1).ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString("TYPE", tax.Type.ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString("NAME", tax.Name);
                    writer.WriteElementString("LETTER", tax.Letter);
                    writer.WriteElementString("PRC", Money(tax.Rate));
                    // Checks always write SIGN as false and always write SOURCESUM, unlike
                    // Z-report tax rows where both are optional.
                    writer.WriteElementString("SIGN", "false");
                    writer.WriteElementString("TURNOVER", Money(tax.Turnover));
                    WriteOptionalMoney(writer, "TURNOVERDISCOUNT", tax.TurnoverDiscount);
                    writer.WriteElementString("SOURCESUM", Money(tax.SourceSum));
                    writer.WriteElementString("SUM", Money(tax.Sum));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            if (draft.Products.Count > 0)
            {
                writer.WriteStartElement("CHECKBODY");
                for (var index = 0; index < draft.Products.Count; index++)
                {
                    var product = draft.Products[index];
                    writer.WriteStartElement("ROW");
                    writer.WriteAttributeString("ROWNUM",
                        (index + 1).ToString(CultureInfo.InvariantCulture));
                    WriteOptional(writer, "CODE", product.Code);
                    WriteOptional(writer, "BARCODE", product.Barcode);
                    WriteOptional(writer, "UKTZED", product.Uktzed);
                    WriteOptional(writer, "NAME", product.Name);
                    // Quantity is written with three decimals, price and cost with two.
                    writer.WriteElementString("AMOUNT", Quantity(product.Quantity));
                    writer.WriteElementString("PRICE", Money(product.Price));
                    WriteOptional(writer, "LETTERS", product.Letters);
                    writer.WriteElementString("COST", Money(product.Cost));
                    // A discount is written only when the net cost differs from the cost. Type 0
                    // marks a lower net cost and type 1 a higher one; the amount is always
                    // positive, e.g. cost 100.00 and net 90.00 give type 0 and 10.00.
                    if (product.NetCost is { } netCost && netCost != product.Cost)
                    {
                        writer.WriteElementString("DISCOUNTTYPE", netCost < product.Cost ? "0" : "1");
                        writer.WriteElementString("DISCOUNTSUM", Money(Math.Abs(product.Cost - netCost)));
                    }
                    // Excise labels form a nested list numbered from 1 within the product; a null
                    // or empty list writes nothing.
                    if (product.ExciseLabels is { Count: > 0 })
                    {
                        writer.WriteStartElement("EXCISELABELS");
                        for (var labelIndex = 0; labelIndex < product.ExciseLabels.Count; labelIndex++)
                        {
                            writer.WriteStartElement("ROW");
                            writer.WriteAttributeString("ROWNUM",
                                (labelIndex + 1).ToString(CultureInfo.InvariantCulture));
                            writer.WriteElementString("EXCISELABEL", product.ExciseLabels[labelIndex]);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        });

    /// <summary>
    /// Writes a Z-report: head without DOCTYPE, sales and returns sections when their totals exist,
    /// cash when present, and always a body with the service cash-in and cash-out sums, zeros
    /// included.
    /// </summary>
    public static byte[] BuildZReport(FiscalDocumentDraft draft, ZReportTotals totals,
        decimal serviceCashInSum, decimal serviceCashOutSum)
        => BuildDocument("ZREP", "zrep01.xsd", writer =>
        {
            writer.WriteStartElement("ZREPHEAD");
            WriteCommonHead(writer, draft, includeDocType: false);
            writer.WriteEndElement();
            WriteZPay(writer, "ZREPREALIZ", totals.Sales);
            WriteZPay(writer, "ZREPRETURN", totals.Returns);

            if (totals.Cash is not null)
            {
                writer.WriteStartElement("ZREPCASH");
                writer.WriteElementString("SUM", Money(totals.Cash.Sum));
                writer.WriteElementString("ORDERSCNT", totals.Cash.OrdersCount.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }

            writer.WriteStartElement("ZREPBODY");
            writer.WriteElementString("SERVICEINPUT", Money(serviceCashInSum));
            writer.WriteElementString("SERVICEOUTPUT", Money(serviceCashOutSum));
            writer.WriteEndElement();
        });

    /// <summary>
    /// Makes a text listing: every leaf element with a non-blank value becomes "NAME: value" in
    /// document order, using local names. Bytes that do not parse as XML fall back to
    /// DpsFiscalClient.Decode of the raw body.
    /// </summary>
    public static string RenderText(byte[] xml)
    {
        if (!TryReadXml(xml, out var document) || document.Root is null)
            return DpsFiscalClient.Decode(xml);

        var lines = new List<string>();
        foreach (var element in document.Descendants())
        {
            /* The offline seed is never shown in the text. */
            if (element.Name.LocalName == "OFFLINESEED")
                continue;
            // Elements with children are skipped so only leaves print; values are not trimmed and,
            // with whitespace preserved on load, print as stored.
            if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
                lines.Add($"{element.Name.LocalName}: {element.Value}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Converts a check XML into the receipt JSON shape used by the frontend.
    /// </summary>
    public static JsonObject? ToLegacyReceiptJson(byte[] xml)
    {
        // Returns null for unreadable XML or when no CHECKHEAD exists anywhere; CHECKTOTAL is
        // optional, and its absent fields become nulls or the defaults set below.
        if (!TryReadXml(xml, out var document) || document.Root is null)
            return null;
        var check = document.Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "CHECKHEAD");
        if (check is null)
            return null;
        var checkTotal = document.Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "CHECKTOTAL");
        var total = ParseMoney(Child(checkTotal, "SUM"));
        var orderDate = Child(check, "ORDERDATE") ?? string.Empty;
        var orderTime = Child(check, "ORDERTIME") ?? string.Empty;
        // The 8 date digits and 6 time digits are joined into one 14-digit string; any other shape
        // leaves created null, which also drops the order date and the link.
        var created = DateTime.TryParseExact(orderDate + orderTime, "ddMMyyyyHHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedCreated)
            ? parsedCreated
            : default(DateTime?);
        var fiscalNumber = Child(check, "ORDERTAXNUM");
        var offline = Child(check, "OFFLINE") == "true";
        // For an offline check the session id is the first part of a fiscal number shaped
        // session.local.control; any other shape, or an online check, gives null.
        var offlineSessionId = offline
            ? fiscalNumber?.Split('.') is { Length: 3 } offlineParts ? offlineParts[0] : null
            : null;
        // The link needs both a fiscal number and a parsed time; it carries date, time to the
        // minute, the register number and the total, using 0.00 when the total is missing.
        var link = fiscalNumber is null || created is null
            ? null
            : $"https://cabinet.tax.gov.ua/cashregs/check?id={fiscalNumber}&date={created.Value:yyyyMMdd}&time={created.Value:HH:mm}&fn={Child(check, "CASHREGISTERNUM")}&sm={Money(total ?? 0m)}";
        var pays = new JsonArray();
        foreach (var payment in Rows(document, "CHECKPAY"))
        {
            var code = Child(payment, "PAYFORMCD");
            var name = Child(payment, "PAYFORMNM");
            // A non-numeric code is passed to NormalizeName as -1, while the JSON keeps the raw
            // text through JsonInteger.
            int? numericCode = int.TryParse(code, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var paymentCode) ? paymentCode : null;
            var displayName = FiscalPaymentForms.NormalizeName(numericCode ?? -1, name);
            pays.Add(new JsonObject
            {
                ["typeOfPayment"] = JsonInteger(code),
                ["payFormNm"] = displayName,
                ["payFormCd"] = JsonInteger(code),
                ["sum"] = JsonNumber(ParseMoney(Child(payment, "SUM"))),
                ["provided"] = JsonNumber(ParseMoney(Child(payment, "PROVIDED"))),
                ["remains"] = JsonNumber(ParseMoney(Child(payment, "REMAINS"))),
                ["paymentName"] = displayName,
                ["posTransactionNumber"] = Child(payment.Elements()
                    .FirstOrDefault(element => element.Name.LocalName == "PAYSYS")?.Elements()
                    .FirstOrDefault(element => element.Name.LocalName == "ROW"), "POSTRANSNUM")
            });
        }
        var taxes = new JsonArray();
        // Tax ids are 0-based positions from Index(), not the ROWNUM attributes.
        foreach (var (index, tax) in Rows(document, "CHECKTAX").Index())
        {
            taxes.Add(new JsonObject
            {
                ["id"] = index,
                ["taxCode"] = Text(Child(tax, "LETTER")),
                ["taxPrc"] = JsonNumber(ParseMoney(Child(tax, "PRC"))),
                ["taxSum"] = JsonNumber(ParseMoney(Child(tax, "SUM"))),
                ["turnOver"] = JsonNumber(ParseMoney(Child(tax, "TURNOVER"))),
                ["type"] = JsonInteger(Child(tax, "TYPE")),
                ["name"] = Text(Child(tax, "NAME")),
                ["letter"] = Text(Child(tax, "LETTER")),
                ["sign"] = Child(tax, "SIGN") == "true"
            });
        }
        var bodies = new JsonArray();
        foreach (var product in Rows(document, "CHECKBODY"))
        {
            // exciseLabels is null when the product has no EXCISELABELS element and an array,
            // possibly empty, when it has one; rows without a label are skipped.
            var labelsElement = product.Elements().FirstOrDefault(element =>
                element.Name.LocalName == "EXCISELABELS");
            JsonArray? labels = null;
            if (labelsElement is not null)
            {
                labels = new JsonArray();
                foreach (var row in labelsElement.Elements().Where(element => element.Name.LocalName == "ROW"))
                {
                    var label = Child(row, "EXCISELABEL");
                    if (label is not null)
                        labels.Add(label);
                }
            }
            bodies.Add(new JsonObject
            {
                ["code"] = Text(Child(product, "CODE")),
                ["barcode"] = Text(Child(product, "BARCODE")),
                ["uktzed"] = Text(Child(product, "UKTZED")),
                ["name"] = Text(Child(product, "NAME")),
                ["amount"] = JsonNumber(ParseMoney(Child(product, "AMOUNT"))),
                ["price"] = JsonNumber(ParseMoney(Child(product, "PRICE"))),
                ["discount"] = JsonNumber(0m),
                ["cost"] = JsonNumber(ParseMoney(Child(product, "COST"))),
                ["taxCode"] = Text(Child(product, "LETTERS")),
                ["letters"] = Text(Child(product, "LETTERS")),
                ["exciseLabels"] = labels
            });
        }

        // Fields with no counterpart in the check get fixed values: sent true, canceled false, and
        // null shift id, control number and fiscal lines. noRoundSum falls back to the total, and
        // roundSum and discount to 0, when CHECKTOTAL lacks them.
        return new JsonObject
        {
            ["testMode"] = Child(check, "TESTING") == "true",
            ["shiftId"] = null,
            ["ver"] = JsonInteger(Child(check, "VER")),
            ["uid"] = Text(Child(check, "UID")),
            ["tin"] = Text(Child(check, "TIN")),
            ["ipn"] = Text(Child(check, "IPN")),
            ["orgName"] = Text(Child(check, "ORGNM")),
            ["pointName"] = Text(Child(check, "POINTNM")),
            ["pointAddr"] = Text(Child(check, "POINTADDR")),
            ["orderDate"] = created?.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            ["orderRetNum"] = Text(Child(check, "ORDERRETNUM")),
            ["sent"] = true,
            ["canceled"] = false,
            ["offline"] = offline,
            ["oflsid"] = JsonInteger(offlineSessionId),
            ["controlNumber"] = null,
            ["orderNum"] = JsonInteger(Child(check, "ORDERNUM")),
            ["orderTaxNum"] = Text(fiscalNumber),
            ["cashDeskNum"] = JsonInteger(Child(check, "CASHDESKNUM")),
            ["cashRegisterNum"] = JsonInteger(Child(check, "CASHREGISTERNUM")),
            ["revokeLastOnlineDoc"] = false,
            ["cashier"] = Text(Child(check, "CASHIER")),
            ["totalSum"] = JsonNumber(total),
            ["roundSum"] = JsonNumber(ParseMoney(Child(checkTotal, "RNDSUM")) ?? 0m),
            ["noRoundSum"] = JsonNumber(ParseMoney(Child(checkTotal, "NORNDSUM")) ?? total),
            ["discount"] = JsonNumber(ParseMoney(Child(checkTotal, "DISCOUNTSUM")) ?? 0m),
            ["headerFiscalLines"] = null,
            ["footerFiscalLines"] = null,
            ["qrLink"] = Text(link),
            ["docType"] = JsonInteger(Child(check, "DOCTYPE")),
            ["pays"] = pays,
            ["taxes"] = taxes,
            ["excises"] = new JsonArray(),
            ["bodies"] = bodies
        };
    }

    /// <summary>
    /// Builds the frontend Z-report JSON from the signed XML and the console's
    /// transport metadata.
    /// </summary>
    public static JsonObject? ToLegacyZReportJson(byte[] xml, string? dpsShiftId,
        string? zFiscalNumber, DateTimeOffset? openedAt, string? cashierFallback,
        decimal? openingCashBalance = null, FiscalReportLastReceipt? lastReceipt = null)
    {
        // Returns null for unreadable XML or no direct ZREPHEAD; every other section is optional,
        // and Child on a null section yields null, so missing sums become 0 and missing counts
        // null.
        if (!TryReadXml(xml, out var document) || document.Root is null)
            return null;

        var root = document.Root;
        var head = Section(root, "ZREPHEAD");
        if (head is null)
            return null;
        var sales = Section(root, "ZREPREALIZ");
        var returns = Section(root, "ZREPRETURN");
        var cash = Section(root, "ZREPCASH");
        var body = Section(root, "ZREPBODY");
        var realSum = ParseMoney(Child(sales, "SUM")) ?? 0m;
        var returnSum = ParseMoney(Child(returns, "SUM")) ?? 0m;
        // The report time is taken from the head's date and time text as stored; only the shift
        // opening and last receipt times pass through ToUkrainianTime.
        var created = DateTime.TryParseExact(
            (Child(head, "ORDERDATE") ?? string.Empty) + (Child(head, "ORDERTIME") ?? string.Empty),
            "ddMMyyyyHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedCreated)
            ? parsedCreated
            : default(DateTime?);

        // Caller metadata fills what the XML lacks: shift id, Z fiscal number, opening time,
        // cashier fallback, opening balance and last receipt. The closing balance comes from
        // FiscalZReportFormatter.CalculateClosingCashBalance on the same XML, and only when an
        // opening balance is given.
        return new JsonObject
        {
            ["shiftId"] = JsonInteger(dpsShiftId),
            ["pointAddr"] = Text(Child(head, "POINTADDR")),
            ["orgName"] = Text(Child(head, "ORGNM")),
            ["pointName"] = Text(Child(head, "POINTNM")),
            ["cashier"] = Text(Child(head, "CASHIER") ?? cashierFallback),
            ["orderDate"] = created?.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            ["lastFiscalReceiptCreateAt"] = lastReceipt is null
                ? null
                : JsonValue.Create(ToUkrainianTime(lastReceipt.CreatedAt)
                    .ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
            ["shiftOpenAt"] = openedAt is null
                ? null
                : JsonValue.Create(ToUkrainianTime(openedAt.Value)
                    .ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
            ["tin"] = Text(Child(head, "TIN")),
            ["ipn"] = Text(Child(head, "IPN")),
            ["sumReal"] = ZSumJson(sales, false),
            ["sumReturn"] = ZSumJson(returns, true),
            ["sumCash"] = new JsonObject
            {
                ["sum"] = JsonNumber(ParseMoney(Child(cash, "SUM")) ?? 0m),
                ["commission"] = JsonNumber(0m),
                ["ordersCount"] = JsonInteger(Child(cash, "ORDERSCNT"))
            },
            ["pay"] = new JsonObject
            {
                ["sumReal"] = JsonNumber(realSum),
                ["realiz"] = ZPayRowsJson(sales, false),
                ["sumRet"] = JsonNumber(returnSum),
                ["return"] = ZPayRowsJson(returns, true)
            },
            ["orderCount"] = JsonInteger(Child(sales, "ORDERSCNT")),
            ["orderExpCount"] = 0,
            ["lastReceiptNumber"] = JsonInteger(lastReceipt?.FiscalNumber),
            ["reportTaxNumber"] = Text(zFiscalNumber),
            ["initialBalance"] = JsonNumber(openingCashBalance),
            ["serviceInput"] = JsonNumber(ParseMoney(Child(body, "SERVICEINPUT")) ?? 0m),
            ["serviceOutput"] = JsonNumber(ParseMoney(Child(body, "SERVICEOUTPUT")) ?? 0m),
            ["finishBalance"] = openingCashBalance is null
                ? null
                : JsonNumber(FiscalZReportFormatter.CalculateClosingCashBalance(xml,
                    openingCashBalance.Value)),
            ["cashRegisterNum"] = JsonInteger(Child(head, "CASHREGISTERNUM"))
        };
    }

    /// <summary>
    /// Builds the sales or returns tax summary; isReturn only changes key names. Each TAXES row
    /// gives one turnover entry and one tax entry, and taxSum adds the row sums, e.g. 16.67 and
    /// 3.33 give 20.00. noRoundSum falls back to SUM plus RNDSUM, e.g. 99.98 and 0.02 give 100.00.
    /// </summary>
    private static JsonObject ZSumJson(XElement? section, bool isReturn)
    {
        var turnovers = new JsonArray();
        var taxes = new JsonArray();
        var taxTotal = 0m;
        foreach (var tax in SectionRows(section, "TAXES"))
        {
            var sum = ParseMoney(Child(tax, "SUM")) ?? 0m;
            var turnover = ParseMoney(Child(tax, "TURNOVER")) ?? 0m;
            taxTotal += sum;
            turnovers.Add(new JsonObject
            {
                ["turnOverName"] = Text(Child(tax, "NAME")),
                ["turnOverTotal"] = JsonNumber(turnover)
            });
            taxes.Add(new JsonObject
            {
                ["taxCode"] = JsonInteger(Child(tax, "TYPE")),
                ["taxName"] = Text(Child(tax, "NAME")),
                ["taxTotal"] = JsonNumber(sum),
                ["taxTotalByReceipts"] = JsonNumber(sum),
                ["taxPrc"] = JsonNumber(ParseMoney(Child(tax, "PRC")) ?? 0m),
                ["letter"] = Text(Child(tax, "LETTER")),
                ["sign"] = Child(tax, "SIGN") == "true",
                ["turnOver"] = JsonNumber(turnover)
            });
        }
        var totalSum = ParseMoney(Child(section, "SUM")) ?? 0m;
        var roundSum = ParseMoney(Child(section, "RNDSUM")) ?? 0m;
        return new JsonObject
        {
            [isReturn ? "turnOverRet" : "turnOver"] = turnovers,
            [isReturn ? "taxRet" : "tax"] = taxes,
            [isReturn ? "totalSumRet" : "totalSumReal"] = JsonNumber(totalSum),
            [isReturn ? "taxSumRet" : "taxSumReal"] = JsonNumber(taxTotal),
            [isReturn ? "feeSumRet" : "feeSumReal"] = JsonNumber(0m),
            ["roundSum"] = JsonNumber(roundSum),
            ["noRoundSum"] = JsonNumber(ParseMoney(Child(section, "NORNDSUM")) ?? totalSum + roundSum)
        };
    }

    /// <summary>
    /// One entry per PAYFORMS row; codes stay text here, unlike the numeric payFormCd of the
    /// receipt JSON, and a missing sum becomes 0.
    /// </summary>
    private static JsonArray ZPayRowsJson(XElement? section, bool isReturn)
    {
        var payments = new JsonArray();
        foreach (var payment in SectionRows(section, "PAYFORMS"))
        {
            payments.Add(new JsonObject
            {
                [isReturn ? "codePayRet" : "codePayReal"] = Text(Child(payment, "PAYFORMCD")),
                [isReturn ? "formPayRet" : "formPayReal"] = Text(Child(payment, "PAYFORMNM")),
                [isReturn ? "sumPayRet" : "sumPayReal"] =
                    JsonNumber(ParseMoney(Child(payment, "SUM")) ?? 0m)
            });
        }
        return payments;
    }

    /// <summary>
    /// Direct child only, matched by local name; a null parent gives null, which lets callers chain
    /// through absent sections.
    /// </summary>
    private static XElement? Section(XElement? parent, string name)
        => parent?.Elements().FirstOrDefault(element => element.Name.LocalName == name);

    /// <summary>
    /// ROW children of a direct child section; an absent section gives an empty sequence.
    /// </summary>
    private static IEnumerable<XElement> SectionRows(XElement? section, string name)
        => Section(section, name)?.Elements().Where(element => element.Name.LocalName == "ROW")
           ?? [];

    /// <summary>
    /// Unlike SectionRows, takes the first element with this name at any depth in document order,
    /// then its ROW children.
    /// </summary>
    private static IEnumerable<XElement> Rows(XDocument document, string section)
    {
        var parent = document.Descendants().FirstOrDefault(element => element.Name.LocalName == section);
        return parent?.Elements().Where(element => element.Name.LocalName == "ROW")
               ?? [];
    }

    /// <summary>
    /// Trims the text of the first direct child with this local name; a missing child, empty text
    /// or whitespace gives null, so callers can use ?? for defaults. The text includes that of
    /// nested elements.
    /// </summary>
    private static string? Child(XElement? parent, string name)
    {
        var value = parent?.Elements().FirstOrDefault(element => element.Name.LocalName == name)?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Number: a dot decimal, a sign, thousands commas and
    /// surrounding spaces are accepted; null or other text gives null.
    /// </summary>
    private static decimal? ParseMoney(string? value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed : null;
    /// <summary>
    /// Decimals become doubles in the JSON, so a value like 0.1 is stored as the nearest double.
    /// </summary>
    private static JsonNode? JsonNumber(decimal? value) => value is null ? null : JsonValue.Create((double)value.Value);
    /// <summary>
    /// Numeric text becomes a JSON number, other text stays a string and null stays null, so a
    /// field's JSON type follows the data.
    /// </summary>
    private static JsonNode? JsonInteger(string? value)
        => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? JsonValue.Create(parsed)
            : Text(value);
    private static JsonNode? Text(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Console logs must not keep the offline seed or the client's password.
    /// </summary>
    public static string RedactSecrets(string value)
    {
        // Key-value form: a quoted or unquoted key, a colon or equals sign, then a quoted string
        // or a digit run; the value becomes "[redacted]" while key and separator stay, e.g.
        // password=1234 becomes password="[redacted]". Other value shapes do not match.
        var redacted = Regex.Replace(value,
            "(\"?(?:OfflineSeed|OFFLINESEED|password)\"?\\s*[:=]\\s*)(?:\"[^\"]*\"|\\d+)",
            "$1\"[redacted]\"",
            RegexOptions.IgnoreCase);
        // XML form: the text between OFFLINESEED tags is replaced and the tags kept; an opening
        // tag with attributes does not match.
        return Regex.Replace(redacted,
            "(<OFFLINESEED>)[^<]*(</OFFLINESEED>)",
            "$1[redacted]$2",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Recognizes the tax service's reply to a package: an XML ticket or a JSON body whose
    /// fields are matched case-insensitively.
    /// </summary>
    public static DpsPackageResult ParsePackageResponse(byte[] body)
    {
        // Ticket XML is tried first, and its result takes the ticket's success flag, error fields
        // and offline session fields.
        var xmlTicket = TryParseTicket(body);
        if (xmlTicket is not null)
            return new DpsPackageResult(
                true,
                xmlTicket.IsSuccessful,
                xmlTicket.ErrorCode,
                xmlTicket.ErrorText,
                xmlTicket.OfflineSessionId,
                xmlTicket.OfflineSeed);

        var text = DpsFiscalClient.Decode(body).Trim();
        // A body that is neither ticket XML nor text starting with a brace yields the all-false
        // result with no fields.
        if (!text.StartsWith('{'))
            return new DpsPackageResult(false, false, null, null, null, null);

        try
        {
            if (JsonNode.Parse(text) is not JsonObject json)
                return new DpsPackageResult(false, false, null, null, null, null);
            var code = JsonScalar(json, "ErrorCode");
            var message = JsonScalar(json, "ErrorText") ?? JsonScalar(json, "Message");
            var session = JsonScalar(json, "OfflineSessionId");
            var seed = JsonScalar(json, "OfflineSeed");
            // A non-blank error code other than "0" means failure with that code and message;
            // without an error, success needs a non-blank session id, otherwise only the message
            // is kept.
            if (!string.IsNullOrWhiteSpace(code) && code != "0")
                return new DpsPackageResult(true, false, code, message, null, null);
            return string.IsNullOrWhiteSpace(session)
                ? new DpsPackageResult(false, false, null, message, null, null)
                : new DpsPackageResult(true, true, null, null, session, seed);
        }
        catch (JsonException)
        {
            // Malformed JSON is handled like an unrecognized body.
            return new DpsPackageResult(false, false, null, null, null, null);
        }
    }

    /// <summary>
    /// Picks the first key equal to the name ignoring case; objects and arrays give null, and
    /// numbers come back as their JSON text, e.g. 0 as "0".
    /// </summary>
    private static string? JsonScalar(JsonObject json, string name)
    {
        var key = json.Select(pair => pair.Key)
            .FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
        return key is not null && json[key] is JsonValue value ? value.ToString() : null;
    }

    /// <summary>
    /// Writes one turnover section, or nothing for null totals. RNDSUM and NORNDSUM appear together
    /// only when a rounding sum exists, NORNDSUM defaulting to SUM plus rounding; ORDERSCNT is
    /// always written, and payment and tax lists only when non-empty.
    /// </summary>
    private static void WriteZPay(XmlWriter writer, string name, ZPayTotals? totals)
    {
        if (totals is null)
            return;
        writer.WriteStartElement(name);
        writer.WriteElementString("SUM", Money(totals.Sum));
        if (totals.RoundSum is { } roundSum)
        {
            writer.WriteElementString("RNDSUM", Money(roundSum));
            writer.WriteElementString("NORNDSUM", Money(
                totals.NoRoundSum ?? totals.Sum + roundSum));
        }
        writer.WriteElementString("ORDERSCNT", totals.OrdersCount.ToString(CultureInfo.InvariantCulture));
        if (totals.PayForms.Count > 0)
        {
            writer.WriteStartElement("PAYFORMS");
            for (var index = 0; index < totals.PayForms.Count; index++)
            {
                var form = totals.PayForms[index];
                writer.WriteStartElement("ROW");
                writer.WriteAttributeString("ROWNUM",
                    (index + 1).ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("PAYFORMCD", form.Code.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("PAYFORMNM", form.Name);
                writer.WriteElementString("SUM", Money(form.Sum));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        if (totals.Taxes.Count > 0)
        {
            writer.WriteStartElement("TAXES");
            for (var index = 0; index < totals.Taxes.Count; index++)
            {
                var tax = totals.Taxes[index];
                writer.WriteStartElement("ROW");
                writer.WriteAttributeString("ROWNUM",
                    (index + 1).ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("TYPE", tax.Type.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("NAME", tax.Name);
                // LETTER and SIGN are optional here; a null sign writes no element at all rather
                // than false.
                WriteOptional(writer, "LETTER", tax.Letter);
                writer.WriteElementString("PRC", Money(tax.Prc));
                if (tax.Sign is not null)
                    writer.WriteElementString("SIGN", tax.Sign.Value ? "true" : "false");
                writer.WriteElementString("TURNOVER", Money(tax.Turnover));
                WriteOptionalMoney(writer, "TURNOVERDISCOUNT", tax.TurnoverDiscount);
                WriteOptionalMoney(writer, "SOURCESUM", tax.SourceSum);
                writer.WriteElementString("SUM", Money(tax.Sum));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes head fields in one fixed sequence shared by both builders, with DOCTYPE and
    /// DOCSUBTYPE only for checks. Blank optional strings are skipped, VER is always 1, and OFFLINE
    /// and TESTING appear only when true.
    /// </summary>
    private static void WriteCommonHead(XmlWriter writer, FiscalDocumentDraft draft, bool includeDocType)
    {
        if (includeDocType)
        {
            writer.WriteElementString("DOCTYPE", draft.DocType.ToString(CultureInfo.InvariantCulture));
            if (draft.DocSubType is not null)
                writer.WriteElementString("DOCSUBTYPE", draft.DocSubType.Value.ToString(CultureInfo.InvariantCulture));
        }
        writer.WriteElementString("UID", draft.Uid);
        writer.WriteElementString("TIN", draft.Tin);
        WriteOptional(writer, "IPN", draft.Ipn);
        writer.WriteElementString("ORGNM", draft.OrganizationName);
        writer.WriteElementString("POINTNM", draft.PointName);
        WriteOptional(writer, "POINTADDR", draft.PointAddress);
        // Date and time come from CreatedAt as given, with no zone conversion, in the ddMMyyyy and
        // HHmmss forms that the JSON converters parse back.
        writer.WriteElementString("ORDERDATE", draft.CreatedAt.ToString("ddMMyyyy", CultureInfo.InvariantCulture));
        writer.WriteElementString("ORDERTIME", draft.CreatedAt.ToString("HHmmss", CultureInfo.InvariantCulture));
        writer.WriteElementString("ORDERNUM", draft.OrderNumber.ToString(CultureInfo.InvariantCulture));
        writer.WriteElementString("CASHDESKNUM", draft.CashDeskNumber.ToString(CultureInfo.InvariantCulture));
        writer.WriteElementString("CASHREGISTERNUM", draft.RegistrarFiscalNumber);
        WriteOptional(writer, "ORDERRETNUM", draft.ReturnFiscalNumber);
        WriteOptional(writer, "ORDERSTORNUM", draft.StornoFiscalNumber);
        WriteOptional(writer, "CASHIER", draft.Cashier);
        WriteOptional(writer, "COMMENT", draft.Comment);
        writer.WriteElementString("VER", "1");
        WriteOptional(writer, "ORDERTAXNUM", draft.OfflineFiscalNumber);
        if (draft.Offline)
            writer.WriteElementString("OFFLINE", "true");
        WriteOptional(writer, "PREVDOCHASH", draft.PreviousDocumentHash);
        if (draft.Testing)
            writer.WriteElementString("TESTING", "true");
    }

    /// <summary>
    /// Sets <c>REVOKELASTONLINEDOC</c> to true in the <c>CHECKHEAD</c>, inserting it
    /// before CASHIER, LOGOURL, COMMENT or VER when it is missing.
    /// </summary>
    public static byte[] WithRevokeLastOnlineDocument(byte[] xml)
    {
        // Element("CHECKHEAD") matches only a name without a namespace and only as a direct child
        // of the root.
        if (!TryReadXml(xml, out var document) || document.Root?.Element("CHECKHEAD") is not { } head)
            throw new InvalidDataException("Документ початку офлайн-сесії не містить CHECKHEAD.");

        var existing = head.Element("REVOKELASTONLINEDOC");
        if (existing is not null)
        {
            existing.Value = "true";
        }
        else
        {
            var element = new XElement("REVOKELASTONLINEDOC", "true");
            // The new element goes before the first of these siblings that is present, or at the
            // end of the head when none is.
            var followingElement = head.Elements()
                .FirstOrDefault(item => item.Name.LocalName is "CASHIER" or "LOGOURL" or "COMMENT" or "VER");
            if (followingElement is null)
                head.Add(element);
            else
                followingElement.AddBeforeSelf(element);
        }
        // The whole document is re-encoded by SaveXml, so the output bytes may differ from the
        // input beyond this element.
        return SaveXml(document);
    }

    /// <summary>
    /// True only when a ZREP root has a direct ZREPREALIZ or ZREPRETURN child; unreadable XML gives
    /// false.
    /// </summary>
    public static bool HasZReportTurnover(byte[] zReport)
        => TryReadXml(zReport, out var document) && document.Root?.Name.LocalName == "ZREP"
           && document.Root.Elements().Any(element =>
               element.Name.LocalName is "ZREPREALIZ" or "ZREPRETURN");

    /// <summary>
    /// Replaces the sale and return totals of a Z-report with the given totals,
    /// placed right after its head.
    /// </summary>
    public static byte[] WithZReportTurnover(byte[] zReport, ZReportTotals totals)
    {
        if (!TryReadXml(zReport, out var document) || document.Root?.Name.LocalName != "ZREP"
            || document.Root.Element("ZREPHEAD") is not { } head)
        {
            throw new InvalidDataException("Z-звіт не містить ZREPHEAD.");
        }

        // Old sections are removed first, so applying this twice still leaves one set.
        document.Root.Elements().Where(element =>
                element.Name.LocalName is "ZREPREALIZ" or "ZREPRETURN")
            .Remove();
        // New sections are written by the same WriteZPay as BuildZReport, parsed back and inserted
        // after the head in sales-then-returns order; a null total leaves its section out.
        var template = BuildDocument("ZREP", "zrep01.xsd", writer =>
        {
            WriteZPay(writer, "ZREPREALIZ", totals.Sales);
            WriteZPay(writer, "ZREPRETURN", totals.Returns);
        });
        if (TryReadXml(template, out var templateDocument) && templateDocument.Root is not null)
            head.AddAfterSelf(templateDocument.Root.Elements().ToArray());
        return SaveXml(document);
    }

    /// <summary>Reads a direct child of the receipt or report head.</summary>
    public static string? ReadHeadValue(byte[] xml, string name)
    {
        if (!TryReadXml(xml, out var document) || document.Root is null)
            return null;
        // Takes the first direct CHECKHEAD or ZREPHEAD child of the root; Child then trims the
        // value and maps blank to null.
        var head = document.Root.Elements()
            .FirstOrDefault(element => element.Name.LocalName is "CHECKHEAD" or "ZREPHEAD");
        return Child(head, name);
    }

    /// <summary>
    /// Adds ORDERTAXNUM at the end of a check head by splicing bytes, so every other input byte
    /// stays as it was. An empty or non-digit number, a non-check document or a different existing
    /// number give null; an equal existing number returns the input array itself.
    /// </summary>
    public static byte[]? WithOrderTaxNumber(byte[] xml, string fiscalNumber)
    {
        if (string.IsNullOrEmpty(fiscalNumber) || !fiscalNumber.All(char.IsAsciiDigit) ||
            !TryReadXml(xml, out var document) || document.Root?.Name.LocalName != "CHECK" ||
            document.Root.Element("CHECKHEAD") is not { } head)
        {
            return null;
        }

        if (head.Element("ORDERTAXNUM") is { } existing)
            return existing.Value == fiscalNumber ? xml : null;

        ReadOnlySpan<byte> close = "</CHECKHEAD>"u8;
        var span = xml.AsSpan();
        var position = span.IndexOf(close);
        // The raw closing tag must occur exactly once; none, or a second occurrence, gives null
        // instead of choosing an insertion point.
        if (position < 0 || span[(position + close.Length)..].IndexOf(close) >= 0)
            return null;

        // ASCII bytes fit here because the number is digits only and the tags are ASCII, which
        // windows-1251 and UTF-8 share. For number 123 the element adds 13 + 3 + 14 = 30 bytes.
        var element = Encoding.ASCII.GetBytes("<ORDERTAXNUM>" + fiscalNumber + "</ORDERTAXNUM>");
        var updated = new byte[xml.Length + element.Length];
        span[..position].CopyTo(updated);
        element.CopyTo(updated.AsSpan(position));
        span[position..].CopyTo(updated.AsSpan(position + element.Length));
        return updated;
    }

    /// <summary>
    /// Writes the offline fiscal number and the previous document hash into the
    /// head of an offline document.
    /// </summary>
    public static byte[] WithOfflineChain(byte[] xml, string? previousDocumentHash, string offlineFiscalNumber)
    {
        // The head and its ORDERTAXNUM must exist, and PREVDOCHASH must be present exactly when a
        // non-empty hash is given; an element without a hash, or a hash without an element,
        // throws.
        if (!TryReadXml(xml, out var document) || document.Root is null ||
            document.Root.Elements().FirstOrDefault(element =>
                element.Name.LocalName is "CHECKHEAD" or "ZREPHEAD") is not { } head ||
            head.Element("ORDERTAXNUM") is not { } number ||
            head.Element("PREVDOCHASH") is null != string.IsNullOrEmpty(previousDocumentHash))
        {
            throw new InvalidDataException("Офлайн-документ не містить ORDERTAXNUM або PREVDOCHASH.");
        }
        // Only values change and no element is added; SaveXml then re-encodes the document.
        number.Value = offlineFiscalNumber;
        if (head.Element("PREVDOCHASH") is { } previous)
            previous.Value = previousDocumentHash!;
        return SaveXml(document);
    }

    /// <summary>
    /// Null when there is no ZREPCASH; otherwise a missing or unparsable sum or count reads as 0.
    /// </summary>
    public static ZCashTotals? ReadZReportCash(byte[] zReport)
    {
        if (!TryReadXml(zReport, out var document) || document.Root?.Name.LocalName != "ZREP" ||
            Section(document.Root, "ZREPCASH") is not { } section)
        {
            return null;
        }

        var orders = Child(section, "ORDERSCNT");
        return new ZCashTotals(
            ParseMoney(Child(section, "SUM")) ?? 0m,
            int.TryParse(orders, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? count : 0);
    }

    /// <summary>
    /// Writes the given cash sum and order count into <c>ZREPCASH</c> and sets its
    /// commission, when present, to zero.
    /// </summary>
    public static byte[] WithZReportCash(byte[] zReport, ZCashTotals cash)
    {
        if (!TryReadXml(zReport, out var document) || document.Root?.Name.LocalName != "ZREP" ||
            document.Root.Elements().FirstOrDefault(element => element.Name.LocalName == "ZREPCASH") is not { } section)
        {
            throw new InvalidDataException("Z-звіт не містить ZREPCASH.");
        }

        // SUM must exist; COMMISSION and ORDERSCNT are updated only when present and are never
        // added.
        var sum = section.Elements().FirstOrDefault(element => element.Name.LocalName == "SUM") ??
                  throw new InvalidDataException("Z-звіт не містить ZREPCASH/SUM.");
        sum.Value = Money(cash.Sum);
        var commission = section.Elements().FirstOrDefault(element => element.Name.LocalName == "COMMISSION");
        if (commission is not null)
            commission.Value = Money(0m);
        var orders = section.Elements().FirstOrDefault(element => element.Name.LocalName == "ORDERSCNT");
        if (orders is not null)
            orders.Value = cash.OrdersCount.ToString(CultureInfo.InvariantCulture);
        return SaveXml(document);
    }

    /// <summary>
    /// Serializes a document in windows-1251 with an XML declaration and no indentation.
    /// </summary>
    private static byte[] SaveXml(XDocument document)
    {
        using var output = new MemoryStream();
        var settings = new XmlWriterSettings
        {
            Encoding = Windows1251,
            OmitXmlDeclaration = false,
            Indent = false,
            NewLineHandling = NewLineHandling.None,
            CloseOutput = false
        };
        // Disposing the writer flushes it before ToArray, and CloseOutput false keeps the stream
        // open for that read.
        using (var writer = XmlWriter.Create(output, settings))
            document.Save(writer);
        return output.ToArray();
    }

    private static byte[] BuildDocument(string rootName, string schemaLocation, Action<XmlWriter> writeBody)
    {
        using var output = new MemoryStream();
        var settings = new XmlWriterSettings
        {
            Encoding = Windows1251,
            OmitXmlDeclaration = false,
            Indent = false,
            NewLineHandling = NewLineHandling.None,
            CloseOutput = false
        };
        // The writer is disposed at the end of this block, so the body is flushed before the
        // stream is read.
        using (var writer = XmlWriter.Create(output, settings))
        {
            writer.WriteStartElement(rootName);
            // Declares the xsi prefix and points noNamespaceSchemaLocation at the given schema
            // file, leaving the element names themselves unqualified.
            writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xsi", "noNamespaceSchemaLocation",
                "http://www.w3.org/2001/XMLSchema-instance", schemaLocation);
            writeBody(writer);
            writer.WriteEndElement();
        }

        return output.ToArray();
    }

    /// <summary>
    /// Parses bytes, letting the XML declaration choose the encoding. Only XmlException is caught,
    /// and then false comes back with an empty document. PreserveWhitespace keeps text as stored,
    /// so Child trims it while Read returns it raw.
    /// </summary>
    internal static bool TryReadXml(byte[] body, out XDocument document)
    {
        document = new XDocument();
        /* Documents may be declared as windows-1251, which needs the code page provider. */
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            using var stream = new MemoryStream(body);
            document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Untrimmed and without mapping blank text to null, unlike Child; here it reads only ticket
    /// fields.
    /// </summary>
    private static string? Read(XElement parent, string name)
        => parent.Elements().FirstOrDefault(element => element.Name.LocalName == name)?.Value;

    /// <summary>
    /// Null, empty and whitespace values write no element at all.
    /// </summary>
    private static void WriteOptional(XmlWriter writer, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            writer.WriteElementString(name, value);
    }

    /// <summary>
    /// Null writes nothing, while zero is written as 0.00.
    /// </summary>
    private static void WriteOptionalMoney(XmlWriter writer, string name, decimal? value)
    {
        if (value is not null)
            writer.WriteElementString(name, Money(value.Value));
    }

    private static Encoding CreateWindows1251()
    {
        /* .NET does not expose this code page without its provider. */
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Exception fallbacks in both directions make unmappable characters throw instead of
        // turning into replacement characters.
        return Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback);
    }
}
