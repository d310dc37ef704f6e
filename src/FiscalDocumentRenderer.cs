/*
 * Turns a stored fiscal document's XML payload into a display model and exports it as UTF-8 text
 * or as a receipt-sized PDF. RenderView parses the payload into a FiscalReceiptView of labelled
 * field groups. It then picks a text formatter, the Z-report one for "zrep" documents and the
 * check one otherwise. The resulting text and its split lines are what RenderTxt and RenderPdf
 * consume. RenderPeriodicReportPdf lays out already formatted report text on 58 or 80 mm paper.
 * Both PDF paths set the process-wide font resolver first and grow the page height with the line
 * count.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace Brilelor.Windows.Infrastructure;

public sealed class FiscalDocumentRenderer
{
    /// <summary>
    /// Characters per receipt line. RenderPeriodicReportPdf also accepts this value as the narrow
    /// paper choice, where it selects 58 mm paper.
    /// </summary>
    private const int ReceiptLineWidth = 53;

    /// <summary>
    /// Keyed case-insensitively by document type. A type missing here gets the generic "ФІСКАЛЬНИЙ
    /// ДОКУМЕНТ" title in CreateReceipt.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DocumentTitles =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sale"] = "ФІСКАЛЬНИЙ ЧЕК",
            ["refund"] = "ЧЕК ПОВЕРНЕННЯ",
            ["cash-in"] = "СЛУЖБОВЕ ВНЕСЕННЯ",
            ["cash-out"] = "СЛУЖБОВА ВИДАЧА",
            ["cash-withdrawal"] = "ВИЛУЧЕННЯ ГОТІВКИ",
            ["storno"] = "СТОРНО",
            ["zrep"] = "Z-ЗВІТ",
            ["open-shift"] = "ВІДКРИТТЯ ЗМІНИ",
            ["close-shift"] = "ЗАКРИТТЯ ЗМІНИ",
            ["offline-begin"] = "ПОЧАТОК ОФЛАЙНУ",
            ["offline-end"] = "ЗАВЕРШЕННЯ ОФЛАЙНУ"
        };

    /// <summary>
    /// Captions for XML local names, looked up case-insensitively through Translate. A name not
    /// listed passes through unchanged. Several keys share one caption, such as ADDR and POINTADDR.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Labels =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ORGNM"] = "Суб'єкт господарювання",
            ["TIN"] = "ІПН",
            ["IPN"] = "ПДВ",
            ["POINTNM"] = "Господарська одиниця",
            ["POINTADDR"] = "Адреса",
            ["ADDR"] = "Адреса",
            ["CASHIER"] = "Касир",
            ["CASHIERNAME"] = "Касир",
            ["REGISTRARNUMFISCAL"] = "ФН ПРРО",
            ["NUMFISCAL"] = "ФН документа",
            ["ORDERTAXNUM"] = "Номер документа",
            ["ORDERDATE"] = "Дата",
            ["DOCDATETIME"] = "Дата і час",
            ["NAME"] = "Назва",
            ["PRODUCTNAME"] = "Товар",
            ["UNITNM"] = "Одиниця",
            ["AMOUNT"] = "Кількість",
            ["PRICE"] = "Ціна",
            ["SUM"] = "Сума",
            ["NORNDSUM"] = "Без ПДВ",
            ["PAYFORMNAME"] = "Форма оплати",
            ["PAYFORMSUM"] = "Оплата",
            ["CHECKTOTAL"] = "ПІДСУМОК",
            ["CHECKHEAD"] = "ФІСКАЛЬНИЙ ДОКУМЕНТ",
            ["ZREPHEAD"] = "Z-ЗВІТ",
            ["DOCSUBTYPE"] = "Тип",
            ["DOCNO"] = "№",
            ["DOCTYPE"] = "DOCTYPE",
            ["UID"] = "UID",
            ["ORDERTIME"] = "Час",
            ["ORDERNUM"] = "Номер замовлення",
            ["CASHDESKNUM"] = "Номер каси",
            ["CASHREGISTERNUM"] = "Номер ПРРО",
            ["VER"] = "Версія",
            ["OFFLINE"] = "Офлайн",
            ["TESTING"] = "Тестовий режим",
            ["RNDSUM"] = "Округлення",
            ["COMMISSION"] = "Комісія",
            ["DISCOUNTTYPE"] = "Тип знижки",
            ["DISCOUNTSUM"] = "Знижка",
            ["PAYFORMCD"] = "Код оплати",
            ["PAYFORMNM"] = "Форма оплати",
            ["PROVIDED"] = "Внесено",
            ["REMAINS"] = "Решта",
            ["LETTERS"] = "Податкова ставка",
            ["COST"] = "Вартість",
            ["BARCODE"] = "Штрихкод",
            ["UKTZED"] = "УКТЗЕД",
            ["SIGN"] = "Ознака",
            ["PRC"] = "Ставка",
            ["TURNOVER"] = "Оборот",
            ["TURNOVERDISCOUNT"] = "Оборот зі знижкою",
            ["SOURCESUM"] = "Початкова сума",
            ["EXCISELABEL"] = "Акцизна марка",
            ["ACQUIREPN"] = "Картка",
            ["ACQUIRENM"] = "Банк",
            ["POSTRANSDATE"] = "Дата операції",
            ["POSTRANSNUM"] = "Номер POS-транзакції",
            ["DEVICEID"] = "Термінал",
            ["AUTHCD"] = "Код авторизації"
        };

    /// <summary>
    /// Parses the payload once for the structured receipt, but hands the raw payload bytes to the
    /// chosen formatter for the printable text.
    /// </summary>
    public FiscalDocumentView RenderView(HistoryDocumentContent content)
    {
        var root = ReadXml(content.Payload);
        var document = content.Document;
        var receipt = CreateReceipt(root, document);
        if (receipt.IsZReport)
        {
            // A string without an offset is taken as UTC. A missing or unparsable value becomes
            // null instead of failing the render.
            DateTimeOffset? shiftOpenedAt = DateTimeOffset.TryParse(content.ShiftOpenedAtUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var openedAt)
                ? openedAt
                : null;
            // An absent opening cash balance is passed as 0.
            var zReportText = FiscalZReportFormatter.Render(content.Payload, receipt.FiscalNumber, shiftOpenedAt,
                content.OpeningCashBalance ?? 0m, content.LastReceipt, FiscalZReportFormatter.LineWidth);
            // StringSplitOptions.None keeps empty lines, so blank separator lines survive into the
            // PDF. Text using a different line ending would stay a single element.
            var zLines = zReportText.Split([Environment.NewLine], StringSplitOptions.None);
            return new FiscalDocumentView(document, zReportText, zLines, receipt);
        }

        // The document type's title is offered as the fallback heading.
        var text = FiscalCheckFormatter.Render(content.Payload, receipt.FiscalNumber, ReceiptLineWidth,
            fallbackTitle: receipt.Title);
        var lines = text.Split([Environment.NewLine], StringSplitOptions.None);
        return new FiscalDocumentView(document, text, lines, receipt);
    }

    public byte[] RenderTxt(FiscalDocumentView view)
    {
        // The three leading bytes are the UTF-8 byte order mark, which lets text readers recognise
        // the Cyrillic content as UTF-8. A trailing newline is appended after the last line.
        return [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(view.Text + Environment.NewLine)];
    }

    public byte[] RenderPdf(FiscalDocumentView view)
    {
        // FontResolver is a static shared by all PDF rendering, so it is assigned on every call
        // before any layout happens.
        GlobalFontSettings.FontResolver = DejaVuFontResolver.Instance;
        var document = new Document();
        document.Info.Title = view.Receipt.Title;
        var section = document.AddSection();
        section.PageSetup = document.DefaultPageSetup.Clone();
        // 80 mm paper minus the 5 mm side margins leaves the 70 mm text width the font size below
        // is chosen for.
        section.PageSetup.PageWidth = Unit.FromMillimeter(80);
        // 15 mm plus 2.8 mm per line, with a 90 mm minimum. For example, 40 lines give 15 + 112 =
        // 127 mm, while 20 lines give 71 mm and are raised to 90 mm.
        section.PageSetup.PageHeight = Unit.FromMillimeter(Math.Max(90, 15 + view.Lines.Count * 2.8));
        section.PageSetup.LeftMargin = Unit.FromMillimeter(5);
        section.PageSetup.RightMargin = Unit.FromMillimeter(5);
        section.PageSetup.TopMargin = Unit.FromMillimeter(4);
        section.PageSetup.BottomMargin = Unit.FromMillimeter(4);
        foreach (var line in view.Lines)
        {
            var paragraph = section.AddParagraph(KeepSpaces(line));
            paragraph.Format.Font.Name = "Courier New";
            // A Z report's 57 monospaced characters (0.6 em each) fit the 70 mm text width at 5.5 pt.
            paragraph.Format.Font.Size = view.Receipt.IsZReport ? 5.5 : 6;
            paragraph.Format.SpaceAfter = 0;
        }

        // The logo goes into the primary footer, below the text lines.
        AddBrilelorLogo(section);
        return SavePdf(document);
    }

    public byte[] RenderPeriodicReportPdf(string text, int paperWidth)
    {
        // Only 53 or 80 is accepted. The value is a line width in characters and also selects the
        // paper size.
        if (paperWidth is not ReceiptLineWidth and not 80)
            throw new ArgumentOutOfRangeException(nameof(paperWidth), "Paper width must be 53 or 80.");
        GlobalFontSettings.FontResolver = DejaVuFontResolver.Instance;
        var lines = text.Split([Environment.NewLine], StringSplitOptions.None);
        var document = new Document();
        document.Info.Title = "Періодичний звіт";
        var section = document.AddSection();
        section.PageSetup = document.DefaultPageSetup.Clone();
        // 53 selects 58 mm paper and 80 selects 80 mm paper. With 2 mm margins, this leaves the 54
        // and 76 mm text widths noted below.
        section.PageSetup.PageWidth = Unit.FromMillimeter(paperWidth == ReceiptLineWidth ? 58 : 80);
        // For example, 100 lines at width 53 give 12 + 100 × 2.5 = 262 mm, and at width 80 give 12
        // + 100 × 3.2 = 332 mm.
        section.PageSetup.PageHeight = Unit.FromMillimeter(Math.Max(90, 12 + lines.Length * (paperWidth == ReceiptLineWidth ? 2.5 : 3.2)));
        section.PageSetup.LeftMargin = Unit.FromMillimeter(2);
        section.PageSetup.RightMargin = Unit.FromMillimeter(2);
        section.PageSetup.TopMargin = Unit.FromMillimeter(4);
        section.PageSetup.BottomMargin = Unit.FromMillimeter(4);
        foreach (var line in lines)
        {
            var paragraph = section.AddParagraph(KeepSpaces(line));
            paragraph.Format.Font.Name = "Courier New";
            // A full line of 53 or 80 monospaced characters (0.6 em each) fits the 54 or 76 mm text width.
            paragraph.Format.Font.Size = paperWidth == ReceiptLineWidth ? 4.7 : 4.4;
            paragraph.Format.SpaceAfter = 0;
        }

        // Unlike RenderPdf, periodic reports get no footer logo.
        return SavePdf(document);
    }

    private static void AddBrilelorLogo(Section section)
    {
        // Resolved against the application's base directory, not the current working directory.
        var path = Path.Combine(AppContext.BaseDirectory, "wwwroot", "assets", "BrileLor_logo.svg");
        // An image ImageSharp cannot decode (the SVG logo among them) also gets the text mark.
        if (File.Exists(path) && SixLabors.ImageSharp.Image.DetectFormat(path) is not null)
        {
            var paragraph = section.Footers.Primary.AddParagraph();
            paragraph.Format.Alignment = ParagraphAlignment.Center;
            // The image source implementation is static and is only installed when none has been
            // set yet.
            ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
            var image = paragraph.AddImage(ImageSource.FromFile(path, 75));
            // Only the width is fixed at 25 mm; the height follows from the locked aspect ratio.
            image.Width = Unit.FromMillimeter(25);
            image.LockAspectRatio = true;
            return;
        }

        // Text mark used when the file is missing or its format is not detected: bold 12 pt Arial
        // in the RGB colour 0, 66, 255.
        var fallback = section.Footers.Primary.AddParagraph("BrileLor");
        fallback.Format.Alignment = ParagraphAlignment.Center;
        fallback.Format.Font.Name = "Arial";
        fallback.Format.Font.Size = 12;
        fallback.Format.Font.Bold = true;
        fallback.Format.Font.Color = new Color(0, 66, 255);
    }

    private static byte[] SavePdf(Document document)
    {
        // The true argument makes MigraDoc render text with Unicode encoding, which the Cyrillic
        // lines need.
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        using var stream = new MemoryStream();
        // Passing false leaves the stream open; the bytes are then copied out with ToArray.
        renderer.PdfDocument.Save(stream, false);
        return stream.ToArray();
    }

    private static FiscalReceiptView CreateReceipt(XElement root, HistoryDocumentRecord document)
    {
        var isZReport = document.DocumentType.Equals("zrep", StringComparison.OrdinalIgnoreCase);
        var title = DocumentTitles.GetValueOrDefault(document.DocumentType, "ФІСКАЛЬНИЙ ДОКУМЕНТ");
        // Only direct children of the root are searched. Names are matched by local name, so
        // namespaces are ignored, and the first CHECKHEAD or ZREPHEAD wins.
        var header = root.Elements().FirstOrDefault(element =>
            element.Name.LocalName is "CHECKHEAD" or "ZREPHEAD");
        var total = root.Elements().FirstOrDefault(element =>
            element.Name.LocalName == "CHECKTOTAL");
        // Rows from every CHECKPAY section are flattened and numbered from 1 across sections. Two
        // payment rows become "ОПЛАТА 1" and "ОПЛАТА 2".
        var payments = root.Elements()
            .Where(element => element.Name.LocalName == "CHECKPAY")
            .SelectMany(section => section.Elements().Where(element => element.Name.LocalName == "ROW"))
            .Select((row, index) => new FiscalDocumentGroup(
                $"ОПЛАТА {index + 1}",
                ReadPaymentFields(row)))
            .ToArray();
        var items = root.Elements()
            .Where(element => element.Name.LocalName == "CHECKBODY")
            .SelectMany(section => section.Elements().Where(element => element.Name.LocalName == "ROW"))
            .Select((row, index) => new FiscalDocumentGroup($"ТОВАР {index + 1}", [.. ReadFields(row)]))
            .ToArray();
        // Top-level elements with these names are consumed by the queries above. Here the
        // comparison is case-insensitive.
        HashSet<string> knownSections = new(StringComparer.OrdinalIgnoreCase)
        {
            "CHECKHEAD", "ZREPHEAD", "CHECKTOTAL", "CHECKPAY", "CHECKBODY"
        };
        // Every other top-level element becomes a group captioned by Translate. Groups whose
        // leaves are all empty are dropped.
        var otherSections = root.Elements()
            .Where(element => !knownSections.Contains(element.Name.LocalName))
            .Select(element => new FiscalDocumentGroup(Translate(element.Name.LocalName), [.. ReadFields(element)]))
            .Where(group => group.Fields.Count > 0)
            .ToArray();
        FiscalDocumentField[] totalFields = total is null ? [] : [.. ReadFields(total)];
        // Takes the first leaf named exactly SUM anywhere under CHECKTOTAL. If it is blank or
        // there is no CHECKTOTAL, the record's TotalSum is used.
        var amount = totalFields.FirstOrDefault(field => field.Name == "SUM")?.Value;
        var actualAmount = string.IsNullOrWhiteSpace(amount) ? document.TotalSum : amount;
        // The online fiscal number is preferred, with the offline one as fallback. A missing
        // document date stays null rather than being formatted.
        return new FiscalReceiptView(title, document.FiscalNumber ?? document.OfflineFiscalNumber,
            document.DocumentDateUtc is null ? null : FormatDate(document.DocumentDateUtc), actualAmount,
            header is null ? [] : [.. ReadFields(header)], totalFields, payments, items, otherSections, isZReport);
    }

    /// <summary>
    /// Flattens an element into its leaf descendants, including the element itself when it has no
    /// children. Values are trimmed, and leaves whose trimmed value is empty are dropped. For
    /// example, ROW with NAME " Milk " and an empty PRICE yields the single field NAME = "Milk".
    /// </summary>
    private static IEnumerable<FiscalDocumentField> ReadFields(XElement element)
    {
        return element.DescendantsAndSelf()
            .Where(field => !field.HasElements)
            .Select(field => new FiscalDocumentField(
                field.Name.LocalName,
                Translate(field.Name.LocalName),
                field.Value.Trim()))
            .Where(field => field.Value.Length > 0);
    }

    private static FiscalDocumentField[] ReadPaymentFields(XElement row)
    {
        // PAYFORMCD is looked up only among the row's direct children. A missing or non-integer
        // code becomes -1.
        var code = int.TryParse(row.Elements().FirstOrDefault(element =>
                element.Name.LocalName.Equals("PAYFORMCD", StringComparison.OrdinalIgnoreCase))?.Value,
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedCode)
            ? parsedCode : -1;
        // Only PAYFORMNM values are rewritten, using the code and the original name; all other
        // fields pass through unchanged.
        return ReadFields(row)
            .Select(field => field.Name.Equals("PAYFORMNM", StringComparison.OrdinalIgnoreCase)
                ? field with { Value = FiscalPaymentForms.NormalizeName(code, field.Value) } : field)
            .ToArray();
    }

    private static string Translate(string name)
    {
        return Labels.GetValueOrDefault(name, name);
    }

    private static XElement ReadXml(byte[] xml)
    {
        // Source receipts are frequently Windows-1251. XmlReader must therefore see the
        // original bytes; reading them as UTF-8 first permanently destroys the declared encoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = new MemoryStream(xml);
        // DTDs are rejected, and with a null resolver no external resources are fetched while
        // parsing.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        });
        // An empty document surfaces as InvalidDataException carrying a Ukrainian message.
        return XDocument.Load(reader).Root ?? throw new InvalidDataException("XML документа не містить кореневого елемента.");
    }

    // MigraDoc collapses runs of spaces; non-breaking spaces keep the text layout's columns.
    private static string KeepSpaces(string line) => line.Replace(' ', '\u00A0');

    private static string FormatDate(string value)
    {
        // Parsed with the current culture, then shown in Ukrainian time and format; an
        // unparsable value is shown unchanged.
        return DateTimeOffset.TryParse(value, out var date)
            ? DpsFiscalProtocol.ToUkrainianTime(date).ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("uk-UA"))
            : value;
    }
}
/// <summary>
/// Lines holds Text split on Environment.NewLine. RenderPdf iterates Lines and sizes the page from
/// their count, while RenderTxt writes Text.
/// </summary>
public sealed record FiscalDocumentView(
    HistoryDocumentRecord Document,
    string Text,
    IReadOnlyList<string> Lines,
    FiscalReceiptView Receipt);
