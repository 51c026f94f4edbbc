using System.Text;
using System.Text.RegularExpressions;
using IxtaRo.Domain.Annotations;
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Engine.Pdfium;
using Xunit;

namespace IxtaRo.Tests;

public class PdfiumEngineTests
{
    private readonly string folder = TestPdf.NewFolder();
    private readonly PdfiumPdfEngine engine = new();

    private string ThreePages() => TestPdf.Write(Path.Combine(folder, "three.pdf"),
        (612, 792, "Page One hello"), (595, 842, "Page Two"), (612, 792, "Page Three hello"));

    private async Task<string> TextOf(IPdfDocumentSession session, int page) => (await session.GetPageTextAsync(page)).Text;

    [Fact]
    public async Task Open_reads_page_count_sizes_and_falls_back_to_the_file_name()
    {
        await using var session = await engine.OpenAsync(new PdfOpenRequest(ThreePages()));

        Assert.Equal(3, session.Metadata.PageCount);
        Assert.Equal("three.pdf", session.Metadata.Title);
        Assert.False(session.Metadata.IsPasswordProtected);
        Assert.Equal(new[] { new PdfSize(612, 792), new PdfSize(595, 842), new PdfSize(612, 792) }, session.Pages.Select(p => p.Size));
        Assert.Equal(new[] { 1, 2, 3 }, session.Pages.Select(p => p.PageNumber));
    }

    [Fact]
    public async Task Render_follows_zoom_and_dpi_and_draws_the_text_dark()
    {
        await using var session = await engine.OpenAsync(new PdfOpenRequest(ThreePages()));

        var half = await session.Renderer.RenderPageAsync(new PdfRenderRequest(1, 0.5, PageRotation.None, 72));
        Assert.Equal((306, 396), (half.Width, half.Height));
        var full = await session.Renderer.RenderPageAsync(new PdfRenderRequest(1, 0.5, PageRotation.None, 144));
        Assert.Equal((612, 792), (full.Width, full.Height));
        Assert.Equal(612 * 792 * 4, full.BgraPixels.Length);
        var turned = await session.Renderer.RenderPageAsync(new PdfRenderRequest(1, 0.5, PageRotation.Rotate90, 72));
        Assert.Equal((396, 306), (turned.Width, turned.Height));

        // The text's baseline sits 100 points below the top, from x = 72; the corner stays white.
        bool Dark(int x, int y) => full.BgraPixels[(y * full.Width + x) * 4 + 1] < 110;
        var darkInText = Enumerable.Range(72, 150).SelectMany(x => Enumerable.Range(82, 18).Select(y => (x, y))).Count(p => Dark(p.x, p.y));
        Assert.True(darkInText > 50, $"only {darkInText} dark pixels where the text is");
        Assert.False(Dark(5, 5));
    }

    [Fact]
    public async Task Page_text_region_text_and_line_rects_come_from_the_page()
    {
        await using var session = await engine.OpenAsync(new PdfOpenRequest(ThreePages()));

        var text = await session.GetPageTextAsync(1);
        Assert.Equal("Page One hello", text.Text);
        Assert.Equal(text.Text.Length, text.Chars.Count);
        Assert.InRange(text.Chars[0].Bounds.X, 70, 76);

        Assert.Equal("Page One hello", (await session.ExtractTextInRegionAsync(1, new PdfRect(60, 680, 400, 40))).Trim());
        Assert.Equal(string.Empty, (await session.ExtractTextInRegionAsync(1, new PdfRect(60, 100, 400, 40))).Trim());

        var lines = await session.ExtractTextLineRectsInRegionAsync(1, new PdfRect(0, 0, 612, 792));
        var line = Assert.Single(lines);
        Assert.InRange(line.Y, 685, 695);
        Assert.InRange(line.X, 70, 76);
    }

    [Fact]
    public async Task Search_returns_each_match_with_its_page_and_bounds()
    {
        await using var session = await engine.OpenAsync(new PdfOpenRequest(ThreePages()));

        var matches = await session.Search.SearchAsync("HELLO");

        Assert.Equal(new[] { 1, 3 }, matches.Select(m => m.PageNumber));
        Assert.All(matches, m =>
        {
            Assert.InRange(m.Bounds.Y, 685, 700);
            Assert.InRange(m.Bounds.Width, 40, 80);
        });
        Assert.Empty(await session.Search.SearchAsync("absent"));
    }

    [Fact]
    public async Task Rotate_delete_move_and_import_change_the_pages()
    {
        var extra = TestPdf.Write(Path.Combine(folder, "extra.pdf"), (300, 400, "Imported"));
        await using var session = await engine.OpenAsync(new PdfOpenRequest(ThreePages()));

        await session.RotatePageAsync(2);
        var pages = await session.ReadPagesAsync();
        Assert.Equal(PageRotation.Rotate90, pages[1].Rotation);
        Assert.Equal(PageRotation.None, pages[0].Rotation);

        await session.DeletePageAsync(1);
        Assert.Equal(2, (await session.ReadPagesAsync()).Count);
        Assert.Equal("Page Two", await TextOf(session, 1));

        await session.MovePageAsync(2, 1);
        Assert.Equal("Page Three hello", await TextOf(session, 1));

        Assert.Equal(3, await session.ImportPagesAsync(extra, 2));
        pages = await session.ReadPagesAsync();
        Assert.Equal(new PdfSize(300, 400), pages[1].Size);
        Assert.Equal("Imported", await TextOf(session, 2));
        Assert.Equal("Page Two", await TextOf(session, 3));
    }

    [Fact]
    public async Task Extract_writes_the_asked_pages_in_the_asked_order()
    {
        var source = ThreePages();
        var destination = Path.Combine(folder, "extract.pdf");
        await using (var session = await engine.OpenAsync(new PdfOpenRequest(source)))
        {
            await session.ExtractPagesToFileAsync(source, [3, 9, 3, 1], destination);
        }

        // A page left out is not in the file's bytes either.
        Assert.DoesNotContain("Page Two", Encoding.Latin1.GetString(await File.ReadAllBytesAsync(destination)));

        await using var extracted = await engine.OpenAsync(new PdfOpenRequest(destination));
        Assert.Equal(2, extracted.Metadata.PageCount);
        Assert.Equal("Page Three hello", await TextOf(extracted, 1));
        Assert.Equal("Page One hello", await TextOf(extracted, 2));
    }

    [Fact]
    public async Task Redaction_removes_the_text_under_its_area_only()
    {
        var path = ThreePages();
        var saved = Path.Combine(folder, "redacted.pdf");
        await using (var session = await engine.OpenAsync(new PdfOpenRequest(path)))
        {
            await session.ApplyRedactionsAsync([new PdfRedactionArea(1, new PdfRect(60, 680, 300, 40))]);
            await session.Writer.SaveFullRewriteAsync(saved);
        }

        await using var reopened = await engine.OpenAsync(new PdfOpenRequest(saved));
        Assert.Equal(new[] { 3 }, (await reopened.Search.SearchAsync("hello")).Select(m => m.PageNumber));
        Assert.Equal(string.Empty, await TextOf(reopened, 1));
        var render = await reopened.Renderer.RenderPageAsync(new PdfRenderRequest(1, 1, PageRotation.None, 72));
        Assert.True(render.BgraPixels[(90 * render.Width + 100) * 4] < 30, "the redacted area is painted black");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Saved_annotations_are_in_the_file_and_fields_come_back_with_their_label(bool incremental)
    {
        var path = ThreePages();
        var target = incremental ? path : Path.Combine(folder, "rewritten.pdf");
        var now = DateTimeOffset.UtcNow;
        await using (var session = await engine.OpenAsync(new PdfOpenRequest(path)))
        {
            session.Annotations.Replace(
            [
                new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Ink, 1, new PdfRect(100, 100, 100, 100), null, now)
                {
                    ColorArgb = 0xFF0000FF,
                    InkPoints = [new PdfPoint(100, 100), new PdfPoint(150, 180), new PdfPoint(200, 120)],
                },
                new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Highlight, 1, new PdfRect(70, 685, 150, 25), null, now),
                new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Comment, 2, new PdfRect(300, 300, 20, 20), "Check this", now),
                new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Text, 2, new PdfRect(100, 500, 200, 30), "Approved", now) { FontSize = 14 },
                new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.FormField, 3, new PdfRect(100, 400, 200, 24), "Jane Doe", now) { FontSize = 12 },
            ]);
            if (incremental) await session.Writer.SaveIncrementalAsync(target);
            else await session.Writer.SaveFullRewriteAsync(target);
        }

        var raw = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(target));
        Assert.Matches(new Regex(@"/Subtype\s*/Ink"), raw);
        Assert.Matches(new Regex(@"/InkList\s*\[\s*\[\s*100"), raw);
        Assert.Matches(new Regex(@"/Subtype\s*/Highlight"), raw);
        Assert.Contains("Check this", raw);
        await using var reopened = await engine.OpenAsync(new PdfOpenRequest(target));
        // The text box shows dark text on the page, not a box filled with the text's colour.
        var page2 = await reopened.Renderer.RenderPageAsync(new PdfRenderRequest(2, 1, PageRotation.None, 72));
        var box = Enumerable.Range(100, 200).SelectMany(x => Enumerable.Range(842 - 530, 30).Select(y => page2.BgraPixels[(y * page2.Width + x) * 4 + 1])).ToList();
        Assert.InRange(box.Count(v => v < 110), 30, box.Count / 3);
        var field = Assert.Single(await reopened.Annotations.ReadFieldsAsync());
        Assert.Equal((PdfAnnotationKind.FormField, 3, "Jane Doe"), (field.Kind, field.PageNumber, field.Label));
        Assert.Equal(new PdfRect(100, 400, 200, 24), field.Bounds);
    }

    [Fact]
    public async Task A_protected_pdf_asks_for_its_password_and_opens_with_it()
    {
        var plain = ThreePages();
        var locked = Path.Combine(folder, "locked.pdf");
        TestPdf.Run("qpdf", "--encrypt", "secret", "owner", "256", "--", plain, locked);

        await Assert.ThrowsAsync<PdfPasswordRequiredException>(() => engine.OpenAsync(new PdfOpenRequest(locked)));
        await Assert.ThrowsAsync<PdfPasswordRequiredException>(() => engine.OpenAsync(new PdfOpenRequest(locked, "wrong")));
        await using var session = await engine.OpenAsync(new PdfOpenRequest(locked, "secret"));
        Assert.True(session.Metadata.IsPasswordProtected);
        Assert.Equal(3, session.Metadata.PageCount);
    }

    [Fact]
    public async Task A_file_that_is_not_a_pdf_gives_the_engine_message()
    {
        var path = Path.Combine(folder, "notes.pdf");
        await File.WriteAllTextAsync(path, "just some notes");

        var error = await Assert.ThrowsAsync<PdfEngineException>(() => engine.OpenAsync(new PdfOpenRequest(path)));
        Assert.Equal("This file is not a readable PDF.", error.Message);
    }
}
