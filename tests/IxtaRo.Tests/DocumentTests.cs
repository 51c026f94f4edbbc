/*
 * Checks whole-document operations as the program's view model performs them: page editing,
 * redaction, text recognition, conversion, printing, structure checks, signing and keyboard
 * commands. Each test writes small PDFs with `TestPdf`, opens them through a fresh view model,
 * runs one operation, and then reads the result back, either from the view model, from the bytes
 * on disk, or by opening the output again.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using IxtaRo.App;
using IxtaRo.App.ViewModels;
using IxtaRo.App.Views;
using IxtaRo.Domain.Annotations;
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Signing;
using Xunit;

namespace IxtaRo.Tests;

/// <summary>Operations on whole documents, through the view model as the program joins it.</summary>
[Collection("App")]
public class DocumentTests
{
    private readonly string folder = TestPdf.NewFolder();

    /// <summary>
    /// Builds a document with one Letter-sized page for each text, in the order given.
    /// </summary>
    private string Pages(string name, params string[] texts)
        => TestPdf.Write(Path.Combine(folder, name), texts.Select(t => (612d, 792d, t)).ToArray());

    /// <summary>
    /// Opens the file in a new view model, so a saved or exported file can be checked independently
    /// of the model that wrote it.
    /// </summary>
    private static async Task<MainWindowViewModel> Open(string path)
    {
        var vm = AppTestSetup.ViewModel();
        await vm.LoadDocumentAsync(path);
        return vm;
    }

    /// <summary>
    /// An 18 x 18 comment annotation at (100, 100). Its label is the only part that the checks
    /// read.
    /// </summary>
    private static PdfAnnotation Note(int page, string label) => new(PdfAnnotationId.New(), PdfAnnotationKind.Comment, page, new(100, 100, 18, 18), label, DateTimeOffset.Now);

    private static async Task<string> TextOf(MainWindowViewModel vm, int page) => (await vm.GetPageTextAsync(page)).Text;

    [AvaloniaFact]
    public async Task Pages_are_rotated_moved_deleted_inserted_and_extracted_with_their_annotations()
    {
        var vm = await Open(Pages("doc.pdf", "One", "Two", "Three"));
        vm.Pages[1].Commit(Note(2, "on two"));
        vm.Pages[2].Commit(Note(3, "on three"));
        // Lists each page's annotation labels joined by "+" and the pages joined by ",", so an
        // empty segment marks a page without notes.
        string Notes() => string.Join(",", vm.Pages.Select(p => string.Join("+", p.Annotations.Select(a => a.Label))));

        vm.GoToPage(2);
        await vm.RotatePageCommand.ExecuteAsync(null);
        await vm.MovePageUpCommand.ExecuteAsync(null);
        // Rotating page 2 turns its width to 792. Moving it up makes it page 1 and the current
        // page, and its note moves with it.
        Assert.Equal((1, "Two", 792d, "on two,,on three"), (vm.CurrentPage, await TextOf(vm, 1), vm.Pages[0].PdfWidth, Notes()));

        vm.GoToPage(2);
        // Page 2 is now "One", which has no note, so the two notes remain and only the empty
        // segment disappears.
        await vm.DeletePageCommand.ExecuteAsync(null);
        Assert.Equal((2, "Three", "on two,on three"), (vm.PageCount, await TextOf(vm, 2), Notes()));

        vm.GoToPage(1);
        await vm.InsertPagesAsync(Pages("extra.pdf", "Extra A", "Extra B"));
        // Inserting while on page 1 places the new pages after it: Two, Extra A, Extra B, Three.
        // Page 3 is "Extra B" and the note on "Three" moves to page 4.
        Assert.Equal((4, "Extra B", "Three", "on two,,,on three"), (vm.PageCount, await TextOf(vm, 3), await TextOf(vm, 4), Notes()));
        Assert.Equal(4, vm.Thumbnails.Count);
        // Every annotation's page number must agree with the page that holds it after the
        // renumbering.
        Assert.All(vm.Pages, p => Assert.Equal(p.PageNumber, p.Annotations.FirstOrDefault()?.PageNumber ?? p.PageNumber));

        var extracted = Path.Combine(folder, "extracted.pdf");
        // The list "4, 1" keeps its given order, so the output holds Three and then Two, and the
        // note travels in the file's bytes.
        await vm.ExtractPagesAsync(vm.ParsePageList("4, 1")!, extracted);
        var output = await Open(extracted);
        Assert.Equal((2, "Three", "Two"), (output.PageCount, await TextOf(output, 1), await TextOf(output, 2)));
        Assert.Contains("on three", System.Text.Encoding.Latin1.GetString(await File.ReadAllBytesAsync(extracted)));
        // A range that goes past the last of the four pages makes the parser return null.
        Assert.Null(vm.ParsePageList("2-9"));
    }

    [AvaloniaFact]
    public async Task Applied_redactions_leave_no_findable_text_once_saved()
    {
        var path = Pages("secret.pdf", "Account 4711 hello", "Other hello");
        var vm = await Open(path);
        // The redaction box starts 680 points up on the 792-point page and covers the line that
        // holds the account number.
        vm.Pages[0].Commit(new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Redaction, 1, new(60, 680, 400, 40), null, DateTimeOffset.Now));
        await vm.Thumbnails[0].EnsureRenderedAsync();

        // Applying redactions removes the text beneath them and uses up the redaction annotations.
        // Saving then writes over the original file.
        await vm.ApplyRedactionsCommand.ExecuteAsync(null);
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.Empty(vm.Markups.Rows);
        // The page's thumbnail is marked unrendered, so it will be drawn again without the removed
        // text.
        Assert.False(vm.Thumbnails[0].IsRendered);
        Assert.DoesNotContain("4711", System.Text.Encoding.Latin1.GetString(await File.ReadAllBytesAsync(path)));
        var reopened = await Open(path);
        reopened.SearchQuery = "hello";
        await reopened.SearchCommand.ExecuteAsync(null);
        // Searching the reopened file finds "hello" on page 2 only, which shows the text under the
        // box was deleted and not merely covered.
        Assert.Equal((0, 1), (reopened.Pages[0].SearchHighlights.Count, reopened.Pages[1].SearchHighlights.Count));
        Assert.Equal(string.Empty, await TextOf(reopened, 1));
    }

    [AvaloniaFact]
    public async Task A_searchable_pdf_of_two_images_opens_with_their_text()
    {
        var vm = AppTestSetup.ViewModel();
        // Each image holds rendered text, so the text it later yields can only come from
        // recognition.
        var images = new[] { await TestPdf.DrawTextImage(folder, "a", "Delivery note"), await TestPdf.DrawTextImage(folder, "b", "Signed receipt") };
        string? copied = null;
        vm.CopyRequested += text => copied = text;

        await vm.MakeSearchablePdfAsync(images, Path.Combine(folder, "scan.pdf"));
        // Recognising a single image sends its text out through `CopyRequested`.
        await vm.RecogniseImageTextAsync(images[1]);

        Assert.Equal((2, "IxtaRo - scan.pdf", "Signed receipt"), (vm.PageCount, vm.Title, copied));
        Assert.Contains("Delivery", await TextOf(vm, 1));
    }

    [AvaloniaFact]
    public async Task A_document_converts_to_a_pdf_that_opens_and_the_pdf_exports_to_word()
    {
        var vm = AppTestSetup.ViewModel();
        var letter = Path.Combine(folder, "letter.txt");
        await File.WriteAllTextAsync(letter, "Dear reader, this became a PDF.");

        // Conversion opens the resulting PDF in the view model, so its text can be read at once.
        await vm.ConvertToPdfAsync(letter, Path.Combine(folder, "letter.pdf"));
        Assert.Contains("this became a PDF", await TextOf(vm, 1));
        await vm.ExportWordAsync(Path.Combine(folder, "letter.docx"));

        Assert.Equal("Exported letter.docx.", vm.StatusMessage);
        Assert.True(new FileInfo(Path.Combine(folder, "letter.docx")).Length > 0);
    }

    [AvaloniaFact]
    public async Task The_print_job_reaches_the_pdf_printer()
    {
        var name = $"job-{Guid.NewGuid():N}";
        var vm = await Open(Pages(name + ".pdf", "Printed page"));
        // The printer named "PDF" writes finished jobs into a "PDF" folder in the home directory,
        // and the test polls that folder for the job's unique name.
        var outbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        await vm.PrintAsync(new PrintOptions("PDF", 1, null!, "A4", PrintOrientation.Landscape, true));

        Assert.Equal($"Sent {name}.pdf to PDF.", vm.StatusMessage);
        await AppTestSetup.Settle(() => Directory.Exists(outbox) && Directory.GetFiles(outbox).Any(f => f.Contains(name)));
        Assert.Contains(Directory.GetFiles(outbox), f => f.Contains(name));
    }

    [AvaloniaFact]
    public async Task The_check_reports_a_damaged_file()
    {
        var good = Pages("good.pdf", "Fine");
        var broken = Path.Combine(folder, "broken.pdf");
        // Replacing the start of the cross-reference offsets with "99999" points them at wrong
        // positions, which damages the file's structure while it can still be opened.
        await File.WriteAllTextAsync(broken, (await File.ReadAllTextAsync(good, System.Text.Encoding.Latin1)).Replace("\n00000", "\n99999"), System.Text.Encoding.Latin1);

        var findings = await (await Open(broken)).CheckDocumentAsync();
        var clean = await (await Open(good)).CheckDocumentAsync();

        Assert.Contains("qpdf found problems in the file:", findings);
        Assert.Contains(findings, f => f.StartsWith("Warning:") && f.Contains("damaged"));
        // A sound file yields exactly two findings: the engine's note that it opened cleanly, and
        // qpdf's report of no problems.
        Assert.Equal(new[] { "Information: Document opened cleanly with 1 page(s).", "qpdf: no structural problems found." }, clean);
    }

    [AvaloniaFact]
    public async Task A_signed_copy_verifies_the_check_leaves_it_unverified_and_a_pdf_the_signer_cannot_amend_says_why()
    {
        var vm = await Open(Pages("contract.pdf", "Terms", "Signature page"));
        vm.GoToPage(2);
        // A self-signed certificate is enough here, because the check compares thumbprints and
        // does not validate a trust chain.
        using var certificate = CertificateFactory.CreateSelfSigned("Jane Doe", "jane@example.com");
        var signed = Path.Combine(folder, "signed.pdf");

        var result = await vm.SignAsync(certificate, signed);
        Assert.True(result!.Success, result.Message);
        // An independent verifier has to find the same certificate in the signed copy.
        Assert.Equal(certificate.Certificate.Thumbprint, TestPdf.VerifiedSigner(signed).Thumbprint);

        var again = await Open(signed);
        // The document check reports signatures as not verified, not as valid.
        Assert.Contains("Signature Document: not verified. This engine cannot validate signatures.", await again.CheckDocumentAsync());
        // A second signature is refused because the file already contains signature fields, and
        // the status message explains why.
        Assert.False((await again.SignAsync(certificate, Path.Combine(folder, "twice.pdf")))!.Success);
        Assert.StartsWith("This PDF already contains form or signature fields", again.StatusMessage);
    }

    [AvaloniaFact]
    public async Task The_palette_and_the_keys_run_the_program_s_commands()
    {
        var vm = await Open(Pages("doc.pdf", "One", "Two"));
        var window = new MainWindow(new AppSettings { OnboardingComplete = true }) { DataContext = vm };
        window.Show();
        await AppTestSetup.Settle();

        // With no modifier, R selects the shape tool.
        window.KeyPress(Key.R, RawInputModifiers.None);
        Assert.Equal(IxtaRo.Domain.Editing.PdfTool.Shape, vm.ActiveTool);
        // The page keys turn pages also when the page, inside its scroller, has the focus; Ctrl+Shift+= is Ctrl++.
        window.GetVisualDescendants().OfType<PageView>().First().Focus();
        window.KeyPress(Key.PageDown, RawInputModifiers.None);
        // PageDown moves to page 2. Control with Shift and the plus key zooms one step, from 100%
        // to 125%.
        window.KeyPress(Key.OemPlus, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal((2, "125%"), (vm.CurrentPage, vm.ZoomText));
        window.KeyPress(Key.K, RawInputModifiers.Control);
        await AppTestSetup.Settle(() => window.OwnedWindows.Count > 0);
        var palette = AppTests.OwnedWindow<PaletteDialog>(window);
        // The palette's results list is the second child of its panel, after the search box.
        var list = (ListBox)((StackPanel)palette.Content!).Children[1];
        palette.KeyTextInput("zoom in");
        await AppTestSetup.Settle(() => list.ItemCount == 1);
        Assert.Equal("Zoom in", Assert.Single(list.Items.Cast<MainWindow.AppCommand>()).Name);
        // Enter runs the single remaining command, so Zoom in takes 125% to 1.25 x 1.25 = 1.5625,
        // which is shown as "156%".
        palette.KeyPress(Key.Enter, RawInputModifiers.None);
        await AppTestSetup.Settle(() => vm.Zoom > 1.25);

        Assert.Equal("156%", vm.ZoomText);
        window.Close();
    }
}
