/*
 * Tests fiscal document rendering and the history pipeline. ReportTests builds DPS XML with
 * DpsFiscalProtocol and wraps it in history records. It then checks the text, TXT and PDF output
 * of FiscalDocumentRenderer and the Z and X report text of FiscalZReportFormatter, reading PDFs
 * back through the external pdftotext tool. ReportHistoryTests wires the services into a
 * ServiceProvider over a temporary data directory and signs documents with a freshly issued test
 * key. It posts one shift to the DpsStandIn fixture, then fetches, imports, lists, renders and
 * sums that shift. Each ReportHistoryTests instance owns its directory and provider and removes
 * both in Dispose.
 */
using System.Diagnostics;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Brilelor.Stubs.KeyTool;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;

namespace Brilelor.Tests;

public sealed class ReportTests
{
    /// <summary>
    /// Fixed moment at a +02:00 offset, shared by every draft and history record, so rendered times
    /// never depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 3, 10, 9, 15, 0, TimeSpan.FromHours(2));

    /// <summary>
    /// Builds a draft of the given document type whose two sum fields both take sum. Every other
    /// header value is fixed test data, and only the id changes on each call.
    /// </summary>
    private static FiscalDocumentDraft Draft(int docType, decimal? sum, FiscalProductDraft[] products,
        FiscalPaymentDraft[] payments, FiscalTaxDraft[] taxes) =>
        new(Guid.NewGuid().ToString(), docType, 0, "12345678", "123456789012", "ТОВ Ромашка", "Крамниця №1",
            "м. Київ, вул. Хрещатик, 1", At, 7, 1, "4000123456", "Іваненко Петро", null, false, false, null, null,
            null, null, sum, sum, 0m, null, null, null, null, null, products, payments, taxes);

    // A sale of two goods paid in cash, as DpsFiscalProtocol writes it for DPS (windows-1251).
    private static byte[] SaleXml(decimal bread = 45.50m) => DpsFiscalProtocol.BuildCheck(Draft(0, bread + 30m,
        [new("1", "", "", "Хліб житній", 1m, bread, bread, "А"), new("2", "", "", "Молоко 2,5%", 2m, 15m, 30m, "А")],
        [new(0, "Готівка", bread + 30m, 100m, 100m - bread - 30m)],
        [new(0, "ПДВ", "А", 20m, bread + 30m, bread + 30m, Math.Round((bread + 30m) / 6m, 2))]));

    /// <summary>
    /// One-shift Z report: 75.50 of cash sales in one order under letter А, with 12.58 VAT (75.50 /
    /// 6 rounded) and no returns.
    /// </summary>
    private static byte[] ZXml()
    {
        var sales = new ZPayTotals(75.50m, 1, [new ZPayFormTotals(0, "Готівка", 75.50m)],
            [new ZTaxTotals(0, "ПДВ", "А", 20m, false, 75.50m, null, 75.50m, 12.58m)]);
        var returns = new ZPayTotals(0m, 0, [], []);
        // The trailing 200 and 50 go to BuildZReport. With an opening balance of 100, the Z-report
        // test expects a closing balance of 325.50, which equals 100 + 75.50 + 200 − 50.
        return DpsFiscalProtocol.BuildZReport(Draft(1, null, [], [], []), new ZReportTotals(sales, returns,
            new ZCashTotals(75.50m, 1)), 200m, 50m);
    }

    /// <summary>
    /// Wraps raw XML in a history record in the shape the history service returns. Type "zrep" is
    /// labelled ZRep and any other type Check, and the timestamp is At in UTC round-trip format.
    /// </summary>
    private static HistoryDocumentContent Content(string type, byte[] xml, string number = "1001") =>
        new(new HistoryDocumentRecord(Guid.NewGuid().ToString(), type, type == "zrep" ? "ZRep" : "Check", number,
            null, At.UtcDateTime.ToString("O"), "0.00", "delivered"), xml);

    /// <summary>
    /// Extracts a PDF's text by writing it to a unique temp file and running pdftotext with
    /// -layout, which must be on PATH. The "-" argument sends the text to standard output, which is
    /// read to the end before WaitForExit. The finally block deletes the file even if the tool
    /// fails.
    /// </summary>
    internal static string PdfText(byte[] pdf)
    {
        var path = Path.Combine(Path.GetTempPath(), $"brilelor-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, pdf);
        try
        {
            using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", path, "-"])
            { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })!;
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return text;
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Check_renders_to_text_and_unicode_pdf()
    {
        var xml = SaleXml();
        // The declaration bytes are all ASCII, so an ASCII decode is enough to check that the XML
        // announces windows-1251.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"windows-1251\"?>", Encoding.ASCII.GetString(xml));
        var renderer = new FiscalDocumentRenderer();
        var view = renderer.RenderView(Content("sale", xml));

        Assert.Contains("Хліб житній", view.Text);
        Assert.Contains("75.50", view.Text);
        Assert.Equal("75.50", view.Receipt.TotalSum);
        // Product fields come as name/value pairs. Only NAME and COST of the first product are
        // picked, in document order.
        Assert.Equal(["Хліб житній", "45.50"], view.Receipt.Products[0].Fields
            .Where(field => field.Name is "NAME" or "COST").Select(field => field.Value));
        var txt = renderer.RenderTxt(view);
        // The first three bytes of the TXT output (a UTF-8 byte-order mark) are skipped. The rest
        // must be the view text plus exactly one platform newline.
        Assert.Equal(view.Text + Environment.NewLine, Encoding.UTF8.GetString(txt.AsSpan(3)));

        var pdf = renderer.RenderPdf(view);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // Finding the Cyrillic product names through pdftotext shows that the PDF carries Unicode
        // text, not just the layout.
        var text = PdfText(pdf);
        Assert.Contains("Хліб житній", text);
        Assert.Contains("Молоко 2,5%", text);
        Assert.Contains("BrileLor", text);
    }

    [Fact]
    public void Z_report_view_carries_the_totals()
    {
        // The with expression adds shift data the history record lacks: an opening time eight
        // hours before At and an opening cash balance of 100.
        var view = new FiscalDocumentRenderer().RenderView(Content("zrep", ZXml()) with
        {
            ShiftOpenedAtUtc = At.AddHours(-8).ToString("O"), OpeningCashBalance = 100m
        });

        Assert.True(view.Receipt.IsZReport);
        Assert.Contains("Z-ЗВІТ № 1001", view.Text);
        // Z-report text uses decimal commas and pads labels with spaces, hence the " +" patterns
        // rather than single spaces.
        Assert.Matches(@"ЗАГАЛЬНИЙ ОБОРОТ +75,50", view.Text);
        Assert.Matches(@"Готівка +75,50", view.Text);
        Assert.Matches(@"СЛУЖБОВЕ ВНЕСЕННЯ +200,00", view.Text);
        Assert.Matches(@"КІНЦЕВИЙ ЗАЛИШОК +325,50", view.Text);
        // Every rendered line must fit within the formatter's fixed LineWidth.
        Assert.All(view.Lines, line => Assert.True(line.Length <= FiscalZReportFormatter.LineWidth, line));
        // The same 325.50 is computed directly from the XML and the opening balance, without
        // rendering.
        Assert.Equal(325.50m, FiscalZReportFormatter.CalculateClosingCashBalance(ZXml(), 100m));
    }

    [Fact]
    public void X_report_text_carries_the_totals()
    {
        // Real holds 120.40 of sales in three orders, split 100.40 cash and 20.00 card. Ret holds
        // one 5.00 return and Cash holds 95.40.
        var totals = JsonNode.Parse("""
            {"Totals":{"Real":{"Sum":120.40,"OrdersCount":3,"PayForm":[{"PayFormCode":0,"PayFormName":"ГОТІВКА","Sum":100.40},
            {"PayFormCode":1,"PayFormName":"КАРТКА","Sum":20.00}]},"Ret":{"Sum":5.00,"OrdersCount":1},
            "Cash":{"Sum":95.40,"OrdersCount":3}}}
            """)!;
        var registrar = new FiscalRegistrarRecord("r1", "c1", "12345678", "ТОВ Ромашка", "4000123456", "Крамниця №1",
            "м. Київ", "Каса 1", "ТОВ Ромашка", "12345678", "123456789012", 1, true, 1, 0, "", "", "Іваненко Петро",
            false, false, false, "{}", "{}", "", 0, "", "", "", "", 0, "", "", "");

        // The opening balance of 10 and service totals (30, 0) feed the closing line, and the
        // expected 140.40 equals 10 + 100.40 cash + 30. The opening time is passed in UTC (06:15)
        // so the test can check that it is converted back.
        var text = FiscalZReportFormatter.RenderX(totals, registrar, new JsonObject(), At, 10m,
            shiftOpenedAt: At.AddHours(-1).ToUniversalTime(), serviceTotals: (30m, 0m));

        Assert.Contains("X-ЗВІТ", text);
        Assert.Matches(@"ЗАГАЛЬНИЙ ОБОРОТ +120,40", text);
        Assert.Matches(@"КАРТКА +20,00", text);
        Assert.Matches(@"КІЛЬКІСТЬ ЧЕКІВ +3", text);
        // This second ЗАГАЛЬНИЙ ОБОРОТ match is the 5.00 return section, after the 120.40 sales
        // one.
        Assert.Matches(@"ЗАГАЛЬНИЙ ОБОРОТ +5,00", text);
        Assert.Matches(@"КІНЦЕВИЙ ЗАЛИШОК +140,40", text);
        // Opened at 08:15 Kyiv time, whatever the machine's zone.
        Assert.Matches(@"ЗМІНА ВІДКРИТА +10-03-2026 08:15:00", text);
    }

    [Theory]
    [InlineData(53)]
    [InlineData(80)]
    public void Periodic_pdf_renders_the_given_text(int width)
    {
        // Widths 53 and 80 are accepted. A width of 60 throws below, so accepted widths are not a
        // continuous range.
        var pdf = new FiscalDocumentRenderer().RenderPeriodicReportPdf(
            "ПЕРІОДИЧНИЙ ЗВІТ" + Environment.NewLine + "ЗАГАЛЬНИЙ ОБОРОТ 75.50", width);

        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Contains("ЗАГАЛЬНИЙ ОБОРОТ", PdfText(pdf));
        Assert.Throws<ArgumentOutOfRangeException>(() => new FiscalDocumentRenderer().RenderPeriodicReportPdf("x", 60));
    }
}

/// <summary>
/// History, documents and the periodic report through the services as Program.cs wires them: the DPS stand-in
/// holds one shift (open, sale, Z report, close); signing runs through the stand-in uapki.dll.
/// </summary>
public sealed class ReportHistoryTests : IClassFixture<DpsStandIn>, IDisposable
{
    /// <summary>
    /// Password for both the issued PKCS#12 file and its entry in the encrypted certificate store.
    /// </summary>
    private const string Password = "Тест-пароль-1";
    /// <summary>
    /// Fiscal number of the registrar that every draft and history query in this class uses.
    /// </summary>
    private const string Registrar = "4000000001";
    /// <summary>
    /// Fresh temporary data directory per test instance, deleted with everything under it in
    /// Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("brilelor-reports-").FullName;
    private readonly DpsStandIn _dps;
    private readonly ServiceProvider _services;
    /// <summary>
    /// Scope returned by UseOwner for "owner-r", the same owner passed to AddCompanyWithCertificate
    /// and RefreshRegistrarsAsync; it is disposed first in Dispose.
    /// </summary>
    private readonly IDisposable _owner;
    /// <summary>
    /// Issued certificate with its private key, used by SendAsync to sign documents directly.
    /// </summary>
    private readonly X509Certificate2 _key;
    private readonly string _companyId;

    public ReportHistoryTests(DpsStandIn dps)
    {
        _dps = dps;
        var repository = AppContext.BaseDirectory;
        // Walks up from the test binaries to the first directory that contains stubs/uapki. That
        // directory is used as the repository root for the test CA and the uapki library.
        while (!Directory.Exists(Path.Combine(repository, "stubs", "uapki")))
            repository = Path.GetDirectoryName(repository)!;
        var ca = TestKeyIssuer.LoadCa(Path.Combine(repository, "stubs", "keytool", "test-ca.pem"));
        // Issues a key for tax number 1234567890 from the test CA. The same PKCS#12 bytes are
        // loaded here for signing and saved below into the encrypted store for the services.
        var issued = TestKeyIssuer.Issue(ca, "1234567890", "Тестовий Тарас Петрович", Password);
        _key = X509CertificateLoader.LoadPkcs12(issued.Pkcs12, Password);

        // Data goes to the temporary root, and certificate discovery is turned off both here and
        // in CertificateDiscoveryOptions below.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["BRILELOR_DATA_DIR"] = _root,
            ["Uapki:CertificateDiscovery:Enabled"] = "false"
        }).Build();
        var environment = new HostingEnvironment { EnvironmentName = "Production" };
        var paths = BrilelorDataPaths.Create(configuration, environment);
        var store = new LocalDataStore(paths.DatabaseFile);
        // The schema must exist before any service opens the store.
        store.Initialize();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<IHostEnvironment>(environment);
        services.AddSingleton(paths);
        services.AddSingleton(store);
        services.AddSingleton(new EncryptedCertificateStore(paths));
        services.AddSingleton(new BrilelorLicenseAccountStore(paths));
        services.AddSingleton<BrilelorServerEndpoints>();
        services.AddHttpClient<BrilelorApiClient>();
        services.AddSingleton<CertificateAuthorityRegistry>();
        services.AddSingleton<IssuerTrustBundle>();
        services.AddSingleton(new CertificateDiscoveryOptions(false, 15));
        services.AddHttpClient<CmpClient>();
        // The tax server URL targets the fixture's port. The uapki library directory comes from
        // UAPKI_LIBRARY_DIR when set, otherwise from the repository's stubs build output, and its
        // cache lives under the certificates folder.
        services.AddSingleton(new TaxServerOptions($"http://127.0.0.1:{dps.Port}/fs", 30, true, [],
            Environment.GetEnvironmentVariable("UAPKI_LIBRARY_DIR") ?? Path.Combine(repository, "stubs", "uapki", "bin", "uapki"),
            Path.Combine(paths.Certificates, "uapki-cache")));
        services.AddSingleton<UapkiSessionFactory>();
        services.AddSingleton<IssuerCertificateResolver>();
        services.AddSingleton<UapkiCertificateInspector>();
        // The trailing slash keeps relative request paths under /fs/.
        services.AddHttpClient<DpsFiscalClient>(client => client.BaseAddress = new Uri($"http://127.0.0.1:{dps.Port}/fs/"));
        services.AddSingleton<UapkiDocumentSigner>();
        // IFiscalSigner resolves to the same UapkiDocumentSigner singleton rather than to a second
        // instance.
        services.AddSingleton<IFiscalSigner>(provider => provider.GetRequiredService<UapkiDocumentSigner>());
        services.AddSingleton<OfflineSyncSignal>();
        services.AddSingleton<CashierExecutionContext>();
        services.AddSingleton<LocalAccountExecutionContext>();
        services.AddSingleton(_ => BrilelorLicenseTicketVerifier.Production());
        services.AddSingleton<BrilelorLicenseGate>();
        services.AddSingleton<FiscalService>();
        services.AddSingleton<FiscalHistoryService>();
        services.AddSingleton<FiscalPeriodicReportService>();
        services.AddSingleton<FiscalDocumentRenderer>();
        _services = services.BuildServiceProvider();

        _owner = _services.GetRequiredService<LocalAccountExecutionContext>().UseOwner("owner-r");
        // The key is saved encrypted, and the returned file name is linked to a new company with
        // the certificate expiry in UTC round-trip format. The resulting _companyId is used by
        // every call below.
        var file = _services.GetRequiredService<EncryptedCertificateStore>().Save(issued.Pkcs12, Password);
        _companyId = store.AddCompanyWithCertificate("owner-r", "1234567890", "ФОП Тестовий", "SER-R", file,
            _key.NotAfter.ToUniversalTime().ToString("O")).Id;
    }

    public void Dispose()
    {
        _owner.Dispose();
        _services.Dispose();
        // Pooled SQLite connections can keep the database file open, so they are cleared before
        // the directory is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Signs xml as attached CMS content carrying only the end certificate and posts it straight to
    /// the fixture's "doc" endpoint, bypassing the services. It returns the parsed ticket, whose
    /// OrderTaxNum is the document's fiscal number.
    /// </summary>
    private async Task<FiscalTicket> SendAsync(byte[] xml)
    {
        var cms = new SignedCms(new ContentInfo(xml));
        cms.ComputeSignature(new CmsSigner(_key) { IncludeOption = X509IncludeOption.EndCertOnly }, false);
        var exchange = await _dps.Client().PostAsync("doc", cms.Encode(), "application/octet-stream", default);
        return DpsFiscalProtocol.TryParseTicket(exchange.Body)!;
    }

    /// <summary>
    /// Draft for company 1234567890 and Registrar, dated by UkrainianNow, with optional subType and
    /// sum. Its product, payment and tax lists start empty for callers to fill through with.
    /// </summary>
    private static FiscalDocumentDraft Draft(int docType, int? subType, long number, decimal? sum = null) => new(
        Guid.NewGuid().ToString("D").ToUpperInvariant(), docType, subType, "1234567890", null, "ФОП Тестовий Тарас Петрович",
        "Магазин «Тестовий»", "м. Київ, вул. Тестова, 1", DpsFiscalProtocol.UkrainianNow(), number, 1, Registrar,
        "Тестовий касир", null, false, false, null, null, null, null, sum, sum, null, null, null, null, null, null, [], [], []);

    [Fact]
    public async Task Shift_is_fetched_imported_listed_rendered_and_summed()
    {
        // Registrars must be loaded first, because the history service answers 404 for a registrar
        // it does not know.
        await Get<FiscalService>().RefreshRegistrarsAsync("owner-r", _companyId, default);
        // Documents 1 to 4 are numbered consecutively. Types 100 and 101 bracket the sale and the
        // Z report.
        await SendAsync(DpsFiscalProtocol.BuildCheck(Draft(100, null, 1)));
        var sale = await SendAsync(DpsFiscalProtocol.BuildCheck(Draft(0, 0, 2, 120m) with
        {
            Products = [new FiscalProductDraft("1", "", "", "Кава зернова", 2m, 60m, 120m, "А")],
            Payments = [new FiscalPaymentDraft(0, "Готівка", 120m, 200m, 80m)],
            Taxes = [new FiscalTaxDraft(0, "ПДВ", "А", 20m, 120m, 120m, 20m)],
        }));
        // The Z totals restate the sale: 120 in cash in one order, with 20 VAT (120 / 6).
        var sales = new ZPayTotals(120m, 1, [new ZPayFormTotals(0, "Готівка", 120m)], [new ZTaxTotals(0, "ПДВ", "А", 20m, false, 120m, null, 120m, 20m)]);
        await SendAsync(DpsFiscalProtocol.BuildZReport(Draft(0, null, 3), new ZReportTotals(sales, new ZPayTotals(0m, 0, [], []), new ZCashTotals(120m, 1)), 0m, 0m));
        await SendAsync(DpsFiscalProtocol.BuildCheck(Draft(101, null, 4)));
        var history = Get<FiscalHistoryService>();
        var renderer = Get<FiscalDocumentRenderer>();
        // The window runs from a day back to an hour ahead, so documents dated now fall inside it.
        var (from, to) = (DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddHours(1));

        var fetched = await history.FetchShiftsAsync(_companyId, Registrar, from, to, default);
        var shift = Assert.Single(fetched.Shifts);
        Assert.False(string.IsNullOrEmpty(shift.ZReportFiscalNumber));
        var imported = await history.ImportShiftAsync(_companyId, Registrar, shift.ImportKey!, default);
        // All four documents are new on the first import. A second import of the same key imports
        // none and skips all four.
        Assert.Equal((4, 0, 4), (imported.Imported, imported.Skipped, imported.DocumentCount));
        Assert.Empty(imported.Failed);
        var again = await history.ImportShiftAsync(_companyId, Registrar, shift.ImportKey!, default);
        Assert.Equal((0, 4), (again.Imported, again.Skipped));

        // The receipts filter counts three documents, every one but the Z report, which is listed
        // under reports instead.
        var receipts = history.ListDocumentsPage(_companyId, Registrar, from, to, "receipts", null, null, null, null, 10);
        Assert.Equal(3, receipts.TotalCount);
        // Searching with the sale's fiscal number minus its last character still finds exactly
        // that one document, so the filter matches a fragment.
        var found = history.ListDocumentsPage(_companyId, Registrar, from, to, "receipts", "sale", sale.OrderTaxNum[..^1], null, null, 10);
        var document = Assert.Single(found.Items);
        Assert.Equal(sale.OrderTaxNum, document.FiscalNumber);
        var zReport = Assert.Single(history.ListDocumentsPage(_companyId, Registrar, from, to, "reports", null, null, null, null, 10).Items);
        // GetDocument returns the stored record with its XML. RenderView turns it back into
        // Z-report text numbered with the shift's fiscal number.
        var zView = renderer.RenderView(history.GetDocument(_companyId, zReport.Id)!);
        Assert.Contains("Z-ЗВІТ № " + shift.ZReportFiscalNumber, zView.Text);
        Assert.Matches(@"ЗАГАЛЬНИЙ ОБОРОТ +120,00", zView.Text);

        var view = renderer.RenderView(history.GetDocument(_companyId, document.Id)!);
        Assert.Contains("Кава зернова", view.Text);
        Assert.Contains("Кава зернова", Encoding.UTF8.GetString(renderer.RenderTxt(view)));
        var pdf = renderer.RenderPdf(view);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Contains("Кава зернова", ReportTests.PdfText(pdf));

        // One coffee at 60 with code 1 finds the sale with both sold units available. An unknown
        // code and name find nothing and return null.
        var origin = history.FindRefundOrigin(_companyId, Registrar, [new FiscalRefundOriginItem("1", "", "Кава зернова", 1m, 60m)]);
        Assert.Equal((sale.OrderTaxNum, 2m), (origin?.FiscalNumber, origin?.AvailableQuantity));
        Assert.Null(history.FindRefundOrigin(_companyId, Registrar, [new FiscalRefundOriginItem("9", "", "Чай", 1m, 60m)]));

        var report = Get<FiscalPeriodicReportService>().Build(_companyId, Registrar, from, to);
        Assert.Equal((120m, 1), (report.Sales.Sum, report.Sales.OrdersCount));
        var text = FiscalPeriodicReportService.RenderText(report);
        // The text must not show the raw member name HeaderLines.
        Assert.DoesNotContain("HeaderLines", text);
        Assert.Contains("ФОП Тестовий Тарас Петрович", text);
        Assert.Matches(@"ЗАГАЛЬНИЙ ОБОРОТ +120[.,]00", text);
        Assert.Matches(@"ЗАГАЛЬНИЙ ПІДСУМОК РОЗРАХ\. ОПЕРАЦІЙ\s+120,00", text);
        // Z reports come newest first: "З №" names the oldest of the period, "ПО №" the newest.
        var twoShifts = FiscalPeriodicReportService.RenderText(report with
        {
            ZReportTotals = [new PeriodicZReportTotal("Z-NEWEST", DateTimeOffset.UtcNow, 0m, 0m, 0m), report.ZReportTotals[0]]
        });
        // The pattern requires the ПО № line to follow directly on the line after the З № line.
        Assert.Matches(@"З № " + shift.ZReportFiscalNumber + " .*\n.*ПО № Z-NEWEST", twoShifts);

        // A document whose sum is written with a decimal comma is imported with that amount.
        await SendAsync(DpsFiscalProtocol.BuildCheck(Draft(100, null, 5)));
        // Latin1 maps each byte to one char and back, so the windows-1251 bytes survive while
        // 12.50 becomes 12,50. The edited XML is then signed and sent as a new check.
        var comma = Encoding.Latin1.GetString(DpsFiscalProtocol.BuildCheck(Draft(0, 0, 6, 12.5m))).Replace("12.50", "12,50");
        var commaSale = await SendAsync(Encoding.Latin1.GetBytes(comma));
        // The comma sale lands in a second shift, picked as the one whose ImportKey differs from
        // the first.
        var second = (await history.FetchShiftsAsync(_companyId, Registrar, from, to, default)).Shifts.Single(item => item.ImportKey != shift.ImportKey);
        await history.ImportShiftAsync(_companyId, Registrar, second.ImportKey!, default);
        // The imported total is stored and listed with a decimal point.
        Assert.Equal("12.50", Assert.Single(history.ListDocumentsPage(_companyId, Registrar, from, to, "receipts", "sale", commaSale.OrderTaxNum, null, null, 10).Items).TotalSum);
    }

    [Fact]
    public async Task Unknown_register_shift_or_period_is_refused()
    {
        await Get<FiscalService>().RefreshRegistrarsAsync("owner-r", _companyId, default);
        var history = Get<FiscalHistoryService>();

        // An unknown registrar and an unknown shift key give 404, and a period whose end precedes
        // its start gives 400. Each comes as the StatusCode of a FiscalRequestException.
        Assert.Equal(404, Assert.Throws<FiscalRequestException>(() =>
            history.ListShifts(_companyId, "4000000999", null, null)).StatusCode);
        Assert.Equal(404, (await Assert.ThrowsAsync<FiscalRequestException>(() =>
            history.ImportShiftAsync(_companyId, Registrar, "999", default))).StatusCode);
        Assert.Equal(400, Assert.Throws<FiscalRequestException>(() =>
            Get<FiscalPeriodicReportService>().Build(_companyId, Registrar, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(-1))).StatusCode);
    }
}
