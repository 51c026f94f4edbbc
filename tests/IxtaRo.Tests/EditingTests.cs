using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using IxtaRo.App;
using IxtaRo.App.ViewModels;
using IxtaRo.App.Views;
using IxtaRo.Domain.Annotations;
using IxtaRo.Domain.Editing;
using IxtaRo.Licensing;
using Xunit;

namespace IxtaRo.Tests;

/// <summary>The page view and editing, through the view model over the PDFium engine.</summary>
[Collection("App")]
public class EditingTests
{
    private readonly string folder = TestPdf.NewFolder();

    private string ThreePages() => TestPdf.Write(Path.Combine(folder, "three.pdf"),
        (612, 792, "Page One hello"), (612, 792, "Page Two"), (612, 792, "Page Three hello"));

    private static async Task<MainWindowViewModel> Open(string path, AppSettings? settings = null, LicenceState? licence = null)
    {
        var vm = AppTestSetup.ViewModel(settings, licence);
        await vm.LoadDocumentAsync(path);
        return vm;
    }

    /// <summary>A window that shows the first page at zoom 1, its top left corner at (0, 12).</summary>
    private static Window ShowPage(MainWindowViewModel vm)
    {
        var window = new Window { Width = 700, Height = 900, Content = new PageView { DataContext = vm.Pages[0], VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left } };
        window.Show();
        return window;
    }

    private static void Drag(Window window, params Point[] points)
    {
        window.MouseDown(points[0], MouseButton.Left);
        foreach (var point in points.Skip(1))
        {
            window.MouseMove(point);
        }
        window.MouseUp(points[^1], MouseButton.Left);
    }

    [AvaloniaFact]
    public async Task Search_marks_every_match_and_F3_makes_the_next_one_current()
    {
        var vm = await Open(ThreePages());

        vm.SearchQuery = "hello";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal("2 matches for \"hello\".", vm.StatusMessage);
        Assert.Equal((1, 0, 1), (vm.Pages[0].SearchHighlights.Count, vm.Pages[1].SearchHighlights.Count, vm.Pages[2].SearchHighlights.Count));
        Assert.Equal(vm.Pages[0].SearchHighlights[0], vm.Pages[0].CurrentSearchHighlight);

        vm.NextMatchCommand.Execute(null);
        Assert.Equal((null, vm.Pages[2].SearchHighlights[0], 3), (vm.Pages[0].CurrentSearchHighlight, vm.Pages[2].CurrentSearchHighlight, vm.CurrentPage));

        vm.SearchQuery = "absent";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal("No matches for \"absent\".", vm.StatusMessage);
        Assert.All(vm.Pages, page => Assert.Empty(page.SearchHighlights));
    }

    [AvaloniaFact]
    public async Task Dragging_across_text_with_the_select_tool_selects_and_copies_it()
    {
        var vm = await Open(ThreePages());
        string? copied = null;
        vm.CopyRequested += text => copied = text;
        vm.SelectToolCommand.Execute(PdfTool.Select);
        var window = ShowPage(vm);
        await AppTestSetup.Settle();

        // The text's baseline is 100 points below the top of the page.
        Drag(window, new Point(60, 12 + 75), new Point(200, 12 + 95), new Point(400, 12 + 110));
        await AppTestSetup.Settle(() => copied is not null);

        Assert.Equal("Page One hello", copied);
        Assert.NotEmpty(vm.Pages[0].TextSelection);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Each_tool_commits_its_annotation_and_undo_and_redo_restore_the_edits()
    {
        var vm = await Open(ThreePages());
        var page = vm.Pages[0];
        var window = ShowPage(vm);
        await AppTestSetup.Settle();
        void Use(PdfTool tool, params Point[] points)
        {
            vm.SelectToolCommand.Execute(tool);
            Drag(window, points);
        }

        Use(PdfTool.Shape, new Point(100, 300), new Point(150, 350), new Point(200, 400));
        Use(PdfTool.HighlightBox, new Point(100, 450), new Point(200, 470));
        Use(PdfTool.Redact, new Point(300, 450), new Point(400, 480));
        Use(PdfTool.Ink, new Point(100, 500), new Point(120, 540), new Point(160, 510), new Point(200, 560));
        Use(PdfTool.Tick, new Point(300, 600));
        Use(PdfTool.HighlightText, new Point(60, 87), new Point(400, 122));
        await AppTestSetup.Settle(() => page.Annotations.Count == 6);
        Use(PdfTool.Comment, new Point(450, 600));
        var editor = window.GetVisualDescendants().OfType<TextBox>().Single();
        editor.Text = "Check this";
        window.KeyPress(Key.Enter, RawInputModifiers.None);

        Assert.Equal(new[] { PdfAnnotationKind.Shape, PdfAnnotationKind.Highlight, PdfAnnotationKind.Redaction, PdfAnnotationKind.Ink,
            PdfAnnotationKind.Stamp, PdfAnnotationKind.Highlight, PdfAnnotationKind.Comment }, page.Annotations.Select(a => a.Kind));
        Assert.Equal((4, "✓", "Check this"), (page.Annotations[3].InkPoints!.Count, page.Annotations[4].Label, page.Annotations[6].Label));
        Assert.Equal(page.CanvasRectToPdf(100, 300 - 12, 100, 100), page.Annotations[0].Bounds);
        Assert.Equal(7, vm.Markups.Count);

        // Select, move, resize by a corner, then remove; undo takes each step back.
        var shape = page.Annotations[0];
        Use(PdfTool.Select, new Point(150, 350));
        Drag(window, new Point(150, 350), new Point(170, 360), new Point(200, 380));
        Drag(window, new Point(250, 430), new Point(300, 480));
        vm.DeleteSelectedCommand.Execute(null);
        Assert.DoesNotContain(page.Annotations, a => a.Id == shape.Id);
        vm.UndoCommand.Execute(null);
        Assert.Equal(page.CanvasRectToPdf(150, 318, 150, 150), page.Annotations.Last().Bounds);
        vm.UndoCommand.Execute(null);
        vm.UndoCommand.Execute(null);
        Assert.Equal(shape.Bounds, page.Annotations.Single(a => a.Id == shape.Id).Bounds);
        vm.RedoCommand.Execute(null);
        Assert.Equal(page.CanvasRectToPdf(150, 318, 100, 100), page.Annotations.Single(a => a.Id == shape.Id).Bounds);
        Assert.True(vm.IsDirty);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_markups_panel_jumps_to_a_markup_whose_page_view_comes_later_selects_it_and_resolves_it()
    {
        var vm = await Open(ThreePages());
        var window = ShowPage(vm);
        await AppTestSetup.Settle();
        var text = new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Text, 1, new(100, 600, 120, 20), "Edited label", DateTimeOffset.Now);
        vm.Pages[0].Commit(text);
        vm.Pages[0].RequestSelection(text.Id);
        var comment = new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Comment, 3, new(100, 100, 18, 18), "Fix the total", DateTimeOffset.Now);
        vm.Pages[2].Commit(comment);

        // Page 3 has no view when the jump selects; then the page list reuses page 1's view for it.
        vm.JumpToMarkupCommand.Execute(vm.Markups.Rows.Single(r => r.Id == comment.Id));
        ((PageView)window.Content!).DataContext = vm.Pages[2];
        vm.SelectToolCommand.Execute(PdfTool.Select);
        Drag(window, new Point(118, 704), new Point(130, 715), new Point(140, 726));
        Assert.Equal((3, 40d), (vm.CurrentPage, vm.Pages[2].Annotations.Single().Bounds.Width));

        // A double-click on the comment, even on a corner handle, edits its label.
        for (var i = 0; i < 2; i++)
        {
            window.MouseDown(new Point(101, 687), MouseButton.Left);
            window.MouseUp(new Point(101, 687), MouseButton.Left);
        }
        window.GetVisualDescendants().OfType<TextBox>().Single().Text = "Total fixed";
        window.KeyPress(Key.Enter, RawInputModifiers.None);
        var row = vm.Markups.Rows.Single(r => r.Id == comment.Id);
        vm.ToggleResolvedCommand.Execute(row);
        Assert.Equal(("Comment", 3, "Total fixed", "Resolved"), (row.TypeLabel, row.PageNumber, row.Text, vm.Markups.Rows.Single(r => r.Id == comment.Id).StatusLabel));

        vm.DeleteSelectedCommand.Execute(null);
        Assert.Equal((text.Id, 0), (vm.Pages[0].Annotations.Single().Id, vm.Pages[2].Annotations.Count));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_typed_signature_is_kept_for_reuse_and_placed_with_a_click()
    {
        var settings = new AppSettings();
        var vm = await Open(ThreePages(), settings);
        var window = ShowPage(vm);
        await AppTestSetup.Settle();

        vm.StartTypedSignature("Jane Doe", "Allura");
        window.MouseDown(new Point(300, 700), MouseButton.Left);
        window.MouseUp(new Point(300, 700), MouseButton.Left);

        Assert.Contains("Jane Doe|Allura", AppSettings.Load().SavedSignatures);
        var signature = vm.Pages[0].Annotations.Single();
        Assert.Equal((PdfAnnotationKind.Text, "Jane Doe", 28d), (signature.Kind, signature.Label, signature.FontSize));
        Assert.Null(vm.PendingSignatureText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Saved_annotations_and_a_filled_field_come_back_when_the_file_is_opened_again()
    {
        var path = ThreePages();
        var vm = await Open(path);
        vm.Pages[1].Commit(new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.FormField, 2, new(100, 400, 200, 24), "Jane Doe", DateTimeOffset.Now) { FontSize = 12 });
        vm.Pages[0].Commit(new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Shape, 1, new(100, 100, 50, 50), null, DateTimeOffset.Now));

        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Saved three.pdf.", false), (vm.StatusMessage, vm.IsDirty));
        var copy = Path.Combine(folder, "copy.pdf");
        await vm.SaveAsAsync(copy);
        Assert.Equal((copy, "IxtaRo - copy.pdf"), (vm.FilePath, vm.Title));

        foreach (var file in new[] { path, copy })
        {
            var reopened = await Open(file);
            var field = Assert.Single(reopened.Markups.Fields);
            Assert.Equal((2, "Jane Doe"), (field.PageNumber, field.Text));
            Assert.Matches(@"/Subtype\s*/Square", System.Text.Encoding.Latin1.GetString(await File.ReadAllBytesAsync(file)));
        }
    }

    [AvaloniaFact]
    public async Task Save_is_refused_once_the_trial_has_ended()
    {
        var path = ThreePages();
        var before = await File.ReadAllBytesAsync(path);
        var ended = IxtaRoLicencePolicy.CreateLocalTrial(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(-15));
        var vm = await Open(path, licence: ended);
        var offered = false;
        vm.ActivationRequested += () => offered = true;
        vm.Pages[0].Commit(new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Shape, 1, new(100, 100, 50, 50), null, DateTimeOffset.Now));

        await vm.SaveCommand.ExecuteAsync(null);
        await vm.SaveAsAsync(Path.Combine(folder, "copy.pdf"));

        Assert.Equal(("Your trial has ended: activate IxtaRo to save.", true, "Trial ended"), (vm.StatusMessage, offered, vm.LicenceStatus));
        Assert.Equal(before, await File.ReadAllBytesAsync(path));
        Assert.False(File.Exists(Path.Combine(folder, "copy.pdf")));
    }
}
