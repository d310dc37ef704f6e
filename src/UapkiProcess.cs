using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brilelor.Windows.Infrastructure;

/// <summary>Where a maintenance mode calls UAPKI: the library folder, culture, time limit and key file.</summary>
public sealed record PluginCallContext(string ModuleDirectory, string Culture, TimeSpan Timeout, string SourcePath);

/// <summary>
/// Opens a key file with the UAPKI library at <paramref name="modulePath"/> for the certificate
/// diagnostics: an offline session from UapkiSessionFactory, the container opened in memory.
/// </summary>
public sealed class UapkiProcess(string modulePath)
{
    /// <summary>Time from opening the last key file to closing it.</summary>
    public static TimeSpan LastOperationTime { get; internal set; }

    public UapkiMemoryToken OpenMemoryToken(PluginCallContext context, string path, string password)
    {
        var started = Stopwatch.GetTimestamp();
        using var sessions = new UapkiSessionFactory(
            new TaxServerOptions(
                string.Empty,
                (int)context.Timeout.TotalSeconds,
                false,
                [],
                Path.GetDirectoryName(Path.GetFullPath(modulePath))!,
                Path.Combine(Path.GetTempPath(), "brilelor-uapki-diagnostics")),
            new IssuerTrustBundle(),
            NullLogger<UapkiSessionFactory>.Instance);
        var session = sessions.Create(offline: true);
        try
        {
            session.OpenKeyContainerMemory(File.ReadAllBytes(path), password);
            return new UapkiMemoryToken(session, started);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }
}

/// <summary>An opened key file; Dispose closes the UAPKI session.</summary>
public sealed class UapkiMemoryToken(UapkiNativeSession session, long openedAt) : IDisposable
{
    private const string KeyUsageOid = "2.5.29.15";

    /// <summary>One entry per key in the container, with the certificate UAPKI finds for it.</summary>
    public IReadOnlyList<(string KeyId, CertificateDiagnosticIdentity Identity)> LoadPkcs12Identities()
    {
        var keys = session.Process(new JsonObject
        {
            ["method"] = "KEYS",
            ["parameters"] = new JsonObject { ["returnPublicKey"] = true }
        })["result"]?["keys"]?.AsArray() ?? [];
        var identities = new List<(string, CertificateDiagnosticIdentity)>();
        foreach (var key in keys)
        {
            var keyIds = UapkiCertificateInspector.GetKeyIdentifiers(key);
            if (keyIds.Count == 0)
                continue;

            // Same search as UapkiCertificateInspector: the first alias that selects a certificate.
            var selectedId = keyIds[0];
            JsonObject? info = null;
            foreach (var keyId in keyIds)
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
                    continue;
                }

                if (string.IsNullOrWhiteSpace(certId))
                    continue;

                selectedId = keyId;
                info = session.Process(new JsonObject
                {
                    ["method"] = "CERT_INFO",
                    ["parameters"] = new JsonObject { ["certId"] = certId }
                })["result"]?.AsObject();
                break;
            }

            identities.Add((selectedId, Describe(selectedId, info)));
        }

        return identities;
    }

    private static CertificateDiagnosticIdentity Describe(string keyId, JsonObject? info)
    {
        var company = UapkiCertificateInspector.TryReadCompanyIdentity(info);
        var keyUsage = info?["extensions"]?.AsArray()
            .FirstOrDefault(extension => extension?["extnId"]?.GetValue<string>() == KeyUsageOid)?["bytes"]?.GetValue<string>();
        return new CertificateDiagnosticIdentity(
            keyId,
            UapkiCertificateInspector.TryReadHolder(info)?.FullName,
            company?.TaxId,
            company?.OrganizationTaxId,
            info?["issuer"]?["CN"]?.GetValue<string>(),
            info?["serialNumber"]?.GetValue<string>(),
            info?["validity"]?["notBefore"]?.GetValue<string>(),
            info?["validity"]?["notAfter"]?.GetValue<string>(),
            UapkiCertificateInspector.IsCertificateCurrentlyValid(info),
            keyUsage is null
                ? X509KeyUsageFlags.None
                : new X509KeyUsageExtension(new AsnEncodedData(Convert.FromBase64String(keyUsage)), false).KeyUsages);
    }

    public void Dispose()
    {
        session.Dispose();
        UapkiProcess.LastOperationTime = Stopwatch.GetElapsedTime(openedAt);
    }
}

/// <summary>What the certificate diagnostics show for one key.</summary>
public sealed record CertificateDiagnosticIdentity(
    string KeyId,
    string? HolderName,
    string? TaxId,
    string? OrganizationTaxId,
    string? IssuerCommonName,
    string? SerialNumber,
    string? ValidFrom,
    string? ValidTo,
    bool IsCurrentlyValid,
    X509KeyUsageFlags KeyUsage)
{
    /// <summary>Signing keys first, then key agreement (encryption) keys, then the rest.</summary>
    public int KeyUsagePriority =>
        KeyUsage.HasFlag(X509KeyUsageFlags.DigitalSignature) ? 0
        : KeyUsage.HasFlag(X509KeyUsageFlags.KeyAgreement) ? 1
        : 2;
}
