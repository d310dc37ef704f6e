/*
 * Launches the DPS fiscal server program from the stubs directory as a child process on a free
 * loopback port and drives it through DpsFiscalClient, using messages signed with freshly issued
 * test keys. DpsStandIn is an xUnit class fixture. Its constructor finds the repository root,
 * prepares the UAPKI signer, starts the newest built DLL with the example seed, and blocks until
 * the port accepts a TCP connection; Dispose kills the process and deletes the signing cache. All
 * DpsTests share that one process, so registrar state one test advances stays for the others.
 * Commands go to cmd as JSON, unsigned or signed with a timestamp; documents go to doc, and
 * offline packages go to pck.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Brilelor.Stubs.KeyTool;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brilelor.Tests;

/// <summary>
/// Starts stubs/dps (built with the tests) on a free loopback port with its example seed; signs with the
/// UAPKI stand-in (stubs/uapki/build.sh) and keys of the test CA (stubs/keytool).
/// </summary>
public sealed class DpsStandIn : IDisposable
{
    /// <summary>
    /// Every issued test key is protected with this password, and Sign opens the key containers
    /// with it.
    /// </summary>
    public const string Password = "Тест-пароль-1";
    private readonly Process _process;
    /// <summary>
    /// Cache directory for this instance, passed to the signing options and removed in Dispose.
    /// </summary>
    private readonly string _cache = Path.Combine(Path.GetTempPath(), "brilelor-dps-" + Guid.NewGuid().ToString("N"));
    private readonly UapkiSessionFactory _sessions;
    private readonly UapkiDocumentSigner _signer;

    public DpsStandIn()
    {
        var root = AppContext.BaseDirectory;
        // Walks up parent directories until one contains stubs/dps. At the file system root
        // GetDirectoryName returns null, which ends the search with DirectoryNotFoundException.
        while (!Directory.Exists(Path.Combine(root, "stubs", "dps")))
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("stubs/dps");
        var stub = Path.Combine(root, "stubs", "dps");
        var ca = TestKeyIssuer.LoadCa(Path.Combine(root, "stubs", "keytool", "test-ca.pem"));
        // New keys are signed by the loaded test CA under the shared password.
        Issue = (taxId, name) => TestKeyIssuer.Issue(ca, taxId, name, Password);
        // The UAPKI_LIBRARY_DIR environment variable overrides the library directory; otherwise
        // the bin folder under stubs/uapki is used.
        var options = new TaxServerOptions("http://127.0.0.1:9/fs", 30, true, [],
            Environment.GetEnvironmentVariable("UAPKI_LIBRARY_DIR") ?? Path.Combine(root, "stubs", "uapki", "bin", "uapki"), _cache);
        _sessions = new UapkiSessionFactory(options, new IssuerTrustBundle(), NullLogger<UapkiSessionFactory>.Instance);
        _signer = new UapkiDocumentSigner(_sessions, options, new CertificateAuthorityRegistry(new ConfigurationBuilder().Build()),
            NullLogger<UapkiDocumentSigner>.Instance);
        // Takes the most recently written DpsStandIn.dll under bin, so an older build elsewhere in
        // the tree is not launched when a newer one exists.
        var dll = Directory.GetFiles(Path.Combine(stub, "bin"), "DpsStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        // FreePort releases its listener before returning, so the port can in principle be taken
        // again before the child process binds it.
        Port = DpsTests.FreePort();
        // Uses the host named by DOTNET_HOST_PATH when it is set; otherwise dotnet is resolved
        // from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, "--urls", $"http://127.0.0.1:{Port}", "--seed", Path.Combine(stub, "seed.example.json"), "--Logging:LogLevel:Default=Warning" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _process = Process.Start(start)!;
        // Output and error are read asynchronously with no handler attached, which drains the
        // pipes so the child cannot stall on a full buffer.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Polls every 100 ms until a TCP connect succeeds. Once 30 seconds have passed or the
        // process has exited, the exception filter no longer matches, so the SocketException
        // escapes and fixture setup fails.
        for (var waited = 0; ; waited += 100)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (waited < 30_000 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    public Func<string, string, IssuedTestKey> Issue { get; }

    /// <summary>Commands and packages are signed with a timestamp, documents without, as FiscalService does.</summary>
    public byte[] Sign(IssuedTestKey key, byte[] content, bool timestamp)
        => _signer.SignAttached(content, new EncryptedCertificateStore.StoredKeyContainer(key.Pkcs12, Password, key.Certificate, null), timestamp);

    /// <summary>
    /// The base address ends in /fs/, so the relative paths cmd, doc and pck resolve beneath it.
    /// </summary>
    public DpsFiscalClient Client() => new(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/fs/") });

    public void Dispose()
    {
        // The process is killed and waited on before the UAPKI sessions and the cache directory
        // are released.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        _sessions.Dispose();
        if (Directory.Exists(_cache))
            Directory.Delete(_cache, true);
    }
}

/// <summary>
/// IClassFixture gives every test in this class the same DpsStandIn instance, created once for the
/// class.
/// </summary>
public sealed class DpsTests(DpsStandIn server) : IClassFixture<DpsStandIn>
{
    // Seed (stubs/dps/seed.example.json): 1234567890 holds 4000000001-2; the company 12345678 holds
    // 4000000101 and the closed 4000000102, and lets the holder of 2222222222 act for it.
    private readonly IssuedTestKey _person = server.Issue("1234567890", "Тестовий Тарас Петрович");
    private readonly IssuedTestKey _director = server.Issue("2222222222", "Директор Денис Олегович");
    private readonly DpsFiscalClient _client = server.Client();

    /// <summary>
    /// Issues a key for each tax id and collects the distinct Tin values of the returned objects.
    /// The director's key sees the company it may act for, and an unknown id sees none, which joins
    /// to an empty string.
    /// </summary>
    [Theory]
    [InlineData("1234567890", "1234567890")]
    [InlineData("12345678", "12345678")]
    [InlineData("2222222222", "12345678")]
    [InlineData("9999999999", "")]
    public async Task ObjectsListOnlyWhatTheSignerHolds(string taxId, string expectedTin)
    {
        var objects = await CommandAsync(server.Issue(taxId, "Тест Тест"), "Objects");

        var tins = objects!["TaxObjects"]!.AsArray().Select(item => item!["Tin"]!.GetValue<string>()).Distinct();
        Assert.Equal(expectedTin, string.Join(",", tins));
    }

    [Fact]
    public async Task RegistrarStateIsAnsweredForTheOwnerOnly()
    {
        // An owned registrar reports ShiftState 0 and next local number 1, and IncludeTaxObject
        // adds the owner's tax object.
        var state = await CommandAsync(_person, "TransactionsRegistrarState", new() { ["NumFiscal"] = 4000000002, ["IncludeTaxObject"] = true });
        Assert.Equal(0, state!["ShiftState"]!.GetValue<int>());
        Assert.Equal(1, state["NextLocalNum"]!.GetValue<long>());
        Assert.Equal("1234567890", state["TaxObject"]!["Tin"]!.GetValue<string>());

        var foreign = await Assert.ThrowsAsync<DpsRejectedException>(() =>
            CommandAsync(_person, "TransactionsRegistrarState", new() { ["NumFiscal"] = 4000000101 }));
        // The person's key asking about the company's registrar is rejected with code 3 and HTTP
        // 400; an unsigned command is rejected with code 2.
        Assert.Equal(("3", 400), (foreign.ErrorCode, foreign.StatusCode));
        var unsigned = await Assert.ThrowsAsync<DpsRejectedException>(() => CommandAsync(null, "Objects"));
        Assert.Equal("2", unsigned.ErrorCode);
    }

    [Fact]
    public async Task ShiftDocumentsGetConsecutiveNumbersAndMoveTheShiftState()
    {
        const string registrar = "4000000001";
        // Document type 100 opens a shift, 0 with subtype 0 is a sale, and 101 closes the shift.
        // The ticket's OrderTaxNum holds the fiscal number the server assigned.
        var open = await SendAsync(Draft(registrar, 100, null, 1));
        var first = long.Parse(open.OrderTaxNum);
        var state = await CommandAsync(_person, "TransactionsRegistrarState", new() { ["NumFiscal"] = 4000000001 });
        // After opening, the shift state is 1, the next local number is 2, and the open document's
        // fiscal number is recorded as the open shift.
        Assert.Equal((1, 2L, open.OrderTaxNum), (state!["ShiftState"]!.GetValue<int>(), state["NextLocalNum"]!.GetValue<long>(), state["OpenShiftFiscalNum"]!.GetValue<string>()));

        // Two items at 60 each give 120, paid with 200 in cash and 80 change. The server's shift
        // totals then report one sale of 120 with a tax sum of 20 and no returns.
        var sale = await SendAsync(Draft(registrar, 0, 0, 2) with
        {
            Sum = 120m,
            Products = [new FiscalProductDraft("1", "", "", "Кава", 2m, 60m, 120m, "А")],
            Payments = [new FiscalPaymentDraft(0, "Готівка", 120m, 200m, 80m)],
            Taxes = [new FiscalTaxDraft(0, "ПДВ", "А", 20m, 120m, 120m, 20m)],
        });
        var totals = (await CommandAsync(_person, "LastShiftTotals", new() { ["NumFiscal"] = 4000000001 }))!["Totals"]!;
        Assert.Equal((1, 120m, 20m, 0), (totals["Real"]!["OrdersCount"]!.GetValue<int>(), totals["Real"]!["Sum"]!.GetValue<decimal>(),
            totals["Real"]!["Tax"]![0]!["Sum"]!.GetValue<decimal>(), totals["Ret"]!["OrdersCount"]!.GetValue<int>()));

        var sales = new ZPayTotals(120m, 1, [new ZPayFormTotals(0, "Готівка", 120m)], []);
        // The Z-report is built from sales of 120 in one cash payment, no returns, and cash totals
        // of 120 across one operation.
        var zReport = await SendAsync(DpsFiscalProtocol.BuildZReport(Draft(registrar, 0, null, 3), new ZReportTotals(sales, new ZPayTotals(0m, 0, [], []), new ZCashTotals(120m, 1)), 0m, 0m));
        var close = await SendAsync(Draft(registrar, 101, null, 4));

        // Each later document's fiscal number is one above the previous. The close carries local
        // number 4, after which the shift is closed and the next local number is 5.
        Assert.Equal(new[] { first + 1, first + 2, first + 3 }, new[] { sale, zReport, close }.Select(ticket => long.Parse(ticket.OrderTaxNum)));
        Assert.Equal("4", close.OrderNum);
        state = await CommandAsync(_person, "TransactionsRegistrarState", new() { ["NumFiscal"] = 4000000001 });
        Assert.Equal((0, 5L), (state!["ShiftState"]!.GetValue<int>(), state["NextLocalNum"]!.GetValue<long>()));
        var documents = await CommandAsync(_person, "Documents", new() { ["NumFiscal"] = 4000000001, ["OpenShiftFiscalNum"] = open.OrderTaxNum });
        // The Z-report has no CheckDocType, which is why an empty entry sits between the sale and
        // the close.
        Assert.Equal("OpenShift,SaleGoods,,CloseShift", string.Join(",", documents!["Documents"]!.AsArray().Select(item => (string?)item!["CheckDocType"])));
        // Fetches the sale's copy with an unsigned Check command, then confirms the decoded XML
        // holds its fiscal number and the product name.
        var copy = await _client.PostAsync("cmd", Encoding.UTF8.GetBytes($"{{\"Command\":\"Check\",\"RegistrarNumFiscal\":{registrar},\"NumFiscal\":\"{sale.OrderTaxNum}\"}}"), "application/json", default);
        Assert.Contains($"<ORDERTAXNUM>{sale.OrderTaxNum}</ORDERTAXNUM>", DpsFiscalClient.Decode(copy.Body));
        Assert.Contains("Кава", DpsFiscalClient.Decode(copy.Body));
    }

    [Theory]
    [InlineData("4000000002", 100, 7L, "6")]   // local number out of order
    [InlineData("4000000002", 0, 1L, "7")]     // a sale while the shift is closed
    [InlineData("4000000101", 100, 1L, "3")]   // another taxpayer's registrar
    public async Task RejectedDocumentsCarryTheServerCode(string registrar, int docType, long orderNumber, string code)
    {
        // Sales carry subtype 0 and other types carry none, following Draft's subType parameter.
        var rejected = await Assert.ThrowsAsync<DpsRejectedException>(() => SendAsync(Draft(registrar, docType, docType == 0 ? 0 : null, orderNumber)));

        Assert.Equal((code, 400), (rejected.ErrorCode, rejected.StatusCode));
        Assert.False(string.IsNullOrWhiteSpace(rejected.Message));
    }

    [Fact]
    public async Task OfflinePackagesAdvanceTheRegistrarAndRenewTheSession()
    {
        const string registrar = "4000000101";
        // The current offline session id is used to build offline fiscal numbers in the form
        // session.localNumber.1.
        var session = (await CommandAsync(_director, "TransactionsRegistrarState", new() { ["NumFiscal"] = 4000000101 }))!["OfflineSessionId"]!.GetValue<string>();
        // Offline documents are signed without a timestamp, like online documents, and
        // PreviousDocumentHash chains each check to the document before it.
        byte[] Offline(int docType, int? subType, long number, string? previousHash) => server.Sign(_director, DpsFiscalProtocol.BuildCheck(
            Draft(registrar, docType, subType, number) with { Offline = true, PreviousDocumentHash = previousHash, OfflineFiscalNumber = $"{session}.{number}.1" }), false);
        var open = Offline(100, null, 2, null);

        // Begin and open-shift are accepted; the check after them names a wrong predecessor hash.
        var wrongChain = await Assert.ThrowsAsync<DpsRejectedException>(() => PackageAsync(Offline(102, null, 1, null), open, Offline(0, 0, 3, new string('0', 64))));
        // While the offline session is open, an online sale on the same registrar is rejected with
        // code 9.
        var whileOffline = await Assert.ThrowsAsync<DpsRejectedException>(() => SendAsync(DpsFiscalProtocol.BuildCheck(Draft(registrar, 0, 0, 3)), _director));
        // The retry sends only the check, now naming the SHA-256 hex of the open-shift document,
        // because begin and open-shift were kept from the rejected package.
        await PackageAsync(Offline(0, 0, 3, DpsFiscalProtocol.Sha256Hex(open)));
        // Type 103 ends the session, and the returned ticket carries a new OfflineSessionId.
        var end = await PackageAsync(Offline(103, null, 4, null));

        Assert.Equal(("8", "9"), (wrongChain.ErrorCode, whileOffline.ErrorCode));
        Assert.Contains("триває офлайн сесія", whileOffline.Message);
        Assert.NotEqual(session, end.OfflineSessionId);
        var state = await CommandAsync(_director, "TransactionsRegistrarState", new() { ["NumFiscal"] = 4000000101 });
        // The shift stays open and the next local number is 5, after begin 1, open 2, check 3 and
        // end 4.
        Assert.Equal((1, 5L, end.OfflineSessionId), (state!["ShiftState"]!.GetValue<int>(), state["NextLocalNum"]!.GetValue<long>(), state["OfflineSessionId"]!.GetValue<string>()));
        var info = await CommandAsync(_director, "DocumentInfoByLocalNum", new() { ["NumFiscal"] = 4000000101, ["NumLocal"] = 3 });
        // The offline check keeps the fiscal number it was sent with.
        Assert.Equal($"{session}.3.1", info!["NumFiscal"]!.GetValue<string>());
    }

    [Fact]
    public async Task UnreachableServerIsATransportFailure()
    {
        // Nothing listens on a port just released by FreePort, so the connection fails before the
        // request is sent.
        var client = new DpsFiscalClient(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{FreePort()}/fs/") });

        var failure = await Assert.ThrowsAsync<DpsTransportException>(() =>
            client.PostAsync("cmd", Encoding.UTF8.GetBytes("{\"Command\":\"ServerState\"}"), "application/json", default));
        Assert.True(failure.RequestNotSent);
    }

    [Theory]
    [InlineData(HttpStatusCode.BadGateway, "<html>Bad gateway</html>", null)]
    [InlineData(HttpStatusCode.BadRequest, "Код помилки: 11 ServerBusy\r\nСервер зайнятий", "11")]
    public async Task GatewayFailureIsTransportAndServerErrorKeepsItsNumber(HttpStatusCode status, string body, string? code)
    {
        // Answer returns a fixed status and body without any network, so only the client's
        // handling of the response is exercised.
        var client = new DpsFiscalClient(new HttpClient(new Answer(status, body)) { BaseAddress = new Uri("http://127.0.0.1:9/fs/") });

        var failure = await Record.ExceptionAsync(() => client.PostAsync("cmd", [], "application/json", default));

        // An HTML 502 is a transport failure raised after the request was sent. A 400 whose body
        // starts with an error code becomes a rejection carrying that code, with its message taken
        // from the following line.
        if (code is null)
            Assert.False(Assert.IsType<DpsTransportException>(failure).RequestNotSent);
        else
            Assert.Equal((code, "Сервер зайнятий"), (Assert.IsType<DpsRejectedException>(failure).ErrorCode, failure.Message));
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port; the listener is disposed on
    /// return so the caller can use that port.
    /// </summary>
    internal static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Adds Command and an upper-case UID to the given fields. With a signer, the JSON is signed
    /// with a timestamp and sent as octet-stream; otherwise it is sent as plain JSON. A no-content
    /// reply gives null.
    /// </summary>
    private async Task<JsonNode?> CommandAsync(IssuedTestKey? signer, string name, JsonObject? fields = null)
    {
        var command = fields ?? new JsonObject();
        command["Command"] = name;
        command["UID"] = Guid.NewGuid().ToString("D").ToUpperInvariant();
        var body = Encoding.UTF8.GetBytes(command.ToJsonString());
        var exchange = signer is null
            ? await _client.PostAsync("cmd", body, "application/json", default)
            : await _client.PostAsync("cmd", server.Sign(signer, body, true), "application/octet-stream", default);
        return exchange.IsNoContent ? null : JsonNode.Parse(DpsFiscalClient.Decode(exchange.Body));
    }

    private Task<FiscalTicket> SendAsync(FiscalDocumentDraft draft) => SendAsync(DpsFiscalProtocol.BuildCheck(draft));

    /// <summary>
    /// Documents are signed without a timestamp, with the person's key unless another signer is
    /// given.
    /// </summary>
    private async Task<FiscalTicket> SendAsync(byte[] xml, IssuedTestKey? signer = null)
    {
        var exchange = await _client.PostAsync("doc", server.Sign(signer ?? _person, xml, false), "application/octet-stream", default);
        return DpsFiscalProtocol.TryParseTicket(exchange.Body)!;
    }

    private async Task<FiscalTicket> PackageAsync(params byte[][] signed)
    {
        // The documents are signed one by one, then wrapped in a package that the director's key
        // signs again with a timestamp.
        var exchange = await _client.PostAsync("pck", server.Sign(_director, DpsFiscalProtocol.BuildPackage(signed), true), "application/octet-stream", default);
        return DpsFiscalProtocol.TryParseTicket(exchange.Body)!;
    }

    /// <summary>
    /// Fixes the seller, cashier and current time, and leaves optional fields and lines empty;
    /// tests set amounts and lines with a with expression.
    /// </summary>
    private static FiscalDocumentDraft Draft(string registrar, int docType, int? subType, long orderNumber) => new(
        Guid.NewGuid().ToString("D").ToUpperInvariant(), docType, subType, "1234567890", null, "ФОП Тестовий", "Магазин", "м. Київ",
        DpsFiscalProtocol.UkrainianNow(), orderNumber, 1, registrar, "Тестовий касир", null, false, false, null, null, null, null,
        null, null, null, null, null, null, null, null, [], [], []);

    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
