using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxtaRo.App.Composition;
using IxtaRo.App.Diagnostics;
using IxtaRo.Application.Workspace;
using IxtaRo.Domain.Annotations;
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Licensing;
using IxtaRo.Updates;

namespace IxtaRo.App.ViewModels;

/// <summary>A recent file on the start screen.</summary>
public sealed record RecentFile(string Name, string Path);

/// <summary>
/// The main window's state: the open document and its pages, the view, the licence and the start screen.
/// Editing lives in MainWindowViewModel.Editing.cs, the document operations in MainWindowViewModel.Documents.cs.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase, IPageRenderHost
{
    public const double ThumbnailWidth = 120;
    public const double MinZoom = 0.25;
    public const double MaxZoom = 4;

    /// <summary>Space around each page in the page area, top and bottom, in device-independent pixels.</summary>
    public const double PageMargin = 12;

    private readonly IxtaRoWorkspace workspace;
    private readonly IPdfStructureTool structureTool;
    private readonly IOcrService ocr;
    private readonly IDocumentConverter converter;
    private readonly AppSettings settings;
    private readonly IPrintService printService;
    private readonly UpdateService updates = new();

    [ObservableProperty]
    private string statusMessage = "Open a PDF to begin.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private string title = "IxtaRo";

    [ObservableProperty]
    private bool isDocumentOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageStatus))]
    private int currentPage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageStatus))]
    private int pageCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomText))]
    private double zoom = 1;

    [ObservableProperty]
    private string licenceStatus;

    [ObservableProperty]
    private PageViewModel? selectedThumbnail;

    [ObservableProperty]
    private string? updateVersion;

    /// <summary>The designer's view model: the planning engine and a trial that starts now.</summary>
    public MainWindowViewModel()
        : this(CoreComposition.CreateDesignWorkspace(), CoreComposition.CreateStructureTool(), CoreComposition.CreateOcrService(),
            CoreComposition.CreateConverter(), new AppSettings(), CoreComposition.CreatePrintService())
    {
    }

    public MainWindowViewModel(
        IxtaRoWorkspace workspace,
        IPdfStructureTool structureTool,
        IOcrService ocr,
        IDocumentConverter converter,
        AppSettings settings,
        IPrintService printService)
    {
        this.workspace = workspace;
        this.structureTool = structureTool;
        this.ocr = ocr;
        this.converter = converter;
        this.settings = settings;
        this.printService = printService;
        licenceStatus = workspace.Licence.Summary;
        TextStyles = BuildTextStyles();
        Markups.Changed += () => OnPropertyChanged(nameof(FieldsToComplete));
        RefreshRecentFiles();
    }

    public event EventHandler? RenderInvalidated;

    /// <summary>Asks the view to bring a page, and a spot on it, into view.</summary>
    public event Action<PageViewModel, PdfRect?>? ScrollRequested;

    /// <summary>Asks the view to put text on the clipboard.</summary>
    public event Action<string>? CopyRequested;

    /// <summary>Asks the view to offer activation, after a gated action was refused.</summary>
    public event Action? ActivationRequested;

    /// <summary>Asks the user for a document's password: the file name and whether a wrong one was given. Null cancels.</summary>
    public Func<string, bool, Task<string?>>? PasswordPrompt { get; set; }

    public ObservableCollection<PageViewModel> Pages { get; } = new();

    public ObservableCollection<PageViewModel> Thumbnails { get; } = new();

    public ObservableCollection<RecentFile> RecentFiles { get; } = new();

    public DocumentMarkups Markups { get; } = new();

    public LicenceState Licence => workspace.Licence;

    /// <summary>The file on disk that the open document was read from or last saved to.</summary>
    public string? FilePath { get; private set; }

    /// <summary>The title, with a mark while there are unsaved changes.</summary>
    public string WindowTitle => IsDirty ? Title + " *" : Title;

    public string PageStatus => PageCount == 0 ? string.Empty : $"Page {CurrentPage} of {PageCount}";

    public string ZoomText => $"{Math.Round(Zoom * 100)}%";

    public bool IsUpdateAvailable => UpdateVersion is not null;

    public IPdfRenderer? Renderer => workspace.Session?.Renderer;

    public int RenderGeneration { get; private set; }

    public double DeviceScale { get; set; } = 1;

    /// <summary>The size of the page area, set by the view, for the fit zooms.</summary>
    public (double Width, double Height) ViewportSize { get; set; } = (800, 600);

    partial void OnUpdateVersionChanged(string? value) => OnPropertyChanged(nameof(IsUpdateAvailable));

    partial void OnSelectedThumbnailChanged(PageViewModel? value)
    {
        if (value is not null && value.PageNumber != CurrentPage)
        {
            GoToPage(value.PageNumber);
        }
    }

    /// <summary>Opens a PDF, asking for its password when it has one; a failure is shown, never thrown.</summary>
    public async Task LoadDocumentAsync(string path)
    {
        string? password = null;
        var retry = false;
        while (true)
        {
            try
            {
                var session = await workspace.OpenAsync(path, password);
                var fields = await session.Annotations.ReadFieldsAsync();
                FilePath = session.Metadata.FilePath;
                BuildPages(fields);
                GoToPage(1);
                rewriteOnSave = false;
                Title = "IxtaRo - " + session.Metadata.Title;
                IsDocumentOpen = true;
                settings.AddRecentFile(FilePath);
                settings.Save();
                RefreshRecentFiles();
                StatusMessage = $"Opened {session.Metadata.Title} ({session.Metadata.PageCount} pages).";
                AppLog.Info($"Opened a document of {session.Metadata.PageCount} pages.");
                return;
            }
            catch (PdfPasswordRequiredException)
            {
                password = PasswordPrompt is null ? null : await PasswordPrompt(Path.GetFileName(path), retry);
                retry = true;
                if (password is null)
                {
                    StatusMessage = "Opening cancelled: the document needs its password.";
                    return;
                }
            }
            catch (Exception ex) when (ex is PdfEngineException or IOException or UnauthorizedAccessException)
            {
                StatusMessage = ex.Message;
                AppLog.Warn("Open failed: " + ex.Message);
                return;
            }
        }
    }

    [RelayCommand]
    private Task OpenRecent(string path) => LoadDocumentAsync(path);

    [RelayCommand]
    private async Task CloseDocument()
    {
        ClearPages();
        await workspace.CloseAsync();
        FilePath = null;
        IsDocumentOpen = false;
        Title = "IxtaRo";
        StatusMessage = "Document closed.";
    }

    /// <summary>Builds the page and thumbnail view models of the session's pages, with their annotations.</summary>
    private void BuildPages(IEnumerable<PdfAnnotation> annotations)
    {
        ClearPages();
        foreach (var descriptor in workspace.State.Pages)
        {
            var page = new PageViewModel(this, descriptor);
            foreach (var annotation in annotations.Where(a => a.PageNumber == descriptor.PageNumber))
            {
                page.AddSilent(annotation);
            }
            Pages.Add(page);
            Thumbnails.Add(new PageViewModel(this, descriptor, ThumbnailWidth));
        }

        PageCount = Pages.Count;
        CurrentPage = PageCount > 0 ? 1 : 0;
        Markups.Attach(Pages);
    }

    private void ClearPages()
    {
        foreach (var page in Pages.Concat(Thumbnails))
        {
            page.Detach();
        }
        Pages.Clear();
        Thumbnails.Clear();
        Markups.Clear();
        ClearEditingState();
        PageCount = 0;
        CurrentPage = 0;
    }

    private void RefreshRecentFiles()
    {
        RecentFiles.Clear();
        foreach (var path in settings.RecentFiles.Where(File.Exists))
        {
            RecentFiles.Add(new RecentFile(Path.GetFileName(path), path));
        }
    }

    // ---- View: zoom and pages ----

    partial void OnZoomChanged(double value)
    {
        RenderGeneration++;
        RenderInvalidated?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ZoomIn() => Zoom = Math.Min(MaxZoom, Math.Round(Zoom * 1.25, 2));

    [RelayCommand]
    private void ZoomOut() => Zoom = Math.Max(MinZoom, Math.Round(Zoom / 1.25, 2));

    [RelayCommand]
    private void ActualSize() => Zoom = 1;

    [RelayCommand]
    private void FitPage()
    {
        if (PageAt(CurrentPage) is { } page)
        {
            Zoom = Math.Clamp(Math.Min(ViewportSize.Width / page.PdfWidth, (ViewportSize.Height - 2 * PageMargin) / page.PdfHeight), MinZoom, MaxZoom);
        }
    }

    [RelayCommand]
    private void FitWidth()
    {
        if (PageAt(CurrentPage) is { } page)
        {
            Zoom = Math.Clamp((ViewportSize.Width - 2 * PageMargin) / page.PdfWidth, MinZoom, MaxZoom);
        }
    }

    [RelayCommand]
    private void NextPage() => GoToPage(CurrentPage + 1);

    [RelayCommand]
    private void PreviousPage() => GoToPage(CurrentPage - 1);

    [RelayCommand]
    private void FirstPage() => GoToPage(1);

    [RelayCommand]
    private void LastPage() => GoToPage(PageCount);

    public void GoToPage(int pageNumber, PdfRect? spot = null)
    {
        if (PageAt(pageNumber) is not { } page)
        {
            return;
        }

        CurrentPage = pageNumber;
        SelectedThumbnail = Thumbnails[pageNumber - 1];
        ScrollRequested?.Invoke(page, spot);
    }

    /// <summary>
    /// The view reports its scrolling: the current page stays while any of it is in view, else the page under
    /// the middle of the page area becomes current.
    /// </summary>
    public void OnScrolled(double offsetY, double viewportHeight)
    {
        var top = 0d;
        var middle = -1;
        foreach (var page in Pages)
        {
            var bottom = top + page.DisplayHeight + 2 * PageMargin;
            if (page.PageNumber == CurrentPage && bottom > offsetY && top < offsetY + viewportHeight)
            {
                return;
            }
            if (middle < 0 && offsetY + viewportHeight / 2 < bottom)
            {
                middle = page.PageNumber;
            }
            top = bottom;
        }
        if (middle > 0)
        {
            CurrentPage = middle;
        }
    }

    private PageViewModel? PageAt(int pageNumber) => pageNumber >= 1 && pageNumber <= Pages.Count ? Pages[pageNumber - 1] : null;

    public void OnPageBecameVisible(int pageNumber) => AppLog.Debug($"Rendering page {pageNumber} at {ZoomText}.");

    public async Task<PdfPageText> GetPageTextAsync(int pageNumber)
        => workspace.Session is { } session ? await session.GetPageTextAsync(pageNumber) : PdfPageText.Empty(pageNumber);

    public void ShowStatus(string message) => StatusMessage = message;

    public void CopyPlainText(string text)
    {
        CopyRequested?.Invoke(text);
        StatusMessage = $"Copied {text.Length} characters.";
    }

    // ---- Licence and updates ----

    /// <summary>True while the trial runs or a key is active; otherwise says so and offers activation.</summary>
    public bool IsAllowed(string action)
    {
        if (workspace.Licence.AllowsEditing)
        {
            return true;
        }

        StatusMessage = $"Your trial has ended: activate IxtaRo to {action}.";
        ActivationRequested?.Invoke();
        return false;
    }

    /// <summary>Activates a signed key: it is saved and the workspace's licence follows. False when the key is refused.</summary>
    public bool Activate(string key)
    {
        var licence = SignedLicence.Activate(key, DateTimeOffset.UtcNow);
        if (licence is null)
        {
            StatusMessage = "That licence key is not valid.";
            return false;
        }

        settings.LicenceKey = key;
        settings.Save();
        workspace.UpdateLicence(licence);
        LicenceStatus = licence.Summary;
        StatusMessage = "IxtaRo is activated. Thank you.";
        return true;
    }

    public async Task CheckForUpdatesAsync()
    {
        var result = await updates.CheckAsync();
        UpdateVersion = result.UpdateAvailable ? result.TargetVersion : null;
    }

    [RelayCommand]
    private async Task InstallUpdate()
    {
        StatusMessage = $"Downloading IxtaRo {UpdateVersion}; it restarts when the update is ready.";
        await updates.DownloadAndApplyAsync();
    }
}
