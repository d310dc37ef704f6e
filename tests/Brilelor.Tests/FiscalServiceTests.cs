using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Brilelor.Stubs.KeyTool;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brilelor.Tests;

// FiscalService as Program.cs wires it, against stubs/dps and the stand-in uapki.dll built by
// `bash stubs/uapki/build.sh` (or UAPKI_LIBRARY_DIR). The licence server cannot be reached.
public sealed class FiscalServiceTests(DpsStandIn dps) : IClassFixture<DpsStandIn>, IDisposable
{
    private const string Password = "Тест-пароль-1";
    private const string Owner = "owner-1";
    private static readonly string RepositoryRoot = FindRepositoryRoot();
    private static readonly X509Certificate2 TestCa = TestKeyIssuer.LoadCa(Path.Combine(RepositoryRoot, "stubs", "keytool", "test-ca.pem"));
    private readonly string root = Path.Combine(Path.GetTempPath(), "brilelor-fiscal-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task ShiftRunsOnTheStandInsAndTheLicenceGraceEndsInRefusal()
    {
        using var services = Services();
        var fiscal = services.GetRequiredService<FiscalService>();
        var store = services.GetRequiredService<LocalDataStore>();
        using var account = services.GetRequiredService<LocalAccountExecutionContext>()
            .Use(new LocalAccountSession(Owner, "owner@example.com", null, DateTimeOffset.MaxValue));
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Тестовий Тарас Петрович", Password);
        var ct = CancellationToken.None;

        await fiscal.ImportObjectsAsync(key.Pkcs12, Password, ct);
        var company = Assert.Single(store.GetCompanies(Owner));
        const string fiscalNumber = "4000000001";

        var opened = await fiscal.OpenShiftAsync(company.Id, fiscalNumber, ct);
        var cashIn = await fiscal.OperatorCashAsync(company.Id, fiscalNumber, 1000m, cashIn: true, ct);
        var sale = await fiscal.ReceiptAsync(company.Id, fiscalNumber, Sale(), 0, ct);

        var totals = (await fiscal.CurrentShiftTotalsAsync(company.Id, fiscalNumber, ct))!["Totals"]!;
        Assert.Equal((150m, 1000m), (totals["Real"]!["Sum"]!.GetValue<decimal>(), totals["ServiceInput"]!.GetValue<decimal>()));
        Assert.Equal(["А", "Б"], totals["Real"]!["Tax"]!.AsArray().Select(tax => tax!["Letter"]!.GetValue<string>()).Order());
        var xReport = await fiscal.CurrentShiftXReportJsonAsync(company.Id, fiscalNumber, ct);
        Assert.NotNull(xReport);

        // Three fiscal documents of the shift went through as grace operations; the fourth is refused.
        var secondSale = await fiscal.ReceiptAsync(company.Id, fiscalNumber, Sale(), 0, ct);
        var refused = await Assert.ThrowsAsync<FiscalRequestException>(() => fiscal.ReceiptAsync(company.Id, fiscalNumber, Sale(), 0, ct));
        Assert.Equal(503, refused.StatusCode);
        Assert.Contains("Brilelor", refused.Message);

        // The automatic cash-out before the Z report is a fiscal document too, so it is refused as well;
        // without it the Z report and the closing go through.
        refused = await Assert.ThrowsAsync<FiscalRequestException>(() => fiscal.CloseShiftAsync(company.Id, fiscalNumber, ct));
        Assert.Equal(503, refused.StatusCode);
        store.SetAutomaticCashWithdrawal(Owner, company.Id, false);
        var closed = await fiscal.CloseShiftAsync(company.Id, fiscalNumber, ct);

        string[] numbers = [opened, cashIn.FiscalNumber, sale, secondSale];
        Assert.All(numbers, number => Assert.Matches("^[0-9]+$", number));
        Assert.Equal(numbers.Length, numbers.Distinct().Count());
        Assert.Equal(1000m, cashIn.FinalBalance);
        Assert.False(string.IsNullOrEmpty(closed));
        var state = await fiscal.GetStateAsync(company.Id, fiscalNumber, ct);
        Assert.Equal(0, FiscalService.ReadLong(state, "ShiftState"));
        Assert.Equal(6, store.CountDocuments(store.GetRegistrar(Owner, company.Id, fiscalNumber)!.Id, onlyPending: false));
    }

    [Fact]
    public async Task SaleGoesOfflineWhileDpsIsDownAndIsDeliveredWhenItIsBack()
    {
        var dpsDown = false;
        using var services = Services(() => dpsDown);
        var fiscal = services.GetRequiredService<FiscalService>();
        var store = services.GetRequiredService<LocalDataStore>();
        var ct = CancellationToken.None;
        string companyId;
        using (services.GetRequiredService<LocalAccountExecutionContext>()
            .Use(new LocalAccountSession(Owner, "owner@example.com", null, DateTimeOffset.MaxValue)))
        {
            await fiscal.ImportObjectsAsync(TestKeyIssuer.Issue(TestCa, "1234567890", "Тестовий Тарас Петрович", Password).Pkcs12, Password, ct);
            companyId = Assert.Single(store.GetCompanies(Owner)).Id;
            await fiscal.OpenShiftAsync(companyId, "4000000002", ct);

            dpsDown = true;
            var offlineNumber = await fiscal.ReceiptAsync(companyId, "4000000002", Sale(), 0, ct);

            Assert.Matches(@"^\d+\.\d+\.\d+$", offlineNumber);
            Assert.True(fiscal.FindRegistrar(companyId, "4000000002")!.ManualOffline);
            Assert.Equal(2, fiscal.CountLocalDocuments(companyId, "4000000002", onlyNotUploaded: true));
        }

        // The background pass runs without a signed-in account and sends the queue once DPS answers.
        dpsDown = false;
        await fiscal.SynchronizeOfflineRegistrarsAsync(ct, force: true);

        var registrar = store.ListAllManualOfflineRegistrars().Single(item => item.FiscalNumber == "4000000002");
        Assert.Equal(0, store.CountDocuments(registrar.Id, onlyPending: true));
        // Brilelor cannot confirm the licence, so the register stays in offline mode.
        Assert.True(registrar.ManualOffline);
    }

    [Theory]
    [InlineData(201, 0, 0, 1)]
    [InlineData(503, 1, 0, 1)]
    [InlineData(0, 0, 1, 0)]
    public async Task ShiftClosureReportIsDeliveredWithTheCompanyToken(int answer, int pending, int needsAttention, int calls)
    {
        using var services = Services();
        var store = services.GetRequiredService<LocalDataStore>();
        var company = store.AddCompanyWithCertificate(Owner, "12345678", "ТОВ Тест", "01", "key.pfx.dpapi", "2030-01-01T00:00:00.0000000+00:00");
        var report = new ShiftClosureReport("4000000101:15", "4000000101", "15", DateTimeOffset.UtcNow.AddHours(-8), DateTimeOffset.UtcNow,
            [new ShiftPaymentSummary("sale", 0, "Готівка", 150m)], [new ShiftTaxGroupSummary("А", "ПДВ", 150m, 25m)]);
        // answer 0 stands for a payload that cannot be read back.
        store.EnqueueOutbox(company.Id, "shift-closure", answer == 0 ? "{\"ReportId\":" : System.Text.Json.JsonSerializer.Serialize(report), "queued");
        var tokens = services.GetRequiredService<EncryptedBrilelorTokenStore>();
        var server = new ReportServer((HttpStatusCode)answer);
        var delivery = new BrilelorOutboxDeliveryService(store, tokens,
            new BrilelorApiClient(new HttpClient(server), services.GetRequiredService<BrilelorServerEndpoints>()),
            NullLogger<BrilelorOutboxDeliveryService>.Instance);

        // Without a token the company is not connected and nothing is sent.
        await delivery.RunOnceAsync(CancellationToken.None);
        Assert.Null(server.Authorization);

        tokens.Save(company.Id, "report-token-1");
        await delivery.RunOnceAsync(CancellationToken.None);
        await delivery.RunOnceAsync(CancellationToken.None);

        var summary = store.GetBrilelorOutboxSummary(company.Id);
        Assert.Equal((pending, needsAttention, calls), (summary.Pending, summary.NeedsAttention, server.Calls));
        if (calls > 0)
        {
            Assert.Equal(("Bearer report-token-1", "4000000101:15"), (server.Authorization, server.IdempotencyKey));
        }
    }

    private sealed class ReportServer(HttpStatusCode status) : HttpMessageHandler
    {
        public int Calls;
        public string? Authorization;
        public string? IdempotencyKey;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            Authorization = request.Headers.Authorization?.ToString();
            IdempotencyKey = request.Headers.GetValues("Idempotency-Key").Single();
            return Task.FromResult(new HttpResponseMessage(status));
        }
    }

    private static FiscalReceiptInput Sale() => new(
        150m, 150m, null, null, null, null, null, null, null, null, null,
        [
            new FiscalProductDraft("1", "", "", "Хліб", 2m, 25m, 50m, "А"),
            new FiscalProductDraft("2", "", "", "Вода", 1m, 100m, 100m, "Б"),
        ],
        [new FiscalPaymentDraft(0, "Готівка", 150m, 150m, 0m)],
        [
            new FiscalTaxDraft(0, "ПДВ", "А", 20m, 50m, 50m, 8.33m),
            new FiscalTaxDraft(0, "ПДВ", "Б", 7m, 100m, 100m, 6.54m),
        ]);

    // The registrations of Program.cs for the fiscal path; the licence client gets a handler that
    // cannot connect, as the fixed licence host is unreachable here.
    private ServiceProvider Services(Func<bool>? dpsDown = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["BRILELOR_DATA_DIR"] = root,
            ["Uapki:CertificateDiscovery:Enabled"] = "false",
        }).Build();
        var environment = new HostingEnvironment { EnvironmentName = "Production" };
        var dataPaths = BrilelorDataPaths.Create(configuration, environment);
        var localDataStore = new LocalDataStore(dataPaths.DatabaseFile);
        localDataStore.Initialize();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<IHostEnvironment>(environment);
        services.AddSingleton(dataPaths);
        services.AddSingleton(localDataStore);
        services.AddSingleton(new EncryptedCertificateStore(dataPaths));
        services.AddSingleton(new EncryptedBrilelorTokenStore(dataPaths));
        services.AddSingleton(new BrilelorLicenseAccountStore(dataPaths));
        services.AddSingleton(serviceProvider => new BrilelorServerEndpoints(
            serviceProvider.GetRequiredService<IConfiguration>(),
            serviceProvider.GetRequiredService<IHostEnvironment>()));
        services.AddHttpClient<BrilelorApiClient>(client => client.Timeout = TimeSpan.FromSeconds(15))
            .ConfigurePrimaryHttpMessageHandler(() => new Unreachable());
        services.AddSingleton<CertificateAuthorityRegistry>();
        services.AddSingleton<IssuerTrustBundle>();
        services.AddSingleton(new CertificateDiscoveryOptions(false, 15));
        services.AddHttpClient<CmpClient>(client => client.Timeout = Timeout.InfiniteTimeSpan);
        services.AddSingleton(new TaxServerOptions(
            $"http://127.0.0.1:{dps.Port}/fs", 30, false, [],
            Environment.GetEnvironmentVariable("UAPKI_LIBRARY_DIR") ?? Path.Combine(RepositoryRoot, "stubs", "uapki", "bin", "uapki"),
            Path.Combine(dataPaths.Certificates, "uapki-cache")));
        services.AddSingleton<UapkiSessionFactory>();
        services.AddSingleton<IssuerCertificateResolver>();
        services.AddSingleton<UapkiCertificateInspector>();
        services.AddHttpClient<DpsFiscalClient>((serviceProvider, client) =>
        {
            var tax = serviceProvider.GetRequiredService<TaxServerOptions>();
            client.BaseAddress = new Uri(tax.BaseUrl.TrimEnd('/') + "/");
            client.Timeout = TimeSpan.FromSeconds(Math.Clamp(tax.TimeoutSeconds, 5, 120));
        }).ConfigurePrimaryHttpMessageHandler(() => new Switch(dpsDown ?? (() => false)));
        services.AddSingleton<UapkiDocumentSigner>();
        services.AddSingleton<IFiscalSigner>(serviceProvider => serviceProvider.GetRequiredService<UapkiDocumentSigner>());
        services.AddSingleton<OfflineSyncSignal>();
        services.AddSingleton<CashierExecutionContext>();
        services.AddSingleton(new LocalAccountExecutionContext());
        services.AddSingleton(BrilelorLicenseTicketVerifier.Production());
        services.AddSingleton<BrilelorLicenseGate>();
        services.AddSingleton<FiscalService>();
        return services.BuildServiceProvider();
    }

    // Connection refused while down, else the real loopback connection to the stand-in.
    private sealed class Switch(Func<bool> down) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            down() ? throw new HttpRequestException(HttpRequestError.ConnectionError, "Connection refused") : base.SendAsync(request, cancellationToken);
    }

    private sealed class Unreachable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("Connection refused (" + request.RequestUri!.Host + ")");
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "stubs", "keytool", "test-ca.pem")))
            directory = directory.Parent;
        return directory?.FullName ?? throw new InvalidOperationException("stubs/keytool/test-ca.pem not found above the test directory.");
    }
}
