using System.Security.Cryptography.X509Certificates;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Catalogue of issuing authorities (KNEDP) with their CMP and TSP endpoints, read from
/// <c>Uapki:CertificateAuthorities</c> (entries with IssuerCommonName, CmpUrl, TspUrl). Empty by default.
/// </summary>
public sealed class CertificateAuthorityRegistry
{
    public CertificateAuthorityRegistry(IConfiguration configuration)
    {
        Authorities = configuration.GetSection("Uapki:CertificateAuthorities").GetChildren()
            .Where(section => !string.IsNullOrWhiteSpace(section["IssuerCommonName"]))
            .Select(section => new CertificateAuthority(section["IssuerCommonName"]!, ReadUri(section["CmpUrl"]), ReadUri(section["TspUrl"])))
            .ToArray();
    }

    public IReadOnlyList<CertificateAuthority> Authorities { get; }

    public CertificateAuthority? FindByIssuer(string? issuerCommonName) =>
        string.IsNullOrWhiteSpace(issuerCommonName)
            ? null
            : Authorities.FirstOrDefault(authority => string.Equals(authority.IssuerCommonName, issuerCommonName.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string ReadIssuerCommonName(byte[] certificateDer)
    {
        using var certificate = X509CertificateLoader.LoadCertificate(certificateDer);
        return certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
    }

    private static Uri? ReadUri(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri : null;

    public sealed class CertificateAuthority(string issuerCommonName, Uri? cmpEndpoint, Uri? tspEndpoint)
    {
        public string IssuerCommonName { get; } = issuerCommonName;
        public Uri? GetCmpEndpoint() => cmpEndpoint;
        public Uri? GetTspEndpoint() => tspEndpoint;
    }
}
