// Stand-in for the UAPKI library: one session with its certificate cache, opened PKCS#12 storage
// and selected key, answering the JSON methods the application sends (INIT, OPEN, CLOSE, KEYS,
// SELECT_KEY, ADD_CERT, CERT_INFO, GET_CERT, SIGN, VERIFY) with .NET PKCS#12, X.509 and CMS.
// No network I/O: CAdES-T is produced like CAdES-BES (no timestamp token), OCSP/CRL are not checked.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brilelor.Stubs.Uapki;

public sealed class StubSession : IDisposable
{
    public const int GeneralError = 0x0001;
    public const int InvalidParameter = 0x0002;
    public const int UnsupportedMethod = 0x0003;
    public const int NotInitialized = 0x0004;
    public const int KeystoreNotOpen = 0x0110;
    public const int InvalidContainerOrPassword = 0x0111;
    public const int KeyNotFound = 0x0112;
    public const int KeyNotSelected = 0x0113;
    public const int CertificateNotFound = 0x0120;
    public const int InvalidCertificate = 0x0121;
    public const int InvalidSignature = 0x0130;
    public const int UnsupportedSignatureFormat = 0x0131;

    private const string SubjectDirectoryAttributesOid = "2.5.29.9";
    private const string SigningCertificateV2Oid = "1.2.840.113549.1.9.16.2.47";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

    private static readonly Dictionary<string, string> ShortNames = new()
    {
        ["2.5.4.3"] = "CN", ["2.5.4.4"] = "SN", ["2.5.4.5"] = "SERIALNUMBER", ["2.5.4.6"] = "C",
        ["2.5.4.7"] = "L", ["2.5.4.8"] = "ST", ["2.5.4.9"] = "STREET", ["2.5.4.10"] = "O",
        ["2.5.4.11"] = "OU", ["2.5.4.12"] = "T", ["2.5.4.42"] = "G", ["2.5.4.97"] = "OI",
        ["1.2.840.113549.1.9.1"] = "E"
    };

    private readonly object _sync = new();
    private readonly Dictionary<string, X509Certificate2> _certificates = new(StringComparer.OrdinalIgnoreCase);
    private List<StoredKey>? _storage;
    private StoredKey? _selected;
    private bool _initialized;

    private sealed record StoredKey(string Id, AsymmetricAlgorithm Key, byte[] PublicKeyInfo);

    private sealed class StubError(int code, string name, string? message = null) : Exception(message ?? name)
    {
        public int Code { get; } = code;
        public string Name { get; } = name;
    }

    public string Process(string requestJson)
    {
        lock (_sync)
        {
            try
            {
                var request = JsonNode.Parse(requestJson) as JsonObject
                              ?? throw new StubError(InvalidParameter, "INVALID_JSON");
                var method = request["method"]?.GetValue<string>() ?? throw new StubError(InvalidParameter, "INVALID_PARAMETER", "method");
                var parameters = request["parameters"] as JsonObject ?? new JsonObject();
                if (!_initialized && method != "INIT")
                    throw new StubError(NotInitialized, "NOT_INITIALIZED");
                var result = method switch
                {
                    "INIT" => Init(parameters),
                    "OPEN" => Open(parameters),
                    "CLOSE" => Close(),
                    "KEYS" => Keys(parameters),
                    "SELECT_KEY" => SelectKey(parameters),
                    "ADD_CERT" => AddCertificates(parameters),
                    "CERT_INFO" => CertificateInfo(parameters),
                    "GET_CERT" => GetCertificate(parameters),
                    "SIGN" => Sign(parameters),
                    "VERIFY" => Verify(parameters),
                    _ => throw new StubError(UnsupportedMethod, "UNSUPPORTED_METHOD", method)
                };
                return new JsonObject { ["errorCode"] = 0, ["method"] = method, ["result"] = result }.ToJsonString();
            }
            catch (StubError error)
            {
                return Error(error.Code, error.Name, error.Message);
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
            {
                return Error(InvalidParameter, "INVALID_PARAMETER", exception.Message);
            }
        }
    }

    public static string Error(int code, string name, string? message = null) =>
        new JsonObject { ["errorCode"] = code, ["error"] = name, ["message"] = message ?? name }.ToJsonString();

    private JsonObject Init(JsonObject parameters)
    {
        // Trusted certificates join the session's certificate cache, as the cache directory would hold them.
        foreach (var item in parameters["certCache"]?["trustedCerts"]?.AsArray() ?? [])
        {
            if (TryAddCertificate(item?.GetValue<string>(), out _) is not 0)
                throw new StubError(InvalidCertificate, "INVALID_CERTIFICATE", "trustedCerts");
        }
        _initialized = true;
        return new JsonObject();
    }

    private JsonObject Open(JsonObject parameters)
    {
        var provider = parameters["provider"]?.GetValue<string>();
        if (!string.Equals(provider, "PKCS12", StringComparison.OrdinalIgnoreCase))
            throw new StubError(InvalidParameter, "UNSUPPORTED_PROVIDER", provider);
        var bytes = Convert.FromBase64String(Required(parameters["openParams"]?["bytes"], "openParams.bytes"));
        var password = parameters["password"]?.GetValue<string>() ?? string.Empty;

        var keys = new List<StoredKey>();
        var certificates = new List<X509Certificate2>();
        try
        {
            var info = Pkcs12Info.Decode(bytes, out _, skipCopy: false);
            if (info.IntegrityMode == Pkcs12IntegrityMode.Password && !info.VerifyMac(password))
                throw new StubError(InvalidContainerOrPassword, "INVALID_PASSWORD");
            foreach (var contents in info.AuthenticatedSafe)
            {
                if (contents.ConfidentialityMode == Pkcs12ConfidentialityMode.Password)
                    contents.Decrypt(password);
                else if (contents.ConfidentialityMode != Pkcs12ConfidentialityMode.None)
                    continue;
                foreach (var bag in contents.GetBags())
                {
                    switch (bag)
                    {
                        case Pkcs12CertBag certificateBag when certificateBag.IsX509Certificate:
                            certificates.Add(certificateBag.GetCertificate());
                            break;
                        case Pkcs12ShroudedKeyBag shroudedKeyBag:
                            AddKey(keys, Pkcs8PrivateKeyInfo.DecryptAndDecode(password, shroudedKeyBag.EncryptedPkcs8PrivateKey, out _));
                            break;
                        case Pkcs12KeyBag keyBag:
                            AddKey(keys, Pkcs8PrivateKeyInfo.Decode(keyBag.Pkcs8PrivateKey, out _, skipCopy: false));
                            break;
                    }
                }
            }
        }
        catch (CryptographicException exception)
        {
            keys.ForEach(key => key.Key.Dispose());
            throw new StubError(InvalidContainerOrPassword, "INVALID_CONTAINER_OR_PASSWORD", exception.Message);
        }

        ReleaseStorage();
        _storage = keys;
        foreach (var certificate in certificates)
            Cache(certificate);
        return new JsonObject();
    }

    private static void AddKey(List<StoredKey> keys, Pkcs8PrivateKeyInfo info)
    {
        // Only EC and RSA private keys are loaded; a key with any other algorithm, such as the
        // DSTU 4145 keys that the real UAPKI library handles, is skipped without an error in this
        // stub, so KEYS and SELECT_KEY never see it.
        AsymmetricAlgorithm? key = info.AlgorithmId.Value switch
        {
            "1.2.840.10045.2.1" => ECDsa.Create(),
            "1.2.840.113549.1.1.1" => RSA.Create(),
            _ => null
        };
        if (key is null)
            return;
        key.ImportPkcs8PrivateKey(info.Encode(), out _);
        var publicKeyInfo = key.ExportSubjectPublicKeyInfo();
        keys.Add(new StoredKey(Convert.ToHexString(SHA256.HashData(publicKeyInfo)), key, publicKeyInfo));
    }

    private JsonObject Close()
    {
        if (_storage is null)
            throw new StubError(KeystoreNotOpen, "KEYSTORE_IS_NOT_OPEN");
        ReleaseStorage();
        return new JsonObject();
    }

    private JsonObject Keys(JsonObject parameters)
    {
        var storage = _storage ?? throw new StubError(KeystoreNotOpen, "KEYSTORE_IS_NOT_OPEN");
        var withPublicKey = parameters["returnPublicKey"]?.GetValue<bool>() ?? false;
        var keys = new JsonArray();
        foreach (var key in storage)
        {
            var item = new JsonObject { ["id"] = key.Id, ["mechanisms"] = new JsonArray(key.Key is ECDsa ? "ECDSA" : "RSA") };
            if (withPublicKey)
                item["publicKey"] = Convert.ToBase64String(key.PublicKeyInfo);
            keys.Add((JsonNode)item);
        }
        return new JsonObject { ["keys"] = keys };
    }

    private JsonObject SelectKey(JsonObject parameters)
    {
        var storage = _storage ?? throw new StubError(KeystoreNotOpen, "KEYSTORE_IS_NOT_OPEN");
        var id = Required(parameters["id"], "id");
        _selected = storage.FirstOrDefault(key => string.Equals(key.Id, id, StringComparison.OrdinalIgnoreCase))
                    ?? throw new StubError(KeyNotFound, "KEY_NOT_FOUND", id);
        var result = new JsonObject { ["id"] = _selected.Id };
        if (FindCertificate(_selected) is { } certificateId)
            result["certId"] = certificateId;
        return result;
    }

    private JsonObject AddCertificates(JsonObject parameters)
    {
        var certificates = parameters["certificates"]?.AsArray() ?? throw new StubError(InvalidParameter, "INVALID_PARAMETER", "certificates");
        var added = new JsonArray();
        foreach (var item in certificates)
        {
            var code = TryAddCertificate(item?.GetValue<string>(), out var certificateId);
            added.Add((JsonNode)(code == 0
                ? new JsonObject { ["errorCode"] = 0, ["certId"] = certificateId }
                : new JsonObject { ["errorCode"] = code, ["error"] = "INVALID_CERTIFICATE" }));
        }
        return new JsonObject { ["added"] = added };
    }

    private JsonObject CertificateInfo(JsonObject parameters)
    {
        var certificate = LookUp(Required(parameters["certId"], "certId"));
        var extensions = new JsonArray();
        foreach (var extension in certificate.Extensions)
        {
            var item = new JsonObject
            {
                ["extnId"] = extension.Oid?.Value,
                ["critical"] = extension.Critical,
                ["bytes"] = Convert.ToBase64String(extension.RawData)
            };
            if (extension.Oid?.Value == SubjectDirectoryAttributesOid)
                item["decoded"] = new JsonObject { ["value"] = new JsonObject { ["attributes"] = DecodeAttributes(extension.RawData) } };
            extensions.Add((JsonNode)item);
        }
        return new JsonObject
        {
            ["version"] = certificate.Version,
            ["serialNumber"] = certificate.SerialNumber.ToUpperInvariant(),
            ["issuer"] = Names(certificate.IssuerName),
            ["subject"] = Names(certificate.SubjectName),
            ["validity"] = new JsonObject
            {
                ["notBefore"] = FormatTime(certificate.NotBefore),
                ["notAfter"] = FormatTime(certificate.NotAfter)
            },
            ["extensions"] = extensions,
            ["selfSigned"] = certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData)
        };
    }

    private JsonObject GetCertificate(JsonObject parameters) =>
        new() { ["bytes"] = Convert.ToBase64String(LookUp(Required(parameters["certId"], "certId")).RawData) };

    private JsonObject Sign(JsonObject parameters)
    {
        var key = _selected ?? throw new StubError(KeyNotSelected, "KEY_NOT_SELECTED");
        var certificate = FindCertificate(key) is { } certificateId
            ? _certificates[certificateId]
            : throw new StubError(CertificateNotFound, "CERT_NOT_FOUND", "no certificate for the selected key");
        var signParams = parameters["signParams"] as JsonObject ?? new JsonObject();
        var format = signParams["signatureFormat"]?.GetValue<string>() ?? "CAdES-BES";
        if (format is not ("CAdES-BES" or "CAdES-T" or "CMS"))
            throw new StubError(UnsupportedSignatureFormat, "UNSUPPORTED_SIGNATURE_FORMAT", format);
        var detached = signParams["detachedData"]?.GetValue<bool>() ?? true;
        var includeCertificate = signParams["includeCert"]?.GetValue<bool>() ?? false;
        var includeTime = signParams["includeTime"]?.GetValue<bool>() ?? false;

        var signatures = new JsonArray();
        foreach (var item in parameters["dataTbs"]?.AsArray() ?? throw new StubError(InvalidParameter, "INVALID_PARAMETER", "dataTbs"))
        {
            var data = Convert.FromBase64String(Required(item?["bytes"], "dataTbs.bytes"));
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate, key.Key)
            {
                DigestAlgorithm = new Oid(Sha256Oid),
                IncludeOption = includeCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None
            };
            if (includeTime)
                signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
            if (format != "CMS")
                signer.SignedAttributes.Add(SigningCertificateV2(certificate));
            var cms = new SignedCms(new ContentInfo(data), detached);
            cms.ComputeSignature(signer);
            signatures.Add((JsonNode)new JsonObject { ["id"] = item?["id"]?.GetValue<string>(), ["bytes"] = Convert.ToBase64String(cms.Encode()) });
        }
        return new JsonObject { ["signatures"] = signatures };
    }

    private JsonObject Verify(JsonObject parameters)
    {
        var signed = Convert.FromBase64String(Required(parameters["signature"]?["bytes"], "signature.bytes"));
        var cms = new SignedCms();
        try
        {
            cms.Decode(signed);
        }
        catch (CryptographicException exception)
        {
            throw new StubError(InvalidSignature, "INVALID_SIGNATURE", exception.Message);
        }

        var infos = new JsonArray();
        foreach (var signerInfo in cms.SignerInfos)
        {
            var valid = true;
            try
            {
                signerInfo.CheckSignature(verifySignatureOnly: true);
            }
            catch (CryptographicException)
            {
                valid = false;
            }
            var info = new JsonObject
            {
                ["validSignatures"] = valid,
                ["status"] = valid ? "VALID" : "INVALID"
            };
            if (signerInfo.Certificate is { } signerCertificate)
                info["signerCertId"] = Cache(X509CertificateLoader.LoadCertificate(signerCertificate.RawData));
            var signingTime = signerInfo.SignedAttributes.Cast<CryptographicAttributeObject>()
                .SelectMany(attribute => attribute.Values.Cast<AsnEncodedData>())
                .OfType<Pkcs9SigningTime>().FirstOrDefault();
            if (signingTime is not null)
                info["signingTime"] = FormatTime(signingTime.SigningTime);
            infos.Add((JsonNode)info);
        }
        return new JsonObject
        {
            ["content"] = new JsonObject
            {
                ["type"] = cms.ContentInfo.ContentType.Value,
                ["bytes"] = Convert.ToBase64String(cms.ContentInfo.Content)
            },
            ["signatureInfos"] = infos
        };
    }

    private int TryAddCertificate(string? base64, out string? certificateId)
    {
        certificateId = null;
        try
        {
            certificateId = Cache(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64 ?? string.Empty)));
            return 0;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return InvalidCertificate;
        }
    }

    // Certificate ids are the upper-case hex SHA-256 of the DER; a certificate already cached is kept once.
    private string Cache(X509Certificate2 certificate)
    {
        var id = Convert.ToHexString(SHA256.HashData(certificate.RawData));
        if (!_certificates.TryAdd(id, certificate))
            certificate.Dispose();
        return id;
    }

    private X509Certificate2 LookUp(string certificateId) =>
        _certificates.TryGetValue(certificateId, out var certificate)
            ? certificate
            : throw new StubError(CertificateNotFound, "CERT_NOT_FOUND", certificateId);

    private string? FindCertificate(StoredKey key) =>
        _certificates.FirstOrDefault(pair => pair.Value.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(key.PublicKeyInfo)).Key;

    private static JsonObject Names(X500DistinguishedName name)
    {
        var names = new JsonObject();
        foreach (var relativeName in name.EnumerateRelativeDistinguishedNames())
        {
            if (relativeName.HasMultipleElements || relativeName.GetSingleElementValue() is not { } value)
                continue;
            var oid = relativeName.GetSingleElementType().Value!;
            var shortName = ShortNames.GetValueOrDefault(oid, oid);
            if (!names.ContainsKey(shortName))
                names[shortName] = value;
        }
        return names;
    }

    // subjectDirectoryAttributes ::= SEQUENCE OF Attribute { type OID, values SET OF value }; each first string value is returned.
    private static JsonArray DecodeAttributes(byte[] extensionValue)
    {
        var attributes = new JsonArray();
        var sequence = new AsnReader(extensionValue, AsnEncodingRules.DER).ReadSequence();
        while (sequence.HasData)
        {
            var attribute = sequence.ReadSequence();
            var type = attribute.ReadObjectIdentifier();
            var values = attribute.ReadSetOf();
            if (!values.HasData)
                continue;
            var tag = values.PeekTag();
            var value = tag.TagClass == TagClass.Universal
                ? values.ReadCharacterString((UniversalTagNumber)tag.TagValue)
                : Convert.ToBase64String(values.ReadEncodedValue().Span);
            attributes.Add((JsonNode)new JsonObject { ["type"] = type, ["value"] = value });
        }
        return attributes;
    }

    // ESS signing-certificate-v2 (RFC 5035) with the SHA-256 hash of the signer certificate, as CAdES-BES requires.
    private static AsnEncodedData SigningCertificateV2(X509Certificate2 certificate)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        using (writer.PushSequence())
        using (writer.PushSequence())
            writer.WriteOctetString(SHA256.HashData(certificate.RawData));
        return new AsnEncodedData(SigningCertificateV2Oid, writer.Encode());
    }

    private static string FormatTime(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    private static string Required(JsonNode? node, string name)
    {
        var value = node?.GetValue<string>();
        return string.IsNullOrEmpty(value) ? throw new StubError(InvalidParameter, "INVALID_PARAMETER", name) : value;
    }

    private void ReleaseStorage()
    {
        _storage?.ForEach(key => key.Key.Dispose());
        _storage = null;
        _selected = null;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            ReleaseStorage();
            foreach (var certificate in _certificates.Values)
                certificate.Dispose();
            _certificates.Clear();
        }
    }
}
