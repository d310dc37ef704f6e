namespace Brilelor.Windows.Infrastructure;

/// <summary>Extracted UAPKI private key reference and certificate.</summary>
/// <param name="TaxId">Tax number of the key: the 10-digit ДРФО number, or the 8-digit ЄДРПОУ of an organisation.</param>
/// <param name="LegalName">Legal entity name from the subject, if UAPKI returned it.</param>
/// <param name="CertificateSerialNumber">Certificate serial number rendered as uppercase hex.</param>
/// <param name="CertificateExpiresAt">UTC expiry in ISO-8601 (<c>o</c>) format, when returned.</param>
/// <param name="KeyId">UAPKI key identifier returned by <c>KEYS</c>, when present.</param>
/// <param name="Certificate">Certificate DER, copied from the selected UAPKI key.</param>
/// <param name="IssuerCommonName">CA common name from the certificate issuer, when present.</param>
/// <param name="HolderName">Value of the certificate's surname (SN) attribute, when present. For a
/// legal entity certificate this is usually the signer's surname even though the subject is a
/// company, which is why it is carried separately rather than guessed from the company TIN.</param>
public sealed record UapkiCompanyIdentity(
    string TaxId,
    string LegalName,
    string CertificateSerialNumber,
    string CertificateExpiresAt,
    string KeyId,
    byte[]? Certificate = null,
    string? IssuerCommonName = null,
    string? HolderName = null)
{
    /// <summary>ЄДРПОУ of the certificate's organisation (8 or 10 digits), when present.</summary>
    public string? OrganizationTaxId { get; init; }
}

/// <summary>FIO fields that appear on a Ukrainian certificate, in their original structure.</summary>
public sealed record CertificateHolderIdentity(
    string? FullName,
    string? Surname,
    string? GivenName);

/// <summary>
/// Certificate fields worth showing next to a file path, so that service callers can pick the right
/// container without opening each one. Nothing here is sensitive: the certificate is public data.
/// </summary>
public sealed record CertificateDisplayMetadata(
    CertificateHolderIdentity? Holder,
    string? IssuerCommonName,
    string? SerialNumber,
    string? ExpiresAtUtc);
