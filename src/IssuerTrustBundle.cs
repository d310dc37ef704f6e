/*
 * Loads the trusted issuer certificates from a PKCS#7 bundle embedded in the assembly and holds
 * them as base64 DER strings. The constructor loads the bundle once, and TrustedCertificates reads
 * the array with Volatile.Read. Parse rejects empty or oversized input, removes duplicates and
 * rejects a bundle without certificates.
 */
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Brilelor.Windows.Infrastructure;

public sealed class IssuerTrustBundle
{
    private const string TrustResourceName = "Brilelor.Windows.Resources.CACertificates.p7b";
    /// <summary>
    /// Equals 8 × 1024 × 1024 = 8,388,608 bytes. Parse checks this limit before importing.
    /// </summary>
    private const int MaximumTrustBundleBytes = 8 * 1024 * 1024;
    private string[] _trustedCertificates;

    public IssuerTrustBundle() => _trustedCertificates = LoadBundled();
    public IReadOnlyList<string> TrustedCertificates => Volatile.Read(ref _trustedCertificates);

    public static string[] Parse(ReadOnlySpan<byte> pkcs7)
    {
        if (pkcs7.Length is 0 or > MaximumTrustBundleBytes)
        {
            throw new InvalidDataException("The issuer trust bundle has an invalid size.");
        }

        var certificates = new X509Certificate2Collection();
        certificates.Import(pkcs7.ToArray());
        try
        {
            // Duplicates are removed by ordinal comparison of the base64 text, so byte-identical
            // certificates appear once.
            string[] trusted = certificates.Cast<X509Certificate2>()
                .Select(certificate => Convert.ToBase64String(certificate.RawData))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (trusted.Length == 0)
            {
                throw new InvalidDataException("The issuer trust bundle contains no certificates.");
            }

            return trusted;
        }
        finally
        {
            foreach (X509Certificate2 certificate in certificates)
            {
                certificate.Dispose();
            }
        }
    }

    public static string[] LoadBundled()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TrustResourceName)
            ?? throw new InvalidDataException("The bundled issuer trust bundle resource is missing.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        // The whole resource is copied into memory first, so the size limit in Parse applies after
        // reading.
        return Parse(buffer.ToArray());
    }
}
