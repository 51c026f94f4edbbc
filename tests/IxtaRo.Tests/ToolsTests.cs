/*
 * Integration tests that drive the real qpdf, Tesseract, soffice and CUPS tools through the app's
 * service wrappers, then check their output by opening it with the Pdfium engine. Each test builds
 * its inputs from TestPdf in its own folder. Most tests also check that a wrong executable name or
 * bad input produces an unavailable result or a PdfEngineException instead of passing silently.
 * The tests need those tools installed and, for printing, a default CUPS printer named PDF.
 */
using System.IO.Compression;
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Engine.Pdfium;
using IxtaRo.Engine.Qpdf;
using IxtaRo.Tools;
using Xunit;

namespace IxtaRo.Tests;

public class ToolsTests
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets a fresh folder and its
    /// own engine.
    /// </summary>
    private readonly string folder = TestPdf.NewFolder();
    private readonly PdfiumPdfEngine engine = new();

    [Fact]
    public async Task Qpdf_check_finds_a_damaged_cross_reference_table()
    {
        var qpdf = new QpdfService("qpdf");
        var good = TestPdf.Write(Path.Combine(folder, "good.pdf"), (612, 792, "Fine"));
        var broken = Path.Combine(folder, "broken.pdf");
        var bytes = await File.ReadAllBytesAsync(good);
        // Shifts every object offset of the table by rewriting its first digits.
        var text = System.Text.Encoding.Latin1.GetString(bytes).Replace("\n00000", "\n99999");
        await File.WriteAllTextAsync(broken, text, System.Text.Encoding.Latin1);

        // Checking availability first makes a missing qpdf fail here, not as a puzzling validation
        // result.
        Assert.True(await qpdf.IsAvailableAsync());
        var clean = await qpdf.CheckAsync(good);
        Assert.True(clean.ToolAvailable && clean.IsStructurallyValid, clean.RawOutput);
        var damaged = await qpdf.CheckAsync(broken);
        Assert.True(damaged.ToolAvailable);
        Assert.False(damaged.IsStructurallyValid);
        // The damage must come back as a Warning whose message mentions "damaged".
        Assert.Contains(damaged.Issues, i => i.Severity == PdfValidationSeverity.Warning && i.Message.Contains("damaged"));

        var missing = await new QpdfService("no-such-qpdf").CheckAsync(good);
        // A missing executable must report both flags false.
        Assert.False(missing.ToolAvailable || missing.IsStructurallyValid);
    }

    [Fact]
    public async Task Qpdf_saves_a_linearised_copy_and_reports_its_own_failure()
    {
        var qpdf = new QpdfService("qpdf");
        var source = TestPdf.Write(Path.Combine(folder, "in.pdf"), (612, 792, "Fast web view"));
        var destination = Path.Combine(folder, "out.pdf");

        await qpdf.SaveLinearisedAsync(source, destination);
        // The /Linearized dictionary sits near the start of a linearised file, so only the first
        // 1200 characters are searched; an output shorter than that would throw here.
        Assert.Contains("/Linearized", System.Text.Encoding.Latin1.GetString(await File.ReadAllBytesAsync(destination))[..1200]);

        var notPdf = Path.Combine(folder, "notes.pdf");
        await File.WriteAllTextAsync(notPdf, "not a pdf");
        // Plain text named .pdf makes qpdf fail, and the message must name both the tool and the
        // input file.
        var error = await Assert.ThrowsAsync<PdfEngineException>(() => qpdf.SaveLinearisedAsync(notPdf, Path.Combine(folder, "x.pdf")));
        Assert.Contains("qpdf failed:", error.Message);
        Assert.Contains("notes.pdf", error.Message);
    }

    [Fact]
    public async Task Ocr_reads_an_image_and_makes_a_searchable_pdf_of_two()
    {
        var ocr = new TesseractOcrService("tesseract", "qpdf", "eng");
        var first = await TestPdf.DrawTextImage(folder, "first", "Quarterly invoice");
        var second = await TestPdf.DrawTextImage(folder, "second", "Delivery receipt");
        var output = Path.Combine(folder, "searchable.pdf");

        Assert.True(await ocr.IsAvailableAsync());
        // The comparison is exact, so the extracted text must come back without surrounding
        // whitespace.
        Assert.Equal("Quarterly invoice", await ocr.ExtractTextAsync(first));
        // Two images make one PDF, and the searches below expect one page per image in input
        // order: "invoice" only on page 1, "receipt" only on page 2.
        await ocr.MakeSearchablePdfAsync([first, second], output);

        await using var session = await engine.OpenAsync(new PdfOpenRequest(output));
        Assert.Equal(2, session.Metadata.PageCount);
        Assert.Equal(new[] { 1 }, (await session.Search.SearchAsync("invoice")).Select(m => m.PageNumber));
        Assert.Equal(new[] { 2 }, (await session.Search.SearchAsync("receipt")).Select(m => m.PageNumber));
        Assert.False(await new TesseractOcrService("no-such-tesseract", "qpdf", "eng").IsAvailableAsync());
    }

    [Fact]
    public async Task LibreOffice_turns_a_document_into_a_pdf_and_a_pdf_into_word()
    {
        var converter = new LibreOfficeConverter("soffice");
        var document = Path.Combine(folder, "letter.txt");
        await File.WriteAllTextAsync(document, "Dear reader, this letter became a PDF.");
        var pdf = Path.Combine(folder, "letter.pdf");
        var word = Path.Combine(folder, "letter.docx");

        Assert.True(await converter.IsAvailableAsync());
        await converter.ConvertAsync(document, pdf, ConversionTarget.Pdf);
        await using (var session = await engine.OpenAsync(new PdfOpenRequest(pdf)))
        {
            Assert.Contains("this letter became a PDF", (await session.GetPageTextAsync(1)).Text);
        }

        await converter.ConvertAsync(pdf, word, ConversionTarget.Word);
        // A .docx file is a zip archive, and its body text lives in the word/document.xml entry.
        using var docx = ZipFile.OpenRead(word);
        using var reader = new StreamReader(docx.GetEntry("word/document.xml")!.Open());
        Assert.Contains("letter", await reader.ReadToEndAsync());

        // An input that does not exist must surface as a conversion error, not an empty output.
        var error = await Assert.ThrowsAsync<PdfEngineException>(() => converter.ConvertAsync(Path.Combine(folder, "absent.txt"), pdf, ConversionTarget.Pdf));
        Assert.StartsWith("soffice could not convert the file", error.Message);
    }

    [Fact]
    public async Task Cups_lists_the_pdf_printer_and_prints_to_it()
    {
        var cups = new CupsPrintService();
        // The outbox lies outside the test folder and keeps old files, so the Guid lets the search
        // below match only this run's output.
        var document = TestPdf.Write(Path.Combine(folder, $"print-{Guid.NewGuid():N}.pdf"), (612, 792, "Printed"), (612, 792, "Second"));
        var outbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        Assert.True(await cups.IsAvailableAsync());
        var printer = Assert.Single(await cups.GetPrintersAsync(), p => p.Name == "PDF");
        Assert.True(printer.IsDefault);
        await using var session = await engine.OpenAsync(new PdfOpenRequest(document));
        // The range "2" should print only the second page, which the checks below confirm by
        // expecting one page containing "Second".
        await cups.PrintAsync(document, session, new PrintOptions("PDF", 1, "2", "A4", PrintOrientation.Portrait, true));

        var name = Path.GetFileNameWithoutExtension(document);
        string? printed = null;
        // The spooler writes the file later, so the loop polls every 500 ms, for about 30 seconds
        // at most.
        for (var i = 0; i < 60 && printed is null; i++)
        {
            await Task.Delay(500);
            printed = Directory.Exists(outbox) ? Directory.GetFiles(outbox).FirstOrDefault(f => f.Contains(name)) : null;
        }
        Assert.NotNull(printed);
        await using var output = await engine.OpenAsync(new PdfOpenRequest(printed));
        Assert.Equal(1, output.Metadata.PageCount);
        Assert.Contains("Second", (await output.GetPageTextAsync(1)).Text);

        var error = await Assert.ThrowsAsync<PdfEngineException>(() => cups.PrintAsync(document, session, new PrintOptions("NoSuchPrinter", 1, "", "A4", PrintOrientation.Portrait, true)));
        Assert.StartsWith("lp failed:", error.Message);
        // On Windows a range that is no range fails the print in the same way.
        var range = await Assert.ThrowsAsync<PdfEngineException>(() => new WindowsPrintService().PrintAsync(document, session, new PrintOptions("PDF", 1, "abc", "A4", PrintOrientation.Portrait, true)));
        Assert.Equal("\"abc\" is not a page range.", range.Message);
    }
}
