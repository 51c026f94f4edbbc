/*
 * Defines the contract between a page and the window that shows it. The page reads rendering
 * inputs and the active tool's pending signature or image from the host. It calls back to consume
 * that pending input, to fetch and copy text, and to report every annotation edit. Each edit
 * report carries both the old and the new values, so the host can undo and redo the edit without
 * asking the page again.
 */
using IxtaRo.Domain.Annotations;
using IxtaRo.Domain.Documents;
using IxtaRo.Domain.Editing;
using IxtaRo.Engine.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxtaRo.App.ViewModels;

/// <summary>
/// What a page asks of the window that shows it: rendering, the active tool and its pending input, and the
/// edits it reports for undo, saving and the clipboard.
/// </summary>
public interface IPageRenderHost
{
    event EventHandler? RenderInvalidated;

    IPdfRenderer? Renderer { get; }

    int RenderGeneration { get; }

    double Zoom { get; }

    double DeviceScale { get; }

    PdfTool ActiveTool { get; }

    double TextFontSize { get; }

    uint TextColorArgb { get; }

    string? PendingSignatureText { get; }

    string PendingSignatureFontFamily { get; }

    double PendingSignatureFontSize { get; }

    PdfImagePayload? PendingImageStamp { get; }

    void ClearPendingSignature();

    /// <summary>
    /// Takes the id of the annotation just placed, so the host can tie the pending image to that
    /// annotation before it clears the pending stamp.
    /// </summary>
    void CommitPendingImageStamp(PdfAnnotationId id);

    void OnPageBecameVisible(int pageNumber);

    Task<PdfPageText> GetPageTextAsync(int pageNumber);

    void CopyPlainText(string text);

    void CopyTextInRegion(int pageNumber, PdfRect region);

    void HighlightTextInRegion(int pageNumber, PdfRect region);

    void ShowStatus(string message);

    void OnAnnotationSelectionChanged(PageViewModel page, PdfAnnotationId id);

    void OnAnnotationAdded(PageViewModel page, PdfAnnotation annotation);

    void OnAnnotationRemoved(PageViewModel page, PdfAnnotation annotation);

    /// <summary>
    /// Both bounds come together, so one report is enough to move the annotation back and forth.
    /// </summary>
    void OnAnnotationMoved(PageViewModel page, PdfAnnotationId id, PdfRect oldBounds, PdfRect newBounds);

    /// <summary>
    /// The ink lists may be null on both sides. They let a resize of a drawn annotation restore its
    /// stroke points together with its bounds.
    /// </summary>
    void OnAnnotationResized(PageViewModel page, PdfAnnotationId id, PdfRect oldBounds, PdfRect newBounds, IReadOnlyList<PdfPoint>? oldInk, IReadOnlyList<PdfPoint>? newInk);

    void OnAnnotationLabelChanged(PageViewModel page, PdfAnnotationId id, string? oldLabel, string newLabel);

    /// <summary>
    /// Used when a change should mark the document unsaved without becoming an undo step of its
    /// own.
    /// </summary>
    void MarkAnnotationsDirty();
}
