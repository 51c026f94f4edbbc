/*
 * Keeps the editing state behind the window: the active tool, a typed signature or image waiting
 * for the next click on a page, and the selected annotation. Pages report each edit through the
 * OnAnnotation methods. Each report becomes a pair of undo and redo closures on two stacks, and
 * each one marks the document dirty. Search results are spread across the pages as highlights, and
 * the current match is scrolled into view. Saving first copies every page's annotations into the
 * session, then writes the file. Long operations go through RunAsync, which shows an expected
 * failure in the status bar instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxtaRo.App.Rendering;
using IxtaRo.Domain.Annotations;
using IxtaRo.Domain.Documents;
using IxtaRo.Domain.Editing;
using IxtaRo.Engine.Abstractions;

namespace IxtaRo.App.ViewModels;

/// <summary>A colour offered for new text and the selected annotation.</summary>
public sealed record TextStyle(string Tip, uint ColorArgb)
{
    /// <summary>
    /// Built once when the record is created. Color.FromUInt32 reads ColorArgb as alpha, red,
    /// green, blue from the high byte down.
    /// </summary>
    public IBrush Brush { get; } = new SolidColorBrush(Color.FromUInt32(ColorArgb));
}

/// <summary>Tools, annotation edits with undo and redo, search, the markups panel and saving.</summary>
public partial class MainWindowViewModel
{
    /// <summary>The fonts a typed signature can take.</summary>
    public static readonly string[] SignatureFonts = ["Great Vibes", "Sacramento", "Allura"];

    /// <summary>
    /// Each entry is an (Undo, Redo) pair of closures that captured the values of one edit. Undo
    /// pops an entry and pushes it onto redoSteps, and Redo moves it back.
    /// </summary>
    private readonly Stack<(Action Undo, Action Redo)> undoSteps = new();
    /// <summary>
    /// Emptied by every newly recorded edit, so redo only replays steps that were undone since the
    /// last new edit.
    /// </summary>
    private readonly Stack<(Action Undo, Action Redo)> redoSteps = new();
    /// <summary>
    /// The results of the last search, in the order the engine returned them. The list is empty
    /// when there was no query or no hit.
    /// </summary>
    private IReadOnlyList<PdfTextMatch> matches = [];
    /// <summary>
    /// Index into matches of the current match. It is -1 exactly when matches is empty.
    /// </summary>
    private int matchIndex = -1;
    /// <summary>
    /// The one selected annotation across all pages, or null when nothing is selected.
    /// </summary>
    private (PageViewModel Page, PdfAnnotationId Id)? selection;
    /// <summary>
    /// The decoded image kept alongside PendingImageStamp until the stamp is placed.
    /// CommitPendingImageStamp then files it under the new annotation's id.
    /// </summary>
    private Bitmap? pendingImageBitmap;

    /// <summary>Set by applied redactions: the next Save rewrites the whole file, so no earlier revision keeps what they removed.</summary>
    private bool rewriteOnSave;

    /// <summary>
    /// The generated IsDirty property also raises a change for WindowTitle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private bool isDirty;

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private string? pendingSignatureText;

    [ObservableProperty]
    private PdfImagePayload? pendingImageStamp;

    /// <summary>
    /// Starts at the same value as the "Ink" entry in BuildTextStyles.
    /// </summary>
    [ObservableProperty]
    private uint textColorArgb = 0xFF1A1D20;

    public IReadOnlyList<TextStyle> TextStyles { get; }

    /// <summary>
    /// Read straight from the workspace state. Nothing here raises its change notice on its own,
    /// which is why SelectTool raises it by hand.
    /// </summary>
    public PdfTool ActiveTool => workspace.State.ActiveTool;

    public double TextFontSize => 14;

    public string PendingSignatureFontFamily { get; private set; } = SignatureFonts[0];

    public double PendingSignatureFontSize => 28;

    public bool CanUndo => undoSteps.Count > 0;

    public bool CanRedo => redoSteps.Count > 0;

    /// <summary>"3 fields to complete", for the fields that have no value yet.</summary>
    public string FieldsToComplete => Markups.Fields.Count(f => string.IsNullOrWhiteSpace(f.Annotation.Label)) is var open and > 0
        ? $"{open} field{(open == 1 ? "" : "s")} to complete"
        : Markups.Fields.Count > 0 ? "All fields completed" : string.Empty;

    /// <summary>
    /// The first entry's colour equals the default of textColorArgb, so the starting colour is
    /// always one of the offered swatches.
    /// </summary>
    private static IReadOnlyList<TextStyle> BuildTextStyles() =>
    [
        new("Ink", 0xFF1A1D20), new("Navy", 0xFF021E32), new("Blue", 0xFF1D6FB8), new("Red", 0xFFC0392B),
        new("Green", 0xFF127C3A), new("Teal", 0xFF21C9D0), new("Amber", 0xFFE08A00),
    ];

    [RelayCommand]
    private void SelectTool(PdfTool tool)
    {
        // The workspace changes first, and only then is the change announced, so listeners that
        // read ActiveTool see the new tool.
        workspace.SelectTool(tool);
        OnPropertyChanged(nameof(ActiveTool));
        // When a signature or image tool is picked before anything is pending, the status says how
        // to supply the input instead of naming the tool.
        StatusMessage = tool switch
        {
            PdfTool.TypeSignature when PendingSignatureText is null => "Type signature: choose Fill & Sign > Type signature to enter your signature.",
            PdfTool.ImageStamp when PendingImageStamp is null => "Image stamp: choose Fill & Sign > Image stamp to pick an image.",
            _ => "Tool: " + ToolNames.For(tool),
        };
    }

    /// <summary>Readies a typed signature for the next click on a page, and keeps it in the settings for reuse.</summary>
    public void StartTypedSignature(string text, string font)
    {
        // The text is set before SelectTool runs, so the tool does not report a missing signature.
        PendingSignatureText = text;
        PendingSignatureFontFamily = font;
        // Saved signatures are stored as one string, text and font joined by "|". For example, "Jo
        // Doe" in Allura becomes "Jo Doe|Allura".
        var entry = text + "|" + font;
        // An exact duplicate is not added, and in that case the settings are not written again.
        if (!settings.SavedSignatures.Contains(entry))
        {
            settings.SavedSignatures.Add(entry);
            settings.Save();
        }
        SelectTool(PdfTool.TypeSignature);
        // Replaces the "Tool: …" message that SelectTool just set.
        StatusMessage = "Click the page where the signature goes.";
    }

    public void ClearPendingSignature() => PendingSignatureText = null;

    /// <summary>Readies an image for the next click on a page; false when the file is not an image.</summary>
    public bool StartImageStamp(string path)
    {
        // Returns false without touching the earlier pending bitmap or payload. The previous
        // stamp, if any, stays ready.
        if (ImageLoader.TryLoad(path) is not { } loaded)
        {
            StatusMessage = "That file could not be read as an image.";
            return false;
        }

        // The bitmap and the payload are always replaced together, so the image shown while
        // placing and the one stored match.
        pendingImageBitmap = loaded.Bitmap;
        PendingImageStamp = loaded.Payload;
        SelectTool(PdfTool.ImageStamp);
        StatusMessage = "Click the page where the image goes.";
        return true;
    }

    public void CommitPendingImageStamp(PdfAnnotationId id)
    {
        // Clears both the bitmap and the payload even when no bitmap was held, so each stamp needs
        // a new pick.
        if (pendingImageBitmap is not null)
        {
            ImageStampStore.Add(id.Value, pendingImageBitmap);
        }
        pendingImageBitmap = null;
        PendingImageStamp = null;
    }

    [RelayCommand]
    private void ApplyTextStyle(TextStyle style)
    {
        // Sets the colour for the next text and also recolours the selected annotation, if there
        // is one.
        TextColorArgb = style.ColorArgb;
        if (selection is { } selected)
        {
            selected.Page.SetAnnotationColor(selected.Id, style.ColorArgb);
        }
        StatusMessage = "Text colour: " + style.Tip;
    }

    // ---- Edits reported by the pages ----

    public void OnAnnotationSelectionChanged(PageViewModel page, PdfAnnotationId id)
    {
        // Moving the selection to another page tells the old page to select nothing, so at most
        // one page shows a selection.
        if (selection is { } previous && previous.Page != page)
        {
            previous.Page.RequestSelection(default);
        }
        // The default id is a deselect. It leaves no selection rather than recording a (page,
        // default) pair.
        selection = id == default ? null : (page, id);
    }

    /// <summary>
    /// Undo removes the annotation by id, and redo adds back the same captured annotation value
    /// with the same id.
    /// </summary>
    public void OnAnnotationAdded(PageViewModel page, PdfAnnotation annotation)
        => Record(() => page.RemoveSilent(annotation.Id), () => page.AddSilent(annotation), "Added " + MarkupRow.LabelFor(annotation.Kind).ToLowerInvariant() + ".");

    public void OnAnnotationRemoved(PageViewModel page, PdfAnnotation annotation)
    {
        // Dropping a selection that points at the removed annotation keeps DeleteSelected and
        // ApplyTextStyle from aiming at an id that is gone.
        if (selection?.Id == annotation.Id)
        {
            selection = null;
        }
        Record(() => page.AddSilent(annotation), () => page.RemoveSilent(annotation.Id), "Removed " + MarkupRow.LabelFor(annotation.Kind).ToLowerInvariant() + ".");
    }

    /// <summary>
    /// Each closure sets absolute bounds rather than an offset, so undo and redo can run any number
    /// of times in turn.
    /// </summary>
    public void OnAnnotationMoved(PageViewModel page, PdfAnnotationId id, PdfRect oldBounds, PdfRect newBounds)
        => Record(() => page.SetBoundsSilent(id, oldBounds), () => page.SetBoundsSilent(id, newBounds), "Moved.");

    public void OnAnnotationResized(PageViewModel page, PdfAnnotationId id, PdfRect oldBounds, PdfRect newBounds, IReadOnlyList<PdfPoint>? oldInk, IReadOnlyList<PdfPoint>? newInk)
        => Record(() => page.SetBoundsAndInkSilent(id, oldBounds, oldInk), () => page.SetBoundsAndInkSilent(id, newBounds, newInk), "Resized.");

    /// <summary>
    /// A label that was null before is restored as an empty string.
    /// </summary>
    public void OnAnnotationLabelChanged(PageViewModel page, PdfAnnotationId id, string? oldLabel, string newLabel)
        => Record(() => page.SetLabelSilent(id, oldLabel ?? string.Empty), () => page.SetLabelSilent(id, newLabel), "Text changed.");

    public void MarkAnnotationsDirty()
    {
        IsDirty = true;
        // Label edits can change how many fields are still empty, so the count text is refreshed
        // along with the dirty flag.
        OnPropertyChanged(nameof(FieldsToComplete));
    }

    private void Record(Action undo, Action redo, string status)
    {
        // A new edit forks the history: the pushed step becomes the newest undo step, and the
        // steps that could have been redone are dropped.
        undoSteps.Push((undo, redo));
        redoSteps.Clear();
        StatusMessage = status;
        AfterEdit();
    }

    /// <summary>
    /// Undo and redo go through here too, so they also leave the document marked dirty.
    /// </summary>
    private void AfterEdit()
    {
        MarkAnnotationsDirty();
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    [RelayCommand]
    private void Undo()
    {
        // With an empty stack nothing runs, and neither the status nor the dirty flag changes.
        if (undoSteps.TryPop(out var step))
        {
            // The step runs before it moves to the redo stack, so CanRedo only turns true once the
            // change is actually reverted.
            step.Undo();
            redoSteps.Push(step);
            StatusMessage = "Undone.";
            AfterEdit();
        }
    }

    [RelayCommand]
    private void Redo()
    {
        if (redoSteps.TryPop(out var step))
        {
            step.Redo();
            undoSteps.Push(step);
            StatusMessage = "Redone.";
            AfterEdit();
        }
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        // The id is looked up again on the selected page. If the annotation is no longer there,
        // nothing is deleted.
        if (selection is { } selected && selected.Page.Annotations.FirstOrDefault(a => a.Id == selected.Id) is { } annotation)
        {
            selected.Page.RemoveAnnotation(annotation);
        }
    }

    private void ClearEditingState()
    {
        // Resets history, search results, selection and the dirty flag together. CanUndo and
        // CanRedo are then raised, because they are derived from the stack counts.
        undoSteps.Clear();
        redoSteps.Clear();
        matches = [];
        matchIndex = -1;
        selection = null;
        IsDirty = false;
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    // ---- Text: copy and highlight ----

    public void CopyTextInRegion(int pageNumber, PdfRect region)
    {
        // With no open session this returns quietly, without a status message.
        if (workspace.Session is not { } session)
        {
            return;
        }

        // Fire-and-forget. RunAsync turns the expected failures into a status message, so the
        // caller does not await the copy.
        _ = RunAsync("Copying…", async () =>
        {
            // Text that is only whitespace counts as nothing to copy.
            var text = (await session.ExtractTextInRegionAsync(pageNumber, region)).Trim();
            if (text.Length == 0)
            {
                StatusMessage = "No text there to copy.";
                return;
            }
            CopyPlainText(text);
        });
    }

    /// <summary>One highlight a text line inside the region.</summary>
    public void HighlightTextInRegion(int pageNumber, PdfRect region)
    {
        // Also does nothing when no page view model exists for that page number.
        if (workspace.Session is not { } session || PageAt(pageNumber) is not { } page)
        {
            return;
        }

        _ = RunAsync("Highlighting…", async () =>
        {
            var lines = await session.ExtractTextLineRectsInRegionAsync(pageNumber, region);
            foreach (var line in lines)
            {
                // One Highlight annotation per text line rectangle. The alpha byte 0x80 makes it
                // about half transparent. Each line is committed separately on the page.
                page.Commit(new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.Highlight, pageNumber, line, null, DateTimeOffset.Now) { ColorArgb = 0x80FFD60A });
            }
            if (lines.Count == 0)
            {
                StatusMessage = "No text there to highlight.";
            }
        });
    }

    // ---- Find ----

    [RelayCommand]
    private async Task Search()
    {
        // Without an open session the query is ignored and earlier matches stay.
        if (workspace.Session is not { } session)
        {
            return;
        }

        var query = SearchQuery.Trim();
        // An empty or whitespace query clears the matches without calling the engine.
        matches = query.Length == 0 ? [] : await session.Search.SearchAsync(query);
        // The first hit becomes current right away, so ShowMatches scrolls to it.
        matchIndex = matches.Count > 0 ? 0 : -1;
        ShowMatches();
        StatusMessage = query.Length == 0 ? "Search cleared."
            : matches.Count == 0 ? $"No matches for \"{query}\"."
            : $"{matches.Count} match{(matches.Count == 1 ? "" : "es")} for \"{query}\".";
    }

    [RelayCommand]
    private void NextMatch()
    {
        if (matches.Count == 0)
        {
            StatusMessage = "No matches: search first.";
            return;
        }

        // Wraps around. With 3 matches and the current one at index 2, the next index is (2 + 1) %
        // 3 = 0, which is shown as "Match 1 of 3."
        matchIndex = (matchIndex + 1) % matches.Count;
        ShowMatches();
        StatusMessage = $"Match {matchIndex + 1} of {matches.Count}.";
    }

    private void ShowMatches()
    {
        // Null when there are no matches. Every page then gets an empty list, which removes
        // highlights left from an earlier search.
        var current = matchIndex >= 0 ? matches[matchIndex] : null;
        foreach (var page in Pages)
        {
            var rects = matches.Where(m => m.PageNumber == page.PageNumber).Select(m => m.Bounds).ToList();
            // Each page gets all of its own hits, plus the current hit only if that hit lies on
            // this page.
            page.SetSearchHighlights(rects, current?.PageNumber == page.PageNumber ? current.Bounds : null);
        }
        if (current is not null)
        {
            GoToPage(current.PageNumber, current.Bounds);
        }
    }

    // ---- Markups panel ----

    [RelayCommand]
    private void JumpToMarkup(MarkupRow row)
    {
        // Scrolls to the markup's bounds first, then asks its page to select it.
        GoToPage(row.PageNumber, row.Annotation.Bounds);
        row.Page.RequestSelection(row.Id);
    }

    /// <summary>
    /// Flips between the two states: a resolved row goes back to Open, and anything else becomes
    /// Resolved.
    /// </summary>
    [RelayCommand]
    private void ToggleResolved(MarkupRow row)
        => row.Page.SetAnnotationStatus(row.Id, row.IsResolved ? PdfAnnotationStatus.Open : PdfAnnotationStatus.Resolved);

    // ---- Save ----

    private IReadOnlyList<PdfAnnotation> AllAnnotations()
        => Pages.SelectMany(page => page.Annotations.Select(a => a with { PageNumber = page.PageNumber })).ToList();

    /// <summary>
    /// The session receives every page's annotations, each stamped with the number of the page that
    /// holds it now.
    /// </summary>
    [RelayCommand]
    private async Task Save()
    {
        // Returns with no status when there is no document or file path, or when IsAllowed refuses
        // "save".
        if (workspace.Session is not { } session || FilePath is null || !IsAllowed("save"))
        {
            return;
        }

        await RunAsync("Saving…", async () =>
        {
            // The session's annotations are replaced in full before writing, so the file gets
            // exactly what the pages show.
            session.Annotations.Replace(AllAnnotations());
            // A pending redaction forces a full rewrite. Otherwise the changes are appended as an
            // incremental save.
            await (rewriteOnSave ? session.Writer.SaveFullRewriteAsync(FilePath) : session.Writer.SaveIncrementalAsync(FilePath));
            // Only reached after the write succeeds. A failed save leaves rewriteOnSave set, so
            // the next Save still rewrites the whole file.
            rewriteOnSave = false;
            IsDirty = false;
            StatusMessage = "Saved " + Path.GetFileName(FilePath) + ".";
        });
    }

    /// <summary>Writes the whole document to a new file, which becomes the open one.</summary>
    public async Task SaveAsAsync(string path)
    {
        // Unlike Save, this needs no current file path, so it also works for a document that was
        // never saved.
        if (workspace.Session is not { } session || !IsAllowed("save"))
        {
            return;
        }

        await RunAsync("Saving…", async () =>
        {
            session.Annotations.Replace(AllAnnotations());
            // Always a full rewrite, because the target is a new file.
            await session.Writer.SaveFullRewriteAsync(path);
            // The full path becomes the open file, so a later Save writes to the new file, and the
            // recent list stores an absolute path.
            FilePath = Path.GetFullPath(path);
            IsDirty = false;
            Title = "IxtaRo - " + Path.GetFileName(path);
            settings.AddRecentFile(FilePath);
            settings.Save();
            RefreshRecentFiles();
            StatusMessage = "Saved as " + Path.GetFileName(path) + ".";
        });
    }

    /// <summary>Runs a long operation with a status, and shows its failure instead of throwing.</summary>
    private async Task RunAsync(string status, Func<Task> work)
    {
        // The status is shown before the work starts. On success, the work sets its own closing
        // message.
        StatusMessage = status;
        try
        {
            await work();
        }
        catch (Exception ex) when (ex is PdfEngineException or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // Only these exception types are caught and shown. Any other exception propagates to
            // the caller.
            StatusMessage = ex.Message;
            Diagnostics.AppLog.Warn(status + " failed: " + ex.Message);
        }
    }
}

/// <summary>The names the tool bar and the status bar give the tools.</summary>
public static class ToolNames
{
    /// <summary>
    /// Tools without an entry fall back to the enum name, so PdfTool.Select shows as "Select".
    /// </summary>
    public static string For(PdfTool tool) => tool switch
    {
        PdfTool.AddText => "Text",
        PdfTool.HighlightText => "Highlight text",
        PdfTool.HighlightBox => "Highlight box",
        PdfTool.DrawSignature => "Draw signature",
        PdfTool.TypeSignature => "Type signature",
        PdfTool.FillableField => "Fillable field",
        PdfTool.ImageStamp => "Image stamp",
        _ => tool.ToString(),
    };
}
