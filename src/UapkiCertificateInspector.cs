/*
 * Opens a key container in a native UAPKI session and returns the company identity of the first
 * key whose certificate is valid now and carries a Ukrainian tax number, together with that
 * certificate's bytes. The session is driven by JSON commands: KEYS lists keys, SELECT_KEY binds a
 * key and yields a certId, and CERT_INFO and GET_CERT read that certificate. A certificate
 * supplied by the caller is sent with ADD_CERT before any key is selected. When no key maps to a
 * certificate and discovery is enabled, the issuer resolver is given the same open session and key
 * list. Static helpers turn CERT_INFO JSON into identity, holder and display metadata without
 * needing a session.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Brilelor.Windows.Infrastructure;

public sealed class UapkiCertificateInspector
{
    private readonly UapkiSessionFactory sessions;
    private readonly IssuerCertificateResolver resolver;
    private readonly CertificateDiscoveryOptions discoveryOptions;

    /// <summary>
    /// Subject directory attribute types read by ReadTaxIdentifiers: values under the first are
    /// accepted only with 10 digits, values under the second with 8 or 10.
    /// </summary>
    private const string DrfoAttributeOid = "1.2.804.2.1.1.1.11.1.4.1.1";
    private const string EdrpouAttributeOid = "1.2.804.2.1.1.1.11.1.4.2.1";

    public UapkiCertificateInspector(
        UapkiSessionFactory sessions,
        IssuerCertificateResolver resolver,
        CertificateDiscoveryOptions discoveryOptions)
    {
        this.sessions = sessions;
        this.resolver = resolver;
        this.discoveryOptions = discoveryOptions;
    }

    /// <summary>
    /// Tries every identifier of every key in order and returns at the first certificate that is
    /// valid now and yields an identity. Keys that cannot be selected or have no certificate are
    /// skipped. The errors tell apart three cases: only out-of-date certificates, certificates with
    /// no usable tax number, and no certificate at all while discovery is off.
    /// </summary>
    public async Task<UapkiCompanyIdentity> InspectKeyContainerAsync(
        byte[] container,
        string password,
        byte[]? certificate = null,
        CancellationToken cancellationToken = default)
    {
        if (container.Length == 0)
        {
            throw new InvalidDataException("Файл ключа порожній.");
        }

        // The session lives until the method returns, so it stays open while the resolver is
        // awaited below.
        using var session = sessions.Create(offline: false);
        session.OpenKeyContainerMemory(container, password);
        // Adding the certificate first means it is already in the session when KEYS and SELECT_KEY
        // run below.
        AddCertificate(session, certificate);

        var keys = session.Process(new JsonObject
        {
            ["method"] = "KEYS",
            ["parameters"] = new JsonObject { ["returnPublicKey"] = true }
        })["result"]?["keys"]?.AsArray();
        // An empty key list fails here even when discovery is enabled, because the resolver needs
        // keys to work from.
        if (keys is null || keys.Count == 0)
        {
            throw new InvalidDataException("UAPKI не знайшов особистий ключ у файлі. Перевірте формат файла та пароль.");
        }

        var foundKey = false;
        var foundExpiredCertificate = false;
        foreach (var key in keys)
        {
            foreach (var keyId in GetKeyIdentifiers(key))
            {
                string? certId;
                try
                {
                    certId = session.Process(new JsonObject
                    {
                        ["method"] = "SELECT_KEY",
                        ["parameters"] = new JsonObject { ["id"] = keyId }
                    })["result"]?["certId"]?.GetValue<string>();
                }
                catch (UapkiException)
                {
                    // A rejected identifier does not end the search, since the same key may still
                    // select under its other identifier from GetKeyIdentifiers.
                    continue;
                }

                if (string.IsNullOrWhiteSpace(certId))
                {
                    continue;
                }

                // Set as soon as any key maps to a certificate, even an expired or unusable one;
                // that alone stops the resolver fallback below.
                foundKey = true;
                var info = session.Process(new JsonObject
                {
                    ["method"] = "CERT_INFO",
                    ["parameters"] = new JsonObject { ["certId"] = certId }
                });
                var certificateInfo = info["result"]?.AsObject();
                // Missing or unparsable validity dates also count as not valid here.
                if (!IsCertificateCurrentlyValid(certificateInfo))
                {
                    foundExpiredCertificate = true;
                    continue;
                }

                var identity = TryReadCompanyIdentity(certificateInfo);
                if (identity is not null)
                {
                    var bytes = ReadCertificate(session, certId);
                    // TryReadCompanyIdentity leaves the key, issuer, holder and certificate fields
                    // empty; they are filled here from the selected key and session.
                    return identity with
                    {
                        KeyId = keyId,
                        IssuerCommonName = certificateInfo?["issuer"]?["CN"]?.GetValue<string>(),
                        HolderName = TryReadHolder(certificateInfo)?.FullName,
                        Certificate = bytes
                    };
                }
            }
        }

        // The expiry message wins over the others. For example, if one certificate was expired and
        // another lacked a tax number, the user is told about the expiry.
        if (foundKey || !discoveryOptions.Enabled)
        {
            if (foundExpiredCertificate)
            {
                throw new InvalidDataException("Сертифікат КЕП ще не чинний або строк його дії минув.");
            }

            throw new InvalidDataException(foundKey
                ? "Сертифікат не відповідає ключу або не містить українського 10-значного РНОКПП чи 8-значного ЄДРПОУ."
                : "UAPKI відкрила файл ключа, але не знайшла сертифікат власника. Автоматичне отримання сертифіката вимкнено в конфігурації.");
        }

        UapkiResolvedCertificate? resolved;
        try
        {
            // Only timeouts are rewrapped with a network hint; other exceptions from the resolver
            // propagate unchanged.
            resolved = await resolver.ResolveAsync(session, keys, cancellationToken);
        }
        catch (TimeoutException ex)
        {
            throw new IssuerDiscoveryException(
                "Не вдалося отримати сертифікат від КНЕДП за відведений час. Перевірте підключення до мережі та повторіть спробу.",
                ex);
        }

        return resolved is not null ? resolved.Identity : throw new IssuerDiscoveryException(
            "Сертифікат власника не знайдено в контейнері або кеші. КНЕДП не повернули сертифікат для відкритого ключа.",
            null);
    }

    /// <summary>
    /// A null or empty argument is a no-op. Normalization then runs again inside AddCertificates,
    /// and bytes with no PEM block pass through it unchanged.
    /// </summary>
    public static void AddCertificate(UapkiNativeSession session, byte[]? certificate)
    {
        if (certificate is null || certificate.Length == 0)
        {
            return;
        }

        AddCertificates(session, [NormalizeCertificate(certificate)]);
    }

    /// <summary>
    /// Returns the key's "id" and then "keyId2", dropping blanks and dropping keyId2 when it equals
    /// id ignoring case. For example, id "AB" with keyId2 "ab" gives ["AB"], and a key with neither
    /// gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetKeyIdentifiers(JsonNode? key)
    {
        var result = new List<string>(2);
        var id = key?["id"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(id))
        {
            result.Add(id);
        }

        var secondaryId = key?["keyId2"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(secondaryId) &&
            !result.Contains(secondaryId, StringComparer.OrdinalIgnoreCase))
        {
            result.Add(secondaryId);
        }

        return result;
    }

    /// <summary>
    /// Sends all certificates as base64 in one ADD_CERT call. It succeeds only if the reply lists
    /// exactly one entry per input and each entry's errorCode is 0. A missing errorCode reads as
    /// null, which is not 0, so it fails too.
    /// </summary>
    public static void AddCertificates(UapkiNativeSession session, IReadOnlyList<byte[]> certificates)
    {
        if (certificates.Count == 0)
        {
            return;
        }

        var normalized = certificates.Select(NormalizeCertificate).ToArray();

        JsonObject response;
        try
        {
            response = session.Process(new JsonObject
            {
                ["method"] = "ADD_CERT",
                ["parameters"] = new JsonObject
                {
                    ["certificates"] = new JsonArray(normalized
                        .Select(certificate => JsonValue.Create(Convert.ToBase64String(certificate)))
                        .ToArray<JsonNode?>())
                }
            });
        }
        catch (UapkiException ex)
        {
            // Library failures are rethrown with the same user-facing message as a rejected entry
            // below.
            throw new InvalidDataException("Не вдалося прочитати сертифікат КЕП. Виберіть сертифікат у форматі DER або PEM.", ex);
        }

        var added = response["result"]?["added"]?.AsArray();
        if (added is null
            || added.Count != certificates.Count
            || added.Any(item => item?["errorCode"]?.GetValue<int>() is not 0))
        {
            throw new InvalidDataException("Не вдалося прочитати сертифікат КЕП. Виберіть сертифікат у форматі DER або PEM.");
        }
    }

    /// <summary>
    /// Returns the DER bytes of the given certId, decoded from the base64 "bytes" field of
    /// GET_CERT.
    /// </summary>
    private static byte[] ReadCertificate(UapkiNativeSession session, string certificateId)
    {
        var response = session.Process(new JsonObject
        {
            ["method"] = "GET_CERT",
            ["parameters"] = new JsonObject { ["certId"] = certificateId }
        });
        var bytes = response["result"]?["bytes"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(bytes))
        {
            throw new UapkiException("UAPKI did not return the selected signing certificate.");
        }

        return Convert.FromBase64String(bytes);
    }

    /// <summary>
    /// Decodes the input as ASCII only to look for a PEM block; if one is found, its base64 payload
    /// is decoded into binary. Input with no PEM block is returned as is and handed to UAPKI as raw
    /// bytes. Only the first PEM block is used.
    /// </summary>
    private static byte[] NormalizeCertificate(byte[] certificate)
    {
        var text = Encoding.ASCII.GetString(certificate);
        if (!PemEncoding.TryFind(text, out var pem))
        {
            return certificate;
        }

        try
        {
            return Convert.FromBase64String(text[pem.Base64Data].ToString());
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("Файл сертифіката PEM має некоректний формат.", ex);
        }
    }

    /// <summary>
    /// Treats the window as half-open: valid from notBefore inclusive up to notAfter exclusive, so
    /// a clock exactly at notAfter gives false. currentTime replaces the system clock when given.
    /// </summary>
    public static bool IsCertificateCurrentlyValid(JsonObject? certificate, DateTimeOffset? currentTime = null)
    {
        var validity = certificate?["validity"];
        var notBefore = validity?["notBefore"]?.GetValue<string>();
        var notAfter = validity?["notAfter"]?.GetValue<string>();
        if (!TryParseCertificateTime(notBefore, out var notBeforeUtc) ||
            !TryParseCertificateTime(notAfter, out var notAfterUtc))
        {
            return false;
        }

        // TryParseCertificateTime yields UTC values, so the comparison uses the UTC form of the
        // clock too.
        var now = (currentTime ?? DateTimeOffset.UtcNow).UtcDateTime;
        return notBeforeUtc <= now && now < notAfterUtc;
    }

    /// <summary>
    /// Builds an identity from CERT_INFO JSON, or returns null if there is no tax number or no name
    /// can be formed. Serial and expiry come straight from the JSON as strings, and missing ones
    /// become empty.
    /// </summary>
    public static UapkiCompanyIdentity? TryReadCompanyIdentity(JsonObject? certificate)
    {
        if (certificate is null)
        {
            return null;
        }

        var (taxId, edrpou) = ReadTaxIdentifiers(certificate);
        var subject = certificate["subject"] as JsonObject;
        var commonName = ReadTrimmed(subject?["CN"]);
        var organizationName = ReadTrimmed(subject?["O"]);
        var hasIndividualName = ReadTrimmed(subject?["SN"]) is not null ||
                                ReadTrimmed(subject?["G"]) is not null;
        // An 8-digit tax number prefers the organization name O. A 10-digit one prefers CN when
        // the subject has a surname or given name, and otherwise also prefers O. For example, a
        // 10-digit number with SN set, CN "Petrenko" and O "LLC" gives "Petrenko".
        var name = taxId?.Length == 8
            ? organizationName ?? commonName
            : hasIndividualName ? commonName ?? organizationName
            : organizationName ?? commonName;
        // Last fallback: SN and G joined with a space, without trimming. If both are blank the
        // result is empty, which the check below rejects.
        name ??= string.Join(' ', new[] { subject?["SN"]?.GetValue<string>(), subject?["G"]?.GetValue<string>() }
            .Where(value => !string.IsNullOrWhiteSpace(value)));

        if (taxId is null || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var serial = certificate["serialNumber"]?.GetValue<string>();
        var validTo = certificate["validity"]?["notAfter"]?.GetValue<string>();
        return new UapkiCompanyIdentity(taxId, name, serial ?? string.Empty, validTo ?? string.Empty, string.Empty)
        {
            OrganizationTaxId = edrpou
        };
    }

    /// <summary>
    /// Returns non-null in both branches. Without SN or G the holder is just the trimmed CN, or an
    /// empty name, with no surname or given name set.
    /// </summary>
    public static CertificateHolderIdentity? TryReadHolder(JsonObject? certificate)
    {
        var subject = certificate?["subject"] as JsonObject;
        var surname = ReadTrimmed(subject?["SN"]);
        var givenName = ReadTrimmed(subject?["G"]);
        if (surname is null && givenName is null)
        {
            return new CertificateHolderIdentity(ReadTrimmed(subject?["CN"]) ?? string.Empty, null, null);
        }

        var fullName = string.Join(' ', new[] { surname, givenName }.Where(value => value is not null));
        return new CertificateHolderIdentity(fullName, surname, givenName);
    }

    public CertificateHolderIdentity? ReadHolder(EncryptedCertificateStore.StoredKeyContainer key) =>
        ReadMetadata(key).Holder;

    /// <summary>
    /// Unlike InspectKeyContainerAsync, this does not check validity, so metadata is returned for
    /// expired certificates too.
    /// </summary>
    public CertificateDisplayMetadata ReadMetadata(EncryptedCertificateStore.StoredKeyContainer key)
    {
        using var session = sessions.Create(offline: false);
        session.OpenKeyContainerMemory(key.Container, key.Password);
        AddCertificate(session, key.Certificate);

        string? certId = null;
        // The stored KeyId is tried first. A library exception here propagates, unlike in the scan
        // below.
        if (!string.IsNullOrWhiteSpace(key.KeyId))
        {
            var selected = session.Process(new JsonObject
            {
                ["method"] = "SELECT_KEY",
                ["parameters"] = new JsonObject { ["id"] = key.KeyId }
            });
            certId = selected["result"]?["certId"]?.GetValue<string>();
        }

        if (string.IsNullOrWhiteSpace(certId))
        {
            var keys = session.Process(new JsonObject
            {
                ["method"] = "KEYS",
                ["parameters"] = new JsonObject { ["returnPublicKey"] = true }
            })["result"]?["keys"]?.AsArray();
            // Scans every identifier of every key and stops at the first that yields a certId.
            // Selection failures are skipped, so an empty or missing key list leads to the
            // not-found error below.
            foreach (var keyId in keys?.SelectMany(GetKeyIdentifiers) ?? Array.Empty<string>())
            {
                try
                {
                    var selected = session.Process(new JsonObject
                    {
                        ["method"] = "SELECT_KEY",
                        ["parameters"] = new JsonObject { ["id"] = keyId }
                    });
                    certId = selected["result"]?["certId"]?.GetValue<string>();
                }
                catch (UapkiException)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(certId))
                {
                    break;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(certId))
        {
            throw new InvalidDataException("Сертифікат КЕП не знайдено в контейнері.");
        }

        var info = session.Process(new JsonObject
        {
            ["method"] = "CERT_INFO",
            ["parameters"] = new JsonObject { ["certId"] = certId }
        });
        return ReadDisplayMetadata(info["result"]?.AsObject());
    }

    public static CertificateDisplayMetadata ReadDisplayMetadata(JsonObject? certificateInfo) =>
        new(
            TryReadHolder(certificateInfo),
            certificateInfo?["issuer"]?["CN"]?.GetValue<string>(),
            certificateInfo?["serialNumber"]?.GetValue<string>() ?? string.Empty,
            certificateInfo?["validity"]?["notAfter"]?.GetValue<string>());

    /// <summary>
    /// Trims the value and maps whitespace-only or empty strings to null, so callers can use ??
    /// chains.
    /// </summary>
    private static string? ReadTrimmed(JsonNode? node)
    {
        var value = node?.GetValue<string>()?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Extension attributes come first, in document order, and the first match wins. A 10-digit
    /// value under the first OID becomes the tax id. An 8-digit value under the second becomes both
    /// the EDRPOU and, if no tax id was set earlier, the tax id. So an EDRPOU attribute that comes
    /// before a personal one takes precedence.
    /// </summary>
    private static (string? TaxId, string? Edrpou) ReadTaxIdentifiers(JsonObject certificate)
    {
        string? taxId = null;
        string? edrpou = null;
        var extensions = certificate["extensions"]?.AsArray() ?? [];
        foreach (var extension in extensions)
        {
            var attributes = extension?["decoded"]?["value"]?["attributes"]?.AsArray() ?? [];
            foreach (var attribute in attributes)
            {
                var oid = attribute?["type"]?.GetValue<string>();
                var value = attribute?["value"]?.GetValue<string>();
                if (value is null)
                {
                    continue;
                }

                if (oid == DrfoAttributeOid &&
                    Regex.IsMatch(value, @"^\d{10}$", RegexOptions.CultureInvariant))
                {
                    taxId ??= value;
                }
                else if (oid == EdrpouAttributeOid &&
                         Regex.IsMatch(value, @"^\d{8}$|^\d{10}$", RegexOptions.CultureInvariant))
                {
                    edrpou ??= value;
                    if (value.Length == 8)
                    {
                        taxId ??= value;
                    }
                }
            }
        }

        // If no attribute gave a tax id, the subject SERIALNUMBER is tried next. "TINUA-" is
        // matched case-sensitively and needs 10 digits; "EDRPOU-" is matched ignoring case and
        // needs 8.
        if (taxId is not null)
        {
            return (taxId, edrpou);
        }

        var serialNumber = certificate["subject"]?["SERIALNUMBER"]?.GetValue<string>();
        if (serialNumber?.StartsWith("TINUA-", StringComparison.Ordinal) == true)
        {
            var subjectTaxId = serialNumber["TINUA-".Length..];
            if (Regex.IsMatch(subjectTaxId, @"^\d{10}$", RegexOptions.CultureInvariant))
            {
                return (subjectTaxId, edrpou);
            }
        }

        if (serialNumber?.StartsWith("EDRPOU-", StringComparison.OrdinalIgnoreCase) == true)
        {
            var subjectEdrpou = serialNumber["EDRPOU-".Length..];
            if (Regex.IsMatch(subjectEdrpou, @"^\d{8}$", RegexOptions.CultureInvariant))
            {
                // For example, "edrpou-12345678" with no EDRPOU attribute gives ("12345678",
                // "12345678"). An EDRPOU attribute read earlier is kept as the second value.
                return (subjectEdrpou, edrpou ?? subjectEdrpou);
            }
        }

        return (null, edrpou);
    }

    /// <summary>
    /// Accepts "yyyy-MM-dd HH:mm:ss" or "yyyy-MM-dd HH:mm" only, read as UTC, and returns false on
    /// null or any other shape.
    /// </summary>
    private static bool TryParseCertificateTime(string? value, out DateTime utcTime)
    {
        string[] formats = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"];
        return DateTime.TryParseExact(
            value,
            formats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out utcTime);
    }
}
