// Test key issuer of the stand-ins (not part of the application): issues PKCS#12 key files from the
// test CA in test-ca.pem, the CA that src/Resources/CACertificates.p7b trusts. Used by the keytool
// and by the tests, which make their keys at run time.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Brilelor.Stubs.KeyTool;

public sealed record IssuedTestKey(byte[] Pkcs12, byte[] Certificate);

public static class TestKeyIssuer
{
    private const string DrfoAttributeOid = "1.2.804.2.1.1.1.11.1.4.1.1";
    private const string EdrpouAttributeOid = "1.2.804.2.1.1.1.11.1.4.2.1";

    public static X509Certificate2 LoadCa(string pemPath)
    {
        var pem = File.ReadAllText(pemPath);
        return X509Certificate2.CreateFromPem(pem, pem);
    }

    /// <summary>
    /// A 10-digit tax id issues a person's key (DRFO attribute, SERIALNUMBER=TINUA-…, SN and G from the
    /// name "Surname Given names"); an 8-digit one an organisation's key (EDRPOU attribute, O=name,
    /// SERIALNUMBER=EDRPOU-…). Without includeCertificate the container holds the key only.
    /// </summary>
    public static IssuedTestKey Issue(
        X509Certificate2 ca,
        string taxId,
        string name,
        string password,
        DateTimeOffset? notBefore = null,
        DateTimeOffset? notAfter = null,
        bool includeCertificate = true)
    {
        if (!(taxId.Length is 8 or 10) || !taxId.All(char.IsAsciiDigit))
            throw new ArgumentException("The tax id must have 8 (EDRPOU) or 10 (RNOKPP) digits.", nameof(taxId));
        var organisation = taxId.Length == 8;
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCountryOrRegion("UA");
        if (organisation)
        {
            subject.AddOrganizationName(name);
            subject.AddCommonName(name);
            subject.Add("2.5.4.5", "EDRPOU-" + taxId, UniversalTagNumber.PrintableString);
        }
        else
        {
            var parts = name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            subject.AddCommonName(name);
            subject.Add("2.5.4.4", parts[0]);
            if (parts.Length > 1)
                subject.Add("2.5.4.42", parts[1]);
            subject.Add("2.5.4.5", "TINUA-" + taxId, UniversalTagNumber.PrintableString);
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        request.CertificateExtensions.Add(new X509Extension("2.5.29.9",
            SubjectDirectoryAttributes(organisation ? EdrpouAttributeOid : DrfoAttributeOid, taxId), false));

        var from = notBefore ?? DateTimeOffset.UtcNow.AddHours(-1);
        var to = notAfter ?? from.AddYears(1);
        using var certificate = request.Create(ca, from, to, RandomNumberGenerator.GetBytes(16));

        var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10_000);
        var builder = new Pkcs12Builder();
        var keys = new Pkcs12SafeContents();
        keys.AddShroudedKey(key, password, pbe);
        builder.AddSafeContentsUnencrypted(keys);
        if (includeCertificate)
        {
            var certificates = new Pkcs12SafeContents();
            certificates.AddCertificate(certificate);
            builder.AddSafeContentsEncrypted(certificates, password, pbe);
        }
        builder.SealWithMac(password, HashAlgorithmName.SHA256, 10_000);
        return new IssuedTestKey(builder.Encode(), certificate.RawData);
    }

    /// <summary>The trust bundle: the CA certificate as a degenerate PKCS#7 (CACertificates.p7b).</summary>
    public static byte[] ExportTrustBundle(X509Certificate2 ca) =>
        new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(ca.RawData)).Export(X509ContentType.Pkcs7)!;

    // subjectDirectoryAttributes (2.5.29.9): SEQUENCE OF Attribute { type, SET { PrintableString } }.
    private static byte[] SubjectDirectoryAttributes(string oid, string value)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            using (writer.PushSetOf())
                writer.WriteCharacterString(UniversalTagNumber.PrintableString, value);
        }
        return writer.Encode();
    }
}
