/*
 * Integration tests that boot the web app in memory with WebApplicationFactory and drive it over
 * HTTP, while an HTTPS accounts process and a DPS stub run beside it on loopback ports.
 * ProgramStandIns is a class fixture: xUnit builds it once for the test class, and its CreateApp
 * points each test's app at those processes and at a private data directory. xUnit builds a new
 * ProgramTests for every test, so each test gets a fresh factory and directory, which Dispose
 * removes. The helpers make clients that carry the allowed Origin, register and sign in an
 * account, and check a status before parsing the JSON body. Most tests are chains of calls in
 * which later steps use ids read from earlier answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Brilelor.Stubs.KeyTool;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Brilelor.Tests;

/// <summary>
/// The stand-ins the app is started against: stubs/accounts (https, its CA written to a temp file)
/// and stubs/dps, each a child process on a free loopback port.
/// </summary>
public sealed class ProgramStandIns : IDisposable
{
    /// <summary>
    /// Child process hosting the accounts service; it runs until Dispose kills it.
    /// </summary>
    private readonly Process _accounts;
    /// <summary>
    /// A GUID in the name keeps parallel test runs from sharing or deleting each other's CA file;
    /// the accounts process writes it through --ca-out.
    /// </summary>
    private readonly string _caFile = Path.Combine(Path.GetTempPath(), "brilelor-accounts-ca-" + Guid.NewGuid().ToString("N") + ".pem");

    public ProgramStandIns()
    {
        // Walks up from the test output directory until a folder containing stubs/accounts is
        // found; once GetDirectoryName returns null at the file-system root, the search fails with
        // DirectoryNotFoundException.
        Root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(Root, "stubs", "accounts")))
            Root = Path.GetDirectoryName(Root) ?? throw new DirectoryNotFoundException("stubs/accounts");
        // Searches every build output under bin and takes the most recently written
        // AccountsStandIn.dll, so a stale configuration does not win; First throws if none has
        // been built.
        var dll = Directory.GetFiles(Path.Combine(Root, "stubs", "accounts", "bin"), "AccountsStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        AccountsPort = DpsTests.FreePort();
        // DOTNET_HOST_PATH, when the test host sets it, names the dotnet executable running the
        // tests, so the child uses the same runtime; otherwise "dotnet" is resolved from PATH.
        _accounts = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, "--port", AccountsPort.ToString(), "--ca-out", _caFile, "--Logging:LogLevel:Default=Warning" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Starting asynchronous reads keeps draining the redirected pipes; no handler is attached,
        // so the lines are dropped, but the child cannot block on a full pipe buffer.
        _accounts.BeginOutputReadLine();
        _accounts.BeginErrorReadLine();
        // Polls the port every 100 ms until a TCP connect succeeds, which is taken to mean the
        // server is listening.
        for (var waited = 0; ; waited += 100)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, AccountsPort);
                break;
            }
            catch (SocketException) when (waited < 30_000 && !_accounts.HasExited)
            {
                // The filter lets the exception escape once about 30 seconds have passed (300
                // tries) or the child has exited, so a crashed process fails the fixture instead
                // of looping forever.
                Thread.Sleep(100);
            }
        }
        // Read only after the port accepts connections; the certificate is later the sole trust
        // root for the sign-in client in CreateApp.
        AccountsCa = X509Certificate2.CreateFromPem(File.ReadAllText(_caFile));
    }

    public string Root { get; }
    public int AccountsPort { get; }
    public X509Certificate2 AccountsCa { get; }
    /// <summary>
    /// Built with the fixture, so its port is already known when CreateApp builds the tax URL.
    /// </summary>
    public DpsStandIn Dps { get; } = new();

    public void Dispose()
    {
        // Kill comes before WaitForExit so the process has ended and released the CA file before
        // it is deleted below.
        _accounts.Kill();
        _accounts.WaitForExit();
        _accounts.Dispose();
        Dps.Dispose();
        File.Delete(_caFile);
    }

    /// <summary>
    /// Each call gives a separate factory with the same outside services but the given data
    /// directory, which is how tests keep their stores apart.
    /// </summary>
    public WebApplicationFactory<Program> CreateApp(string dataDirectory) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            // Settings added here override the app's own configuration for this factory only.
            builder.UseSetting("BRILELOR_DATA_DIR", dataDirectory);
            builder.UseSetting("PublicAuth:BaseUrl", $"https://127.0.0.1:{AccountsPort}");
            // The tax client talks plain HTTP to the DPS stub under its /fs prefix.
            builder.UseSetting("Tax:BaseUrl", $"http://127.0.0.1:{Dps.Port}/fs");
            // UAPKI_LIBRARY_DIR wins when set; otherwise the library is taken from the
            // repository's stubs/uapki build output.
            builder.UseSetting("Uapki:LibraryDirectory", Environment.GetEnvironmentVariable("UAPKI_LIBRARY_DIR")
                ?? Path.Combine(Root, "stubs", "uapki", "bin", "uapki"));
            // Turning discovery off keeps the app from looking for certificates outside what the
            // tests upload.
            builder.UseSetting("Uapki:CertificateDiscovery:Enabled", "false");
            // The run trusts the accounts stand-in's CA for the sign-in client only.
            builder.ConfigureServices(services => services.AddHttpClient("PublicAuth")
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                    {
                        // The chain is built against a custom root store rather than the machine
                        // store, so the self-made CA need not be installed on the host.
                        using var chain = new X509Chain();
                        // CustomRootTrust means only certificates in CustomTrustStore count as
                        // roots; system roots are ignored for this chain.
                        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                        chain.ChainPolicy.CustomTrustStore.Add(AccountsCa);
                        // No revocation check: the test CA publishes no revocation data, so
                        // checking would make the chain fail.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        // A missing certificate is refused; otherwise the answer is whether the
                        // chain ends at AccountsCa.
                        return certificate is not null && chain.Build(certificate);
                    },
                }));
        });
}

/// <summary>
/// The program keeps its start-up values (store, owner of the request) in static state: one app at a time.
/// </summary>
[CollectionDefinition(nameof(ProgramTests), DisableParallelization = true)]
public sealed class ProgramTestsCollection;

/// <summary>
/// Placing the class in this collection applies its DisableParallelization setting, so no two of
/// these tests start the app at once.
/// </summary>
[Collection(nameof(ProgramTests))]
public sealed class ProgramTests : IClassFixture<ProgramStandIns>, IDisposable
{
    /// <summary>
    /// Serves both as the client base address and as the Origin header, so requests count as
    /// same-origin for the app's origin checks and CORS.
    /// </summary>
    private const string Origin = "http://127.0.0.1:11000";
    /// <summary>
    /// Password for every generated key container; the same value is sent with each upload.
    /// </summary>
    private const string KeyPassword = "Ключ-пароль-1";
    /// <summary>
    /// A unique folder per test instance; the app is pointed at it through BRILELOR_DATA_DIR, so
    /// the companies, users and shifts of one test never show up in another.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "brilelor-program-" + Guid.NewGuid().ToString("N"));
    private readonly ProgramStandIns _standIns;
    private readonly WebApplicationFactory<Program> _factory;

    public ProgramTests(ProgramStandIns standIns)
    {
        _standIns = standIns;
        // The factory is lazy: the app starts on the first CreateClient or Services access, not
        // here.
        _factory = standIns.CreateApp(_dataDirectory);
    }

    public void Dispose()
    {
        // The factory goes first so the app lets go of its files before the directory is deleted.
        _factory.Dispose();
        if (Directory.Exists(_dataDirectory))
            Directory.Delete(_dataDirectory, recursive: true);
    }

    /// <summary>
    /// A null argument uses this test's factory; the bridge test passes derived factories that
    /// carry other settings.
    /// </summary>
    private HttpClient Client(WebApplicationFactory<Program>? factory = null)
    {
        // Redirects are not followed, so a test sees a 3xx status itself instead of the page it
        // points to; the factory client keeps cookies, which is what holds the session between
        // calls.
        var client = (factory ?? _factory).CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(Origin), AllowAutoRedirect = false });
        // Set as a default header, so every request from this client, GETs included, carries the
        // allowed Origin until a test removes it.
        client.DefaultRequestHeaders.Add("Origin", Origin);
        return client;
    }

    /// <summary>
    /// Checks the status before parsing, so a failure message shows the actual code, URI and body
    /// rather than a JSON error.
    /// </summary>
    private static async Task<JsonNode> Json(HttpResponseMessage response, HttpStatusCode expected)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        // An empty body, as on 204, is parsed as the literal null; Parse then returns null and an
        // empty JsonObject is returned, so callers can index without a null check.
        return JsonNode.Parse(body.Length == 0 ? "null" : body) ?? new JsonObject();
    }

    /// <summary>
    /// Registration must answer 201 and login 200; the returned client then holds the session
    /// cookie for that email.
    /// </summary>
    private async Task<HttpClient> SignedInClient(string email)
    {
        var client = Client();
        await Json(await client.PostAsJsonAsync("/api/auth/register", new { email, firstName = "Тарас", lastName = "Тестовий", password = "secret-1" }), HttpStatusCode.Created);
        await Json(await client.PostAsJsonAsync("/api/public/auth/login", new { email, password = "secret-1" }), HttpStatusCode.OK);
        return client;
    }

    [Fact]
    public async Task SignInHoldsTheSessionUntilLogout()
    {
        // The same password is used for registration and login inside SignedInClient, so the
        // wrong-password case below differs only in the password.
        var client = await SignedInClient("owner@brilelor.test");

        var session = await Json(await client.GetAsync("/api/account/session"), HttpStatusCode.OK);
        Assert.Equal("owner@brilelor.test", (string?)session["user"]!["email"]);
        Assert.Equal("Тарас Тестовий", (string?)session["user"]!["name"]);
        Assert.Equal("owner@brilelor.test", (string?)(await Json(await client.GetAsync("/api/me"), HttpStatusCode.OK))["user"]!["email"]);
        // Logout answers 204 with no body, and after it both session routes answer 401 on the same
        // client, showing the cookie no longer works.
        await Json(await client.PostAsync("/api/account/logout", null), HttpStatusCode.NoContent);
        await Json(await client.GetAsync("/api/account/session"), HttpStatusCode.Unauthorized);
        await Json(await client.GetAsync("/api/me"), HttpStatusCode.Unauthorized);

        var wrong = await Json(await client.PostAsJsonAsync("/api/public/auth/login", new { email = "owner@brilelor.test", password = "nope-nope" }), HttpStatusCode.Unauthorized);
        Assert.Equal("Неправильна електронна пошта або пароль.", (string?)wrong["error"]);
        // Registering an email that already exists answers 409 whatever the other fields are.
        var again = await Json(await client.PostAsJsonAsync("/api/auth/register", new { email = "owner@brilelor.test", firstName = "Т", lastName = "Т", password = "secret-2" }), HttpStatusCode.Conflict);
        Assert.Equal("Обліковий запис із такою електронною поштою вже існує.", (string?)again["error"]);
        // The reset request answers 202 with a fixed message even for an address that was never
        // registered.
        var reset = await Json(await client.PostAsJsonAsync("/api/auth/password/reset-request", new { email = "nobody@brilelor.test" }), HttpStatusCode.Accepted);
        Assert.Equal("Якщо адресу зареєстровано, на неї надійдуть інструкції зі скидання пароля.", (string?)reset["message"]);
    }

    /// <summary>
    /// Each case breaks one rule and leaves the other fields valid: a malformed email, a blank
    /// first name, a five-character password, an empty reset email and an empty login password.
    /// </summary>
    [Theory]
    [InlineData("/api/auth/register", """{"email":"not-an-email","firstName":"А","lastName":"Б","password":"secret-1"}""", HttpStatusCode.BadRequest)]
    [InlineData("/api/auth/register", """{"email":"a@brilelor.test","firstName":" ","lastName":"Б","password":"secret-1"}""", HttpStatusCode.BadRequest)]
    [InlineData("/api/auth/register", """{"email":"a@brilelor.test","firstName":"А","lastName":"Б","password":"12345"}""", HttpStatusCode.BadRequest)]
    [InlineData("/api/auth/password/reset-request", """{"email":""}""", HttpStatusCode.BadRequest)]
    [InlineData("/api/public/auth/login", """{"email":"a@brilelor.test","password":""}""", HttpStatusCode.BadRequest)]
    public async Task EmptyOrInvalidFieldsAreRefused(string path, string json, HttpStatusCode expected)
    {
        // Raw JSON is sent instead of an object, so the exact field values, blanks included, reach
        // the server unchanged.
        var response = await Client().PostAsync(path, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task SignInFromAnotherOriginIsRefused()
    {
        // Built without the Client helper, so the only Origin header is the foreign one added
        // next.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(Origin) });
        client.DefaultRequestHeaders.Add("Origin", "http://evil.example");

        // The credentials do not matter here: the request is refused with 403 because of its
        // Origin, before the account is looked up.
        var response = await client.PostAsJsonAsync("/api/public/auth/login", new { email = "a@brilelor.test", password = "secret-1" });

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public void EveryMethodAndPathIsMappedOnce()
    {
        // Lists every route endpoint as "METHOD pattern"; an endpoint with no HTTP-method metadata
        // is listed as "*".
        var routes = _factory.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .SelectMany(endpoint => (endpoint.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods ?? ["*"])
                .Select(method => method + " " + Regex.Replace(endpoint.RoutePattern.RawText ?? "", "{[^}]*}", "{}").ToLowerInvariant()))
            .ToList();

        // Any key seen more than once is a method and pattern pair mapped by two endpoints.
        Assert.Empty(routes.GroupBy(route => route).Where(group => group.Count() > 1).Select(group => group.Key));
        // Both Z-report routes must be present, one under operator and one under users.
        Assert.Contains("POST /api/companies/{}/operator/{}/z-report", routes);
        Assert.Contains("POST /api/companies/{}/users/{}/z-report", routes);
    }

    [Fact]
    public async Task ServiceEndpointsAnswer()
    {
        var client = Client();

        Assert.Equal("ok", (string?)(await Json(await client.GetAsync("/api/health"), HttpStatusCode.OK))["status"]);
        // Read as a plain boolean; a missing field would fail the cast instead of passing.
        Assert.False((bool)(await Json(await client.GetAsync("/api/app-config"), HttpStatusCode.OK))["mgIntegrationVisible"]!);
        Assert.Equal("Brilelor", (string?)(await Json(await client.GetAsync("/api/server/info"), HttpStatusCode.OK))["service"]);
        Assert.Equal("0.1.11", (string?)(await Json(await client.GetAsync("/api/updates/status"), HttpStatusCode.OK))["currentVersion"]);
        Assert.Equal("unavailable", (string?)(await Json(await client.GetAsync("/api/client/state"), HttpStatusCode.OK))["update"]!["status"]);
        Assert.Equal("unavailable", (string?)(await Json(await client.GetAsync("/api/program-info"), HttpStatusCode.OK))["updateStatus"]);
        // No bridge is installed: the marker is missing, so the proxies answer from their own "unavailable" path.
        var maria = await client.GetAsync("/api/maria/updates/status");
        Assert.False(maria.IsSuccessStatusCode);
        Assert.NotNull(await Json(await client.GetAsync("/swagger/v1/swagger.json"), HttpStatusCode.OK));
        // OPTIONS on /api/companies works as a CORS preflight: the answer must be 204 and echo the
        // allowed origin exactly once.
        var preflight = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/api/companies"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Equal(Origin, preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task CompanyFromKeyThroughShiftsReportsAndHistory()
    {
        var client = await SignedInClient("fop@brilelor.test");
        // Loads the repository's test CA so that keys issued from it chain to a known root.
        var ca = TestKeyIssuer.LoadCa(Path.Combine(_standIns.Root, "stubs", "keytool", "test-ca.pem"));
        // Issues a PKCS#12 key with a ten-digit tax number and holder name; the same name is later
        // expected back from the holder route.
        var key = TestKeyIssuer.Issue(ca, "1234567890", "Тестовий Тарас Петрович", KeyPassword);

        // Importing a key creates the company and answers 201 with its id, which every later path
        // in this test uses.
        var imported = await Json(await client.PostAsync("/api/companies/from-key", KeyForm(key.Pkcs12, KeyPassword)), HttpStatusCode.Created);
        var companyId = (string)imported["company"]!["id"]!;
        var companies = await Json(await client.GetAsync("/api/companies"), HttpStatusCode.OK);
        Assert.Equal(companyId, (string?)companies[0]!["id"]);
        var workspace = await Json(await client.GetAsync($"/api/companies/{companyId}/workspace"), HttpStatusCode.OK);
        var registers = workspace["registers"]!.AsArray();
        // The register is found by its fiscal number, so the test does not depend on how the
        // workspace orders registers.
        Assert.Contains(registers, register => (string?)register!["fiscalNumber"] == "4000000001");
        var registerId = (string)registers.First(register => (string?)register!["fiscalNumber"] == "4000000001")!["id"]!;
        var certificateId = (string)workspace["certificates"]![0]!["id"]!;

        var holder = await Json(await client.GetAsync($"/api/companies/{companyId}/certificates/{certificateId}/holder"), HttpStatusCode.OK);
        Assert.Equal("Тестовий Тарас Петрович", (string?)holder["fullName"]);
        await Json(await client.PostAsJsonAsync($"/api/companies/{companyId}/tax-codes", new { letter = "К", type = "vat", rate = 7m, components = Array.Empty<string>() }), HttpStatusCode.Created);
        var taxCodes = await Json(await client.GetAsync($"/api/companies/{companyId}/tax-codes"), HttpStatusCode.OK);
        Assert.Contains(taxCodes.AsArray(), code => (string?)code!["letter"] == "К");
        // Creates a user bound to the imported certificate and the chosen register; its id, read
        // back from the workspace, is used by both the cashiers and operator routes.
        await Json(await client.PostAsJsonAsync($"/api/companies/{companyId}/users", new { username = "kasyr1", password = "kasyr-pass-1", certificateId, fiscalRegisterId = registerId }), HttpStatusCode.OK);
        workspace = await Json(await client.GetAsync($"/api/companies/{companyId}/workspace"), HttpStatusCode.OK);
        var userId = (string)workspace["users"]![0]!["id"]!;
        var cashier = $"/api/companies/{companyId}/cashiers/{userId}";
        var operatorPath = $"/api/companies/{companyId}/operator/{userId}";

        // The licence server is unreachable here: each shift allows three unchecked fiscal documents.
        await Json(await client.PostAsync($"{operatorPath}/open-shift", null), HttpStatusCode.OK);
        Assert.True((bool)(await Json(await client.GetAsync($"{cashier}/fiscal-state"), HttpStatusCode.OK))["shiftOpen"]!);
        // Shift one: cash-in of 100, then a cash sale of 2 × 25.50 = 51 paid with exactly 51, so
        // no change is owed.
        await Json(await client.PostAsJsonAsync($"{operatorPath}/cash", new { operation = (int)CashDocumentKind.CashIn, amount = 100m }), HttpStatusCode.OK);
        var sale = await Json(await client.PostAsJsonAsync($"{operatorPath}/sale", new
        {
            items = new[] { new { name = "Кава", quantity = 2m, price = 25.50m, taxLetters = new[] { "А" } } },
            payments = new[] { new { paymentForm = (int)PaymentForm.Cash, amount = 51m } },
        }), HttpStatusCode.OK);
        Assert.NotNull(sale["document"]);
        Assert.NotNull((await Json(await client.GetAsync($"{cashier}/x-report"), HttpStatusCode.OK))["text"]);
        // The X report is fetched by GET on the cashiers route and by POST on the operator route;
        // both must return text.
        Assert.NotNull((await Json(await client.PostAsync($"{operatorPath}/x-report", null), HttpStatusCode.OK))["text"]);
        Assert.NotNull((await Json(await client.PostAsync($"{operatorPath}/z-report", null), HttpStatusCode.OK))["zReport"]);
        // Fiscal times have whole seconds: the next shift opens after the second of the Z report.
        await Task.Delay(1100);
        // Shift two is opened through the cashiers route rather than the operator route used for
        // shift one.
        await Json(await client.PostAsync($"{cashier}/shift/open", null), HttpStatusCode.OK);
        // The Z report emptied the drawer: a withdrawal beyond the balance is refused.
        var refused = await Json(await client.PostAsJsonAsync($"{cashier}/cash", new { amount = 30m, cashIn = false }), HttpStatusCode.Conflict);
        Assert.Contains("залишок готівки", (string?)refused["title"]);
        var cashIn = await Json(await client.PostAsJsonAsync($"{cashier}/cash", new { amount = 40m, cashIn = true }), HttpStatusCode.OK);
        // After the refused withdrawal, a cash-in of 40 leaves a balance of 0 + 40 = 40.
        Assert.Equal(40m, (decimal)cashIn["finalBalance"]!);
        // A card sale of 20 closes shift two's trade; the second Z report goes through the users
        // route.
        await Json(await client.PostAsJsonAsync($"{cashier}/sales", new { paymentMethod = "card", products = new[] { new { name = "Чай", quantity = 1m, price = 20m, taxLetters = new[] { "А" } } } }), HttpStatusCode.OK);
        Assert.NotNull((await Json(await client.PostAsync($"/api/companies/{companyId}/users/{userId}/z-report", null), HttpStatusCode.OK))["zReport"]);

        // Filters the register's documents to sales receipts and takes the first item's id for the
        // lookup and export below.
        var page = await Json(await client.GetAsync($"/api/companies/{companyId}/registers/4000000001/documents/page?kind=receipts&documentType=sale"), HttpStatusCode.OK);
        var documentId = (string)page["items"]![0]!["id"]!;
        Assert.NotNull(await Json(await client.GetAsync($"/api/companies/{companyId}/documents/{documentId}"), HttpStatusCode.OK));
        var pdf = await client.GetAsync($"/api/companies/{companyId}/documents/{documentId}/export?format=pdf");
        // Only the first four bytes are checked: a PDF begins with the ASCII marker %PDF.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString((await pdf.Content.ReadAsByteArrayAsync())[..4]));
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        // Shift opening times are stored in UTC, so a UTC range ending now holds both shifts.
        Assert.Equal(2, (await Json(await client.GetAsync($"/api/companies/{companyId}/registers/4000000001/shifts?from={from:yyyy-MM-ddTHH:mm:ssZ}&to={DateTimeOffset.UtcNow.AddMinutes(1):yyyy-MM-ddTHH:mm:ssZ}"), HttpStatusCode.OK)).AsArray().Count);
        // The two-day window around the test period must produce a report that mentions the
        // register's fiscal number.
        var periodic = await client.PostAsJsonAsync($"/api/companies/{companyId}/registers/4000000001/periodic-report", new { startDate = from, endDate = from.AddDays(2) });
        Assert.Equal(HttpStatusCode.OK, periodic.StatusCode);
        Assert.Contains("4000000001", await periodic.Content.ReadAsStringAsync());

        // Setting the token answers 204; reading it back returns the same value.
        await Json(await client.PutAsJsonAsync($"/api/companies/{companyId}/brilelor-token", new { token = "brilelor-token-1" }), HttpStatusCode.NoContent);
        Assert.Equal("brilelor-token-1", (string?)(await Json(await client.GetAsync($"/api/companies/{companyId}/brilelor-token"), HttpStatusCode.OK))["token"]);
        // The licence email defaults to the signed-in owner's address.
        Assert.Equal("fop@brilelor.test", (string?)(await Json(await client.GetAsync($"/api/companies/{companyId}/license-email"), HttpStatusCode.OK))["email"]);
    }

    [Fact]
    public async Task CompanyKeysSettingsAndRemoval()
    {
        var client = await SignedInClient("tov@brilelor.test");
        var ca = TestKeyIssuer.LoadCa(Path.Combine(_standIns.Root, "stubs", "keytool", "test-ca.pem"));
        // The first key expires in 10 days; the 365-day replacement below is then told apart by an
        // expiry more than 300 days away.
        var firstKey = TestKeyIssuer.Issue(ca, "12345678", "ТОВ «Тест»", KeyPassword, notAfter: DateTimeOffset.UtcNow.AddDays(10));
        var imported = await Json(await client.PostAsync("/api/companies/from-key", KeyForm(firstKey.Pkcs12, KeyPassword)), HttpStatusCode.Created);
        var company = $"/api/companies/{(string)imported["company"]!["id"]!}";

        // A second key for the same 8-digit tax number is accepted as another certificate of the
        // same company; uploading the same bytes again answers 409.
        var secondKey = TestKeyIssuer.Issue(ca, "12345678", "ТОВ «Тест»", KeyPassword).Pkcs12;
        var added = await Json(await client.PostAsync($"{company}/certificates", KeyForm(secondKey, KeyPassword)), HttpStatusCode.Created);
        await Json(await client.PostAsync($"{company}/certificates", KeyForm(secondKey, KeyPassword)), HttpStatusCode.Conflict);
        var certificates = (await Json(await client.GetAsync($"{company}/workspace"), HttpStatusCode.OK))["certificates"]!.AsArray();
        Assert.Equal(2, certificates.Count);
        // The first certificate's id is taken as the one that is not the newly added id, whatever
        // order the workspace lists them in.
        var first = (string)certificates.First(item => (string?)item!["id"] != (string?)added["certificate"]!["id"])!["id"]!;
        await Json(await client.DeleteAsync($"{company}/certificates/{(string)added["certificate"]!["id"]!}"), HttpStatusCode.NoContent);
        // With one certificate left, deleting it answers 409 with code LAST_CERTIFICATE.
        Assert.Equal("LAST_CERTIFICATE", (string?)(await Json(await client.DeleteAsync($"{company}/certificates/{first}"), HttpStatusCode.Conflict))["code"]);
        var replaced = await Json(await client.PostAsync($"{company}/certificates/{first}/replace", KeyForm(TestKeyIssuer.Issue(ca, "12345678", "ТОВ «Тест»", KeyPassword, notAfter: DateTimeOffset.UtcNow.AddDays(365)).Pkcs12, KeyPassword)), HttpStatusCode.OK);
        // The workspace shows the new key's serial and expiry; the replaced key can be added again.
        var current = (await Json(await client.GetAsync($"{company}/workspace"), HttpStatusCode.OK))["certificates"]![0]!;
        // The serial shown in the workspace must equal the serial returned by the replace call.
        Assert.Equal((string?)replaced["certificate"]!["certificateSerialNumber"], (string?)current["serialNumber"]);
        Assert.True(DateTimeOffset.Parse((string)current["expiresAtUtc"]!) > DateTimeOffset.UtcNow.AddDays(300));
        // After replacement the first key's bytes can be uploaded again as a new certificate.
        await Json(await client.PostAsync($"{company}/certificates", KeyForm(firstKey.Pkcs12, KeyPassword)), HttpStatusCode.Created);
        // A replacement issued for another tax number and holder answers 409.
        await Json(await client.PostAsync($"{company}/certificates/{first}/replace", KeyForm(TestKeyIssuer.Issue(ca, "1234567890", "Інший Платник", KeyPassword).Pkcs12, KeyPassword)), HttpStatusCode.Conflict);
        // Three bytes with an empty password are not a readable key container and answer 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"{company}/certificates", KeyForm([1, 2, 3], ""))).StatusCode);

        await Json(await client.PutAsJsonAsync($"{company}/settings/automatic-cash-withdrawal", new { enabled = true }), HttpStatusCode.NoContent);
        await Json(await client.PostAsJsonAsync($"{company}/ignore-offline-chain-limit", new { enabled = true }), HttpStatusCode.NoContent);
        var workspace = await Json(await client.GetAsync($"{company}/workspace"), HttpStatusCode.OK);
        Assert.True((bool)workspace["automaticCashWithdrawal"]! && (bool)workspace["ignoreOfflineChainLimit"]!);
        // The register numbered 4000000102 cannot be activated; the answer is 409 with an exact
        // message.
        Assert.Equal("Закритий у ДПС ПРРО не можна активувати.", (string?)(await Json(await client.PutAsJsonAsync($"{company}/registers/4000000102/active", new { active = true }), HttpStatusCode.Conflict))["error"]);
        // The register numbered 4000000101 can be deactivated, answering 204.
        await Json(await client.PutAsJsonAsync($"{company}/registers/4000000101/active", new { active = false }), HttpStatusCode.NoContent);
        await Json(await client.PostAsJsonAsync($"{company}/brilelor-account", new { token = "account-token-2" }), HttpStatusCode.NoContent);
        Assert.True((bool)(await Json(await client.GetAsync($"{company}/brilelor-account"), HttpStatusCode.OK))["connected"]!);
        // A browser sends no Origin on a same-origin GET: the token state is read without it, the account route refuses.
        client.DefaultRequestHeaders.Remove("Origin");
        await Json(await client.GetAsync($"{company}/brilelor-token"), HttpStatusCode.OK);
        await Json(await client.GetAsync($"{company}/brilelor-account"), HttpStatusCode.Forbidden);
        // The Origin is restored before the DELETE and later calls, which need it.
        client.DefaultRequestHeaders.Add("Origin", Origin);
        await Json(await client.DeleteAsync($"{company}/brilelor-token"), HttpStatusCode.NoContent);
        // Deleting the token also shows the account as disconnected.
        Assert.False((bool)(await Json(await client.GetAsync($"{company}/brilelor-account"), HttpStatusCode.OK))["connected"]!);
        await Json(await client.PutAsync($"{company}/license-email", null), HttpStatusCode.NoContent);

        // Another account sees none of it.
        var stranger = await SignedInClient("stranger@brilelor.test");
        // A company owned by another account answers 404 rather than 403, and that account's list
        // is empty.
        await Json(await stranger.GetAsync($"{company}/workspace"), HttpStatusCode.NotFound);
        Assert.Empty((await Json(await stranger.GetAsync("/api/companies"), HttpStatusCode.OK)).AsArray());
        // Deleting the company answers 204 and leaves the owner's list empty.
        await Json(await client.DeleteAsync(company), HttpStatusCode.NoContent);
        Assert.Empty((await Json(await client.GetAsync("/api/companies"), HttpStatusCode.OK)).AsArray());
    }

    [Fact]
    public async Task BrilelorBridgeStatsAreSignedWithTheAppSecretAndCountThePrints()
    {
        // The program calls the Maria management service on its fixed port 5090.
        var contentRoot = Directory.CreateTempSubdirectory("brilelor-root-").FullName;
        // Port 0 lets the bridge bind any free port, while the management side is pinned to 5090
        // and checks the given app secret.
        await using var bridge = await BridgeStandIn.BridgeStandInApp.StartAsync(["--product", "maria", "--port", "0",
            "--marker-dir", Path.Combine(contentRoot, "wwwroot", "integrations"), "--management-port", "5090", "--app-secret", "bridge-secret-1"]);
        // Derives a factory from this test's own one, so it keeps the same data directory and
        // outside services and changes only the content root and BRILELOR_APP_SECRET.
        WebApplicationFactory<Program> App(string secret) =>
            _factory.WithWebHostBuilder(builder => builder.UseContentRoot(contentRoot).UseSetting("BRILELOR_APP_SECRET", secret));

        using (var app = App("bridge-secret-1"))
        {
            var client = Client(app);
            var before = await Json(await client.GetAsync("/api/server/brilelor-bridge"), HttpStatusCode.OK);
            // The first profile id is expected when the secret matches.
            Assert.Equal(1, (int)before["profileId"]!);
            // No serial port is configured: the test print fails and is counted.
            await client.PostAsync("/api/maria/bridge/management/test-print", null);
            var after = await Json(await client.GetAsync("/api/server/brilelor-bridge"), HttpStatusCode.OK);
            // The failed counter must rise by exactly one from the value read before the print.
            Assert.Equal((int)before["failed"]! + 1, (int)after["failed"]!);
            var diagnostics = await Json(await client.GetAsync("/api/server/brilelor-bridge/diagnostics"), HttpStatusCode.OK);
            // The first recorded call to the management service answered 200, which shows the
            // request was signed with the right secret.
            Assert.Equal(200, (int)diagnostics["mariadanManagement"]!["attempts"]![0]!["status"]!);
        }

        using var wrong = App("other-secret");
        // With a different secret the stats route still answers 200, but its message reports that
        // the management service answered HTTP 401.
        var refused = await Json(await Client(wrong).GetAsync("/api/server/brilelor-bridge"), HttpStatusCode.OK);
        Assert.Contains("відповів: HTTP 401", (string?)refused["message"]);
    }

    /// <summary>
    /// Builds the upload form the key routes read: the container bytes in a file part named
    /// privatePart, sent as application/x-pkcs12 with the name key.p12, and the password in a text
    /// part named password.
    /// </summary>
    private static MultipartFormDataContent KeyForm(byte[] key, string password)
    {
        var file = new ByteArrayContent(key);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/x-pkcs12");
        return new MultipartFormDataContent { { file, "privatePart", "key.p12" }, { new StringContent(password), "password" } };
    }
}
