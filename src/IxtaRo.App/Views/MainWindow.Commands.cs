/*
 * Builds one list of commands and derives the menu, the key handling and the command palette from
 * it. Each command pairs a menu group and a name with its key gestures, a task to run and a flag
 * that it needs an open document. When a view model becomes the DataContext, the window moves its
 * event handlers to it and rebuilds the commands, because they capture that view model. The menu,
 * the tool bar buttons and the key handling are then built from the new commands. Commands that
 * need files or answers open pickers and dialogs first, then pass the results to the view model,
 * and they stop at any cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using IxtaRo.App.ViewModels;
using IxtaRo.Domain.Documents;
using IxtaRo.Domain.Editing;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Signing;

namespace IxtaRo.App.Views;

/// <summary>
/// The window's commands: one table drives the menu, the keys and the command palette. Each command runs the
/// view model's work, with the file pickers and prompts it needs.
/// </summary>
public partial class MainWindow
{
    /// <summary>A command of the menu, its keys (the first one is shown) and the palette.</summary>
    public sealed record AppCommand(string Menu, string Name, string[] Keys, Func<Task> Run, bool NeedsDocument = true)
    {
        /// <summary>
        /// The first gesture as menu and palette text, or an empty string for a command with no
        /// keys.
        /// </summary>
        public string KeyText => Gestures.FirstOrDefault()?.ToString("p", null) ?? string.Empty;

        /// <summary>
        /// Parsed once when the command is created. OnKeyDown matches key presses against these,
        /// and only the first one is shown.
        /// </summary>
        public KeyGesture[] Gestures { get; } = Keys.Select(KeyGesture.Parse).ToArray();
    }

    /// <summary>
    /// Each tool has a single key or an empty string for none, and the menu group it belongs to.
    /// Tool commands are made from this table, and the rows whose group is "Tools" also become tool
    /// bar buttons.
    /// </summary>
    private static readonly (PdfTool Tool, string Key, string Menu)[] ToolTable =
    [
        (PdfTool.Select, "V", "Tools"), (PdfTool.Pan, "H", "Tools"), (PdfTool.AddText, "T", "Tools"), (PdfTool.Comment, "", "Tools"),
        (PdfTool.Ink, "I", "Tools"), (PdfTool.Shape, "R", "Tools"), (PdfTool.HighlightText, "L", "Tools"),
        (PdfTool.HighlightBox, "B", "Tools"), (PdfTool.Redact, "", "Tools"),
        (PdfTool.Tick, "K", "Fill & Sign"), (PdfTool.Cross, "X", "Fill & Sign"), (PdfTool.Dot, "O", "Fill & Sign"),
        (PdfTool.Line, "N", "Fill & Sign"), (PdfTool.FillableField, "F", "Fill & Sign"), (PdfTool.DrawSignature, "D", "Fill & Sign"),
    ];

    private readonly AppSettings settings;
    /// <summary>
    /// The view model whose events are currently hooked. It is kept so those handlers can be
    /// removed when the DataContext changes.
    /// </summary>
    private MainWindowViewModel? boundViewModel;
    /// <summary>
    /// Empty until a view model is bound, so before then no key runs a command and the menu stays
    /// empty.
    /// </summary>
    private IReadOnlyList<AppCommand> commands = [];

    /// <summary>
    /// Starts with a fresh AppSettings instance instead of one passed in.
    /// </summary>
    public MainWindow() : this(new AppSettings())
    {
    }

    public MainWindow(AppSettings settings)
    {
        this.settings = settings;
        InitializeComponent();
        App.ApplyAccent(settings.AccentColorArgb);
        Swatches.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ButtonViewFactory.BuildSwatchButton(null!));
        RecentList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ButtonViewFactory.BuildToolButton(null!));
        // Every scroll reports the vertical offset and the viewport height, so the view model can
        // follow which pages are in view.
        PageScroller.ScrollChanged += (_, _) => boundViewModel?.OnScrolled(PageScroller.Offset.Y, PageScroller.Viewport.Height);
        PageScroller.SizeChanged += (_, e) =>
        {
            if (boundViewModel is not null)
            {
                // The scroller's size is passed on as the viewport size, and it is skipped while
                // no view model is bound.
                boundViewModel.ViewportSize = (e.NewSize.Width, e.NewSize.Height);
            }
        };
        Opened += async (_, _) => await OnOpenedAsync();
        // The page keys turn pages wherever the focus is, before the scroller and the lists take them.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // These four keys are sent to OnKeyDown on the way down. When it runs a command it
            // marks the key handled, so the scroller does not also move.
            if (e.Key is Key.PageDown or Key.PageUp or Key.Home or Key.End)
            {
                OnKeyDown(e);
            }
        }, RoutingStrategies.Tunnel);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Handlers come off the old view model first. A replaced view model then no longer calls
        // into this window, and handlers are never added twice.
        if (boundViewModel is not null)
        {
            boundViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            boundViewModel.ScrollRequested -= ScrollTo;
            boundViewModel.CopyRequested -= CopyToClipboard;
            boundViewModel.ActivationRequested -= OfferActivation;
        }

        boundViewModel = DataContext as MainWindowViewModel;
        if (boundViewModel is null)
        {
            return;
        }

        boundViewModel.PropertyChanged += OnViewModelPropertyChanged;
        boundViewModel.ScrollRequested += ScrollTo;
        boundViewModel.CopyRequested += CopyToClipboard;
        boundViewModel.ActivationRequested += OfferActivation;
        // The wrong flag puts a retry notice in front of the message. The answer is entered as
        // hidden text.
        boundViewModel.PasswordPrompt = (file, wrong) => PromptDialog.AskAsync(this, "Password",
            (wrong ? "That password is not right. " : "") + $"\"{file}\" is protected. Enter its password to open it.", secret: true);
        // Taken from the window's render scaling at the moment of binding.
        boundViewModel.DeviceScale = RenderScaling;
        // Rebuilt for each view model, because the command closures capture it. The menu and
        // buttons are then built from the new list.
        commands = BuildCommands(boundViewModel);
        BuildMenu();
        BuildToolButtons();
    }

    private async Task OnOpenedAsync()
    {
        // The onboarding dialog shows until the settings record it as complete.
        if (!settings.OnboardingComplete)
        {
            var key = await new OnboardingDialog(settings).ShowDialog<string?>(this);
            // A key that Activate rejects opens the licence dialog for another try. If no view
            // model is bound, the comparison is false and no retry happens.
            if (key is not null && boundViewModel?.Activate(key) == false)
            {
                await ActivateAsync();
            }
        }
        if (boundViewModel is not null)
        {
            // The update check runs after onboarding on every opening of the window.
            await boundViewModel.CheckForUpdatesAsync();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a tool change needs the tool bar restyled. Other property changes are ignored.
        if (e.PropertyName == nameof(MainWindowViewModel.ActiveTool))
        {
            UpdateToolButtons();
        }
    }

    // ---- Commands ----

    private List<AppCommand> BuildCommands(MainWindowViewModel vm)
    {
        // Wraps a synchronous action as an already finished task, so every command has the same
        // Func<Task> shape.
        Task Run(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        // The order here sets the menu order, because GroupBy keeps groups and items in first-seen
        // order. It also decides which command wins a shared key, because OnKeyDown takes the
        // first match.
        var list = new List<AppCommand>
        {
            new("File", "Open…", ["Ctrl+O"], OpenAsync, NeedsDocument: false),
            new("File", "Save", ["Ctrl+S"], () => vm.SaveCommand.ExecuteAsync(null)),
            new("File", "Save As…", ["Ctrl+Shift+S"], SaveAsAsync),
            new("File", "Close", ["Ctrl+W"], () => vm.CloseDocumentCommand.ExecuteAsync(null)),
            new("File", "Print…", ["Ctrl+P"], PrintAsync),
            new("File", "Convert a document to PDF…", [], ConvertToPdfAsync, NeedsDocument: false),
            new("File", "Export to Word…", [], ExportWordAsync),
            new("File", "Make a searchable PDF from images…", [], MakeSearchablePdfAsync, NeedsDocument: false),
            new("File", "Recognise text in an image…", [], RecogniseImageAsync, NeedsDocument: false),
            new("File", "Check document", [], CheckDocumentAsync),
            new("File", "Save optimised copy…", [], SaveOptimisedCopyAsync),
            new("File", "Sign with a certificate…", [], SignAsync),
            new("File", "Exit", [], () => Run(Close), NeedsDocument: false),
            new("Edit", "Undo", ["Ctrl+Z"], () => Run(() => vm.UndoCommand.Execute(null))),
            new("Edit", "Redo", ["Ctrl+Shift+Z", "Ctrl+Y"], () => Run(() => vm.RedoCommand.Execute(null))),
            new("Edit", "Delete selected annotation", ["Delete"], () => Run(() => vm.DeleteSelectedCommand.Execute(null))),
            new("Edit", "Find", ["Ctrl+F"], () => Run(() => SearchBox.Focus())),
            new("Edit", "Next match", ["F3"], () => Run(() => vm.NextMatchCommand.Execute(null))),
            new("Edit", "Command palette", ["Ctrl+K"], PaletteAsync, NeedsDocument: false),
            new("View", "Zoom in", ["Ctrl+OemPlus", "Ctrl+Shift+OemPlus", "Ctrl+Add"], () => Run(() => vm.ZoomInCommand.Execute(null))),
            new("View", "Zoom out", ["Ctrl+OemMinus", "Ctrl+Subtract"], () => Run(() => vm.ZoomOutCommand.Execute(null))),
            new("View", "Actual size", ["Ctrl+D0", "Ctrl+NumPad0"], () => Run(() => vm.ActualSizeCommand.Execute(null))),
            new("View", "Fit page", ["Ctrl+D1", "Ctrl+NumPad1"], () => Run(() => vm.FitPageCommand.Execute(null))),
            new("View", "Fit width", ["Ctrl+D2", "Ctrl+NumPad2"], () => Run(() => vm.FitWidthCommand.Execute(null))),
            new("View", "Next page", ["PageDown"], () => Run(() => vm.NextPageCommand.Execute(null))),
            new("View", "Previous page", ["PageUp"], () => Run(() => vm.PreviousPageCommand.Execute(null))),
            new("View", "First page", ["Home"], () => Run(() => vm.FirstPageCommand.Execute(null))),
            new("View", "Last page", ["End"], () => Run(() => vm.LastPageCommand.Execute(null))),
        };
        // A row with an empty key gets no gestures. It still appears in the menu and the palette.
        list.AddRange(ToolTable.Select(t => new AppCommand(t.Menu, ToolNames.For(t.Tool), t.Key.Length > 0 ? [t.Key] : [],
            () => Run(() => vm.SelectToolCommand.Execute(t.Tool)))));
        // Added after the tool rows, so these come last in the Tools and Fill & Sign menus. The
        // unmodified keys Y and M are held back while a text box has focus.
        list.AddRange(
        [
            new("Tools", "Apply redactions", [], () => vm.ApplyRedactionsCommand.ExecuteAsync(null)),
            new("Fill & Sign", "Type signature…", ["Y"], TypeSignatureAsync),
            new("Fill & Sign", "Image stamp…", ["M"], ImageStampAsync),
            new("Pages", "Rotate page", [], () => vm.RotatePageCommand.ExecuteAsync(null)),
            new("Pages", "Delete page", [], () => vm.DeletePageCommand.ExecuteAsync(null)),
            new("Pages", "Move page up", [], () => vm.MovePageUpCommand.ExecuteAsync(null)),
            new("Pages", "Move page down", [], () => vm.MovePageDownCommand.ExecuteAsync(null)),
            new("Pages", "Insert pages from a PDF…", [], InsertPagesAsync),
            new("Pages", "Extract pages…", [], ExtractPagesAsync),
            new("Help", "Help", ["F1"], () => new HelpDialog().ShowDialog(this), NeedsDocument: false),
            new("Help", "Keyboard shortcuts", [], () => new ShortcutsDialog().ShowDialog(this), NeedsDocument: false),
            new("Help", "Activate IxtaRo…", [], ActivateAsync, NeedsDocument: false),
            new("Help", "Settings…", [], () => Run(() => Settings_OnClick(null, new RoutedEventArgs())), NeedsDocument: false),
            new("Help", "Report a bug…", [], () => new SupportDialog(true, settings.Email).ShowDialog(this), NeedsDocument: false),
            new("Help", "Request a feature…", [], () => Run(() => RequestFeature_OnClick(null, new RoutedEventArgs())), NeedsDocument: false),
            new("Help", "Send diagnostics", [], () => Run(() => SendDiagnostics_OnClick(null, new RoutedEventArgs())), NeedsDocument: false),
        ]);
        return list;
    }

    private void BuildMenu()
    {
        // Clears the old items first, so binding a new view model does not duplicate the menus.
        MainMenu.Items.Clear();
        foreach (var group in commands.GroupBy(c => c.Menu))
        {
            // The leading underscore makes the group name's first letter its access key.
            var menu = new MenuItem { Header = "_" + group.Key };
            foreach (var command in group)
            {
                // Only the first gesture is shown beside the item. Key presses are matched in
                // OnKeyDown, not by the menu.
                var item = new MenuItem { Header = command.Name, InputGesture = command.Gestures.FirstOrDefault() };
                item.Click += async (_, _) => await RunCommandAsync(command);
                if (command.NeedsDocument)
                {
                    // The binding resolves against the window's DataContext, so the item greys out
                    // while no document is open. RunCommandAsync checks again when the item runs.
                    item.Bind(IsEnabledProperty, new Binding(nameof(MainWindowViewModel.IsDocumentOpen)));
                }
                menu.Items.Add(item);
            }
            MainMenu.Items.Add(menu);
        }
    }

    /// <summary>
    /// Only the rows in the "Tools" group get a button. The Tag keeps the tool, so
    /// UpdateToolButtons can compare it with the active one.
    /// </summary>
    private void BuildToolButtons()
    {
        ToolButtons.Children.Clear();
        foreach (var (tool, key, _) in ToolTable.Where(t => t.Menu == "Tools"))
        {
            var button = new Button { Classes = { "pdf-btn" }, Content = ToolNames.For(tool), Tag = tool };
            // The tooltip adds the key when there is one. For example, "Text (T)" is shown for
            // AddText.
            ToolTip.SetTip(button, key.Length > 0 ? $"{ToolNames.For(tool)} ({key})" : ToolNames.For(tool));
            button.Click += (_, _) => boundViewModel?.SelectToolCommand.Execute(tool);
            ToolButtons.Children.Add(button);
        }
        UpdateToolButtons();
    }

    private void UpdateToolButtons()
    {
        foreach (var button in ToolButtons.Children.OfType<Button>())
        {
            // The "on" class marks exactly the button whose Tag equals the active tool. With no
            // view model every button is off.
            button.Classes.Set("on", boundViewModel?.ActiveTool.Equals(button.Tag) == true);
        }
    }

    public async Task RunCommandAsync(AppCommand command)
    {
        // A command that needs a document does nothing while none is open, whether it came from
        // the menu, a key or the palette.
        if (command.NeedsDocument && boundViewModel?.IsDocumentOpen != true)
        {
            return;
        }
        await command.Run();
    }

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        // Runs the base handling first, and stops if something already handled the key.
        base.OnKeyDown(e);
        if (e.Handled)
        {
            return;
        }

        // Keys without Ctrl belong to a text box that has the focus.
        var typing = FocusManager?.GetFocusedElement() is TextBox && (e.KeyModifiers & KeyModifiers.Control) == 0;
        // The first command in list order with any matching gesture wins.
        var command = commands.FirstOrDefault(c => c.Gestures.Any(g => g.Matches(e)));
        // While typing, only F1 and F3 still run commands. Typing "T" in the search box stays text
        // instead of picking the Text tool, but Ctrl shortcuts still work.
        if (command is null || (typing && e.Key is not (Key.F1 or Key.F3)))
        {
            return;
        }

        // Set before the await, because this async void method returns to event routing at its
        // first await, and routing must already see the key as handled.
        e.Handled = true;
        await RunCommandAsync(command);
    }

    private void SearchBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter runs the search and is not passed on to the text box.
            boundViewModel?.SearchCommand.Execute(null);
            e.Handled = true;
        }
    }

    private async Task PaletteAsync()
    {
        // The palette only offers commands that can run now. The chosen one still goes through
        // RunCommandAsync.
        var chosen = await new PaletteDialog(commands.Where(c => !c.NeedsDocument || boundViewModel?.IsDocumentOpen == true).ToList()).ShowDialog<AppCommand?>(this);
        if (chosen is not null)
        {
            await RunCommandAsync(chosen);
        }
    }

    // ---- View helpers ----

    private void ScrollTo(PageViewModel page, PdfRect? spot)
    {
        // A page that is not in the list, or no view model, leaves the scroll where it is.
        var index = boundViewModel?.Pages.IndexOf(page) ?? -1;
        if (index < 0)
        {
            return;
        }

        // The top of a page is the height of all earlier pages, each with a margin above and
        // below, plus one margin. For example, pages 1000 and 900 tall with a margin of 10 give
        // 1020 + 920 + 10 = 1950.
        var top = boundViewModel!.Pages.Take(index).Sum(p => p.DisplayHeight + 2 * MainWindowViewModel.PageMargin) + MainWindowViewModel.PageMargin;
        if (spot is { } rect)
        {
            // A spot on the page moves the target to the spot's canvas top, less a third of the
            // viewport, so the spot lands a third of the way down the view.
            top += page.PdfRectToCanvas(rect).Top - PageScroller.Viewport.Height / 3;
        }
        // Keeps the horizontal offset and never scrolls above the top.
        PageScroller.Offset = new Vector(PageScroller.Offset.X, Math.Max(0, top));
    }

    private async void CopyToClipboard(string text)
    {
        // Does nothing when the window has no clipboard.
        if (Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    /// <summary>
    /// Posted to the UI thread, so the licence dialog opens there.
    /// </summary>
    private void OfferActivation() => Dispatcher.UIThread.Post(async () => await ActivateAsync());

    private void Open_OnClick(object? sender, RoutedEventArgs e) => _ = OpenAsync();

    private void Activate_OnClick(object? sender, RoutedEventArgs e) => _ = ActivateAsync();

    private async Task ActivateAsync()
    {
        // "Trial" is the status shown when no view model is bound. A cancelled dialog returns
        // null, and nothing is activated.
        var key = await new LicenceDialog(boundViewModel?.LicenceStatus ?? "Trial").ShowDialog<string?>(this);
        if (key is not null)
        {
            boundViewModel?.Activate(key);
        }
    }

    // ---- Pickers ----

    private static readonly FilePickerFileType PdfFiles = new("PDF documents") { Patterns = ["*.pdf"] };
    /// <summary>
    /// The file types offered by the open pickers: images, office and text documents, and
    /// certificate files.
    /// </summary>
    private static readonly FilePickerFileType ImageFiles = new("Images") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.tif", "*.tiff", "*.bmp"] };
    private static readonly FilePickerFileType Documents = new("Documents") { Patterns = ["*.docx", "*.doc", "*.odt", "*.rtf", "*.txt", "*.xlsx", "*.ods", "*.pptx", "*.odp"] };
    private static readonly FilePickerFileType Certificates = new("Certificates") { Patterns = ["*.pfx", "*.p12"] };

    /// <summary>
    /// Only files with a local path are returned. A cancelled picker gives an empty list.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickFilesAsync(string title, FilePickerFileType type, bool many = false)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = many, FileTypeFilter = [type] });
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    private async Task<string?> PickSaveAsync(string title, string suggestedName, string extension)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            ShowOverwritePrompt = true,
        });
        var path = file?.TryGetLocalPath();
        // Adds the extension when the chosen name has none, so "report" becomes "report.pdf". A
        // cancel gives null.
        return path is null || System.IO.Path.HasExtension(path) ? path : path + "." + extension;
    }

    /// <summary>
    /// Falls back to "document" when no file is open, which gives names such as "document
    /// copy.pdf".
    /// </summary>
    private string BaseName => System.IO.Path.GetFileNameWithoutExtension(boundViewModel?.FilePath ?? "document");

    /// <summary>
    /// Only the first picked file is opened.
    /// </summary>
    private async Task OpenAsync()
    {
        if ((await PickFilesAsync("Open a PDF", PdfFiles)).FirstOrDefault() is { } path)
        {
            await boundViewModel!.LoadDocumentAsync(path);
        }
    }

    private async Task SaveAsAsync()
    {
        if (await PickSaveAsync("Save As", BaseName + " copy.pdf", "pdf") is { } path)
        {
            // The view model writes the copy and makes it the open file.
            await boundViewModel!.SaveAsAsync(path);
        }
    }

    private async Task PrintAsync()
    {
        var vm = boundViewModel!;
        // The dialog starts from the page count and the current page. A cancelled dialog gives
        // null, and nothing prints.
        var options = await new PrintDialog(vm.PrintService, vm.PageCount, vm.CurrentPage).ShowDialog<PrintOptions?>(this);
        if (options is not null)
        {
            await vm.PrintAsync(options);
        }
    }

    private async Task ConvertToPdfAsync()
    {
        // Asks for the source and then the destination. A cancel at either step stops before
        // converting.
        if ((await PickFilesAsync("Convert a document to PDF", Documents)).FirstOrDefault() is { } source
            && await PickSaveAsync("Save the PDF as", System.IO.Path.GetFileNameWithoutExtension(source) + ".pdf", "pdf") is { } destination)
        {
            await boundViewModel!.ConvertToPdfAsync(source, destination);
        }
    }

    private async Task ExportWordAsync()
    {
        if (await PickSaveAsync("Export to Word", BaseName + ".docx", "docx") is { } destination)
        {
            await boundViewModel!.ExportWordAsync(destination);
        }
    }

    private async Task MakeSearchablePdfAsync()
    {
        var images = await PickFilesAsync("Choose the page images, in order", ImageFiles, many: true);
        // The save picker only opens when at least one image was picked.
        if (images.Count > 0 && await PickSaveAsync("Save the searchable PDF as", "scanned.pdf", "pdf") is { } destination)
        {
            // Pages follow the full paths in ordinal order, ignoring case, rather than the order
            // of picking. For example, scan-01.png comes before scan-02.png.
            await boundViewModel!.MakeSearchablePdfAsync(images.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(), destination);
        }
    }

    private async Task RecogniseImageAsync()
    {
        if ((await PickFilesAsync("Recognise the text of an image", ImageFiles)).FirstOrDefault() is { } image)
        {
            // The image's recognised text is left to the view model.
            await boundViewModel!.RecogniseImageTextAsync(image);
        }
    }

    private async Task CheckDocumentAsync()
    {
        var findings = await boundViewModel!.CheckDocumentAsync();
        // Shows the findings one per line.
        await PromptDialog.ShowAsync(this, "Check document", string.Join(Environment.NewLine, findings));
    }

    private async Task SaveOptimisedCopyAsync()
    {
        if (await PickSaveAsync("Save optimised copy", BaseName + " optimised.pdf", "pdf") is { } destination)
        {
            // Writes the optimised copy to the chosen file.
            await boundViewModel!.SaveOptimisedCopyAsync(destination);
        }
    }

    private async Task InsertPagesAsync()
    {
        if ((await PickFilesAsync("Insert the pages of a PDF after the current page", PdfFiles)).FirstOrDefault() is { } path)
        {
            // Inserts the chosen PDF's pages after the current page.
            await boundViewModel!.InsertPagesAsync(path);
        }
    }

    private async Task ExtractPagesAsync()
    {
        var vm = boundViewModel!;
        // The answer is a page list such as "1-3, 5". A cancelled prompt gives null.
        var text = await PromptDialog.AskAsync(this, "Extract pages", $"Pages to extract, in order (for example 1-3, 5). The document has {vm.PageCount} pages.");
        if (text is null)
        {
            return;
        }
        // ParsePageList gives null for text it cannot read as pages from 1 to PageCount. The
        // status then repeats the entered text.
        if (vm.ParsePageList(text) is not { } pages)
        {
            vm.StatusMessage = $"\"{text}\" is not a list of pages from 1 to {vm.PageCount}.";
            return;
        }
        if (await PickSaveAsync("Save the extracted pages as", BaseName + " extract.pdf", "pdf") is { } destination)
        {
            // Writes the chosen pages, in the order given, to the new file.
            await vm.ExtractPagesAsync(pages, destination);
        }
    }

    private async Task TypeSignatureAsync()
    {
        // The dialog is given the saved "text|font" entries to choose from. A cancel gives null,
        // and no signature is readied.
        if (await new TypedSignatureDialog(settings.SavedSignatures).ShowDialog<(string Text, string Font)?>(this) is { } signature)
        {
            boundViewModel!.StartTypedSignature(signature.Text, signature.Font);
        }
    }

    private async Task ImageStampAsync()
    {
        if ((await PickFilesAsync("Choose the image to stamp", ImageFiles)).FirstOrDefault() is { } path)
        {
            // The result is not checked, because StartImageStamp writes its own status when the
            // file is not an image.
            boundViewModel!.StartImageStamp(path);
        }
    }

    private async Task SignAsync()
    {
        var vm = boundViewModel!;
        // Stops before any dialog when IsAllowed refuses "sign".
        if (!vm.IsAllowed("sign"))
        {
            return;
        }

        // Answer 0 means a certificate file and 1 means a new certificate. Any other answer leaves
        // the certificate null, so nothing is signed.
        var choice = await PromptDialog.ChooseAsync(this, "Sign with a certificate",
            $"The saved document is signed into a new file, with a visible signature on page {vm.CurrentPage}.",
            "Use a certificate file…", $"Create a certificate for {(settings.FullName.Length > 0 ? settings.FullName : "me")}");
        // Declared outside the try, so the using block below can dispose it whichever branch made
        // it.
        SigningCertificate? certificate = null;
        try
        {
            // The file picker and then the password prompt. A cancel at either leaves no
            // certificate.
            if (choice == 0 && (await PickFilesAsync("Choose your certificate", Certificates)).FirstOrDefault() is { } pfx
                && await PromptDialog.AskAsync(this, "Certificate password", "The password of " + System.IO.Path.GetFileName(pfx) + ":", secret: true) is { } password)
            {
                certificate = CertificateFactory.LoadFromPfxFile(pfx, password);
            }
            else if (choice == 1 && (settings.FullName.Length > 0 ? settings.FullName : await PromptDialog.AskAsync(this, "Your name", "The name to sign with:")) is { Length: > 0 } name)
            {
                // The name is the saved full name, or else one typed now. An empty or cancelled
                // name makes no certificate.
                certificate = CertificateFactory.CreateSelfSigned(name, settings.Email);
            }
        }
        catch (PdfSigningException ex)
        {
            // A certificate that cannot be loaded or made is reported in the status, and the
            // certificate stays null.
            vm.StatusMessage = ex.Message;
        }

        // The certificate is disposed after signing, or after the save picker is cancelled. A null
        // certificate is allowed here.
        using (certificate)
        {
            // The save picker only opens once a certificate exists.
            if (certificate is not null && await PickSaveAsync("Save the signed copy as", BaseName + " signed.pdf", "pdf") is { } destination)
            {
                await vm.SignAsync(certificate, destination);
            }
        }
    }
}
