/*
 * Tests the PDF signer end to end: each test builds input PDFs with the TestPdf helpers, the
 * PDFium engine or qpdf, signs them with a self-signed certificate and checks the output bytes and
 * result messages. The first test checks that signing only appends, that the CMS signature
 * verifies, and that the visible widget lands on the asked page. The others cover a page whose
 * nested dictionary has a /Type before the page's own, and the inputs the signer refuses.
 */
using System.Text;
using System.Text.RegularExpressions;
using IxtaRo.Domain.Documents;
using IxtaRo.Domain.Signatures;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Engine.Pdfium;
using IxtaRo.Engine.Qpdf;
using IxtaRo.Signing;
using Xunit;

namespace IxtaRo.Tests;

public class SigningTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test writes into its own
    /// fresh temporary folder.
    /// </summary>
    private readonly string folder = TestPdf.NewFolder();
    private readonly PdfiumPdfEngine engine = new();

    /// <summary>A two-page PDF as the PDFium engine saves it.</summary>
    private async Task<string> SavedByEngine()
    {
        // Running the hand-written file through a PDFium full rewrite gives the signer its input
        // in the layout the engine itself saves.
        var source = TestPdf.Write(Path.Combine(folder, "source.pdf"), (612, 792, "First"), (612, 792, "Second"));
        var saved = Path.Combine(folder, "saved.pdf");
        await using var session = await engine.OpenAsync(new PdfOpenRequest(source));
        await session.Writer.SaveFullRewriteAsync(saved);
        return saved;
    }

    [Fact]
    public async Task A_signed_copy_verifies_over_its_byte_ranges_with_the_box_on_the_asked_page()
    {
        var input = await SavedByEngine();
        var output = Path.Combine(folder, "signed.pdf");
        using var certificate = CertificateFactory.CreateSelfSigned("Jane Doe", "jane@example.com");

        var result = PdfSigner.Sign(input, output, certificate,
            new PdfSignRequest("Jane Doe", "Approved", "Sydney", Visible: new PdfVisibleSignature(2, SignaturePosition.BottomRight)));

        Assert.True(result.Success, result.Message);
        var bytes = await File.ReadAllBytesAsync(output);
        var original = await File.ReadAllBytesAsync(input);
        // The unchanged original bytes must form the start of the signed file, so signing may only
        // append an update.
        Assert.Equal(original, bytes[..original.Length]);
        var text = Encoding.Latin1.GetString(bytes);
        Assert.Equal(certificate.Certificate.Thumbprint, TestPdf.VerifiedSigner(output).Thumbprint);
        Assert.Contains("/Reason (Approved)", text);
        Assert.True((await new QpdfService("qpdf").CheckAsync(output)).IsStructurallyValid);

        await using var session = await engine.OpenAsync(new PdfOpenRequest(output));
        Assert.True(session.Metadata.HasSignatures);
        // PDFium does not verify signatures, so it calls none valid.
        Assert.Equal(SignatureValidationStatus.Unknown, Assert.Single(await session.Validation.ValidateSignaturesAsync()).Status);
        // PDFium draws no widgets without a form environment, so the page is found through qpdf's page list.
        var pages = System.Text.Json.JsonDocument.Parse(TestPdf.Run("qpdf", "--json", "--json-key=pages", output)).RootElement.GetProperty("pages");
        // pages[1] is the second page, matching the requested page 2, and its reference text
        // becomes that object's header so the appended update can be searched for it.
        var pageObject = pages[1].GetProperty("object").GetString()!.Replace(" R", " obj");
        var widget = Regex.Match(text, @"(\d+) 0 obj\n<< /Type /Annot /Subtype /Widget /FT /Sig .*/Rect \[([\d. ]+)\]");
        // Only the appended part is searched, so this matches the page object rewritten by the
        // update, with an /Annots array holding just the widget.
        Assert.Matches(new Regex(@"\n" + pageObject + @"\n<<.*/Annots \[" + widget.Groups[1].Value + @" 0 R\]"), text[original.Length..]);
        // Read as a PDF rectangle, this is a 200 by 60 box whose right edge is 36 points short of
        // the 612-point page width and whose bottom is 36 points up.
        Assert.Equal("376 36 576 96", widget.Groups[2].Value);
    }

    [Fact]
    public void A_page_with_a_nested_typed_dictionary_before_its_type_is_found()
    {
        // qpdf repairs the cross-reference table and writes the keys in order, so /Group comes before /Type.
        var plain = File.ReadAllText(TestPdf.Write(Path.Combine(folder, "plain.pdf"), (612, 792, "First"), (612, 792, "Second")), Encoding.Latin1);
        var edited = Path.Combine(folder, "edited.pdf");
        // The nested dictionary's own /Type comes before the page's /Type, and the edit shifts
        // every byte offset, so the file is rewritten by qpdf next.
        File.WriteAllText(edited, plain.Replace("/Type /Page /Parent", "/Group << /Type /Group /S /Transparency >> /Type /Page /Parent"), Encoding.Latin1);
        var input = Path.Combine(folder, "group.pdf");
        TestPdf.Run("qpdf", edited, input);
        using var certificate = CertificateFactory.CreateSelfSigned("Jane Doe");

        var result = PdfSigner.Sign(input, Path.Combine(folder, "signed.pdf"), certificate,
            new PdfSignRequest(Visible: new PdfVisibleSignature(2, SignaturePosition.BottomRight)));

        Assert.True(result.Success, result.Message);
    }

    [Fact]
    public async Task A_pdf_the_signer_cannot_amend_gives_its_message()
    {
        var input = await SavedByEngine();
        using var certificate = CertificateFactory.CreateSelfSigned("Jane Doe");
        var streamed = Path.Combine(folder, "xref-stream.pdf");
        // Generating object streams makes qpdf write a cross-reference stream in place of a table,
        // which the signer refuses.
        TestPdf.Run("qpdf", "--object-streams=generate", input, streamed);
        var signedOnce = Path.Combine(folder, "signed.pdf");
        // This first signing succeeds, so the second attempt gets a file that already holds a
        // signature field.
        Assert.True(PdfSigner.Sign(input, signedOnce, certificate, new PdfSignRequest()).Success);

        var fromStream = PdfSigner.Sign(streamed, Path.Combine(folder, "a.pdf"), certificate, new PdfSignRequest());
        var twice = PdfSigner.Sign(signedOnce, Path.Combine(folder, "b.pdf"), certificate, new PdfSignRequest());

        Assert.False(fromStream.Success);
        Assert.Contains("cross-reference stream", fromStream.Message);
        Assert.False(twice.Success);
        Assert.Contains("already contains form or signature fields", twice.Message);
        // A refused signing leaves no output file.
        Assert.False(File.Exists(Path.Combine(folder, "a.pdf")));
    }
}
