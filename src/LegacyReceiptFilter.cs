/*
 * Turns a JSON receipt-filter request body into a LegacyReceiptFilterRequest, decides whether one
 * cashier's register matches that filter, and builds the v1 and v2 response objects that echo the
 * filter back. Parse reads each field through lenient per-type readers that match keys
 * case-insensitively, and any value that cannot be read raises Invalid. BuildV1 and BuildV2 both
 * finish in WithFilterFields, and Serialize writes the result text.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace Brilelor.Windows.Infrastructure;

internal static class LegacyReceiptFilter
{
    /// <summary>
    /// Position in this array is the numeric code produced for a document-type name, e.g. "ZReport"
    /// becomes 2 and "CheckStorno" becomes 10.
    /// </summary>
    private static readonly string[] XmlEntityTypeNames =
    [
        "OpenShift", "CloseShift", "ZReport", "ReceiptCreate", "ReceiptReturn",
        "CashIn", "CashOut", "StartOfflineSession", "EndOfflineSession",
        "AdditionalDeposit", "CheckStorno"
    ];

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static LegacyReceiptFilterRequest Parse(JsonNode? body)
    {
        // A null body, an array or a bare value is rejected here before any field is read.
        if (body is not JsonObject root)
        {
            throw Invalid("Тіло запиту має бути JSON-об’єктом FilterReceiptsModel.");
        }

        return new LegacyReceiptFilterRequest(
            ReadLongList(root, "registrarFiscalNumbers"),
            ReadDate(root, "from"),
            ReadDate(root, "to"),
            ReadString(root, "companyId"),
            ReadBool(root, "onlyFiscalDocuments"),
            ReadString(root, "fiscalNumberPart"),
            ReadInt(root, "skip"),
            ReadInt(root, "take"),
            ReadDocumentTypes(root));
    }

    public static bool IncludesCashierRegister(
        LegacyReceiptFilterRequest request,
        string cashierCompanyId,
        string cashierFiscalNumber)
    {
        // A blank company filter matches every company, and a non-blank one must match the
        // cashier's company ID exactly.
        if (!string.IsNullOrWhiteSpace(request.CompanyId)
            && request.CompanyId != cashierCompanyId)
        {
            return false;
        }

        // A null or empty registrar list matches any register. Otherwise the cashier fiscal number
        // must parse as an integer and be in the list, so "4000123" against [4000123] passes and a
        // non-numeric number never does.
        return request.RegistrarFiscalNumbers is not { Count: > 0 }
               || long.TryParse(
                      cashierFiscalNumber,
                      NumberStyles.Integer,
                      CultureInfo.InvariantCulture,
                      out var fiscalNumber)
                  && request.RegistrarFiscalNumbers.Contains(fiscalNumber);
    }

    public static JsonObject BuildV1(
        IReadOnlyList<JsonObject> entries,
        int totalCount)
    {
        var result = new JsonArray();
        foreach (var entry in entries)
        {
            result.Add(entry);
        }

        // The total is forced to 0 when the page is empty. No request is echoed, so skip and take
        // come back as 0 and the dates and registrars as null.
        return WithFilterFields(new JsonObject
        {
            ["registrarEntries"] = result,
            ["totalCount"] = entries.Count == 0 ? 0 : totalCount
        }, null);
    }

    public static JsonObject BuildV2(
        LegacyReceiptFilterRequest request,
        IReadOnlyList<(
            JsonObject Entry,
            bool Canceled,
            bool Revoked)> receipts,
        int totalCount)
    {
        var result = new JsonArray();
        foreach (var (entry, canceled, revoked) in receipts)
        {
            result.Add(new JsonObject
            {
                ["registrarEntry"] = entry,
                ["canceled"] = canceled,
                ["revoked"] = revoked
            });
        }

        // The request is echoed only when at least one receipt is returned, so an empty result
        // looks the same as in BuildV1.
        return WithFilterFields(new JsonObject
        {
            ["receipts"] = result,
            ["totalCount"] = receipts.Count == 0 ? 0 : totalCount
        }, receipts.Count == 0 ? null : request);
    }

    public static string Serialize(JsonObject response)
        => response.ToJsonString(SerializerOptions);

    private static JsonObject WithFilterFields(
        JsonObject response,
        LegacyReceiptFilterRequest? echo)
    {
        JsonArray? registrarArray = null;
        if (echo?.RegistrarFiscalNumbers is { } registrars)
        {
            registrarArray = new JsonArray();
            foreach (var registrar in registrars)
            {
                registrarArray.Add(registrar);
            }
        }

        response["fiscalNumberPart"] = echo?.FiscalNumberPart;
        response["skip"] = echo?.Skip ?? 0;
        response["take"] = echo?.Take ?? 0;
        // Document types and company ID always go out as null and onlyFiscalDocuments as false,
        // whatever the request held.
        response["documentTypes"] = null;
        response["registrarFiscalNumbers"] = registrarArray;
        response["from"] = FormatDate(echo?.From);
        response["to"] = FormatDate(echo?.To);
        response["companyId"] = null;
        response["onlyFiscalDocuments"] = false;
        return response;
    }

    /// <summary>
    /// FFFFFFF drops trailing zeros of the fraction, so half a second prints as ".5". K adds "Z"
    /// for UTC values and nothing for unspecified ones.
    /// </summary>
    private static string? FormatDate(DateTime? value)
        => value?.ToString(
            "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// When several keys differ only in case, the last one wins. A missing key yields the default
    /// pair, whose Value is null, so callers see it as null.
    /// </summary>
    private static JsonNode Property(JsonObject request, string name)
        => request.LastOrDefault(property =>
            string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase)).Value!;

    private static bool Has(JsonObject request, string name)
        => request.Any(property =>
            string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase));

    private static int ReadInt(JsonObject request, string name)
    {
        // Only a missing key defaults to 0. A key that is present with a null value reaches
        // ReadInteger and is rejected there.
        if (!Has(request, name))
        {
            return 0;
        }

        var value = ReadInteger(Property(request, name), name);
        if (value is < int.MinValue or > int.MaxValue)
        {
            throw Invalid($"Значення {name} виходить за межі Int32.");
        }

        return (int)value;
    }

    private static long ReadInteger(JsonNode? node, string name)
    {
        if (node is JsonValue value)
        {
            if (value.GetValueKind() == JsonValueKind.Number)
            {
                // Whole JSON numbers are read directly. Fractional ones fall through to the double
                // branch, where Convert.ToInt64 rounds to the nearest integer with ties to even,
                // so 2.5 gives 2 and 3.5 gives 4.
                if (value.TryGetValue<long>(out var number))
                {
                    return number;
                }
                if (value.TryGetValue<double>(out var floating)
                    && floating is >= long.MinValue and <= long.MaxValue)
                {
                    return Convert.ToInt64(floating, CultureInfo.InvariantCulture);
                }
            }
            else if (value.TryGetValue<string>(out var text)
                     && long.TryParse(
                         text,
                         NumberStyles.Integer,
                         CultureInfo.InvariantCulture,
                         out var parsed))
            {
                return parsed;
            }
        }

        throw Invalid($"Не вдалося перетворити значення {name} на ціле число.");
    }

    private static bool ReadBool(JsonObject request, string name)
    {
        if (!Has(request, name))
        {
            return false;
        }

        if (Property(request, name) is JsonValue value)
        {
            switch (value.GetValueKind())
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                // Any non-zero number counts as true, so 0.1 is true and 0 is false.
                case JsonValueKind.Number:
                    if (value.TryGetValue<double>(out var number))
                    {
                        return number != 0;
                    }
                    break;
                case JsonValueKind.String:
                    // bool.TryParse accepts "true" and "false" in any letter case, while "1" or
                    // "yes" end in the throw below.
                    if (bool.TryParse(value.GetValue<string>(), out var parsed))
                    {
                        return parsed;
                    }
                    break;
            }
        }

        throw Invalid($"Не вдалося перетворити значення {name} на bool.");
    }

    private static string? ReadString(JsonObject request, string name)
    {
        var node = Property(request, name);
        if (node is null)
        {
            return null;
        }
        if (node is JsonValue value)
        {
            return value.GetValueKind() switch
            {
                JsonValueKind.String => value.GetValue<string>(),
                JsonValueKind.Number => value.ToJsonString(),
                JsonValueKind.True => bool.TrueString,
                JsonValueKind.False => bool.FalseString,
                _ => throw Invalid($"Не вдалося перетворити значення {name} на рядок.")
            };
        }
        throw Invalid($"Не вдалося перетворити значення {name} на рядок.");
    }

    private static DateTime? ReadDate(JsonObject request, string name)
    {
        var node = Property(request, name);
        if (node is null)
        {
            return null;
        }

        if (node is JsonValue value
            && value.TryGetValue<string>(out var text))
        {
            // An empty string is treated like a missing date rather than an error.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            // RoundtripKind keeps the zone marker: a "Z" suffix gives a UTC value and text without
            // a zone gives an unspecified one, which affects how FormatDate writes it back.
            if (DateTime.TryParse(
                    text,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var parsed))
            {
                return parsed;
            }
        }

        throw Invalid($"Не вдалося перетворити значення {name} на дату.");
    }

    private static List<long>? ReadLongList(JsonObject request, string name)
    {
        var node = Property(request, name);
        if (node is null)
        {
            return null;
        }
        if (node is not JsonArray array)
        {
            throw Invalid($"Значення {name} має бути масивом.");
        }
        // Each element goes through ReadInteger, so numeric strings in the array are allowed and a
        // single bad element rejects the whole request.
        return array.Select(value => ReadInteger(value, name)).ToList();
    }

    private static List<int>? ReadDocumentTypes(JsonObject request)
    {
        var node = Property(request, "documentTypes");
        if (node is null)
        {
            return null;
        }
        if (node is not JsonArray array)
        {
            throw Invalid("Значення documentTypes має бути масивом.");
        }

        var result = new List<int>(array.Count);
        foreach (var item in array)
        {
            if (item is JsonValue { } value
                && value.GetValueKind() == JsonValueKind.String)
            {
                // Names are trimmed and compared case-insensitively, so " zreport " maps to 2.
                var index = Array.FindIndex(
                    XmlEntityTypeNames,
                    type => string.Equals(
                        type,
                        value.GetValue<string>().Trim(),
                        StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    result.Add(index);
                    continue;
                }
            }
            // Strings that match no name, and plain numbers, are read as integers. A numeric
            // string "4" gives 4, and in-range numbers are not checked against the name table.
            var number = ReadInteger(item, "documentTypes");
            result.Add(number is >= int.MinValue and <= int.MaxValue
                ? (int)number
                : throw Invalid("Значення documentTypes виходить за межі XmlEntityType."));
        }
        return result;
    }

    /// <summary>
    /// Every parse failure raises the same exception with code 400 and the given message.
    /// </summary>
    private static FiscalRequestException Invalid(string message)
        => new(400, message);
}
