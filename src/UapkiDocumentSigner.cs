using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Brilelor.Windows.Infrastructure;

/// <summary>Produces CAdES-BES/T and extracts signed DPS content through the native DLL.</summary>
public sealed class UapkiDocumentSigner(
    UapkiSessionFactory sessions,
    TaxServerOptions options,
    CertificateAuthorityRegistry registry,
    ILogger<UapkiDocumentSigner> logger) : IFiscalSigner
{
    /// <summary>UAPKI error ATSRV_ER_CERT_MISTRUSTED: the certificate chain not found.</summary>
    /// <remarks>
    /// Reported when a qualified timestamp cannot be obtained because the issuer's own certificate is
    /// missing from the trust store. The fix lies in the configuration, not in the signing document,
    /// so the message has to name the missing URL rather than the signing failure.
    /// </remarks>
    private const int CertificateChainNotFoundError = 0x1048;

    /// <summary>Records which call failed, with its real error code, for diagnosing a 503/500 from the fiscal server.</summary>
    private void LogSigningFailure(
        Exception exception,
        string stage,
        long started,
        EncryptedCertificateStore.StoredKeyContainer key,
        bool qualifiedTimestamp,
        IReadOnlyList<string>? tspUrls,
        bool? reused)
    {
        var native = exception as UapkiException;
        var code = native?.ErrorCode;

        // ErrorCode is logged in hex and decimal, for example 0x1048 (4168). It is null for
        // exceptions that are not UapkiException, and NetworkError defaults to false for them.
        logger.LogWarning(
            "UAPKI signing failed at stage '{Stage}' after {TotalMs} ms: {Message} "
          + "ErrorCode={ErrorCode} ErrorName={ErrorName} Method={Method} MethodMs={MethodMs} "
          + "NetworkError={NetworkError} QualifiedTimestamp={QualifiedTimestamp} Tsp={Tsp} "
          + "Issuer={Issuer} Session={SessionSource}",
            stage,
            (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            exception.Message,
            code is { } value ? $@"0x{value:X} ({value})" : null,
            native?.ErrorName,
            native?.Method,
            native?.ElapsedMs,
            native?.IsNetworkError ?? false,
            qualifiedTimestamp,
            DescribeTsp(qualifiedTimestamp, tspUrls),
            IssuerOf(key.Certificate),
            reused is null ? "not created" : reused == true ? "pooled" : "new");
    }

    /// <summary>Names the timestamp endpoints UAPKI had available for the qualified signature.</summary>
    private string DescribeTsp(bool qualifiedTimestamp, IReadOnlyList<string>? tspUrls)
    {
        if (!qualifiedTimestamp)
            return "none";

        // URLs actually passed for this request are reported first. They are followed by
        // configured URLs, then UAPKI's certificate-derived default, mirroring how GetTspUrls
        // chooses.
        if (tspUrls is { Count: > 0 })
            return string.Join(' ', tspUrls);

        return options.TspUrls.Count > 0
            ? $"{string.Join(' ', options.TspUrls)} (configured)"
            : "UAPKI default (from certificate)";
    }

    /// <summary>Reads the issuing CA from a certificate, for trust-store diagnostics.</summary>
    private static string? IssuerOf(byte[]? certificate)
    {
        if (certificate is null) return null;
        // Diagnostics must never mask the signing failure being logged, so a certificate that
        // cannot be parsed yields null. OutOfMemoryException is still allowed to propagate.
        try { return CertificateAuthorityRegistry.ReadIssuerCommonName(certificate); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return null; }
    }

    /// <summary>Signs content as attached CMS (CAdES-BES, or CAdES-T with qualifiedTimestamp) with the stored key.</summary>
    public byte[] SignAttached(byte[] content, EncryptedCertificateStore.StoredKeyContainer key, bool qualifiedTimestamp)
    {
        var started = Stopwatch.GetTimestamp();
        var tspUrls = qualifiedTimestamp ? GetTspUrls(key.Certificate) : null;
        UapkiSessionPool<UapkiNativeSession>.Lease lease;
        try
        {
            lease = sessions.Rent(offline: false, tspUrls);
        }
        catch (Exception exception)
        {
            LogSigningFailure(exception, "session", started, key, qualifiedTimestamp, tspUrls, reused: null);
            throw;
        }

        using (lease)
        {
            var stage = "open";
            try
            {
                OpenKey(lease.Session, key);
                stage = "sign";
                // Certificate status is left unchecked only for BES documents, which are also signed offline.
                var response = lease.Session.Process(CreateSignRequest(content, qualifiedTimestamp, ignoreCertStatus: !qualifiedTimestamp));
                var signature = response["result"]?["signatures"]?[0]?["bytes"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(signature))
                    throw new UapkiException("UAPKI did not return a signature.") { Method = "SIGN" };
                return Convert.FromBase64String(signature);
            }
            catch (Exception exception)
            {
                LogSigningFailure(exception, stage, started, key, qualifiedTimestamp, tspUrls, lease.Reused);
                lease.Discard();
                if (exception is UapkiException { ErrorCode: CertificateChainNotFoundError } native)
                    throw new UapkiException(
                        $"Не вдалося отримати кваліфіковану позначку часу: сертифікат ЦСК \"{IssuerOf(key.Certificate)}\" відсутній у довірених. Позначка часу: {DescribeTsp(qualifiedTimestamp, tspUrls)}.",
                        native.ErrorCode)
                    {
                        Method = native.Method,
                        ErrorName = native.ErrorName,
                        ElapsedMs = native.ElapsedMs
                    };
                throw;
            }
            finally
            {
                CloseKey(lease);
            }
        }
    }

    /// <summary>Returns the encapsulated payload from a signed DPS response.</summary>
    /// <remarks>
    /// The response is encoded exactly as this class emitted it: DER SignedData with a nested
    /// <c>iso(1)</c> content type, which places the eContent length at offset 25 rather than the
    /// RFC 5652 offset of 24. UAPKI's strict DER reader reports such a value as malformed, so the
    /// fiscal response could not be read even though the response itself arrived correctly. The
    /// content is extracted directly when the structure allows it; UAPKI, which tolerates that
    /// encoding, remains the fallback for structures that deviate further the other way.
    /// </remarks>
    public byte[] ExtractVerifiedContent(byte[] signed)
    {
        // The direct parse is tried first so that a well-formed response never rents a UAPKI
        // session. A session is rented only when this reader cannot handle the structure.
        if (CmsSignedContentReader.TryReadContent(signed, out var content))
        {
            logger.LogDebug("Signed DPS response read directly ({Length} content bytes).", content!.Length);
            return content;
        }

        logger.LogDebug("Signed DPS response was not parsed as CMS SignedData; using UAPKI VERIFY.");

        var started = Stopwatch.GetTimestamp();
        // Disposing the lease returns the session to the pool unless Discard was called on a
        // failure path.
        using var lease = sessions.Rent(offline: false);
        try
        {
            var response = lease.Session.Process(new JsonObject
            {
                ["method"] = "VERIFY",
                ["parameters"] = new JsonObject
                {
                    ["signature"] = new JsonObject { ["bytes"] = Convert.ToBase64String(signed) },
                    ["options"] = new JsonObject { ["validationType"] = "STRUCT" }
                }
            });
            // Only an explicit validSignatures of false rejects the response. A missing
            // signatureInfos entry or field falls through to the content check, since STRUCT
            // validation checks the structure and not the trust chain.
            var info = (response["result"]?["signatureInfos"] as JsonArray)?.FirstOrDefault();
            if (info is not null && info["validSignatures"]?.GetValue<bool>() is false)
                throw new UapkiException("UAPKI rejected the signature structure.");
            // Missing or blank content bytes are treated as a failure rather than an empty
            // payload, so callers never receive a zero-length document from this path.
            var value = response["result"]?["content"]?["bytes"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(value))
                throw new UapkiException("UAPKI did not return encapsulated content.");

            logger.LogDebug(
                "UAPKI VERIFY completed in {ElapsedMs} ms ({SessionSource} session).",
                (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                lease.Reused ? "pooled" : "new");
            // The content is decoded from base64. An invalid string raises FormatException, which
            // the catch below also logs before discarding the session.
            return Convert.FromBase64String(value);
        }
        catch (Exception exception)
        {
            // After any failure the session's native state is unknown, so it is discarded rather
            // than returned to the pool. The bare throw keeps the original exception and its stack
            // for the caller.
            lease.Discard();
            logger.LogWarning(
                exception,
                "UAPKI VERIFY of a signed DPS response ({Length} bytes) failed after {ElapsedMs} ms: {Message} ErrorCode={ErrorCode} ErrorName={ErrorName}",
                signed.Length,
                (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                exception.Message,
                (exception as UapkiException)?.ErrorCode,
                (exception as UapkiException)?.ErrorName);
            throw;
        }
    }
    /// <summary>Asks UAPKI to unload the key; on failure the session is thrown away.</summary>
    /// <remarks>
    /// <c>CLOSE</c> returns an empty success object on every path: the JSON signals failure only as
    /// an <c>error</c> field that <see cref="UapkiNativeSession.Process"/> converts into an
    /// exception. <c>KEYSTORE_IS_NOT_OPEN</c> arrives the same way and means the storage already
    /// closed itself, for instance after an open failure, so nothing is left to clean up. Any other
    /// exception, for example when <c>Dispose</c> already ran on another thread, is swallowed here so
    /// that it cannot replace the exception the caller is about to throw.
    /// </remarks>
    private void CloseKey(UapkiSessionPool<UapkiNativeSession>.Lease lease)
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            lease.Session.Process(new JsonObject { ["method"] = "CLOSE" });
        }
        catch (Exception exception) when (exception is UapkiException or ObjectDisposedException)
        {
            logger.LogWarning(exception, "UAPKI could not close the signing key storage; the session is freed instead of being reused.");
            // A session whose key storage may still be open must not be handed to another caller,
            // so it is dropped from the pool.
            lease.Discard();
        }
        finally
        {
            logger.LogDebug("UAPKI CLOSE took {ElapsedMs} ms.", (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
    }

    /// <summary>
    /// With qualifiedTimestamp the format becomes CAdES-T, which needs a reachable TSP. With
    /// detachedData false, the content is embedded in the signature.
    /// </summary>
    private static JsonObject CreateSignRequest(byte[] content, bool qualifiedTimestamp, bool ignoreCertStatus) => new()
    {
        ["method"] = "SIGN",
        ["parameters"] = new JsonObject
        {
            ["signParams"] = new JsonObject
            {
                ["signatureFormat"] = qualifiedTimestamp ? "CAdES-T" : "CAdES-BES",
                ["detachedData"] = false,
                ["includeCert"] = true,
                ["includeTime"] = true,
                ["includeContentTS"] = false
            },
            ["dataTbs"] = new JsonArray { new JsonObject { ["id"] = "doc-0", ["bytes"] = Convert.ToBase64String(content) } },
            ["options"] = new JsonObject { ["ignoreCertStatus"] = ignoreCertStatus }
        }
    };

    private static void OpenKey(
        UapkiNativeSession session,
        EncryptedCertificateStore.StoredKeyContainer key)
    {
        session.OpenKeyContainerMemory(key.Container, key.Password);
        // The supplied certificate is added before KEYS and SELECT_KEY so that selecting the key
        // can resolve it to a certId.
        UapkiCertificateInspector.AddCertificate(session, key.Certificate);

        var keys = session.Process(new JsonObject { ["method"] = "KEYS" })["result"]?["keys"]?.AsArray();
        // A stored KeyId always wins. Without one, the first key listed by KEYS is used, so a
        // container with several keys signs with whichever UAPKI lists first.
        var selectedKeyId = key.KeyId ?? keys?.FirstOrDefault()?["id"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(selectedKeyId))
            throw new UapkiException("The PKCS#12 container does not contain a usable key.");

        var selected = session.Process(new JsonObject
        {
            ["method"] = "SELECT_KEY",
            ["parameters"] = new JsonObject { ["id"] = selectedKeyId }
        });
        // When the caller supplied a certificate, an empty certId after SELECT_KEY means UAPKI
        // found no match between that certificate and the key. It is reported as a mismatch before
        // the generic missing-certificate check below.
        if (key.Certificate is not null
            && string.IsNullOrWhiteSpace(selected["result"]?["certId"]?.GetValue<string>()))
            throw new UapkiException("The supplied certificate does not match the selected private key.");

        var certificateId = selected["result"]?["certId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(certificateId))
            throw new UapkiException("UAPKI did not return the selected signing certificate.");
        var info = session.Process(new JsonObject
        {
            ["method"] = "CERT_INFO",
            ["parameters"] = new JsonObject { ["certId"] = certificateId }
        })["result"]?.AsObject();
        // A null currentTime checks validity against the current time, so an expired or
        // not-yet-valid certificate fails here, before any SIGN request.
        if (!UapkiCertificateInspector.IsCertificateCurrentlyValid(info, currentTime: null))
            throw new UapkiException("The selected signing certificate is not currently valid.");
    }

    /// <summary>Qualified-timestamp endpoint of the certificate's issuing CA, when none is configured.</summary>
    private IReadOnlyList<string>? GetTspUrls(byte[]? certificate)
    {
        // Configured TSP URLs take precedence. Returning null here defers the choice to them or to
        // UAPKI's own default, which DescribeTsp reports accordingly.
        if (options.TspUrls.Count > 0 || certificate is null) return null;
        var issuer = CertificateAuthorityRegistry.ReadIssuerCommonName(certificate);
        var address = registry.FindByIssuer(issuer)?.GetTspEndpoint();
        // A registry entry without a TSP endpoint also yields null rather than an empty list.
        return address is null ? null : [address.AbsoluteUri];
    }
}
