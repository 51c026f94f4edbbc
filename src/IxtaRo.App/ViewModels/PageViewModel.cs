/*
 * Holds the state of one PDF page for the main viewer or a thumbnail: its display size at the
 * current zoom, the rendered bitmap, its text, search and selection overlays, and its annotation
 * list. Annotation edits find the record by id, replace it at the same index with a `with` copy,
 * and then tell the host, except the Silent methods, which only change the list.
 * EnsureRenderedAsync draws the page and keeps the result only while the host's RenderGeneration
 * still matches. The host's RenderInvalidated event calls Invalidate and then raises NeedsRender
 * so a view can render again. Coordinate helpers convert between canvas space (top-left origin,
 * display units) and PDF space (bottom-left origin, points).
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using IxtaRo.App.Rendering;
using IxtaRo.Domain.Annotations;
using IxtaRo.Domain.Documents;
using IxtaRo.Domain.Editing;
using IxtaRo.Engine.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace IxtaRo.App.ViewModels;

public partial class PageViewModel : ObservableObject
{
    /// <summary>
    /// Supplies zoom, renderer, render generation and tool settings, and receives annotation
    /// changes and selection from this page.
    /// </summary>
    private readonly IPageRenderHost host;
    /// <summary>
    /// A value above zero makes this a thumbnail whose zoom is thumbnailWidth / PdfWidth; for
    /// example, 120 on a 612-point page gives about 0.196. Zero or less means a full page that
    /// follows the host's zoom.
    /// </summary>
    private readonly double thumbnailWidth;

    /// <summary>
    /// Owned here: it is disposed when a newer render replaces it and on Detach.
    /// </summary>
    [ObservableProperty]
    private Bitmap? image;

    /// <summary>
    /// PdfWidth times the effective zoom, rounded; every canvas/PDF conversion scales against this
    /// and DisplayHeight.
    /// </summary>
    [ObservableProperty]
    private double displayWidth;

    [ObservableProperty]
    private double displayHeight;

    /// <summary>
    /// Cleared by Invalidate and Detach; together with renderedGeneration, it decides whether
    /// EnsureRenderedAsync has to draw again.
    /// </summary>
    [ObservableProperty]
    private bool isRendered;

    /// <summary>
    /// Stops EnsureRenderedAsync from running twice at once; the loop already running picks up any
    /// newer generation.
    /// </summary>
    private bool isRendering;
    private PdfPageText? pageText;
    /// <summary>
    /// Set before the text is requested, so a second call made while the first is still awaiting
    /// does not request it again, and a failed load is not retried.
    /// </summary>
    private bool pageTextRequested;

    /// <summary>
    /// The host generation of the bitmap now shown; -1 until the first render is kept.
    /// </summary>
    private int renderedGeneration = -1;

    /// <summary>
    /// Set by Detach, so that a render still in flight neither keeps its bitmap nor renders again.
    /// </summary>
    private bool detached;

    public PageViewModel(IPageRenderHost host, PdfPageDescriptor descriptor, double thumbnailWidth = 0)
    {
        this.host = host;
        this.thumbnailWidth = thumbnailWidth;
        this.PageNumber = descriptor.PageNumber;
        // A zero or negative size falls back to the A4 portrait size, so the conversions below
        // always divide by a positive PDF size.
        this.PdfWidth = descriptor.Size.Width > 0 ? descriptor.Size.Width : PdfSize.A4PortraitPoints.Width;
        this.PdfHeight = descriptor.Size.Height > 0 ? descriptor.Size.Height : PdfSize.A4PortraitPoints.Height;
        this.UpdateDisplaySize();
        // Thumbnails do not subscribe: their zoom comes from thumbnailWidth rather than the host,
        // and once rendered they are kept whatever the generation.
        if (!this.IsThumbnail)
        {
            host.RenderInvalidated += this.HandleHostInvalidated;
        }
    }

    /// <summary>
    /// Raised after a host invalidation, so a view showing the page can call EnsureRenderedAsync
    /// again.
    /// </summary>
    public event Action? NeedsRender;

    /// <summary>
    /// Unhooks this page from its host's render invalidation and releases
    /// the rendered bitmap.
    /// </summary>
    public void Detach()
    {
        // Set first so that a render awaiting in EnsureRenderedAsync sees it and disposes its
        // bitmap instead of keeping it.
        this.detached = true;
        if (!this.IsThumbnail)
        {
            this.host.RenderInvalidated -= this.HandleHostInvalidated;
        }
        this.Image?.Dispose();
        this.Image = null;
        this.IsRendered = false;
    }

    private void HandleHostInvalidated(object? sender, EventArgs e)
    {
        // Runs before NeedsRender, so a listener that renders at once sees IsRendered false and
        // the new display size.
        this.Invalidate();
        this.NeedsRender?.Invoke();
    }

    public int PageNumber { get; }

    public double PdfWidth { get; }

    public double PdfHeight { get; }

    public ObservableCollection<PdfAnnotation> Annotations { get; } = new();

    public List<PdfRect> SearchHighlights { get; } = new();

    public PdfRect? CurrentSearchHighlight { get; private set; }

    public List<PdfRect> TextSelection { get; } = new();

    public bool IsThumbnail => this.thumbnailWidth > 0;

    public string PageLabel => $"Page {this.PageNumber}";

    /// <summary>
    /// These pass-throughs read the host at each access, so the page view sees the current tool,
    /// pending signature and stamp settings.
    /// </summary>
    public PdfTool ActiveTool => this.host.ActiveTool;

    public string? PendingSignatureText => this.host.PendingSignatureText;

    public string PendingSignatureFontFamily => this.host.PendingSignatureFontFamily;

    public double PendingSignatureFontSize => this.host.PendingSignatureFontSize;

    public void ClearPendingSignature()
    {
        this.host.ClearPendingSignature();
    }

    public PdfImagePayload? PendingImageStamp => this.host.PendingImageStamp;

    public void CommitPendingImageStamp(PdfAnnotationId id) => this.host.CommitPendingImageStamp(id);


    public double TextFontSize => this.host.TextFontSize;

    public uint TextColorArgb => this.host.TextColorArgb;

    public PdfPageText? PageText => this.pageText;

    /// <summary>
    /// Loads the page's text once so text tools can work with it.
    /// Thumbnails never load it.
    /// </summary>
    public async Task EnsurePageTextAsync()
    {
        // Also returns while the first request is still awaiting; PageText stays null until it
        // completes.
        if (this.pageTextRequested || this.IsThumbnail)
        {
            return;
        }

        this.pageTextRequested = true;
        try
        {
            this.pageText = await this.host.GetPageTextAsync(this.PageNumber);
        }
        catch
        {
            // A page without extractable text is still fine to render/annotate.
            this.pageText = PdfPageText.Empty(this.PageNumber);
        }
    }

    public void CopyText(string text) => this.host.CopyPlainText(text);

    public void NotifyStatus(string message) => this.host.ShowStatus(message);

    public PdfRect CanvasRectToPdf(double left, double top, double width, double height)
    {
        // Example: a 612×792 page at zoom 1.5 shows as 918×1188; the canvas rect (90, 120, 30, 60)
        // becomes x 60, width 20, height 40, y 792 − 180/1.5 = 672.
        double scaleX = this.DisplayWidth > 0 ? this.PdfWidth / this.DisplayWidth : 1;
        double scaleY = this.DisplayHeight > 0 ? this.PdfHeight / this.DisplayHeight : 1;
        double pdfWidth = width * scaleX;
        double pdfHeight = height * scaleY;
        double x = left * scaleX;
        // Uses the canvas bottom edge (top + height), because PDF y grows upward and the rect is
        // anchored at its lowest y.
        double y = this.PdfHeight - ((top + height) * scaleY);
        return new PdfRect(x, y, pdfWidth, pdfHeight);
    }

    public (double Left, double Top, double Width, double Height) PdfRectToCanvas(PdfRect rect)
    {
        double scaleX = this.PdfWidth > 0 ? this.DisplayWidth / this.PdfWidth : 1;
        double scaleY = this.PdfHeight > 0 ? this.DisplayHeight / this.PdfHeight : 1;
        double width = rect.Width * scaleX;
        double height = rect.Height * scaleY;
        double left = rect.X * scaleX;
        // The inverse flip: the PDF top edge (Y + Height) is measured down from the canvas top.
        double top = this.DisplayHeight - ((rect.Y + rect.Height) * scaleY);
        return (left, top, width, height);
    }

    /// <summary>
    /// Raised whenever the search highlights or the text selection change, so the overlay redraws.
    /// </summary>
    public event Action? SearchOverlayChanged;

    public void SetSearchHighlights(IReadOnlyList<PdfRect> rects, PdfRect? current)
    {
        // Replaces the previous highlights rather than merging with them.
        this.SearchHighlights.Clear();
        this.SearchHighlights.AddRange(rects);
        this.CurrentSearchHighlight = current;
        this.SearchOverlayChanged?.Invoke();
    }

    public void SetTextSelection(IReadOnlyList<PdfRect> rects)
    {
        this.TextSelection.Clear();
        this.TextSelection.AddRange(rects);
        this.SearchOverlayChanged?.Invoke();
    }

    public void ClearTextSelection()
    {
        // Raises the event only when something was actually cleared.
        if (this.TextSelection.Count > 0)
        {
            this.TextSelection.Clear();
            this.SearchOverlayChanged?.Invoke();
        }
    }

    public event Action<PdfAnnotationId>? SelectionRequested;

    /// <summary>
    /// The selected annotation of this page, kept here so that a view bound later shows it.
    /// </summary>
    public PdfAnnotationId SelectedId { get; private set; }

    /// <summary>
    /// Selects an annotation from outside the page's view, such as the markups panel. The host is told
    /// here, whether or not a view shows the page; a cleared selection comes from the host and is not told back.
    /// </summary>
    public void RequestSelection(PdfAnnotationId id)
    {
        // The default id means a cleared selection, which is not reported back to the host.
        if (id != default)
        {
            this.host.OnAnnotationSelectionChanged(this, id);
        }

        // Set apart from the event, which a page without a view does not raise.
        this.SelectedId = id;
        this.SelectionRequested?.Invoke(id);
    }

    /// <summary>
    /// Stores the id and reports it to the host in one expression, including the default id; unlike
    /// RequestSelection, it raises no SelectionRequested.
    /// </summary>
    public void NotifySelected(PdfAnnotationId id) => this.host.OnAnnotationSelectionChanged(this, this.SelectedId = id);

    /// <summary>
    /// A freshly drawn annotation. Goes through the host so undo and
    /// persistence happen.
    /// </summary>
    public void Commit(PdfAnnotation annotation)
    {
        // Added before the host is told, so the annotation is already in the list when the host
        // handles it.
        this.Annotations.Add(annotation);
        this.host.OnAnnotationAdded(this, annotation);
    }

    public void SetAnnotationColor(PdfAnnotationId id, uint colorArgb)
    {
        // A missing id or an unchanged colour does nothing; otherwise only a dirty mark reaches
        // the host, with no before and after values.
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id != id)
            {
                continue;
            }

            if (this.Annotations[i].ColorArgb == colorArgb)
            {
                return;
            }

            this.Annotations[i] = this.Annotations[i] with { ColorArgb = colorArgb };
            this.host.MarkAnnotationsDirty();
            return;
        }
    }

    public void SetAnnotationStatus(PdfAnnotationId id, PdfAnnotationStatus status)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id != id)
            {
                continue;
            }

            if (this.Annotations[i].Status == status)
            {
                return;
            }

            this.Annotations[i] = this.Annotations[i] with { Status = status };
            this.host.MarkAnnotationsDirty();
            return;
        }
    }

    /// <summary>
    /// Gesture-driven change of an annotation's bounds; same as
    /// <see cref="MoveAnnotation"/>.
    /// </summary>
    public void UpdateAnnotationBounds(PdfAnnotationId id, PdfRect bounds) => this.MoveAnnotation(id, bounds);

    public void MoveAnnotation(PdfAnnotationId id, PdfRect bounds)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id != id)
            {
                continue;
            }

            PdfAnnotation old = this.Annotations[i];
            IReadOnlyList<PdfPoint>? oldInk = old.InkPoints;
            // An ink annotation's points are scaled into the new bounds and the change is reported
            // as a resize with old and new ink; other kinds report a move. The font size is left
            // as it is, unlike in ResizeAnnotation.
            if (oldInk is not null)
            {
                // The null-forgiving operator is used because ScaleInk returns null only for null
                // ink.
                IReadOnlyList<PdfPoint> newInk = ScaleInk(oldInk, old.Bounds, bounds)!;
                this.Annotations[i] = old with { Bounds = bounds, InkPoints = newInk };
                this.host.OnAnnotationResized(this, id, old.Bounds, bounds, oldInk, newInk);
                return;
            }

            this.Annotations[i] = old with { Bounds = bounds };
            this.host.OnAnnotationMoved(this, id, old.Bounds, bounds);
            return;
        }
    }

    public void SetAnnotationFontSize(PdfAnnotationId id, double fontSize)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id != id)
            {
                continue;
            }

            // Kept within 6–400 points, so 500 becomes 400; a change of less than 0.01 counts as
            // no change.
            double clamped = Math.Clamp(fontSize, 6, 400);
            if (Math.Abs(this.Annotations[i].FontSize - clamped) < 0.01)
            {
                return;
            }

            this.Annotations[i] = this.Annotations[i] with { FontSize = clamped };
            this.host.MarkAnnotationsDirty();
            return;
        }
    }

    /// <summary>
    /// Corner-handle drag: moves the bounds and scales each ink point from
    /// the old bounds to the new. A text annotation's font scales with its
    /// height. Reported to the host as one resize.
    /// </summary>
    public void ResizeAnnotation(PdfAnnotationId id, PdfRect newBounds)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id != id)
            {
                continue;
            }

            PdfAnnotation old = this.Annotations[i];
            // Null ink stays null, so shapes without ink go through the same path.
            IReadOnlyList<PdfPoint>? newInk = ScaleInk(old.InkPoints, old.Bounds, newBounds);
            this.Annotations[i] = old with
            {
                Bounds = newBounds,
                InkPoints = newInk,
                FontSize = ScaledFontSize(old, newBounds),
            };
            this.host.OnAnnotationResized(this, id, old.Bounds, newBounds, old.InkPoints, newInk);
            return;
        }
    }

    /// <summary>
    /// Silent bounds+ink swap used by the host's undo/redo log, so restoring
    /// a change does not re-record it. A text annotation's font follows the
    /// change in height.
    /// </summary>
    public void SetBoundsAndInkSilent(PdfAnnotationId id, PdfRect bounds, IReadOnlyList<PdfPoint>? ink)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id == id)
            {
                PdfAnnotation old = this.Annotations[i];
                this.Annotations[i] = old with
                {
                    Bounds = bounds,
                    InkPoints = ink,
                    FontSize = ScaledFontSize(old, bounds),
                };
                return;
            }
        }
    }

    /// <summary>
    /// Only text kinds scale. Example: a 12-point text box whose height goes from 20 to 30 gets 18.
    /// An old height of zero keeps the size.
    /// </summary>
    private static double ScaledFontSize(PdfAnnotation a, PdfRect newBounds) =>
        (a.Kind is PdfAnnotationKind.Text or PdfAnnotationKind.OutlinedText) && a.Bounds.Height > 0
            ? Math.Clamp(a.FontSize * (newBounds.Height / a.Bounds.Height), 6, 400)
            : a.FontSize;

    private static IReadOnlyList<PdfPoint>? ScaleInk(
        IReadOnlyList<PdfPoint>? ink,
        PdfRect from,
        PdfRect to)
    {
        if (ink is null)
        {
            return null;
        }

        // Each point keeps its relative position in the box. Example: from (100, 100, 50, 50) to
        // (100, 100, 100, 50), the point (125, 110) becomes (150, 110). A zero old width or height
        // keeps that scale at 1, so the points only shift.
        double sx = from.Width > 0 ? to.Width / from.Width : 1d;
        double sy = from.Height > 0 ? to.Height / from.Height : 1d;
        return ink.Select(p => new PdfPoint(to.X + ((p.X - from.X) * sx), to.Y + ((p.Y - from.Y) * sy))).ToList();
    }

    public void UpdateAnnotationLabel(PdfAnnotationId id, string label)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id != id)
            {
                continue;
            }

            string? oldLabel = this.Annotations[i].Label;
            // Unchanged labels are not reported, so no empty change reaches the host.
            if (oldLabel == label)
            {
                return;
            }

            this.Annotations[i] = this.Annotations[i] with { Label = label };
            this.host.OnAnnotationLabelChanged(this, id, oldLabel, label);
            return;
        }
    }

    /// <summary>
    /// Sets an annotation's label without notifying the host.
    /// </summary>
    public void SetLabelSilent(PdfAnnotationId id, string label)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id == id)
            {
                this.Annotations[i] = this.Annotations[i] with { Label = label };
                return;
            }
        }
    }

    /// <summary>
    /// Matched by Id, not by reference, and the stored record is passed to the host, which may be a
    /// newer copy than the argument.
    /// </summary>
    public void RemoveAnnotation(PdfAnnotation annotation)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id != annotation.Id)
            {
                continue;
            }

            PdfAnnotation removed = this.Annotations[i];
            this.Annotations.RemoveAt(i);
            this.host.OnAnnotationRemoved(this, removed);
            return;
        }
    }

    /// <summary>
    /// Silent add/remove/move used by the host's undo/redo, so restoring a
    /// change does not re-record it.
    /// </summary>
    public void AddSilent(PdfAnnotation annotation) => this.Annotations.Add(annotation);

    public void RemoveSilent(PdfAnnotationId id)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id == id)
            {
                this.Annotations.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// Unlike SetBoundsAndInkSilent, it leaves ink points and font size unchanged.
    /// </summary>
    public void SetBoundsSilent(PdfAnnotationId id, PdfRect bounds)
    {
        for (int i = 0; i < this.Annotations.Count; i++)
        {
            if (this.Annotations[i].Id == id)
            {
                this.Annotations[i] = this.Annotations[i] with { Bounds = bounds };
                return;
            }
        }
    }

    public void CopyTextInRegion(double left, double top, double width, double height)
    {
        // The region is converted from canvas to PDF coordinates here; the host works only in page
        // points.
        this.host.CopyTextInRegion(this.PageNumber, this.CanvasRectToPdf(left, top, width, height));
    }

    public void HighlightTextInRegion(double left, double top, double width, double height)
    {
        this.host.HighlightTextInRegion(this.PageNumber, this.CanvasRectToPdf(left, top, width, height));
    }

    public PdfPoint CanvasPointToPdf(double x, double y)
    {
        double scaleX = this.DisplayWidth > 0 ? this.PdfWidth / this.DisplayWidth : 1;
        double scaleY = this.DisplayHeight > 0 ? this.PdfHeight / this.DisplayHeight : 1;
        // Example: at zoom 1.5 on a 792-point-high page, the canvas point (150, 300) becomes (100,
        // 592).
        return new PdfPoint(x * scaleX, this.PdfHeight - (y * scaleY));
    }

    public (double X, double Y) PdfPointToCanvas(PdfPoint point)
    {
        double scaleX = this.PdfWidth > 0 ? this.DisplayWidth / this.PdfWidth : 1;
        double scaleY = this.PdfHeight > 0 ? this.DisplayHeight / this.PdfHeight : 1;
        return (point.X * scaleX, this.DisplayHeight - (point.Y * scaleY));
    }

    /// <summary>
    /// Whether the rendered page pixel under a canvas point (top-left
    /// origin, display coordinates) is dark.
    /// </summary>
    public bool SampleIsDark(double canvasX, double canvasY)
    {
        // Only a WriteableBitmap can be locked for reading; anything else, or a zero display size,
        // counts as not dark.
        if (this.Image is not WriteableBitmap bitmap
            || this.DisplayWidth <= 0
            || this.DisplayHeight <= 0)
        {
            return false;
        }

        // Scales from display units to bitmap pixels, which can differ with device scale, and
        // clamps to the last pixel. Example: display width 918 with a 1836-pixel bitmap maps x 459
        // to pixel 918.
        int pixelX = Math.Clamp((int)(canvasX / this.DisplayWidth * bitmap.PixelSize.Width), 0, bitmap.PixelSize.Width - 1);
        int pixelY = Math.Clamp((int)(canvasY / this.DisplayHeight * bitmap.PixelSize.Height), 0, bitmap.PixelSize.Height - 1);
        try
        {
            using Avalonia.Platform.ILockedFramebuffer frame = bitmap.Lock();
            // Treats each pixel as 4 bytes in blue, green, red order, stepping rows by RowBytes.
            int offset = (pixelY * frame.RowBytes) + (pixelX * 4);
            double blue = System.Runtime.InteropServices.Marshal.ReadByte(frame.Address, offset + 0);
            double green = System.Runtime.InteropServices.Marshal.ReadByte(frame.Address, offset + 1);
            double red = System.Runtime.InteropServices.Marshal.ReadByte(frame.Address, offset + 2);
            // Weighted luma on a 0–255 scale; below 110 counts as dark.
            double luma = (0.299 * red) + (0.587 * green) + (0.114 * blue);
            return luma < 110;
        }
        catch
        {
            // A failed lock or read counts as not dark.
            return false;
        }
    }

    private double EffectiveZoom => this.IsThumbnail
        ? this.thumbnailWidth / this.PdfWidth
        : this.host.Zoom;

    public void UpdateDisplaySize()
    {
        double zoom = this.EffectiveZoom;
        // Rounded to whole display units, so the bitmap and canvas sizes are integral.
        this.DisplayWidth = Math.Round(this.PdfWidth * zoom);
        this.DisplayHeight = Math.Round(this.PdfHeight * zoom);
    }

    public async Task EnsureRenderedAsync()
    {
        // Without a renderer there is nothing to draw; a call made while rendering leaves the work
        // to the running loop.
        if (this.host.Renderer is null || this.isRendering)
        {
            return;
        }

        this.isRendering = true;
        try
        {
            while (true)
            {
                int generation = this.host.RenderGeneration;
                // A thumbnail keeps any image once rendered; a full page is skipped only when its
                // bitmap matches the current generation.
                if (this.detached || (this.IsRendered && (this.IsThumbnail || this.renderedGeneration == generation)))
                {
                    return; // already 1:1 at this zoom, or detached
                }

                if (!this.IsThumbnail)
                {
                    // The host is told before each full-page render.
                    this.host.OnPageBecameVisible(this.PageNumber);
                }

                double zoom = this.EffectiveZoom;
                // Zoom sets the page scale and 72 × DeviceScale sets the resolution, so the bitmap
                // has more pixels on high-density screens.
                PdfRenderRequest request = new(
                    this.PageNumber,
                    zoom,
                    PageRotation.None,
                    72d * this.host.DeviceScale);

                PdfRenderResult result;
                try
                {
                    // The loop resumes on the UI thread, where the host changes the generation, so
                    // an invalidation cannot fall between the checks and the reset of isRendering.
                    result = await this.host.Renderer.RenderPageAsync(request);
                }
                catch
                {
                    // A failed render leaves the page unrendered; nothing here retries it until
                    // the next call.
                    return;
                }

                // The zoom changed during the render, so the result is dropped and the loop
                // renders again at the new generation.
                if (generation != this.host.RenderGeneration)
                {
                    continue; // superseded while rendering — re-render at the new zoom
                }

                // Built before the UI-thread dispatch and disposed there if it is not kept.
                Bitmap bitmap = PdfBitmapFactory.FromRenderResult(result);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Re-checked because the generation can change between the dispatch and this
                    // call, and a page detached meanwhile takes no bitmap. The unused bitmap is
                    // disposed.
                    if (this.detached || generation != this.host.RenderGeneration)
                    {
                        bitmap.Dispose();
                        return;
                    }

                    Bitmap? old = this.Image;
                    this.Image = bitmap;
                    // The old bitmap is disposed only after the swap, so Image never points to a
                    // disposed bitmap.
                    old?.Dispose();
                    this.renderedGeneration = generation;
                    this.IsRendered = true;
                    if (!this.IsThumbnail && !this.pageTextRequested)
                    {
                        // Text is loaded once after the first kept render, without being awaited;
                        // EnsurePageTextAsync catches its own failures.
                        _ = this.EnsurePageTextAsync();
                    }
                });
            }
        }
        finally
        {
            // Reset on every exit, including an early return or a failed render, so later calls
            // can render again.
            this.isRendering = false;
        }
    }

    public void Invalidate()
    {
        this.UpdateDisplaySize();
        // renderedGeneration is left as it is; clearing IsRendered is enough to make the next
        // EnsureRenderedAsync draw even at the same generation.
        this.IsRendered = false;
    }
}
