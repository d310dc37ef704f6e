// Stand-in for the tax service's (DPS) fiscal server: its state and rules (host: Program.cs).
// Commands, documents and packages are answered from the seeded taxpayers and registrars and from
// the shifts and documents registered here, in the forms the Brilelor client reads.
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Brilelor.Stubs.Dps;

/// <summary>An error answered as HTTP 400 "Код помилки: N Token\r\nтекст".</summary>
public sealed class DpsFault(int code, string token, string message) : Exception(message)
{
    public int Code { get; } = code;
    public string Token { get; } = token;
}

public sealed class Taxpayer
{
    public string Tin { get; set; } = "";
    public string? Ipn { get; set; }
    public string OrgName { get; set; } = "";
    /// <summary>Tax ids of other key holders (e.g. a director's personal number) allowed to act for it.</summary>
    public List<string> Authorized { get; set; } = [];
    public List<TaxObject> TaxObjects { get; set; } = [];
}

public sealed class TaxObject
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public List<Registrar> Registrars { get; set; } = [];
}

public sealed class Registrar
{
    public string NumFiscal { get; set; } = "";
    public long NumLocal { get; set; } = 1;
    public string Name { get; set; } = "";
    public bool Closed { get; set; }
    public bool OfflineSupported { get; set; } = true;
    public long NextLocalNum { get; set; } = 1;
    public string? OfflineSessionId { get; set; }
    public string? OfflineSeed { get; set; }
    public long OfflineNextLocalNum { get; set; } = 1;
    public bool OfflineActive { get; set; }
    public string? LastOfflineHash { get; set; }
    public List<Shift> Shifts { get; set; } = [];
    public List<Document> Documents { get; set; } = [];
}

public sealed class Shift
{
    public long ShiftId { get; set; }
    public DateTimeOffset Opened { get; set; }
    public string OpenShiftFiscalNum { get; set; } = "";
    public string? OpenName { get; set; }
    public string? ZRepFiscalNum { get; set; }
    public string? CloseShiftFiscalNum { get; set; }
    public DateTimeOffset? Closed { get; set; }
    public string? CloseName { get; set; }
    public bool Testing { get; set; }
}

public sealed class Document
{
    public string Uid { get; set; } = "";
    public string NumFiscal { get; set; } = "";
    public long NumLocal { get; set; }
    public string DocClass { get; set; } = "Check";
    public int? DocType { get; set; }
    public int? DocSubType { get; set; }
    public DateTimeOffset DocDateTime { get; set; }
    public long ShiftId { get; set; }
    public bool Offline { get; set; }
    public bool Revoked { get; set; }
    public byte[] Xml { get; set; } = [];
}

public sealed class FiscalServer
{
    private const string DrfoOid = "1.2.804.2.1.1.1.11.1.4.1.1";
    private const string EdrpouOid = "1.2.804.2.1.1.1.11.1.4.2.1";
    private static readonly JsonSerializerOptions StateJson = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private static readonly JsonSerializerOptions ReplyJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly TimeZoneInfo Kyiv = TimeZoneInfo.FindSystemTimeZoneById("Europe/Kyiv");
    private readonly Lock _gate = new();
    private string? _statePath;

    public List<Taxpayer> Taxpayers { get; set; } = [];
    public long LastFiscalNum { get; set; } = 1_000_000_000;
    public long LastShiftId { get; set; }

    /// <summary>Loads the saved state when there is one, else the seed; changes are saved to statePath.</summary>
    public static FiscalServer Load(string seedPath, string? statePath)
    {
        var path = statePath is not null && File.Exists(statePath) ? statePath : seedPath;
        var server = JsonSerializer.Deserialize<FiscalServer>(File.ReadAllText(path), StateJson)
            ?? throw new InvalidDataException($"Empty seed file {path}.");
        server._statePath = statePath;
        return server;
    }

    public IResult Command(byte[] body)
    {
        var (content, signer) = Unwrap(body);
        JsonObject command;
        try
        {
            command = JsonNode.Parse(content) as JsonObject ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new DpsFault(1, "WrongRequest", "Команда не є об'єктом JSON.");
        }
        var name = command["Command"]?.ToString();
        if (signer is null && name is not ("ServerState" or "Check" or "ZRep"))
            throw new DpsFault(2, "SignatureRequired", $"Команда {name} має бути підписана КЕП.");
        HashSet<string> ids = signer is null ? [] : SignerTaxIds(signer);
        lock (_gate)
        {
            return name switch
            {
                "ServerState" => Reply(new JsonObject { ["Timestamp"] = Iso(Now()) }),
                "Objects" => Reply(new JsonObject
                {
                    ["TaxObjects"] = new JsonArray(Taxpayers.Where(payer => Owns(payer, ids))
                        .SelectMany(payer => payer.TaxObjects.Select(item => (JsonNode)TaxObjectJson(payer, item, true)))
                        .ToArray()),
                }),
                "TransactionsRegistrarState" => Reply(State(Owned(command["NumFiscal"]?.ToString(), ids))),
                "LastShiftTotals" => Reply(Totals(Owned(command["NumFiscal"]?.ToString(), ids).Registrar)),
                "DocumentInfoByLocalNum" => DocumentInfo(Owned(command["NumFiscal"]?.ToString(), ids).Registrar, command),
                "Shifts" => Reply(Shifts(Owned(command["NumFiscal"]?.ToString(), ids).Registrar, command)),
                "Documents" => Reply(Documents(Owned(command["NumFiscal"]?.ToString(), ids).Registrar, command)),
                "Check" or "ZRep" => Copy(command, name),
                _ => throw new DpsFault(10, "UnknownCommand", $"Невідома команда {name}."),
            };
        }
    }

    public IResult Document(byte[] body)
    {
        var (content, signer) = Unwrap(body);
        if (signer is null)
            throw new DpsFault(2, "SignatureRequired", "Документ має бути підписаний КЕП.");
        lock (_gate)
        {
            var (registrar, document) = Register(content, body, SignerTaxIds(signer), false);
            Save();
            return Ticket(document, registrar);
        }
    }

    /// <summary>A package is [int32 LE length][signed offline document] repeated, signed as a whole.</summary>
    public IResult Package(byte[] body)
    {
        var (content, signer) = Unwrap(body);
        if (signer is null)
            throw new DpsFault(2, "SignatureRequired", "Пакет має бути підписаний КЕП.");
        lock (_gate)
        {
            try
            {
                (Registrar Registrar, Document Document)? last = null;
                for (var offset = 0; offset < content.Length;)
                {
                    var length = content.Length - offset >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(content.AsSpan(offset)) : -1;
                    if (length <= 0 || length > content.Length - offset - 4)
                        throw new DpsFault(1, "WrongPackage", "Пакет документів пошкоджено.");
                    var signed = content.AsSpan(offset + 4, length).ToArray();
                    offset += 4 + length;
                    var (xml, documentSigner) = Unwrap(signed);
                    if (documentSigner is null)
                        throw new DpsFault(2, "SignatureRequired", "Документ пакета має бути підписаний КЕП.");
                    last = Register(xml, signed, SignerTaxIds(documentSigner), true);
                }
                return last is { } accepted
                    ? Ticket(accepted.Document, accepted.Registrar)
                    : throw new DpsFault(1, "WrongPackage", "Пакет не містить документів.");
            }
            finally
            {
                // Documents before a rejected one stay registered.
                Save();
            }
        }
    }

    private static (byte[] Content, X509Certificate2? Signer) Unwrap(byte[] body)
    {
        if (body.Length == 0 || body[0] != 0x30)
            return (body, null);
        try
        {
            var cms = new SignedCms();
            cms.Decode(body);
            // CheckSignature(true) checks only the signature, not the signer's certificate chain
            // or revocation, so a self-made certificate passes in this stub, unlike the tax
            // service, which accepts only valid qualified certificates.
            cms.CheckSignature(true);
            return (cms.ContentInfo.Content, cms.SignerInfos[0].Certificate
                ?? throw new CryptographicException("The signer certificate is missing."));
        }
        catch (CryptographicException exception)
        {
            throw new DpsFault(2, "InvalidSignature", $"Підпис не пройшов перевірку: {exception.Message}");
        }
    }

    /// <summary>
    /// The holder's tax ids as the client reads them: DRFO / EDRPOU attributes of
    /// subjectDirectoryAttributes, else the subject SERIALNUMBER (TINUA-… or EDRPOU-…).
    /// </summary>
    private static HashSet<string> SignerTaxIds(X509Certificate2 certificate)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var extension in certificate.Extensions.Where(item => item.Oid?.Value == "2.5.29.9"))
        {
            try
            {
                var attributes = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
                while (attributes.HasData)
                {
                    var attribute = attributes.ReadSequence();
                    var type = attribute.ReadObjectIdentifier();
                    var values = attribute.ReadSetOf();
                    while (values.HasData)
                    {
                        var tag = values.PeekTag();
                        if (tag.TagClass != TagClass.Universal || tag.TagValue is not (12 or 19 or 22 or 30))
                        {
                            values.ReadEncodedValue();
                            continue;
                        }
                        var value = values.ReadCharacterString((UniversalTagNumber)tag.TagValue);
                        if ((type == DrfoOid && Regex.IsMatch(value, @"^\d{10}$"))
                            || (type == EdrpouOid && Regex.IsMatch(value, @"^\d{8}$|^\d{10}$")))
                            ids.Add(value);
                    }
                }
            }
            catch (AsnContentException)
            {
            }
        }
        if (ids.Count > 0)
            return ids;
        foreach (var name in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            if (name.HasMultipleElements || name.GetSingleElementType().Value != "2.5.4.5" || name.GetSingleElementValue() is not { } serial)
                continue;
            if (serial.StartsWith("TINUA-", StringComparison.Ordinal) && Regex.IsMatch(serial[6..], @"^\d{10}$"))
                ids.Add(serial[6..]);
            else if (serial.StartsWith("EDRPOU-", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(serial[7..], @"^\d{8}$"))
                ids.Add(serial[7..]);
        }
        return ids;
    }

    private static bool Owns(Taxpayer payer, HashSet<string> ids)
        => ids.Contains(payer.Tin) || payer.Authorized.Any(ids.Contains);

    private (Taxpayer Payer, TaxObject Object, Registrar Registrar) Owned(string? numFiscal, HashSet<string> ids)
    {
        var found = Taxpayers
            .SelectMany(payer => payer.TaxObjects.SelectMany(item => item.Registrars.Select(registrar => (payer, item, registrar))))
            .FirstOrDefault(entry => entry.registrar.NumFiscal == numFiscal?.Trim());
        if (found.registrar is null)
            throw new DpsFault(4, "RegistrarNotFound", $"ПРРО з фіскальним номером {numFiscal} не знайдено.");
        if (!Owns(found.payer, ids))
            throw new DpsFault(3, "AccessDenied", $"Власник КЕП не має доступу до ПРРО {numFiscal}.");
        return found;
    }

    private (Registrar Registrar, Document Document) Register(byte[] xml, byte[] signed, HashSet<string> ids, bool package)
    {
        XElement root;
        try
        {
            root = XDocument.Load(new MemoryStream(xml)).Root ?? throw new XmlException();
        }
        catch (XmlException)
        {
            throw new DpsFault(1, "WrongDocument", "Документ не є XML.");
        }
        var isZReport = root.Name.LocalName == "ZREP";
        var head = root.Element(isZReport ? "ZREPHEAD" : "CHECKHEAD")
            ?? throw new DpsFault(1, "WrongDocument", "Документ не містить CHECKHEAD або ZREPHEAD.");
        var registrar = Owned(Value(head, "CASHREGISTERNUM"), ids).Registrar;
        if (registrar.Closed)
            throw new DpsFault(5, "RegistrarClosed", $"ПРРО {registrar.NumFiscal} скасовано.");
        int? docType = isZReport ? null : Int(Value(head, "DOCTYPE"));
        int? subType = Int(Value(head, "DOCSUBTYPE"));
        var localNumber = long.TryParse(Value(head, "ORDERNUM"), out var number) ? number : 0;
        if ((Value(head, "OFFLINE") == "true") != package)
            throw new DpsFault(1, "WrongDocument", package ? "Пакет містить лише офлайн-документи." : "Офлайн-документи надсилаються пакетом.");
        if (!package && registrar.OfflineActive)
            throw new DpsFault(9, "OfflineSessionActive", "Для ПРРО триває офлайн сесія; спочатку надішліть її документи.");
        if (localNumber != registrar.NextLocalNum)
            throw new DpsFault(6, "InvalidLocalNumber", $"Локальний номер документа {localNumber} не дорівнює очікуваному {registrar.NextLocalNum}.");
        if (!DateTime.TryParseExact(Value(head, "ORDERDATE") + Value(head, "ORDERTIME"), "ddMMyyyyHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            throw new DpsFault(1, "WrongDocument", "Невірні ORDERDATE або ORDERTIME.");
        var time = new DateTimeOffset(local, Kyiv.GetUtcOffset(local));

        var shift = registrar.Shifts.LastOrDefault() is { Closed: null } open ? open : null;
        var rule = (isZReport, docType) switch
        {
            (true, _) or (false, 0 or 101) when shift is null => "Зміну не відкрито.",
            (true, _) or (false, 0) when shift?.ZRepFiscalNum is not null => "Z-звіт цієї зміни вже зареєстровано.",
            (false, 101) when shift?.ZRepFiscalNum is null => "Перед закриттям зміни потрібно зареєструвати Z-звіт.",
            (false, 100) when shift is not null => "Зміну вже відкрито.",
            (false, 102) when !package || registrar.OfflineActive => "Офлайн сесію вже розпочато або її не можна розпочати онлайн.",
            (_, not 102) when package && !registrar.OfflineActive => "Офлайн сесію не розпочато.",
            (true, _) or (false, 0 or 100 or 101 or 102 or 103) => null,
            _ => "Невідомий тип документа.",
        };
        if (rule is not null)
            throw new DpsFault(7, "ShiftStateInvalid", rule);

        string fiscalNumber;
        if (package)
        {
            EnsureOfflineSession(registrar);
            fiscalNumber = Value(head, "ORDERTAXNUM") ?? "";
            var parts = fiscalNumber.Split('.');
            if (parts.Length != 3 || parts[0] != registrar.OfflineSessionId || !long.TryParse(parts[1], out var offlineNumber))
                throw new DpsFault(8, "OfflineNumberInvalid", $"Офлайн фіскальний номер {fiscalNumber} не належить поточній офлайн сесії.");
            // Begin and end are not chained; every other offline document names its predecessor's hash.
            if (docType is not (102 or 103) && registrar.LastOfflineHash is { } previous && Value(head, "PREVDOCHASH") != previous)
                throw new DpsFault(8, "PrevDocHashInvalid", "PREVDOCHASH не збігається з гешем попереднього офлайн-документа.");
            registrar.OfflineNextLocalNum = offlineNumber + 1;
        }
        else
        {
            fiscalNumber = (++LastFiscalNum).ToString(CultureInfo.InvariantCulture);
        }

        var shiftId = shift?.ShiftId ?? 0;
        var cashier = Value(head, "CASHIER");
        if (docType == 100)
        {
            shiftId = ++LastShiftId;
            registrar.Shifts.Add(new Shift
            {
                ShiftId = shiftId, Opened = time, OpenShiftFiscalNum = fiscalNumber, OpenName = cashier,
                Testing = Value(head, "TESTING") == "true",
            });
        }
        else if (isZReport)
            shift!.ZRepFiscalNum = fiscalNumber;
        else if (docType == 101)
        {
            shift!.CloseShiftFiscalNum = fiscalNumber;
            shift.Closed = time;
            shift.CloseName = cashier;
        }
        else if (docType == 102)
        {
            registrar.OfflineActive = true;
            registrar.LastOfflineHash = null;
            if (Value(head, "REVOKELASTONLINEDOC") == "true" && registrar.Documents.LastOrDefault(item => !item.Offline) is { } revoked)
                revoked.Revoked = true;
        }
        else if (docType == 103)
        {
            registrar.OfflineActive = false;
            registrar.OfflineSessionId = null;
            EnsureOfflineSession(registrar);
        }
        if (package && docType is not (102 or 103))
            registrar.LastOfflineHash = Convert.ToHexString(SHA256.HashData(signed)).ToLowerInvariant();

        var document = new Document
        {
            Uid = Value(head, "UID") ?? "", NumFiscal = fiscalNumber, NumLocal = localNumber,
            DocClass = isZReport ? "ZRep" : "Check", DocType = docType, DocSubType = subType, DocDateTime = time,
            ShiftId = shiftId, Offline = package, Xml = xml,
        };
        registrar.Documents.Add(document);
        registrar.NextLocalNum = localNumber + 1;
        return (registrar, document);
    }

    private void EnsureOfflineSession(Registrar registrar)
    {
        if (!registrar.OfflineSupported || registrar.OfflineSessionId is not null)
            return;
        registrar.OfflineSessionId = RandomNumberGenerator.GetInt32(10_000, 1_000_000).ToString(CultureInfo.InvariantCulture);
        registrar.OfflineSeed = string.Concat(Enumerable.Range(0, 16).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
        registrar.OfflineNextLocalNum = 1;
        Save();
    }

    private JsonObject State((Taxpayer Payer, TaxObject Object, Registrar Registrar) found)
    {
        var registrar = found.Registrar;
        EnsureOfflineSession(registrar);
        var shift = registrar.Shifts.LastOrDefault() is { Closed: null } open ? open : null;
        var state = new JsonObject
        {
            ["NumFiscal"] = FiscalNumber(registrar.NumFiscal),
            ["NumLocal"] = registrar.NumLocal,
            ["Closed"] = registrar.Closed,
            ["ShiftState"] = shift is null ? 0 : 1,
            ["NextLocalNum"] = registrar.NextLocalNum,
            ["OfflineSupported"] = registrar.OfflineSupported,
            ["OfflineSessionId"] = registrar.OfflineSessionId,
            ["OfflineSeed"] = registrar.OfflineSeed,
            ["OfflineNextLocalNum"] = registrar.OfflineNextLocalNum,
            ["OfflineSessionRolledBack"] = false,
            ["Testing"] = shift?.Testing ?? false,
            ["TaxObject"] = TaxObjectJson(found.Payer, found.Object, false),
        };
        if (shift is not null)
        {
            state["ShiftId"] = shift.ShiftId;
            state["OpenShiftFiscalNum"] = shift.OpenShiftFiscalNum;
            state["Opened"] = Iso(shift.Opened);
            state["Name"] = shift.OpenName;
            state["ZRepPresent"] = shift.ZRepFiscalNum is not null;
        }
        return state;
    }

    /// <summary>Totals of the open shift, else of the last one; storno cancels its target.</summary>
    private static JsonObject Totals(Registrar registrar)
    {
        var shift = registrar.Shifts.LastOrDefault();
        var checks = registrar.Documents
            .Where(item => shift is not null && item.ShiftId == shift.ShiftId && item.DocType == 0 && !item.Revoked)
            .Select(item => (Sub: item.DocSubType ?? 0, Root: XDocument.Load(new MemoryStream(item.Xml)).Root!, item.NumFiscal))
            .ToList();
        var cancelled = checks.Where(item => item.Sub == 5)
            .Select(item => Value(item.Root.Element("CHECKHEAD"), "ORDERSTORNUM")).ToHashSet();
        var live = checks.Where(item => item.Sub != 5 && !cancelled.Contains(item.NumFiscal)).ToList();
        var result = new JsonObject
        {
            ["Totals"] = new JsonObject
            {
                ["Real"] = Section(live.Where(item => item.Sub == 0).Select(item => item.Root).ToList()),
                ["Ret"] = Section(live.Where(item => item.Sub == 1).Select(item => item.Root).ToList()),
                ["ServiceInput"] = live.Where(item => item.Sub == 2).Sum(item => Money(item.Root.Element("CHECKTOTAL"), "SUM")),
                ["ServiceOutput"] = live.Where(item => item.Sub == 4).Sum(item => Money(item.Root.Element("CHECKTOTAL"), "SUM")),
            },
        };
        if (shift is not null)
        {
            result["ShiftId"] = shift.ShiftId;
            result["ShiftState"] = shift.Closed is null ? 1 : 0;
            result["Opened"] = Iso(shift.Opened);
        }
        return result;
    }

    private static JsonObject Section(List<XElement> checks)
    {
        var payForms = checks.SelectMany(item => Rows(item, "CHECKPAY"))
            .GroupBy(row => (Code: Value(row, "PAYFORMCD"), Name: Value(row, "PAYFORMNM")))
            .Select(group => (JsonNode)new JsonObject
            {
                ["PayFormCode"] = Int(group.Key.Code) ?? 0,
                ["PayFormName"] = group.Key.Name,
                ["Sum"] = group.Sum(row => Money(row, "SUM")),
            });
        var taxes = checks.SelectMany(item => Rows(item, "CHECKTAX"))
            .GroupBy(row => (Type: Value(row, "TYPE"), Name: Value(row, "NAME"), Letter: Value(row, "LETTER"), Prc: Value(row, "PRC")))
            .Select(group => (JsonNode)new JsonObject
            {
                ["Type"] = Int(group.Key.Type) ?? 0,
                ["Name"] = group.Key.Name,
                ["Letter"] = group.Key.Letter,
                ["Prc"] = decimal.Parse(group.Key.Prc ?? "0", CultureInfo.InvariantCulture),
                ["Sign"] = false,
                ["Turnover"] = group.Sum(row => Money(row, "TURNOVER")),
                ["TurnoverDiscount"] = group.Sum(row => Money(row, "TURNOVERDISCOUNT")),
                ["SourceSum"] = group.Sum(row => Money(row, "SOURCESUM")),
                ["Sum"] = group.Sum(row => Money(row, "SUM")),
            });
        return new JsonObject
        {
            ["Sum"] = checks.Sum(item => Money(item.Element("CHECKTOTAL"), "SUM")),
            ["OrdersCount"] = checks.Count,
            ["PayForm"] = new JsonArray(payForms.ToArray()),
            ["Tax"] = new JsonArray(taxes.ToArray()),
        };
    }

    private static IResult DocumentInfo(Registrar registrar, JsonObject command)
    {
        var localNumber = Long(command["NumLocal"]);
        return registrar.Documents.LastOrDefault(item => item.NumLocal == localNumber) is { } document
            ? Reply(new JsonObject { ["NumFiscal"] = document.NumFiscal, ["NumLocal"] = document.NumLocal, ["DocClass"] = document.DocClass })
            : Results.NoContent();
    }

    private static JsonObject Shifts(Registrar registrar, JsonObject command)
    {
        var from = Time(command["From"]) ?? DateTimeOffset.MinValue;
        var to = Time(command["To"]) ?? DateTimeOffset.MaxValue;
        return new JsonObject
        {
            ["Shifts"] = new JsonArray(registrar.Shifts.Where(shift => shift.Opened >= from && shift.Opened <= to)
                .Select(shift => (JsonNode)new JsonObject
                {
                    ["ShiftId"] = shift.ShiftId,
                    ["OpenShiftFiscalNum"] = shift.OpenShiftFiscalNum,
                    ["Opened"] = Iso(shift.Opened),
                    ["Closed"] = shift.Closed is { } closed ? Iso(closed) : null,
                    ["CloseShiftFiscalNum"] = shift.CloseShiftFiscalNum,
                    ["ZRepFiscalNum"] = shift.ZRepFiscalNum,
                    ["OpenName"] = shift.OpenName,
                    ["CloseName"] = shift.CloseName,
                    ["Testing"] = shift.Testing,
                }).ToArray()),
        };
    }

    private static JsonObject Documents(Registrar registrar, JsonObject command)
    {
        var shiftId = Long(command["ShiftId"]);
        var openNumber = command["OpenShiftFiscalNum"]?.ToString();
        var shift = registrar.Shifts.FirstOrDefault(item => item.ShiftId == shiftId || (openNumber is not null && item.OpenShiftFiscalNum == openNumber));
        return new JsonObject
        {
            ["Documents"] = new JsonArray(registrar.Documents.Where(item => shift is not null && item.ShiftId == shift.ShiftId)
                .Select(item => (JsonNode)new JsonObject
                {
                    ["NumFiscal"] = item.NumFiscal,
                    ["NumLocal"] = item.NumLocal,
                    ["DocClass"] = item.DocClass,
                    ["CheckDocType"] = item.DocType switch
                    {
                        0 => "SaleGoods", 100 => "OpenShift", 101 => "CloseShift", 102 => "OfflineBegin", 103 => "OfflineEnd", _ => null,
                    },
                    ["CheckDocSubType"] = item.DocType != 0 ? null : (item.DocSubType ?? 0) switch
                    {
                        0 => "CheckGoods", 1 => "ReturnGoods", 2 => "ServiceDeposit", 4 => "ServiceIssue", 5 => "CheckStorno", _ => null,
                    },
                    ["DocDateTime"] = Iso(item.DocDateTime),
                }).ToArray()),
        };
    }

    /// <summary>The registered XML, with its fiscal number added to the head when it has none.</summary>
    private IResult Copy(JsonObject command, string docClass)
    {
        var registrarNumber = command["RegistrarNumFiscal"]?.ToString();
        var number = command["NumFiscal"]?.ToString();
        var document = Taxpayers.SelectMany(payer => payer.TaxObjects).SelectMany(item => item.Registrars)
            .Where(registrar => registrarNumber is null || registrar.NumFiscal == registrarNumber)
            .SelectMany(registrar => registrar.Documents)
            .FirstOrDefault(item => item.DocClass == docClass && item.NumFiscal == number);
        if (document is null)
            return Results.NoContent();
        var xml = document.Xml;
        var close = Encoding.ASCII.GetBytes(docClass == "ZRep" ? "</ZREPHEAD>" : "</CHECKHEAD>");
        var position = xml.AsSpan().IndexOf(close);
        if (position >= 0 && xml.AsSpan(0, position).IndexOf("<ORDERTAXNUM>"u8) < 0)
            xml = [.. xml.AsSpan(0, position), .. Encoding.ASCII.GetBytes($"<ORDERTAXNUM>{document.NumFiscal}</ORDERTAXNUM>"), .. xml.AsSpan(position)];
        return Results.Bytes(xml, "application/xml");
    }

    private static IResult Ticket(Document document, Registrar registrar)
    {
        var now = Now();
        var ticket = new XElement("TICKET",
            new XElement("UID", document.Uid),
            new XElement("ORDERDATE", now.ToString("ddMMyyyy", CultureInfo.InvariantCulture)),
            new XElement("ORDERTIME", now.ToString("HHmmss", CultureInfo.InvariantCulture)),
            new XElement("ORDERNUM", document.NumLocal),
            new XElement("ORDERTAXNUM", document.NumFiscal),
            new XElement("OFFLINESESSIONID", registrar.OfflineSessionId),
            new XElement("OFFLINESEED", registrar.OfflineSeed),
            new XElement("ERRORCODE", 0),
            new XElement("VER", 1));
        using var output = new MemoryStream();
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = Encoding.GetEncoding(1251) }))
            new XDocument(ticket).Save(writer);
        // The ticket goes back as unsigned XML in this stub, whereas the tax service returns its
        // tickets signed with its own key.
        return Results.Bytes(output.ToArray(), "application/xml");
    }

    private static JsonObject TaxObjectJson(Taxpayer payer, TaxObject item, bool withRegistrars)
    {
        var json = new JsonObject
        {
            ["Tin"] = payer.Tin, ["Ipn"] = payer.Ipn, ["OrgName"] = payer.OrgName, ["Name"] = item.Name, ["Address"] = item.Address,
        };
        if (withRegistrars)
            json["TransactionsRegistrars"] = new JsonArray(item.Registrars.Select(registrar => (JsonNode)new JsonObject
            {
                ["NumFiscal"] = FiscalNumber(registrar.NumFiscal),
                ["NumLocal"] = registrar.NumLocal,
                ["Name"] = registrar.Name,
                ["Closed"] = registrar.Closed,
            }).ToArray());
        return json;
    }

    private void Save()
    {
        if (_statePath is null)
            return;
        File.WriteAllText(_statePath + ".tmp", JsonSerializer.Serialize(this, StateJson));
        File.Move(_statePath + ".tmp", _statePath, true);
    }

    private static IResult Reply(JsonObject json) => Results.Text(json.ToJsonString(ReplyJson), "application/json; charset=utf-8", Encoding.UTF8);
    private static JsonNode FiscalNumber(string value) => long.TryParse(value, out var number) ? JsonValue.Create(number) : JsonValue.Create(value);
    private static DateTimeOffset Now() => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Kyiv);
    private static string Iso(DateTimeOffset value) => value.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    private static string? Value(XElement? parent, string name) => parent?.Element(name)?.Value;
    private static IEnumerable<XElement> Rows(XElement root, string section) => root.Element(section)?.Elements("ROW") ?? [];
    private static int? Int(string? value) => int.TryParse(value, CultureInfo.InvariantCulture, out var number) ? number : null;
    private static long? Long(JsonNode? node) => long.TryParse(node?.ToString(), CultureInfo.InvariantCulture, out var number) ? number : null;

    private static decimal Money(XElement? parent, string name)
        => decimal.TryParse(Value(parent, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;

    private static DateTimeOffset? Time(JsonNode? node)
        => DateTimeOffset.TryParse(node?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;
}
