using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace Brilelor.Tests;

public sealed class ReportTests
{
    private static readonly DateTimeOffset At = new(2026, 3, 10, 9, 15, 0, TimeSpan.FromHours(2));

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

    private static byte[] ZXml()
    {
        var sales = new ZPayTotals(75.50m, 1, [new ZPayFormTotals(0, "Готівка", 75.50m)],
            [new ZTaxTotals(0, "ПДВ", "А", 20m, false, 75.50m, null, 75.50m, 12.58m)]);
        var returns = new ZPayTotals(0m, 0, [], []);
        return DpsFiscalProtocol.BuildZReport(Draft(1, null, [], [], []), new ZReportTotals(sales, returns,
            new ZCashTotals(75.50m, 1)), 200m, 50m);
    }

    private static HistoryDocumentContent Content(string type, byte[] xml, string number = "1001") =>
        new(new HistoryDocumentRecord(Guid.NewGuid().ToString(), type, type == "zrep" ? "ZRep" : "Check", number,
            null, At.UtcDateTime.ToString("O"), "0.00", "delivered"), xml);

    private static string PdfText(byte[] pdf)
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
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"windows-1251\"?>", Encoding.ASCII.GetString(xml));
        var renderer = new FiscalDocumentRenderer();
        var view = renderer.RenderView(Content("sale", xml));

        Assert.Contains("Хліб житній", view.Text);
        Assert.Contains("75.50", view.Text);
        Assert.Equal("75.50", view.Receipt.TotalSum);
        Assert.Equal(["Хліб житній", "45.50"], view.Receipt.Products[0].Fields
            .Where(field => field.Name is "NAME" or "COST").Select(field => field.Value));
        var txt = renderer.RenderTxt(view);
        Assert.Equal(view.Text + Environment.NewLine, Encoding.UTF8.GetString(txt.AsSpan(3)));

        var pdf = renderer.RenderPdf(view);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        var text = PdfText(pdf);
        Assert.Contains("Хліб житній", text);
        Assert.Contains("Молоко 2,5%", text);
        Assert.Contains("BrileLor", text);
    }

    [Fact]
    public void Z_report_view_carries_the_totals()
    {
        var view = new FiscalDocumentRenderer().RenderView(Content("zrep", ZXml()) with
        {
            ShiftOpenedAtUtc = At.AddHours(-8).ToString("O"), OpeningCashBalance = 100m
        });

        Assert.True(view.Receipt.IsZReport);
        Assert.Contains("Z-ЗВІТ № 1001", view.Text);
        Assert.Matches(@"ЗАГАЛЬНИЙ ОБОРОТ +75,50", view.Text);
        Assert.Matches(@"Готівка +75,50", view.Text);
        Assert.Matches(@"СЛУЖБОВЕ ВНЕСЕННЯ +200,00", view.Text);
        Assert.Matches(@"КІНЦЕВИЙ ЗАЛИШОК +325,50", view.Text);
        Assert.All(view.Lines, line => Assert.True(line.Length <= 57, line));
        Assert.Equal(325.50m, FiscalZReportFormatter.CalculateClosingCashBalance(ZXml(), 100m));
    }

    [Fact]
    public void X_report_text_carries_the_totals()
    {
        var totals = JsonNode.Parse("""
            {"Totals":{"Real":{"Sum":120.40,"OrdersCount":3,"PayForm":[{"PayFormCode":0,"PayFormName":"ГОТІВКА","Sum":100.40},
            {"PayFormCode":1,"PayFormName":"КАРТКА","Sum":20.00}]},"Ret":{"Sum":5.00,"OrdersCount":1},
            "Cash":{"Sum":95.40,"OrdersCount":3}}}
            """)!;
        var registrar = new FiscalRegistrarRecord("r1", "c1", "12345678", "ТОВ Ромашка", "4000123456", "Крамниця №1",
            "м. Київ", "Каса 1", "ТОВ Ромашка", "12345678", "123456789012", 1, true, 1, 0, "", "", "Іваненко Петро",
            false, false, false, "{}", "{}", "", 0, "", "", "", "", 0, "", "", "");

        var text = FiscalZReportFormatter.RenderX(totals, registrar, new JsonObject(), At, 10m,
            serviceTotals: (30m, 0m));

        Assert.Contains("X-ЗВІТ", text);
        Assert.Matches(@"ЗАГАЛЬНИЙ ОБОРОТ +120,40", text);
        Assert.Matches(@"КАРТКА +20,00", text);
        Assert.Matches(@"КІЛЬКІСТЬ ЧЕКІВ +3", text);
        Assert.Matches(@"ЗАГАЛЬНИЙ ОБОРОТ +5,00", text);
        Assert.Matches(@"КІНЦЕВИЙ ЗАЛИШОК +140,40", text);
    }

    [Theory]
    [InlineData(53)]
    [InlineData(80)]
    public void Periodic_pdf_renders_the_given_text(int width)
    {
        var pdf = new FiscalDocumentRenderer().RenderPeriodicReportPdf(
            "ПЕРІОДИЧНИЙ ЗВІТ" + Environment.NewLine + "ЗАГАЛЬНИЙ ОБОРОТ 75.50", width);

        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Contains("ЗАГАЛЬНИЙ ОБОРОТ", PdfText(pdf));
        Assert.Throws<ArgumentOutOfRangeException>(() => new FiscalDocumentRenderer().RenderPeriodicReportPdf("x", 60));
    }
}
