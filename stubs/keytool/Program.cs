// Test key tool of the stand-ins (not part of the application).
//   dotnet run --project stubs/keytool -- --tax-id 1234567890 --name "Іваненко Іван Іванович" --password secret --out key.p12
//     [--days 365] [--cert key.cer] [--key-only]
//   dotnet run --project stubs/keytool -- --new-ca stubs/keytool/test-ca.pem --bundle src/Resources/CACertificates.p7b
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Brilelor.Stubs.KeyTool;

var options = new Dictionary<string, string?>();
for (var index = 0; index < args.Length; index++)
{
    var name = args[index];
    var value = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal) ? args[++index] : null;
    options[name] = value;
}

string Required(string option) =>
    options.TryGetValue(option, out var value) && !string.IsNullOrWhiteSpace(value)
        ? value
        : throw new ArgumentException($"{option} is required.");

if (options.ContainsKey("--new-ca"))
{
    var pemPath = Required("--new-ca");
    var bundlePath = Required("--bundle");
    using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var subject = new X500DistinguishedNameBuilder();
    subject.AddCountryOrRegion("UA");
    subject.AddOrganizationName("Brilelor stand-ins");
    subject.AddCommonName("Brilelor Test CA (stand-in, not a real CA)");
    var request = new CertificateRequest(subject.Build(), caKey, HashAlgorithmName.SHA256);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
    using var ca = request.CreateSelfSigned(new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2045, 12, 31, 0, 0, 0, TimeSpan.Zero));
    var text = new StringBuilder()
        .AppendLine("TEST CA OF THE BRILELOR STAND-INS. NOT A REAL CERTIFICATE AUTHORITY.")
        .AppendLine("Its private key is public on purpose: stubs/keytool issues test keys with it, and")
        .AppendLine("src/Resources/CACertificates.p7b (the app's trust bundle) holds its certificate.")
        .AppendLine(ca.ExportCertificatePem())
        .AppendLine(caKey.ExportPkcs8PrivateKeyPem());
    File.WriteAllText(pemPath, text.ToString());
    File.WriteAllBytes(bundlePath, TestKeyIssuer.ExportTrustBundle(ca));
    Console.WriteLine($"{pemPath}\n{bundlePath}");
    return;
}

var caPath = options.GetValueOrDefault("--ca") ?? Path.Combine(AppContext.BaseDirectory, "test-ca.pem");
using var issuer = TestKeyIssuer.LoadCa(caPath);
var notBefore = DateTimeOffset.UtcNow.AddHours(-1);
var issued = TestKeyIssuer.Issue(
    issuer,
    Required("--tax-id"),
    Required("--name"),
    Required("--password"),
    notBefore,
    notBefore.AddDays(int.Parse(options.GetValueOrDefault("--days") ?? "365")),
    includeCertificate: !options.ContainsKey("--key-only"));
File.WriteAllBytes(Required("--out"), issued.Pkcs12);
if (options.GetValueOrDefault("--cert") is { } certificatePath)
    File.WriteAllBytes(certificatePath, issued.Certificate);
Console.WriteLine(Required("--out"));
