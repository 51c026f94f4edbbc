/*
 * Drives the desktop program headlessly through its real window, dialogs and main view model to
 * check start-up, document viewing and settings. Every test builds a fresh `AppSettings` and view
 * model through `AppTestSetup`, opens windows with `Show`, and then polls with
 * `AppTestSetup.Settle` until the asynchronous work has produced its dialog, status text or file.
 * The `App` collection runs these tests one after another, because they share the settings folder
 * on disk, the application's resources, and an environment variable that some tests set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;
using IxtaRo.App;
using IxtaRo.App.ViewModels;
using IxtaRo.App.Views;
using IxtaRo.Domain.Documents;
using Xunit;

namespace IxtaRo.Tests;

/// <summary>The program's start, window, view and dialogs.</summary>
[Collection("App")]
public class AppTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes its PDFs into a folder of its
    /// own.
    /// </summary>
    private readonly string folder = TestPdf.NewFolder();

    /// <summary>
    /// Three US Letter pages (612 x 792 points), each carrying its own text so later checks can
    /// tell the pages apart.
    /// </summary>
    private string ThreePages() => TestPdf.Write(Path.Combine(folder, "three.pdf"),
        (612, 792, "Page One"), (612, 792, "Page Two"), (612, 792, "Page Three"));

    /// <summary>
    /// Raises the click event directly on the first button whose content equals the text, with no
    /// pointer input involved; `First` throws when no such button is in the visual tree.
    /// </summary>
    internal static void Click(Visual root, string content)
        => root.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// `Single` throws when the owner holds no window of that type or more than one, so this also
    /// asserts that exactly one such dialog is open.
    /// </summary>
    internal static T OwnedWindow<T>(Window owner) => owner.OwnedWindows.OfType<T>().Single();

    [AvaloniaFact]
    public async Task First_start_shows_onboarding_until_done_applies_the_accent_and_sends_a_typed_key_to_activation()
    {
        // Removing the stored settings file makes `Load` return first-start settings, which is
        // what brings up onboarding.
        Directory.CreateDirectory(AppSettings.Folder);
        File.Delete(Path.Combine(AppSettings.Folder, "settings.json"));
        var settings = AppSettings.Load();
        // The accent is set before the window is built, so the check below proves that
        // constructing the window pushes it into the application's resources.
        settings.AccentColorArgb = 0xFF6C4AB6;
        var window = new MainWindow(settings) { DataContext = AppTestSetup.ViewModel(settings) };
        window.Show();
        // Onboarding opens as an owned window after the main window is shown, so the test waits
        // for it before touching any controls.
        await AppTestSetup.Settle(() => window.OwnedWindows.Count > 0);

        Assert.True(Avalonia.Application.Current!.Resources.TryGetResource("RcAccentBrush", ThemeVariant.Light, out var accent));
        Assert.Equal(0xFF6C4AB6, ((Avalonia.Media.SolidColorBrush)accent!).Color.ToUInt32());
        var onboarding = OwnedWindow<OnboardingDialog>(window);
        // The padded name is saved as "Jane", which shows that the dialog trims its input.
        onboarding.FindControl<TextBox>("FirstNameBox")!.Text = " Jane ";
        onboarding.FindControl<TextBox>("EmailBox")!.Text = "jane@example.com";
        // A key that does not validate is not saved; instead it is handed on, and the licence
        // dialog opens.
        onboarding.FindControl<TextBox>("KeyBox")!.Text = "RCPDF-not-a-key";
        Click(onboarding, "Get started");
        await AppTestSetup.Settle(() => window.OwnedWindows.OfType<LicenceDialog>().Any());

        // `Load` reads the file again from disk, so this checks what was persisted rather than the
        // object held in memory.
        var saved = AppSettings.Load();
        Assert.Equal((true, "Jane", "jane@example.com", null), (saved.OnboardingComplete, saved.FirstName, saved.Email, saved.LicenceKey));
        OwnedWindow<LicenceDialog>(window).Close();
        window.Close();

        // A second start with the completed flag already saved must open no dialog at all.
        var again = new MainWindow(saved) { DataContext = AppTestSetup.ViewModel(saved) };
        again.Show();
        await AppTestSetup.Settle();
        Assert.Empty(again.OwnedWindows);
        again.Close();
    }

    [AvaloniaFact]
    public async Task Skipping_onboarding_records_completion_only()
    {
        // Skipping writes the completed flag but leaves the stored name alone and ignores the name
        // typed into the box.
        var settings = new AppSettings { FirstName = "Kept" };
        var dialog = new OnboardingDialog(settings);
        dialog.FindControl<TextBox>("FirstNameBox")!.Text = "Ignored";
        dialog.Show();
        Click(dialog, "Skip for now");
        await AppTestSetup.Settle();

        Assert.Equal((true, "Kept"), (AppSettings.Load().OnboardingComplete, AppSettings.Load().FirstName));
    }

    [AvaloniaFact]
    public async Task Open_renders_pages_and_thumbnails_asks_again_for_a_wrong_password_and_keeps_the_document_on_a_bad_file()
    {
        var locked = Path.Combine(folder, "locked.pdf");
        // qpdf encrypts the file with user password "secret" and owner password "owner", using
        // 256-bit keys.
        TestPdf.Run("qpdf", "--encrypt", "secret", "owner", "256", "--", ThreePages(), locked);
        var settings = new AppSettings();
        var vm = AppTestSetup.ViewModel(settings);
        var asked = new List<bool>();
        // The prompt first answers "guess"; once the viewer reports that guess as wrong, the
        // prompt answers "secret". So it must be called exactly twice, with false and then true.
        vm.PasswordPrompt = (_, wrong) =>
        {
            asked.Add(wrong);
            return Task.FromResult<string?>(wrong ? "secret" : "guess");
        };

        await vm.LoadDocumentAsync(locked);

        Assert.Equal(new[] { false, true }, asked);
        Assert.True(vm.IsDocumentOpen);
        Assert.Equal(("IxtaRo - locked.pdf", 3, 3, "Page 1 of 3"), (vm.Title, vm.Pages.Count, vm.Thumbnails.Count, vm.PageStatus));
        Assert.Equal(locked, settings.RecentFiles[0]);
        await vm.Pages[0].EnsureRenderedAsync();
        await vm.Thumbnails[0].EnsureRenderedAsync();
        // At 100% zoom one point is one pixel, so the rendered bitmap matches the page's 612 x 792
        // size.
        Assert.Equal(new PixelSize(612, 792), vm.Pages[0].Image!.PixelSize);
        Assert.Equal(MainWindowViewModel.ThumbnailWidth, vm.Thumbnails[0].Image!.PixelSize.Width);

        // A file with a PDF name but no PDF content must fail without replacing the open document:
        // the page count and the text of page 2 still come from the locked file.
        var notPdf = Path.Combine(folder, "notes.pdf");
        await File.WriteAllTextAsync(notPdf, "plain notes");
        await vm.LoadDocumentAsync(notPdf);
        Assert.Equal("This file is not a readable PDF.", vm.StatusMessage);
        Assert.Equal(3, vm.PageCount);
        Assert.Equal("Page Two", (await vm.GetPageTextAsync(2)).Text);
    }

    [AvaloniaFact]
    public async Task Zoom_rerenders_at_the_new_size_and_the_page_keys_move_between_pages()
    {
        var vm = AppTestSetup.ViewModel();
        var scrolledTo = new List<int>();
        // Collects every page the view model asks the view to scroll to. Opening a document asks
        // once for page 1.
        vm.ScrollRequested += (page, _) => scrolledTo.Add(page.PageNumber);
        await vm.LoadDocumentAsync(ThreePages());
        var page = vm.Pages[0];
        await page.EnsureRenderedAsync();
        // Changing the zoom must raise the render generation and mark pages unrendered, so that
        // bitmaps from the old size get replaced.
        var generation = vm.RenderGeneration;

        vm.ZoomInCommand.Execute(null);
        Assert.False(page.IsRendered);
        await page.EnsureRenderedAsync();
        // One zoom step takes 100% to 125%, so the 612-point width becomes 612 x 1.25 = 765 for
        // both the display width and the re-rendered bitmap.
        Assert.Equal(("125%", generation + 1, 765d), (vm.ZoomText, vm.RenderGeneration, page.DisplayWidth));
        Assert.Equal(765, page.Image!.PixelSize.Width);
        vm.ViewportSize = (1000, 800);
        vm.FitWidthCommand.Execute(null);
        // Fit width divides the viewport width, minus a margin on each side, by the page width of
        // 612 points.
        Assert.Equal((1000 - 2 * MainWindowViewModel.PageMargin) / 612, vm.Zoom, 3);
        vm.ActualSizeCommand.Execute(null);
        Assert.Equal(1, vm.Zoom);

        // The scroll requests run: open gives 1, Next gives 2, Last gives 3, Next on the last page
        // adds nothing, and First gives 1. The reload below adds the final 1.
        vm.NextPageCommand.Execute(null);
        vm.LastPageCommand.Execute(null);
        vm.NextPageCommand.Execute(null);
        vm.FirstPageCommand.Execute(null);
        // Each page takes its height plus two margins, so an offset 10 past two of those slots
        // falls inside the third page, and the status follows the scroll.
        vm.OnScrolled(2 * (792 + 2 * MainWindowViewModel.PageMargin) + 10, 700);
        Assert.Equal("Page 3 of 3", vm.PageStatus);
        // A document opened, even over one scrolled down, starts at its first page.
        await vm.LoadDocumentAsync(vm.FilePath!);
        Assert.Equal(new[] { 1, 2, 3, 1, 1 }, scrolledTo);
    }

    [AvaloniaFact]
    public async Task A_wrong_key_is_refused_and_the_trial_stays()
    {
        var settings = new AppSettings();
        var vm = AppTestSetup.ViewModel(settings);

        // A refused key leaves the licence key unset and the trial text unchanged.
        Assert.False(vm.Activate("RCPDF-abc.def"));

        Assert.Equal(("That licence key is not valid.", "Trial: 14 days left", null), (vm.StatusMessage, vm.LicenceStatus, settings.LicenceKey));

        // Opened from the status bar, the dialog takes the keys typed in it, not the window behind.
        var window = new MainWindow(new AppSettings { OnboardingComplete = true }) { DataContext = vm };
        window.Show();
        // The trial text in the status bar is itself a button, and clicking it opens the licence
        // dialog.
        Click(window, "Trial: 14 days left");
        await AppTestSetup.Settle(() => window.OwnedWindows.Count > 0);
        var dialog = OwnedWindow<LicenceDialog>(window);
        // Typed text goes to the focused key box inside the dialog, not to the main window's key
        // handling.
        dialog.KeyTextInput("x");
        Assert.Equal("x", dialog.FindControl<TextBox>("KeyBox")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void Settings_and_recent_files_are_kept_across_a_restart()
    {
        var files = Enumerable.Range(1, 12).Select(i => TestPdf.Write(Path.Combine(folder, $"f{i}.pdf"), (100, 100, "x"))).ToList();
        var settings = new AppSettings { Email = "jane@example.com", AccentColorArgb = 0xFF127C3A, CrashReportsEnabled = false, SavedSignatures = ["Jane|Allura"] };
        files.ForEach(settings.AddRecentFile);
        // Adding f6 again moves it to the front instead of storing it twice.
        settings.AddRecentFile(files[5]);
        settings.Save();
        File.Delete(files[11]);

        var restarted = AppSettings.Load();
        var vm = AppTestSetup.ViewModel(restarted);

        Assert.Equal(("jane@example.com", 0xFF127C3Au, false, "Jane|Allura"), (restarted.Email, restarted.AccentColorArgb, restarted.CrashReportsEnabled, restarted.SavedSignatures.Single()));
        // The stored list is capped at `MaxRecentFiles` and still includes the file deleted above.
        // The view model's list leaves f12 out, so f11 comes right after f6.
        Assert.Equal(AppSettings.MaxRecentFiles, restarted.RecentFiles.Count);
        Assert.Equal(new[] { "f6.pdf", "f11.pdf", "f10.pdf" }, vm.RecentFiles.Take(3).Select(r => r.Name));
    }

    [AvaloniaFact]
    public async Task Help_shows_each_of_its_topics()
    {
        var help = new HelpDialog();
        var content = help.FindControl<StackPanel>("ContentPanel")!;
        var topics = help.FindControl<StackPanel>("TopicList")!.Children.OfType<Button>().ToList();

        // The help dialog has eight topic buttons. Clicking one puts its name in the first text
        // block of the content panel, followed by more than three further blocks.
        Assert.Equal(8, topics.Count);
        foreach (var topic in topics)
        {
            topic.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(topic.Content, ((TextBlock)content.Children[0]).Text);
            Assert.True(content.Children.Count > 3);
        }
        await Task.CompletedTask;
    }

    [AvaloniaFact]
    public async Task Support_refuses_an_empty_message_sends_to_the_server_and_says_when_it_cannot()
    {
        // A small Python server stands in for the support service and writes each report it
        // receives as one JSON line in the given folder.
        var stub = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/support-server/support_server.py");
        var reports = TestPdf.NewFolder();
        // With port 0 the server picks a free port and prints it as its first line of output,
        // which is read next.
        using var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3") { ArgumentList = { stub, "--port", "0", "--folder", reports }, RedirectStandardOutput = true })!;
        try
        {
            // The dialog takes its server address from `IXTARO_SUPPORT_URL`; the `finally` block
            // clears it so that later tests do not inherit it.
            var port = await server.StandardOutput.ReadLineAsync();
            Environment.SetEnvironmentVariable("IXTARO_SUPPORT_URL", $"http://127.0.0.1:{port}/");
            var dialog = new SupportDialog(isBug: true, "jane@example.com");
            dialog.Show();
            var result = dialog.FindControl<TextBlock>("ResultText")!;
            Click(dialog, "Send");
            // An empty message is refused at once, before any request is made.
            Assert.Equal("Add a short description first.", result.Text);

            dialog.FindControl<TextBox>("MessageBox")!.Text = "Zoom stops at 400%.";
            Click(dialog, "Send");
            await AppTestSetup.Settle(() => result.Text == "Sent. Thank you.");
            // Exactly one line must have been written, so the refused empty send did not reach the
            // server.
            var report = System.Text.Json.JsonDocument.Parse(File.ReadAllLines(Path.Combine(reports, "reports.jsonl")).Single()).RootElement;
            Assert.Equal(("bug", "Zoom stops at 400%.", "jane@example.com"), (report.GetProperty("kind").GetString(), report.GetProperty("message").GetString(), report.GetProperty("email").GetString()));

            // With the server stopped, sending fails, and the dialog reports this in its result
            // text rather than throwing.
            server.Kill();
            await server.WaitForExitAsync();
            var again = new SupportDialog(isBug: false, null);
            again.Show();
            again.FindControl<TextBox>("MessageBox")!.Text = "Dark theme, please.";
            Click(again, "Send");
            await AppTestSetup.Settle(() => again.FindControl<TextBlock>("ResultText")!.Text!.StartsWith("Could not send"));
            Assert.StartsWith("Could not send", again.FindControl<TextBlock>("ResultText")!.Text);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IXTARO_SUPPORT_URL", null);
            if (!server.HasExited) server.Kill();
        }
    }
}
