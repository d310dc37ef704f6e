/*
 * Exercises the UAPKI layer end to end. Each test issues a key container with TestKeyIssuer
 * against the repository's test CA. It then resolves the inspector, signer or session factory from
 * a provider built by Services and checks identities, CMS signatures, session pooling, certificate
 * discovery and cashier login suggestions. Every test instance gets its own temporary cache
 * directory, which goes into TaxServerOptions and is removed in Dispose. CMP traffic stays
 * in-process: the CmpClient's HttpClient uses CmpHandler, whose Response a test primes and whose
 * Requests and LastBody it reads afterwards.
 */
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Brilelor.Stubs.KeyTool;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace Brilelor.Tests;

// Runs against the stand-in uapki.dll built by `bash stubs/uapki/build.sh` (or UAPKI_LIBRARY_DIR).
public sealed class UapkiTests : IDisposable
{
    /// <summary>
    /// Shared password for every issued container; the wrong-password test only works because it
    /// differs from "wrong".
    /// </summary>
    private const string Password = "Тест-пароль-1";
    /// <summary>
    /// Static initialisers run in textual order, so this must stay above TestCa, which builds its
    /// path from RepositoryRoot.
    /// </summary>
    private static readonly string RepositoryRoot = FindRepositoryRoot();
    /// <summary>
    /// The CA's simple name is configured as the authority's IssuerCommonName in Services and is
    /// expected back as the identity's IssuerCommonName.
    /// </summary>
    private static readonly X509Certificate2 TestCa = TestKeyIssuer.LoadCa(Path.Combine(RepositoryRoot, "stubs", "keytool", "test-ca.pem"));
    /// <summary>
    /// A GUID-suffixed path per test instance, so tests never share UAPKI caches or data files.
    /// MissingLibraryIsUnavailable also passes it as a library directory, because the native
    /// library is never built into it.
    /// </summary>
    private readonly string cacheDirectory = Path.Combine(Path.GetTempPath(), "brilelor-uapki-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Per-instance handler, so Requests counts only this test's traffic; every provider built by
    /// Services uses this same instance.
    /// </summary>
    private readonly CmpHandler cmp = new();

    public void Dispose()
    {
        // Guarded because not every test makes anything write into the cache directory, so it may
        // never have been created.
        if (Directory.Exists(cacheDirectory))
            Directory.Delete(cacheDirectory, recursive: true);
    }

    /// <summary>
    /// The first row has a ten-digit personal tax ID and expects no OrganizationTaxId. The second
    /// has an eight-digit code that is expected repeated as OrganizationTaxId. In both rows the
    /// legal name and holder equal the issued name.
    /// </summary>
    [Theory]
    [InlineData("1234567890", "Іваненко Іван Іванович", "Іваненко Іван Іванович", null, "Іваненко Іван Іванович")]
    [InlineData("12345678", "ТОВ Брилелор Тест", "ТОВ Брилелор Тест", "12345678", "ТОВ Брилелор Тест")]
    public async Task GeneratedKeyIsInspectedIntoHolderTaxIdAndValidity(string taxId, string name, string legalName, string? organizationTaxId, string holder)
    {
        // A whole-hour UTC time with no seconds, so it can be compared exactly with the
        // inspector's "yyyy-MM-dd HH:mm:ss" string, e.g. today 00:00 plus 200 days and 10 hours.
        var notAfter = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(200).AddHours(10), TimeSpan.Zero);
        var key = TestKeyIssuer.Issue(TestCa, taxId, name, Password, notAfter: notAfter);
        using var services = Services();

        // The container includes its certificate by default, so no uploaded certificate or
        // discovery is needed here.
        var identity = await services.GetRequiredService<UapkiCertificateInspector>().InspectKeyContainerAsync(key.Pkcs12, Password);

        Assert.Equal((taxId, legalName, organizationTaxId, holder), (identity.TaxId, identity.LegalName, identity.OrganizationTaxId, identity.HolderName));
        Assert.Equal(notAfter.ToString("yyyy-MM-dd HH:mm:ss"), identity.CertificateExpiresAt);
        Assert.Equal(TestCa.GetNameInfo(X509NameType.SimpleName, false), identity.IssuerCommonName);
        // Inspection also fills the singleton IssuerTrustBundle, which must then hold exactly one
        // entry: the base64 of the CA's DER bytes.
        Assert.Equal([Convert.ToBase64String(TestCa.RawData)], services.GetRequiredService<IssuerTrustBundle>().TrustedCertificates);
        Assert.Equal(key.Certificate, identity.Certificate);
        Assert.False(string.IsNullOrEmpty(identity.KeyId));

        // ReadMetadata gets the certificate and KeyId just returned, as a stored record would hold
        // them, and must agree with the inspection on holder and serial number.
        var metadata = services.GetRequiredService<UapkiCertificateInspector>().ReadMetadata(
            new EncryptedCertificateStore.StoredKeyContainer(key.Pkcs12, Password, identity.Certificate, identity.KeyId));
        Assert.Equal(holder, metadata.Holder?.FullName);
        Assert.Equal(identity.CertificateSerialNumber, metadata.SerialNumber);
    }

    [Fact]
    public async Task WrongPasswordGivesUapkiException()
    {
        // Only the password differs from the passing cases, so the UapkiException can be
        // attributed to it.
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", Password);
        using var services = Services();

        await Assert.ThrowsAsync<UapkiException>(() =>
            services.GetRequiredService<UapkiCertificateInspector>().InspectKeyContainerAsync(key.Pkcs12, "wrong"));
    }

    [Fact]
    public async Task ExpiredCertificateIsRefused()
    {
        // Validity ended yesterday. The inspector must refuse with InvalidDataException, not a
        // UapkiException, and with the expiry wording checked below.
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", Password,
            DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-1));
        using var services = Services();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            services.GetRequiredService<UapkiCertificateInspector>().InspectKeyContainerAsync(key.Pkcs12, Password));
        Assert.Contains("строк його дії минув", error.Message);
    }

    /// <summary>
    /// Both timestamp modes must yield an attached CMS whose content is the input bytes, signed by
    /// the container's own certificate.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SigningReturnsCmsOfTheInputSignedByTheKeyCertificate(bool qualifiedTimestamp)
    {
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", Password);
        var content = Encoding.UTF8.GetBytes("{\"Command\":\"Objects\",\"UID\":\"1\"}");
        using var services = Services();
        var signer = services.GetRequiredService<IFiscalSigner>();

        // KeyId is null here, so the signer has only the stored certificate to pair with the key.
        var signed = signer.SignAttached(content, new EncryptedCertificateStore.StoredKeyContainer(key.Pkcs12, Password, key.Certificate, null), qualifiedTimestamp);

        var cms = new SignedCms();
        cms.Decode(signed);
        // verifySignatureOnly checks the signature value only, not the certificate chain or its
        // validity.
        cms.CheckSignature(verifySignatureOnly: true);
        Assert.Equal(content, cms.ContentInfo.Content);
        Assert.Equal(key.Certificate, Assert.Single(cms.SignerInfos.Cast<SignerInfo>()).Certificate?.RawData);
        // The signer's own extraction must return the same bytes as the decoded CMS content.
        Assert.Equal(content, signer.ExtractVerifiedContent(signed));
    }

    [Fact]
    public void CertificateOfAnotherKeyIsRefusedForSigning()
    {
        // This container carries no certificate, and the record pairs it with the certificate of a
        // second, separately generated key. The signer must detect the mismatch and throw.
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", Password, includeCertificate: false);
        var other = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", Password);
        using var services = Services();

        var error = Assert.Throws<UapkiException>(() => services.GetRequiredService<IFiscalSigner>().SignAttached(
            [1, 2, 3], new EncryptedCertificateStore.StoredKeyContainer(key.Pkcs12, Password, other.Certificate, null), false));
        Assert.Contains("does not match", error.Message);
    }

    [Fact]
    public void PoolHandsBackASessionAfterUseAndDropsADiscardedOne()
    {
        using var services = Services();
        // Disposing a lease returns its session to the pool. The second rent must get the same
        // instance, marked Reused. Discard makes disposal drop the session instead, so the third
        // rent builds a new one.
        var factory = services.GetRequiredService<UapkiSessionFactory>();

        UapkiNativeSession first;
        using (var lease = factory.Rent(offline: false))
        {
            Assert.False(lease.Reused);
            first = lease.Session;
        }
        using (var lease = factory.Rent(offline: false))
        {
            Assert.True(lease.Reused);
            Assert.Same(first, lease.Session);
            lease.Discard();
        }
        using (var lease = factory.Rent(offline: false))
            Assert.NotSame(first, lease.Session);
    }

    [Fact]
    public async Task DiscoveryStaysOffWhenDisabledAndFindsTheCertificateWhenEnabled()
    {
        // Without a certificate in the container, inspection has to find it elsewhere; the CMP
        // handler is primed with a PKCS#7 holding that certificate.
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", Password, includeCertificate: false);
        cmp.Response = new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(key.Certificate)).Export(X509ContentType.Pkcs7)!;

        // With discovery off, inspection without an uploaded certificate must fail and send no CMP
        // request. Passing the certificate explicitly on the same provider still succeeds.
        using (var disabled = Services(discovery: false))
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
                disabled.GetRequiredService<UapkiCertificateInspector>().InspectKeyContainerAsync(key.Pkcs12, Password));
            Assert.Contains("вимкнено", error.Message);
            Assert.Equal(0, cmp.Requests);

            var uploaded = await disabled.GetRequiredService<UapkiCertificateInspector>().InspectKeyContainerAsync(key.Pkcs12, Password, key.Certificate);
            Assert.Equal("1234567890", uploaded.TaxId);
        }

        // With discovery on, exactly one CMP request is sent, its body carries the key's KeyId,
        // and the returned certificate becomes the identity's.
        using var enabled = Services(discovery: true);
        var identity = await enabled.GetRequiredService<UapkiCertificateInspector>().InspectKeyContainerAsync(key.Pkcs12, Password);
        Assert.Equal(1, cmp.Requests);
        Assert.Contains(identity.KeyId, cmp.LastBody);
        Assert.Equal(key.Certificate, identity.Certificate);
    }

    [Fact]
    public void MissingLibraryIsUnavailable()
    {
        // The directory holds no native library, so creating a session must raise
        // UapkiUnavailableException rather than a load error.
        using var services = Services(libraryDirectory: cacheDirectory);
        Assert.Throws<UapkiUnavailableException>(() => services.GetRequiredService<UapkiSessionFactory>().Create(offline: false));
    }

    [Fact]
    public void CashierCertificateHolderIsReadFromTheStoredKey()
    {
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван Іванович", Password);
        // The data directory points at the per-test directory, so the SQLite database and
        // encrypted key files land where Dispose removes them.
        var paths = BrilelorDataPaths.Create(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["BRILELOR_DATA_DIR"] = cacheDirectory }).Build(),
            new Microsoft.Extensions.Hosting.Internal.HostingEnvironment { EnvironmentName = "Production" });
        var store = new LocalDataStore(paths.DatabaseFile);
        store.Initialize();
        var certificates = new EncryptedCertificateStore(paths);
        // The company's first certificate refers to a key file that is never written; only the
        // second, saved through EncryptedCertificateStore, holds the key. The reader must use the
        // certificate ID it is given.
        var company = store.AddCompanyWithCertificate("owner", "1234567890", "Іваненко Іван Іванович", "01", "other.pfx.dpapi", "2030-01-01 00:00:00");
        var certificateId = store.AddCompanyCertificate("owner", company.Id, "02", certificates.Save(key.Pkcs12, Password, key.Certificate), "2030-01-01 00:00:00", null, null)!;
        using var services = Services();
        var reader = new CashierCertificateHolderReader(store, certificates, services.GetRequiredService<UapkiCertificateInspector>());

        Assert.Equal(new CashierCertificateHolder("Іваненко Іван Іванович", "ivanenko.i"), reader.Read("owner", company.Id, certificateId));
        // A different owner must get null for the same company and certificate IDs.
        Assert.Null(reader.Read("someone-else", company.Id, certificateId));
        // Pooled SQLite connections keep the database file open; clearing them lets Dispose delete
        // the directory.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Examples: surname plus the first letter of the given name, lower-cased and transliterated; a
    /// surname alone keeps its hyphen; no name gives an empty login.
    /// </summary>
    [Theory]
    [InlineData("Іваненко", "Іван Іванович", "ivanenko.i")]
    [InlineData("Євтушенко", "Юрій", "yevtushenko.y")]
    [InlineData("Шевчук-Зінчук", null, "shevchuk-zinchuk")]
    [InlineData(null, null, "")]
    public void CashierLoginIsSuggestedFromTheHolderName(string? surname, string? givenName, string login) =>
        Assert.Equal(login, CashierLoginFormatter.SuggestLogin(surname, givenName));

    // The registrations of Program.cs for the UAPKI layer.
    private ServiceProvider Services(bool discovery = false, string? libraryDirectory = null)
    {
        // One CA entry whose issuer name matches TestCa; its CMP URL is never dialled because the
        // client's primary handler is cmp.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Uapki:CertificateDiscovery:Enabled"] = discovery.ToString(),
            ["Uapki:CertificateAuthorities:0:IssuerCommonName"] = TestCa.GetNameInfo(X509NameType.SimpleName, false),
            ["Uapki:CertificateAuthorities:0:CmpUrl"] = "http://127.0.0.1:9/cmp"
        }).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<CertificateAuthorityRegistry>();
        services.AddSingleton<IssuerTrustBundle>();
        // Read back as the app would: enabled unless configured, timeout defaulting to 15 seconds
        // and clamped to 5–120.
        services.AddSingleton(new CertificateDiscoveryOptions(
            configuration.GetValue("Uapki:CertificateDiscovery:Enabled", true),
            Math.Clamp(configuration.GetValue("Uapki:CertificateDiscovery:TimeoutSeconds", 15), 5, 120)));
        // The client timeout is switched off; every request goes to the in-process cmp handler.
        services.AddHttpClient<CmpClient>(client => client.Timeout = Timeout.InfiniteTimeSpan)
            .ConfigurePrimaryHttpMessageHandler(() => cmp);
        // Library directory precedence: the argument, then UAPKI_LIBRARY_DIR, then the stubs build
        // output under the repository root.
        services.AddSingleton(new TaxServerOptions("http://127.0.0.1:9/fs", 30, true, [],
            libraryDirectory ?? Environment.GetEnvironmentVariable("UAPKI_LIBRARY_DIR") ?? Path.Combine(RepositoryRoot, "stubs", "uapki", "bin", "uapki"),
            cacheDirectory));
        services.AddSingleton<UapkiSessionFactory>();
        services.AddSingleton<IssuerCertificateResolver>();
        services.AddSingleton<UapkiCertificateInspector>();
        services.AddSingleton<UapkiDocumentSigner>();
        // IFiscalSigner resolves to the same singleton UapkiDocumentSigner instead of building a
        // second one.
        services.AddSingleton<IFiscalSigner>(provider => provider.GetRequiredService<UapkiDocumentSigner>());
        return services.BuildServiceProvider();
    }

    private static string FindRepositoryRoot()
    {
        // Walks up from the test binaries until the CA PEM is found beside stubs/keytool.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "stubs", "keytool", "test-ca.pem")))
            directory = directory.Parent;
        // Reaching the filesystem root without a match fails static initialisation with this
        // message.
        return directory?.FullName ?? throw new InvalidOperationException("stubs/keytool/test-ca.pem not found above the test directory.");
    }

    // Answers CMP lookups with the PKCS#7 it was given; never leaves the process.
    private sealed class CmpHandler : HttpMessageHandler
    {
        /// <summary>
        /// Empty until a test primes it, so an unprimed lookup gets an empty 200 body.
        /// </summary>
        public byte[] Response { get; set; } = [];
        public int Requests { get; private set; }
        public string LastBody { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counted before the body is read, so even a request whose body read fails is counted.
            Requests++;
            LastBody = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Response) };
        }
    }
}
