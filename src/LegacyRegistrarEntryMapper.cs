/*
 * Turns a stored legacy register document's XML payload, either a receipt or a Z-report, into a
 * JsonObject tree with fixed camelCase keys. Map chooses the layout from DocumentType, substitutes
 * an empty root element when no usable XML root is read, and passes down a base day and a fallback
 * fiscal number. The section builders walk known child elements through small field readers that
 * fall back to defaults rather than failing on missing or malformed values. Numbers always carry a
 * decimal point, and dates use one fixed layout with no zone. The class keeps no state between
 * calls.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Maps legacy Registrar documents (receipts and Z-reports) stored as XML into the Newtonsoft-shaped JSON.
/// </summary>
internal static class LegacyRegistrarEntryMapper
{
    /// <summary>
    /// Every separator is quoted, so it is written literally. The seven F digits print fractional
    /// seconds with trailing zeros dropped, and there is no offset or kind suffix, so DateTime.Kind
    /// does not affect the text.
    /// </summary>
    private const string NewtonsoftDateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFF";

    /// <summary>
    /// Returns a receipt-shaped or Z-report-shaped object. The today argument fixes the day used to
    /// complete time-only fields, so output can be made independent of the machine clock.
    /// </summary>
    public static JsonObject Map(LegacyRegisterDocument document, DateTime? today = null)
    {
        // Taking .Date strips any time the caller passed, so the base for ORDERTIME is always
        // midnight of that day.
        var day = (today ?? DateTime.Today).Date;
        // This is an exact, case-sensitive comparison: only "zrep" selects the Z-report layout,
        // and any other type, including null, is mapped as a receipt.
        var zReport = document.DocumentType == "zrep";
        // If no usable root is read, an empty element named like the expected root stands in, so
        // the mapper still emits the full skeleton filled with default values.
        var root = DpsFiscalProtocol.TryReadXml(document.Payload, out var xml) && xml!.Root is not null
            ? xml.Root
            : new XElement(zReport ? "ZREP" : "CHECK");
        // The document's fiscal number wins and the offline one is the fallback; either is used
        // only when the head has no ORDERTAXNUM element.
        var fiscalNumber = document.FiscalNumber ?? document.OfflineFiscalNumber;
        return zReport ? MapZReport(root, fiscalNumber, day) : MapReceipt(root, fiscalNumber, day);
    }

    /// <summary>
    /// Keys are added in a fixed order, and JsonObject keeps insertion order, so reordering these
    /// initializers changes the serialized output.
    /// </summary>
    private static JsonObject MapReceipt(XElement root, string? fiscalNumber, DateTime today)
    {
        var head = El(root, "CHECKHEAD") ?? new XElement("CHECKHEAD");
        // Unlike head, total stays null when the section is absent, so the output carries "total":
        // null rather than a zeroed object.
        var total = El(root, "CHECKTOTAL");
        return new JsonObject
        {
            ["head"] = new JsonObject
            {
                ["isZReport"] = false,
                ["documentType"] = Int(head, "DOCTYPE"),
                ["documentSubType"] = Int(head, "DOCSUBTYPE"),
                ["uniqueId"] = Guid(head, "UID"),
                ["tin"] = Str(head, "TIN"),
                ["ipn"] = Str(head, "IPN"),
                ["organizationName"] = Str(head, "ORGNM"),
                ["pointName"] = Str(head, "POINTNM"),
                ["pointAddress"] = Str(head, "POINTADDR"),
                ["date"] = Date(head, "ORDERDATE", "ddMMyyyy", today),
                ["time"] = Date(head, "ORDERTIME", "HHmmss", today),
                ["orderNumber"] = Int(head, "ORDERNUM"),
                ["localrroNumber"] = Int(head, "CASHDESKNUM"),
                ["fiscalrroNumber"] = Int(head, "CASHREGISTERNUM"),
                ["refundNumber"] = Str(head, "ORDERRETNUM"),
                ["stornoNumber"] = Str(head, "ORDERSTORNUM"),
                ["operationName"] = Str(head, "OPERTYPENM"),
                ["vehicleNumber"] = Str(head, "VEHICLERN"),
                ["revokeLastOnlineDocument"] = NullableBool(head, "REVOKELASTONLINEDOC"),
                ["cashierName"] = Str(head, "CASHIER"),
                ["logoUrl"] = Str(head, "LOGOURL"),
                ["comment"] = Str(head, "COMMENT"),
                ["version"] = Int(head, "VER"),
                ["fiscalNumber"] = Str(head, "ORDERTAXNUM") ?? Text(fiscalNumber),
                ["offline"] = Bool(head, "OFFLINE"),
                ["previousDocumentOfflineHash"] = Str(head, "PREVDOCHASH"),
                ["revoked"] = NullableBool(head, "REVOKED"),
                ["storned"] = NullableBool(head, "STORNED"),
                ["testMode"] = NullableBool(head, "TESTING"),
                ["passportData"] = null,
            },
            ["total"] = total is null ? null : new JsonObject
            {
                ["totalSum"] = Dec(total, "SUM"),
                ["pawnshopSumIssued"] = Dec(total, "PWNSUMISSUED"),
                ["pawnshopSumReceived"] = Dec(total, "PWNSUMRECEIVED"),
                ["roundSum"] = Dec(total, "RNDSUM"),
                ["noRoundSum"] = Dec(total, "NORNDSUM"),
                ["noTaxSum"] = Dec(total, "NOTAXSUM"),
                ["commission"] = Dec(total, "COMMISSION"),
                ["usageType"] = NullableInt(total, "USAGETYPE"),
                ["subCheck"] = Dec(total, "SUBCHECK"),
                ["discountType"] = NullableInt(total, "DISCOUNTTYPE"),
                ["discountPercent"] = Dec(total, "DISCOUNTPERCENT"),
                ["discountSum"] = Dec(total, "DISCOUNTSUM"),
                ["partPaySum"] = Dec(total, "PARTPAYSUM"),
                ["partPayPercent"] = Dec(total, "PARTPAYPERCENT"),
                ["partPayType"] = NullableInt(total, "PARTPAYTYPE"),
                ["prepaymentFiscalNumber"] = Str(total, "PARTPAYORDPREPAYNUM"),
            },
            ["pay"] = Array(El(root, "CHECKPAY"), row => new JsonObject
            {
                ["code"] = Int(row, "PAYFORMCD"),
                ["name"] = Str(row, "PAYFORMNM"),
                ["sum"] = Dec(row, "SUM"),
                ["provided"] = Dec(row, "PROVIDED"),
                ["remains"] = Dec(row, "REMAINS"),
                ["payInfo"] = Array(El(row, "PAYSYS"), info => new JsonObject
                {
                    ["taxNumber"] = Str(info, "TAXNUM"),
                    ["name"] = Str(info, "NAME"),
                    ["acquirerNumber"] = Str(info, "ACQUIREPN"),
                    ["acquirerName"] = Str(info, "ACQUIRENM"),
                    ["acquirerTransactionId"] = Str(info, "ACQUIRETRANSID"),
                    ["posTransactionDateTime"] = Date(info, "POSTRANSDATE", "ddMMyyyyHHmmss", today),
                    ["posTransactionNumber"] = Str(info, "POSTRANSNUM"),
                    ["deviceId"] = Str(info, "DEVICEID"),
                    ["details"] = Str(info, "EPZDETAILS"),
                    ["authorizationCode"] = Str(info, "AUTHCD"),
                    ["sum"] = Dec(info, "SUM"),
                    ["commission"] = Dec(info, "COMMISSION"),
                }),
            }),
            ["tax"] = Array(El(root, "CHECKTAX"), row => Tax(row, decimalType: false)),
            ["ptks"] = El(root, "CHECKPTKS") is { } ptks ? new JsonObject
            {
                ["operatorIpn"] = Str(ptks, "PTKSPN"),
                ["name"] = Str(ptks, "PTKSNM"),
                ["paySystemIpn"] = Str(ptks, "PAYSYSTEMPN"),
                ["paySystemName"] = Str(ptks, "PAYSYSTEMNM"),
                ["acquirerNumber"] = Str(ptks, "ACQUIREPN"),
                ["acquirerName"] = Str(ptks, "ACQUIRENM"),
                ["acquirerTransactionId"] = Str(ptks, "ACQUIRETRANSID"),
                ["posTransactionDateTime"] = Date(ptks, "POSTRANSDATE", "ddMMyyyyHHmmss", today),
                ["posTransactionNumber"] = Str(ptks, "POSTRANSNUM"),
                ["deviceId"] = Str(ptks, "DEVICEID"),
                ["details"] = Str(ptks, "EPZDETAILS"),
                ["authorizationCode"] = Str(ptks, "AUTHCD"),
                ["terminalNumber"] = Str(ptks, "TERMINALNUM"),
                ["terminalAddress"] = Str(ptks, "TERMINALADDR"),
                ["operationNumber"] = Str(ptks, "OPERNUM"),
                ["operationSystemNumber"] = Str(ptks, "OPERSYSNUM"),
                ["bankCode"] = Str(ptks, "BANKCD"),
                ["bankName"] = Str(ptks, "BANKNM"),
            } : null,
            ["body"] = Array(El(root, "CHECKBODY"), row =>
            {
                // The last four keys have no XML source and are always written as explicit nulls,
                // so they still appear in every item.
                var item = new JsonObject
                {
                    ["code"] = Str(row, "CODE"),
                    ["barcode"] = Str(row, "BARCODE"),
                    ["uktzed"] = Str(row, "UKTZED"),
                    ["dkpp"] = Str(row, "DKPP"),
                    ["name"] = Str(row, "NAME"),
                    ["description"] = Str(row, "DESCRIPTION"),
                    ["unitCode"] = Int(row, "UNITCD"),
                    ["unitName"] = Str(row, "UNITNM"),
                    ["amount"] = Dec(row, "AMOUNT"),
                    ["price"] = Dec(row, "PRICE"),
                    ["letters"] = Str(row, "LETTERS"),
                    ["cost"] = Dec(row, "COST"),
                    ["usageType"] = NullableInt(row, "USAGETYPE"),
                    ["discountType"] = NullableInt(row, "DISCOUNTTYPE"),
                    ["subTotal"] = Dec(row, "SUBTOTAL"),
                    ["discountNumber"] = NullableInt(row, "DISCOUNTNUM"),
                    ["discountTax"] = Char(row, "DISCOUNTTAX"),
                    ["discountPercent"] = Dec(row, "DISCOUNTPERCENT"),
                    ["discountSum"] = Dec(row, "DISCOUNTSUM"),
                    ["comment"] = Str(row, "COMMENT"),
                    ["partPaySum"] = Dec(row, "PARTPAYSUM"),
                    ["volumeOfAlcohol"] = null,
                    ["numberOfCigarettes"] = null,
                    ["alcoholStrength"] = null,
                    ["weightTobaccoProduct"] = null,
                };
                // Labels come from the ROW children of EXCISELABELS, like every other list here.
                var labels = Array(El(row, "EXCISELABELS"), label => new JsonObject
                {
                    ["exciseLabel"] = Str(label, "EXCISELABEL"),
                });
                // Array never returns null, so an empty result is replaced here: a row with no
                // labels emits "exciseLabels": null rather than [].
                item["exciseLabels"] = labels is { Count: > 0 } ? labels : null;
                return item;
            }),
        };
    }

    /// <summary>
    /// Follows the receipt pattern. The head falls back to an empty element, each optional section
    /// becomes null when its element is absent, and nested lists become arrays, possibly empty.
    /// </summary>
    private static JsonObject MapZReport(XElement root, string? fiscalNumber, DateTime today)
    {
        var head = El(root, "ZREPHEAD") ?? new XElement("ZREPHEAD");
        var body = El(root, "ZREPBODY");
        return new JsonObject
        {
            ["head"] = new JsonObject
            {
                ["isZReport"] = true,
                ["uniqueId"] = Guid(head, "UID"),
                ["tin"] = Str(head, "TIN"),
                ["ipn"] = Str(head, "IPN"),
                ["organizationName"] = Str(head, "ORGNM"),
                ["pointName"] = Str(head, "POINTNM"),
                ["pointAddress"] = Str(head, "POINTADDR"),
                ["date"] = Date(head, "ORDERDATE", "ddMMyyyy", today),
                ["time"] = Date(head, "ORDERTIME", "HHmmss", today),
                ["orderNumber"] = Int(head, "ORDERNUM"),
                ["localrroNumber"] = Int(head, "CASHDESKNUM"),
                ["fiscalrroNumber"] = Int(head, "CASHREGISTERNUM"),
                ["cashierName"] = Str(head, "CASHIER"),
                ["version"] = Int(head, "VER"),
                ["fiscalNumber"] = Str(head, "ORDERTAXNUM") ?? Text(fiscalNumber),
                ["offline"] = Bool(head, "OFFLINE"),
                ["previousDocumentOfflineHash"] = Str(head, "PREVDOCHASH"),
                ["revoked"] = NullableBool(head, "REVOKED"),
                ["testMode"] = NullableBool(head, "TESTING"),
            },
            ["sales"] = ZPay(El(root, "ZREPREALIZ")),
            ["refunds"] = ZPay(El(root, "ZREPRETURN")),
            ["cashIssuanceOperations"] = El(root, "ZREPCASH") is { } cash ? new JsonObject
            {
                ["sum"] = Dec(cash, "SUM"),
                ["commission"] = Dec(cash, "COMMISSION"),
                ["ordersCount"] = Int(cash, "ORDERSCNT"),
            } : null,
            ["currencyExchangeOperations"] = El(root, "ZREPVAL") is { } val ? new JsonObject
            {
                ["totalInAdvance"] = Dec(val, "TOTALINADVANCE"),
                ["totalInAttach"] = Dec(val, "TOTALINATTACH"),
                ["totalSurrCollection"] = Dec(val, "TOTALSURRCOLLECTION"),
                ["commission"] = Dec(val, "COMMISSION"),
                ["calculationDocumentsCount"] = Int(val, "CALCDOCSCNT"),
                ["acceptedInNational"] = Dec(val, "ACCEPTEDN"),
                ["issuedInNational"] = Dec(val, "ISSUEDN"),
                ["commissionInNational"] = Dec(val, "COMMISSIONN"),
                ["transferDocumentsCount"] = Int(val, "TRANSFERSCNT"),
                ["details"] = Array(El(val, "DETAILS"), row => new JsonObject
                {
                    ["currencyNumber"] = Dec(row, "VALNUM"),
                    ["currencyCode"] = Int(row, "VALCD"),
                    ["currencySymbolicCode"] = Str(row, "VALSYMCD"),
                    ["currencyName"] = Str(row, "VALNM"),
                    ["courseBuy"] = Str(row, "COURSEBUY"),
                    ["courseSell"] = Str(row, "COURSESELL"),
                    ["courseRegulator"] = Str(row, "COURSEREG"),
                    ["sumBuyForeign"] = Dec(row, "BUYVALI"),
                    ["sumSellForeign"] = Dec(row, "SELLVALI"),
                    ["sumBuyNational"] = Dec(row, "BUYVALN"),
                    ["sumSellNational"] = Dec(row, "SELLVALN"),
                    ["sumStornoBuyForeign"] = Dec(row, "STORBUYVALI"),
                    ["sumStornoSellForeign"] = Dec(row, "STORSELLVALI"),
                    ["sumStornoBuyNational"] = Dec(row, "STORBUYVALN"),
                    ["sumStornoSellNational"] = Dec(row, "STORSELLVALN"),
                    ["sumConvertationInForeign"] = Dec(row, "CINVALI"),
                    ["sumConvertationOutForeign"] = Dec(row, "COUTVALI"),
                    ["sumUnusedOutForeign"] = Dec(row, "UNUSVALI"),
                    ["sumUnusedInNational"] = Dec(row, "UNUSVALN"),
                    ["commission"] = Dec(row, "COMMISSION"),
                    ["inAdvance"] = Dec(row, "INADVANCE"),
                    ["inAttach"] = Dec(row, "INATTACH"),
                    ["surrCollection"] = Dec(row, "SURRCOLLECTION"),
                    ["sumStornoUnusedOutForeign"] = Dec(row, "STORUNUSVALI"),
                    ["sumStornoUnusedInNational"] = Dec(row, "STORUNUSVALN"),
                    ["sumStornoConvertationInForeign"] = Dec(row, "STORCINVALI"),
                    ["sumStornoConvertationOutForeign"] = Dec(row, "STORCOUTVALI"),
                    ["stornoCommission"] = Dec(row, "STORCOMMISSION"),
                    ["crossCourseCodeForeign"] = Str(row, "VALCRCD"),
                    ["crossCourseSymbolicCodeForeign"] = Str(row, "CROSSSYMCD"),
                    ["crossCourseForeign"] = Str(row, "CROSSCOURSE"),
                }),
                ["taxes"] = Array(El(val, "TAXES"), row => Tax(row, decimalType: true)),
            } : null,
            ["fuelOperations"] = El(root, "ZREPFUEL") is { } fuel ? new JsonObject
            {
                ["details"] = Array(El(fuel, "DETAILS"), row => new JsonObject
                {
                    ["name"] = Str(row, "NAME"),
                    ["accepted"] = Dec(row, "ACCEPTED"),
                    ["volumeInMl"] = Dec(row, "REALIZVOL"),
                    ["volumeInMlDuringVerification"] = Dec(row, "REALIZPRK"),
                    ["cost"] = Dec(row, "REALIZCOST"),
                    ["remains"] = Dec(row, "REMAINS"),
                    ["payForms"] = Array(El(row, "PAYFORMS"), form => new JsonObject
                    {
                        ["amount"] = Dec(form, "AMOUNT"),
                    }),
                }),
                ["remains"] = Array(El(fuel, "REMAINS"), row => new JsonObject
                {
                    ["name"] = Str(row, "NAME"),
                    ["tankNumber"] = Str(row, "TANKNUM"),
                    ["columnNumber"] = Str(row, "COLUMNNUM"),
                    ["faucetNumber"] = Str(row, "FAUCETNUM"),
                    ["remainsInMl"] = Dec(row, "REMAINS"),
                }),
            } : null,
            ["body"] = body is null ? null : new JsonObject
            {
                ["serviceInput"] = Dec(body, "SERVICEINPUT"),
                ["serviceOutput"] = Dec(body, "SERVICEOUTPUT"),
                ["vehicleRegistrationNumber"] = Str(body, "VEHICLERN"),
            },
        };
    }

    /// <summary>
    /// Shared by sales and refunds; a missing section yields null. Here PAYFORMCD is read with Dec,
    /// so "1" is written as 1.0, whereas receipt pay rows read it with Int and write 1.
    /// TOTALCURRENCYCOST is emitted as an integer.
    /// </summary>
    private static JsonObject? ZPay(XElement? section) => section is null ? null : new JsonObject
    {
        ["sum"] = Dec(section, "SUM"),
        ["pawnshopSumIssued"] = Dec(section, "PWNSUMISSUED"),
        ["pawnshopSumReceived"] = Dec(section, "PWNSUMRECEIVED"),
        ["roundSum"] = Dec(section, "RNDSUM"),
        ["noRoundSum"] = Dec(section, "NORNDSUM"),
        ["ordersCount"] = Int(section, "ORDERSCNT"),
        ["totalCurrencyCost"] = Int(section, "TOTALCURRENCYCOST"),
        ["totalCurrencySum"] = Dec(section, "TOTALCURRENCYSUM"),
        ["totalCurrencyCommission"] = Dec(section, "TOTALCURRENCYCOMMISSION"),
        ["payForms"] = Array(El(section, "PAYFORMS"), row => new JsonObject
        {
            ["code"] = Dec(row, "PAYFORMCD"),
            ["name"] = Str(row, "PAYFORMNM"),
            ["sum"] = Dec(row, "SUM"),
        }),
        ["taxes"] = Array(El(section, "TAXES"), row => Tax(row, decimalType: true)),
    };

    /// <summary>
    /// Used by receipts and Z-reports. decimalType changes only how TYPE is rendered: false gives
    /// an integer such as 1, and true gives 1.0. Receipts pass false and Z-report sections pass
    /// true.
    /// </summary>
    private static JsonObject Tax(XElement row, bool decimalType) => new()
    {
        ["type"] = decimalType ? Dec(row, "TYPE") : Int(row, "TYPE"),
        ["name"] = Str(row, "NAME"),
        ["letter"] = Str(row, "LETTER"),
        ["percent"] = Dec(row, "PRC"),
        ["sign"] = Bool(row, "SIGN"),
        ["turnover"] = Dec(row, "TURNOVER"),
        ["turnoverDiscount"] = Dec(row, "TURNOVERDISCOUNT"),
        ["sourceSum"] = Dec(row, "SOURCESUM"),
        ["sum"] = Dec(row, "SUM"),
    };

    /// <summary>
    /// Matches only direct children, by local name, so XML namespaces are ignored and only the
    /// first match counts. A null parent or no match gives null, which every reader below turns
    /// into its default.
    /// </summary>
    private static XElement? El(XElement? parent, string name) => parent?.Elements()
        .FirstOrDefault(element => element.Name.LocalName == name);

    /// <summary>
    /// Maps each direct ROW child through map, in document order, and skips any other children.
    /// </summary>
    private static JsonArray Array(XElement? container, Func<XElement, JsonObject> map)
    {
        var values = new JsonArray();
        // A missing container yields an empty sequence, so the result is [] rather than null.
        // Callers that want null must convert it themselves, as the excise labels do.
        foreach (var row in container?.Elements().Where(element => element.Name.LocalName == "ROW")
                 ?? Enumerable.Empty<XElement>())
        {
            values.Add(map(row));
        }

        return values;
    }

    /// <summary>
    /// A null string stays a C# null node, which JsonObject serializes as JSON null.
    /// </summary>
    private static JsonNode? Text(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// A missing element gives null. A present element gives its full text content as it stands,
    /// with no trimming.
    /// </summary>
    private static JsonNode? Str(XElement? parent, string name) => Text(El(parent, name)?.Value);

    /// <summary>
    /// Money and quantity fields are never null: a missing, blank or unparseable value becomes 0,
    /// written as 0.0.
    /// </summary>
    private static JsonNode Dec(XElement? parent, string name)
    {
        var raw = El(parent, name)?.Value;
        // NumberStyles.Number with the invariant culture accepts surrounding whitespace, a leading
        // sign, a dot as the decimal point and comma group separators, so " -1,234.50 " parses as
        // -1234.50. Exponent forms such as "1e3" fail and become 0.
        var value = !string.IsNullOrWhiteSpace(raw) &&
                    decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
        return Number(value);
    }

    /// <summary>
    /// Writes a decimal as a JSON number that always contains a point and keeps the decimal's
    /// scale: 12.50m becomes 12.50, 7m becomes 7.0 and 0m becomes 0.0.
    /// </summary>
    private static JsonNode Number(decimal value)
    {
        // Invariant formatting of a decimal uses no exponent and no group separators, so once a
        // point is ensured the string is a valid JSON number token.
        var raw = value.ToString(CultureInfo.InvariantCulture);
        if (!raw.Contains('.', StringComparison.Ordinal))
        {
            // Whole values get ".0" appended, so -3 becomes -3.0.
            raw += ".0";
        }

        // Parsing the text into a JsonElement keeps the exact token, and serialization writes it
        // back verbatim instead of re-formatting the number.
        using var document = JsonDocument.Parse(raw);
        // Clone detaches the element from the document that the using statement disposes on
        // return; without it, the node would point into a disposed document.
        return JsonValue.Create(document.RootElement.Clone())!;
    }

    /// <summary>
    /// Missing, blank or unparseable text becomes 0, including decimals such as "5.0", so this key
    /// is always a number.
    /// </summary>
    private static JsonNode Int(XElement? parent, string name) => JsonValue.Create(ParseLong(El(parent, name)?.Value) ?? 0L)!;

    /// <summary>
    /// Unlike Int, an absent element yields null; a present but unparseable element still yields 0.
    /// </summary>
    private static JsonNode? NullableInt(XElement? parent, string name)
    {
        var element = El(parent, name);
        return element is null ? null : JsonValue.Create(ParseLong(element.Value) ?? 0L)!;
    }

    /// <summary>
    /// After trimming, NumberStyles.Integer accepts only an optional sign and digits. "12" and " -4
    /// " parse, while "1,000", "5.0" and values outside the long range return null.
    /// </summary>
    private static long? ParseLong(string? value) =>
        long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;

    /// <summary>
    /// Missing or unrecognised text becomes false, so this key is always a boolean.
    /// </summary>
    private static JsonNode Bool(XElement? parent, string name) => JsonValue.Create(ParseBool(El(parent, name)?.Value))!;

    /// <summary>
    /// An absent element gives null, which keeps "not reported" apart from an explicit false;
    /// present but unrecognised text still gives false.
    /// </summary>
    private static JsonNode? NullableBool(XElement? parent, string name)
    {
        var element = El(parent, name);
        return element is null ? null : JsonValue.Create(ParseBool(element.Value))!;
    }

    /// <summary>
    /// XmlConvert accepts true, false, 1 and 0, with surrounding whitespace allowed. Anything else,
    /// such as "True" or "yes", throws FormatException, which is caught and read as false.
    /// </summary>
    private static bool ParseBool(string? value)
    {
        try
        {
            return value is not null && XmlConvert.ToBoolean(value);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a one-character field; empty or missing text gives null. Digits are taken as a UTF-16
    /// code, so "65" yields "A". Any other text keeps only its first character. A number above
    /// 65535 fails the ushort parse and takes this path too, so "70000" yields "7".
    /// </summary>
    private static JsonNode? Char(XElement? parent, string name)
    {
        var raw = El(parent, name)?.Value;
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        return ushort.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
            ? JsonValue.Create(((char)code).ToString())!
            : JsonValue.Create(raw[..1])!;
    }

    /// <summary>
    /// Missing or unparseable text yields the empty GUID rather than null. The output always uses
    /// the lower-case, hyphenated "D" layout.
    /// </summary>
    private static JsonNode Guid(XElement? parent, string name)
    {
        var raw = El(parent, name)?.Value;
        var value = System.Guid.TryParse(raw, out var result) ? result : System.Guid.Empty;
        return JsonValue.Create(value.ToString("D"))!;
    }

    /// <summary>
    /// Parses with the exact format under the invariant culture. Missing or non-matching text
    /// leaves DateTime.MinValue, which is written as 0001-01-01T00:00:00.
    /// </summary>
    private static JsonNode? Date(XElement? parent, string name, string format, DateTime today)
    {
        var raw = El(parent, name)?.Value;
        var value = DateTime.MinValue;
        if (raw is not null && DateTime.TryParseExact(raw, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            // For a time-only format the parser fills in the current date, so only TimeOfDay is
            // kept and added to the injected day: "143005" becomes that day at 14:30:05. Formats
            // that include a date keep the parsed value, and "ddMMyyyy" gives midnight.
            value = format == "HHmmss" ? today.Add(parsed.TimeOfDay) : parsed;
        }

        return JsonValue.Create(FormatDateTime(value));
    }

    /// <summary>
    /// The F digits drop trailing zeros, so a time of 14:30:05.25 ends in T14:30:05.25 and a whole
    /// second ends in :05 with no fraction. TrimEnd removes any point left dangling.
    /// </summary>
    internal static string FormatDateTime(DateTime value) =>
        value.ToString(NewtonsoftDateTimeFormat, CultureInfo.InvariantCulture).TrimEnd('.');
}
