/*
 * Resolves a company certificate for keys opened in a UAPKI session by asking certificate
 * authorities over CMP. ResolveAsync gathers the keys' public identifiers and hands them to
 * CmpClient.FindCertificateAsync with a callback. Each PKCS#7 reply is parsed, its certificates
 * are added to the session, and then every key identifier is selected in turn to find a linked
 * certificate that is currently valid and carries a company identity. The callback reports whether
 * the reply was accepted. When a reply is rejected, the reasons are collected and logged once. The
 * result is null when discovery is disabled or no reply is accepted.
 */
using System.Text.Json.Nodes;
using System.Security.Cryptography.X509Certificates;

namespace Brilelor.Windows.Infrastructure;
// Finds the issuer certificate for a key.
public sealed class IssuerCertificateResolver(CmpClient cmpClient, CertificateDiscoveryOptions options, ILogger<IssuerCertificateResolver> logger)
{
    /// <summary>
    /// Returns null without contacting any authority when discovery is disabled, and throws
    /// InvalidDataException when no key yields a usable identifier.
    /// </summary>
    public async Task<UapkiResolvedCertificate?> ResolveAsync(UapkiNativeSession session, JsonArray keys, CancellationToken cancellationToken)
    {
        if (!options.Enabled)
        {
            return null;
        }

        // Takes both "id" and "keyId2" from every key, drops null or blank values, and keeps one
        // of any identifiers that differ only in case. For example, id "AB" and keyId2 "ab" give
        // one identifier.
        string[] identifiers = keys
            .SelectMany<JsonNode, string?>(key => new[] { key?["id"]?.GetValue<string>(), key?["keyId2"]?.GetValue<string>() })
            .Where(identifier => !string.IsNullOrWhiteSpace(identifier))
            .Select(identifier => identifier!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (identifiers.Length == 0)
        {
            throw new InvalidDataException("UAPKI не повернула публічний ідентифікатор ключа для пошуку сертифіката.");
        }

        UapkiResolvedCertificate? resolved = null;
        // Each callback overwrites resolved, so the value read afterwards is the one from the last
        // callback. It is discarded when FindCertificateAsync returns false.
        bool attempted = await cmpClient.FindCertificateAsync(
            identifiers,
            (authority, pkcs7, token) =>
            {
                resolved = TryAcceptResponse(session, keys, authority, pkcs7);
                return Task.FromResult(resolved is not null);
            },
            cancellationToken);

        return attempted ? resolved : null;
    }

    /// <summary>
    /// Returns the first key and certificate pair that passes every check, or null after logging
    /// why the reply was unusable.
    /// </summary>
    private UapkiResolvedCertificate? TryAcceptResponse(UapkiNativeSession session, JsonArray keys, CertificateAuthorityRegistry.CertificateAuthority authority, byte[] pkcs7)
    {
        IReadOnlyList<byte[]> certificates;
        try
        {
            certificates = ExtractCertificates(pkcs7);
            if (certificates.Count == 0)
            {
                logger.LogWarning("CMP certificate response from {IssuerHost} contained no X.509 certificates.", authority.GetCmpEndpoint()?.Host);
                return null;
            }

            // The certificates are added to the session before any SELECT_KEY call, so the lookups
            // below run against a session that already holds them.
            UapkiCertificateInspector.AddCertificates(session, certificates);
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or InvalidDataException or UapkiException)
        {
            logger.LogWarning(exception, "Could not parse or add a CMP certificate response from {IssuerHost}.", authority.GetCmpEndpoint()?.Host);
            return null;
        }

        // Ordinal set, so a reason repeated across several keys or identifiers is reported only
        // once.
        var rejectionReasons = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonNode key in keys)
        {
            // Every identifier of every key is tried in order. The first that passes selection,
            // validity, identity and export checks ends the search.
            foreach (string keyId in UapkiCertificateInspector.GetKeyIdentifiers(key))
            {
                try
                {
                    JsonObject selectKey = session.Process(new JsonObject { ["method"] = "SELECT_KEY", ["parameters"] = new JsonObject { ["id"] = keyId } });
                    // A blank certId means UAPKI linked no certificate to this key, and the next
                    // identifier is tried.
                    string? certificateId = selectKey["result"]?["certId"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(certificateId))
                    {
                        rejectionReasons.Add("no returned certificate matched an opened key");
                        continue;
                    }

                    JsonObject certificateInfo = session.Process(new JsonObject { ["method"] = "CERT_INFO", ["parameters"] = new JsonObject { ["certId"] = certificateId } });
                    JsonObject? info = certificateInfo["result"]?.AsObject();
                    if (!UapkiCertificateInspector.IsCertificateCurrentlyValid(info))
                    {
                        rejectionReasons.Add("a matched certificate was outside its validity period or had unreadable validity dates");
                        continue;
                    }

                    UapkiCompanyIdentity? parsedIdentity = UapkiCertificateInspector.TryReadCompanyIdentity(info);
                    if (parsedIdentity is null)
                    {
                        rejectionReasons.Add("a matched certificate lacked a supported 10-digit tax ID or subject name");
                        continue;
                    }

                    JsonObject exported = session.Process(new JsonObject { ["method"] = "GET_CERT", ["parameters"] = new JsonObject { ["certId"] = certificateId } });
                    string? certificateBytes = exported["result"]?["bytes"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(certificateBytes))
                    {
                        rejectionReasons.Add("UAPKI did not return the selected certificate bytes");
                        continue;
                    }

                    // Malformed base64 throws FormatException here. The catch below records it and
                    // moves on to the next identifier.
                    byte[] der = Convert.FromBase64String(certificateBytes);
                    // Copies the parsed identity and fills in the key id, the DER bytes, the
                    // issuer CN and the holder's full name, each of which may be null.
                    UapkiCompanyIdentity identity = parsedIdentity with
                    {
                        KeyId = keyId,
                        Certificate = der,
                        IssuerCommonName = info?["issuer"]?["CN"]?.GetValue<string>(),
                        HolderName = UapkiCertificateInspector.TryReadHolder(info)?.FullName
                    };
                    return new UapkiResolvedCertificate(identity, keyId, der);
                }
                catch (Exception exception) when (exception is UapkiException or FormatException or InvalidOperationException)
                {
                    // Catching per identifier keeps one failing key from stopping the checks of
                    // the rest.
                    rejectionReasons.Add("UAPKI could not select or read a certificate for an opened key");
                    logger.LogDebug(exception, "UAPKI could not select or read a CMP certificate from {IssuerHost}.", authority.GetCmpEndpoint()?.Host);
                }
            }
        }

        // The fallback text appears when no identifier was checked at all, for example when keys
        // is empty.
        logger.LogWarning("CMP certificate response from {IssuerHost} was rejected: {RejectionReasons}.", authority.GetCmpEndpoint()?.Host,
            rejectionReasons.Count == 0 ? "no opened key could be checked" : string.Join("; ", rejectionReasons));
        return null;
    }

    /// <summary>
    /// Import may throw CryptographicException, which TryAcceptResponse catches. Certificates with
    /// identical raw bytes are kept once. The byte arrays are taken before the finally block
    /// disposes every imported certificate.
    /// </summary>
    private static IReadOnlyList<byte[]> ExtractCertificates(byte[] pkcs7)
    {
        var certificates = new X509Certificate2Collection();
        certificates.Import(pkcs7);
        try
        {
            return certificates.Cast<X509Certificate2>()
                .Select(certificate => certificate.RawData)
                .Distinct(ByteArrayComparer.Instance)
                .ToArray();
        }
        finally
        {
            foreach (X509Certificate2 certificate in certificates)
            {
                certificate.Dispose();
            }
        }
    }

    private sealed class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public static ByteArrayComparer Instance { get; } = new();

        /// <summary>
        /// Compares contents byte by byte. A null on either side is never equal.
        /// </summary>
        public bool Equals(byte[]? left, byte[]? right) => left is not null && right is not null && left.AsSpan().SequenceEqual(right);

        /// <summary>
        /// Hashes every byte, so arrays with equal contents hash alike, as Equals requires.
        /// </summary>
        public int GetHashCode(byte[] value)
        {
            var hash = new HashCode();
            foreach (byte item in value)
            {
                hash.Add(item);
            }

            return hash.ToHashCode();
        }
    }
}

public sealed record UapkiResolvedCertificate(UapkiCompanyIdentity Identity, string KeyId, byte[] Certificate);
public sealed class IssuerDiscoveryException(string message, Exception? innerException = null) : Exception(message, innerException);
