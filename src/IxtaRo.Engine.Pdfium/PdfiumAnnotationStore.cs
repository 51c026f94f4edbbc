/*
 * Mirrors the caller's annotation list into the open PDFium document and pulls marked form fields
 * back out. Every native call runs through the context's scheduler on its worker. Replace only
 * records the list and queues ReplaceOnWorker, which first removes everything the previous call
 * wrote and then recreates annotations and image objects from the new list. Annotation handles and
 * inserted image objects are tracked in two lists that persist between calls. CloseHandlesOnWorker
 * forgets them without removing anything, so FlattenAsync leaves the last drawn content on the
 * pages, and form fields carry a private dictionary key that lets ReadFieldsOnWorker find and
 * strip them.
 */
using PDFiumCore;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Reflection;
using IxtaRo.Domain.Annotations;
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;

namespace IxtaRo.Engine.Pdfium;

internal sealed class PdfiumAnnotationStore(PdfiumDocumentContext context) : IPdfAnnotationStore
{
    /// <summary>
    /// Dictionary key set to "1" on form-field annotations when they are written;
    /// ReadFieldsOnWorker recognises fields only by whether this key is present.
    /// </summary>
    private const string CoreFieldKey = "IxtaRoField";
    /// <summary>
    /// Format value passed to FPDFBitmapCreateEx, matching the four bytes per pixel that the
    /// payload check in InsertImageObject requires.
    /// </summary>
    private const int FpdfBitmapBgra = 4;
    /// <summary>
    /// Reflection handles on the generated point wrapper, which AddInkStroke uses to aim one
    /// wrapper at a whole native point array; if either lookup is null, ink strokes are skipped.
    /// </summary>
    private static readonly PropertyInfo? PointInstanceProperty = typeof(FS_POINTF_).GetProperty("__Instance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly FieldInfo? PointOwnsField = typeof(FS_POINTF_).GetField("__ownsNativeInstance", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Annotations created by the last ReplaceOnWorker, kept open so the next call can look up
    /// their index, remove them and close them.
    /// </summary>
    private readonly List<(int PageIndex, FpdfAnnotationT Handle)> written = [];
    /// <summary>
    /// Image objects inserted by the last ReplaceOnWorker, which the next call removes from their
    /// pages.
    /// </summary>
    private readonly List<(int PageIndex, FpdfPageobjectT Object)> writtenImages = [];
    /// <summary>
    /// Updated on the caller's thread before the worker runs, so Current shows the new list even
    /// while the page edits are still queued.
    /// </summary>
    private IReadOnlyList<PdfAnnotation> current = [];
    public IReadOnlyList<PdfAnnotation> Current => current;

    public void Replace(IReadOnlyList<PdfAnnotation> annotations)
    {
        current = annotations;
        // The write is not awaited; the continuation reads t.Exception only when the task faulted,
        // so a worker failure is observed and then dropped.
        _ = context.Scheduler.InvokeAsync(() => ReplaceOnWorker(annotations)).ContinueWith(static t => _ = t.Exception, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
    }
    /// <summary>
    /// Closes and forgets the tracked handles without removing their annotations or image objects,
    /// so they stay in the document and no later Replace deletes them. Must run on the worker.
    /// </summary>
    public void CloseHandlesOnWorker()
    {
        foreach (var item in written)
        {
            fpdf_annot.FPDFPageCloseAnnot(item.Handle);
        }

        written.Clear();
        writtenImages.Clear();
    }
    public Task FlattenAsync(CancellationToken cancellationToken = default)
    {
        // Clearing first means Current is empty as soon as this returns, while the handles are
        // closed later on the worker.
        current = [];
        return context.Scheduler.InvokeAsync(CloseHandlesOnWorker, cancellationToken);
    }
    public Task<IReadOnlyList<PdfAnnotation>> ReadFieldsAsync(CancellationToken cancellationToken = default) => context.Scheduler.InvokeAsync(ReadFieldsOnWorker, cancellationToken);

    private IReadOnlyList<PdfAnnotation> ReadFieldsOnWorker()
    {
        context.ThrowIfClosed();
        var fields = new List<PdfAnnotation>();
        var pageCount = fpdfview.FPDF_GetPageCount(context.Document);
        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            // Loads its own page handle rather than going through the context's EnsurePage, and
            // always closes it in the finally block.
            var page = fpdfview.FPDF_LoadPage(context.Document, pageIndex);
            if (page is null)
            {
                continue;
            }
            try
            {
                var count = fpdf_annot.FPDFPageGetAnnotCount(page);
                var removeIndices = new List<int>();
                for (var annotIndex = 0; annotIndex < count; annotIndex++)
                {
                    var annot = fpdf_annot.FPDFPageGetAnnot(page, annotIndex);
                    if (annot is null) continue;
                    try
                    {
                        if (fpdf_annot.FPDFAnnotHasKey(annot, CoreFieldKey) == 0)
                        {
                            continue;
                        }
                        FS_RECTF_ rect = new();
                        fpdf_annot.FPDFAnnotGetRect(annot, rect);
                        var name = ReadAnnotString(annot, "Contents");
                        // Normalises the corners so the size stays positive even when the stored
                        // rectangle is flipped; e.g. Left 200 and Right 100 give X 100 and Width
                        // 100.
                        var bounds = new PdfRect(Math.Min(rect.Left, rect.Right), Math.Min(rect.Bottom, rect.Top), Math.Abs(rect.Right - rect.Left), Math.Abs(rect.Top - rect.Bottom));
                        // PDFium page indices start at 0 while PdfAnnotation page numbers start at
                        // 1. A fresh id and timestamp are assigned, so reading the same field
                        // twice yields two distinct annotations.
                        fields.Add(new PdfAnnotation(PdfAnnotationId.New(), PdfAnnotationKind.FormField, pageIndex + 1, bounds, name, DateTimeOffset.UtcNow));
                        // Matches are removed after the loop rather than here, so the indices of
                        // annotations not yet visited stay valid.
                        removeIndices.Add(annotIndex);
                    }
                    finally
                    {
                        fpdf_annot.FPDFPageCloseAnnot(annot);
                    }
                }
                // Descending order keeps the remaining indices correct: removing 3 and then 1
                // works, whereas removing 1 first would shift the annotation at 3 down to 2.
                foreach (var idx in removeIndices.OrderByDescending(x => x))
                {
                    fpdf_annot.FPDFPageRemoveAnnot(page, idx);
                }
            }
            finally
            {
                fpdfview.FPDF_ClosePage(page);
            }
        }
        return fields;
    }

    private static string ReadAnnotString(FpdfAnnotationT annot, string key)
    {
        // The first call, with a zero-length buffer, only returns the size needed in bytes,
        // including the two-byte UTF-16 terminator.
        ushort probe = 0;
        var len = fpdf_annot.FPDFAnnotGetStringValue(annot, key, ref probe, 0);
        // A length of 2 or less holds only the terminator, so the value is treated as empty or
        // absent.
        if (len <= 2) return string.Empty;
        var arr = new ushort[len / 2];
        fpdf_annot.FPDFAnnotGetStringValue(annot, key, ref arr[0], len);
        // The byte length is halved into UTF-16 units and the terminator is dropped; e.g. "Ab"
        // gives len 6, a 3-unit array and 2 decoded characters.
        return PdfiumNative.DecodeUtf16(arr, (int)(len / 2) - 1);
    }
    private void ReplaceOnWorker(IReadOnlyList<PdfAnnotation> annotations)
    {
        context.ThrowIfClosed();
        // Previous annotations are grouped by page so each page is fetched once; their indices are
        // looked up fresh because earlier removals may have moved them.
        var groups = written.GroupBy(static entry => entry.PageIndex);
        foreach (var group in groups)
        {
            var page = context.EnsurePage(group.Key);
            // A handle whose annotation is no longer on the page is closed too.
            foreach (var item in group.Select(entry => (entry.Handle, Index: fpdf_annot.FPDFPageGetAnnotIndex(page, entry.Handle))).OrderByDescending(static x => x.Index))
            {
                // Removing in descending index order keeps the lower indices valid while the group
                // is processed.
                if (item.Index >= 0) fpdf_annot.FPDFPageRemoveAnnot(page, item.Index);
                fpdf_annot.FPDFPageCloseAnnot(item.Handle);
            }
            context.MarkDirty(group.Key);
        }
        written.Clear();
        foreach (var group in writtenImages.GroupBy(static entry => entry.PageIndex))
        {
            var page = context.EnsurePage(group.Key);
            foreach (var item in group)
            {
                // An object is destroyed only when the page released it; if removal fails it is
                // left in place and simply dropped from tracking.
                if (fpdf_edit.FPDFPageRemoveObject(page, item.Object) != 0)
                {
                    fpdf_edit.FPDFPageObjDestroy(item.Object);
                }
            }
            // Regenerating the content stream makes the removals part of the page content.
            fpdf_edit.FPDFPageGenerateContent(page);
            context.MarkDirty(group.Key);
        }
        writtenImages.Clear();
        foreach (var annotation in annotations)
        {
            // Images become page objects rather than annotations and are tracked in writtenImages;
            // an image entry with no payload is skipped.
            if (annotation.Kind == PdfAnnotationKind.Image)
            {
                var image = annotation.Image;
                if (image is not null)
                {
                    InsertImageObject(annotation.PageNumber - 1, annotation.Bounds, image);
                }
                continue;
            }
            var subtype = MapSubtype(annotation.Kind);
            // Kinds with no mapped subtype are skipped without creating anything.
            if (subtype < 0)
            {
                continue;
            }
            var pageIndex = annotation.PageNumber - 1;
            var page = context.EnsurePage(pageIndex);
            // A null handle means PDFium did not create the annotation, so nothing is tracked for
            // it.
            var handle = fpdf_annot.FPDFPageCreateAnnot(page, subtype);
            if (handle is null)
            {
                continue;
            }
            var bounds = annotation.Bounds;
            SetRect(handle, bounds);
            var (r, g, b, a) = ColorFor(annotation);
            // A FreeText annotation's /C is its background; its text takes the colour of its DA string.
            if (subtype != PdfiumNative.SubtypeFreeText)
                fpdf_annot.FPDFAnnotSetColor(handle, FPDFANNOT_COLORTYPE.FPDFANNOT_COLORTYPE_Color, r, g, b, a);
            // Shape needs no case of its own because its rectangle and fixed colour are already
            // set above.
            switch (annotation.Kind)
            {
                case PdfAnnotationKind.Ink:
                    // Ink needs at least two points to form a stroke; with fewer points the
                    // annotation keeps only its rectangle and colour.
                    if (annotation.InkPoints is { Count: > 1 })
                    {
                        AddInkStroke(handle, annotation.InkPoints);
                    }
                    break;
                case PdfAnnotationKind.Highlight:
                    AppendHighlightQuad(handle, bounds);
                    break;
                case PdfAnnotationKind.Text:
                case PdfAnnotationKind.Stamp:
                    SetStringValue(handle, "Contents", annotation.Label);
                    SetStringValue(handle, "DA", DaFor(annotation));
                    break;
                case PdfAnnotationKind.Comment:
                    SetStringValue(handle, "Contents", annotation.Label);
                    break;
                case PdfAnnotationKind.Redaction:
                    // Redaction is a Square with a black interior fill in addition to its black /C
                    // colour.
                    fpdf_annot.FPDFAnnotSetColor(handle, FPDFANNOT_COLORTYPE.FPDFANNOT_COLORTYPE_InteriorColor, 0, 0, 0, 255);
                    break;
                case PdfAnnotationKind.FormField:
                    // This marker key is what ReadFieldsOnWorker later searches for.
                    SetStringValue(handle, CoreFieldKey, "1");
                    SetStringValue(handle, "Contents", annotation.Label);
                    // A default appearance string is written only when there is label text to
                    // show.
                    if (!string.IsNullOrEmpty(annotation.Label))
                    {
                        SetStringValue(handle, "DA", DaFor(annotation));
                    }
                    break;
            }
            // Content is regenerated after every annotation, so the page reflects it before the
            // next one is added.
            fpdf_edit.FPDFPageGenerateContent(page);
            // Tracked so that the next ReplaceOnWorker removes and closes it.
            written.Add((pageIndex, handle));
            context.MarkDirty(pageIndex);
        }
    }

    private void InsertImageObject(int pageIndex, PdfRect bounds, PdfImagePayload image)
    {
        // Rejects payloads whose buffer is too small for width × height BGRA pixels; e.g. a 10 × 5
        // image needs at least 200 bytes.
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0 || image.Bgra.Length < image.PixelWidth * image.PixelHeight * 4)
        {
            return;
        }
        var page = context.EnsurePage(pageIndex);
        // Pinning keeps the managed pixel array at a fixed address while the PDFium bitmap wraps
        // it; the pin is released only after the bitmap has been destroyed.
        var pinned = GCHandle.Alloc(image.Bgra, GCHandleType.Pinned);
        try
        {
            // The stride is four bytes per pixel with no row padding.
            var bitmap = fpdfview.FPDFBitmapCreateEx(image.PixelWidth, image.PixelHeight, FpdfBitmapBgra, pinned.AddrOfPinnedObject(), image.PixelWidth * 4);
            var handle = fpdf_edit.FPDFPageObjNewImageObj(context.Document);
            fpdf_edit.FPDFImageObjSetBitmap(null, 0, handle, bitmap);
            // The matrix scales the image's unit square to the bounds size and moves it to the
            // bounds origin; e.g. a 100 × 50 rectangle at (72, 600) stretches the image to exactly
            // that area.
            fpdf_edit.FPDFImageObjSetMatrix(handle, bounds.Width, 0, 0, bounds.Height, bounds.X, bounds.Y);
            fpdf_edit.FPDFPageInsertObject(page, handle);
            fpdf_edit.FPDFPageGenerateContent(page);
            fpdfview.FPDFBitmapDestroy(bitmap);
            writtenImages.Add((pageIndex, handle));
            context.MarkDirty(pageIndex);
        }
        finally
        {
            pinned.Free();
        }
    }

    private static void SetRect(FpdfAnnotationT annot, PdfRect bounds)
    {
        // Bounds use page coordinates with Y at the bottom edge, so Top is Y plus Height.
        var r = new FS_RECTF_ { Left = (float)bounds.X, Bottom = (float)bounds.Y, Right = (float)(bounds.X + bounds.Width), Top = (float)(bounds.Y + bounds.Height) };
        fpdf_annot.FPDFAnnotSetRect(annot, r);
    }
    private static void AppendHighlightQuad(FpdfAnnotationT annot, PdfRect bounds)
    {
        var left = (float)bounds.X;
        var bottom = (float)bounds.Y;
        var right = (float)(bounds.X + bounds.Width);
        var top = (float)(bounds.Y + bounds.Height);
        // The corners go in the order top-left, top-right, bottom-left, bottom-right.
        var quad = new FS_QUADPOINTSF { X1 = left, Y1 = top, X2 = right, Y2 = top, X3 = left, Y3 = bottom, X4 = right, Y4 = bottom };
        fpdf_annot.FPDFAnnotAppendAttachmentPoints(annot, quad);
    }
    private static void AddInkStroke(FpdfAnnotationT annot, IReadOnlyList<PdfPoint> points)
    {
        // The binding takes a single point wrapper, so the wrapper's native pointer is swapped for
        // an unmanaged array holding all the points and then restored.
        if (PointInstanceProperty is null || PointOwnsField is null) return;
        var flat = new float[points.Count * 2];
        for (var i = 0; i < points.Count; i++)
        {
            flat[i * 2] = (float)points[i].X;
            flat[i * 2 + 1] = (float)points[i].Y;
        }
        // Eight bytes per point: two 4-byte floats, X then Y, laid out as in the flat array above.
        var ptr = Marshal.AllocHGlobal(points.Count * 8);
        var firstPoint = new FS_POINTF_();
        var savedHandle = (nint)PointInstanceProperty.GetValue(firstPoint)!;
        try
        {
            Marshal.Copy(flat, 0, ptr, flat.Length);
            // Ownership is turned off while the wrapper points at ptr, so only FreeHGlobal
            // releases that buffer.
            PointOwnsField.SetValue(firstPoint, false);
            PointInstanceProperty.SetValue(firstPoint, ptr);
            fpdf_annot.FPDFAnnotAddInkStroke(annot, firstPoint, (ulong)points.Count);
        }
        finally
        {
            // Restoring the original pointer and ownership lets Dispose release the wrapper's own
            // allocation instead of ptr.
            PointInstanceProperty.SetValue(firstPoint, savedHandle);
            PointOwnsField.SetValue(firstPoint, true);
            firstPoint.Dispose();
            Marshal.FreeHGlobal(ptr);
        }
    }
    private static void SetStringValue(FpdfAnnotationT annot, string key, string value)
    {
        // Null or empty values write nothing and leave any existing value of the key untouched.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        // One extra zeroed element serves as the UTF-16 terminator that the native call reads up
        // to.
        var buf = new ushort[value.Length + 1];
        for (var i = 0; i < value.Length; i++)
        {
            buf[i] = value[i];
        }
        fpdf_annot.FPDFAnnotSetStringValue(annot, key, ref buf[0]);
    }
    /// <summary>
    /// Text, Stamp and FormField all become FreeText, and Shape and Redaction both become Square;
    /// -1 marks kinds that get no annotation.
    /// </summary>
    private static int MapSubtype(PdfAnnotationKind kind) => kind switch
    {
        PdfAnnotationKind.Highlight => PdfiumNative.SubtypeHighlight,
        PdfAnnotationKind.Ink => PdfiumNative.SubtypeInk,
        PdfAnnotationKind.Text => PdfiumNative.SubtypeFreeText,
        PdfAnnotationKind.Shape => PdfiumNative.SubtypeSquare,
        PdfAnnotationKind.Stamp => PdfiumNative.SubtypeFreeText,
        PdfAnnotationKind.Comment => PdfiumNative.SubtypeText,
        PdfAnnotationKind.Redaction => PdfiumNative.SubtypeSquare,
        PdfAnnotationKind.FormField => PdfiumNative.SubtypeFreeText,
        _ => -1
    };
    /// <summary>
    /// Highlight, Shape and Redaction use fixed colours; other kinds unpack ColorArgb, e.g.
    /// 0x80FF0000 gives R 255, G 0, B 0, A 128.
    /// </summary>
    private static (uint R, uint G, uint B, uint A) ColorFor(PdfAnnotation annotation) => annotation.Kind switch
    {
        PdfAnnotationKind.Highlight => (255, 214, 10, 255),
        PdfAnnotationKind.Shape => (33, 201, 208, 255),
        PdfAnnotationKind.Redaction => (0, 0, 0, 255),
        _ => (annotation.ColorArgb >> 16 & 0xff, annotation.ColorArgb >> 8 & 0xff, annotation.ColorArgb & 0xff, annotation.ColorArgb >> 24 & 0xff)
    };
    /// <summary>
    /// Builds the default appearance string that sets the text colour and the Helvetica size; e.g.
    /// ColorArgb 0xFF336699 with FontSize 0 gives "0.2 0.4 0.6 rg /Helv 12 Tf". Alpha is ignored,
    /// and a size of 13.6 is rounded to 14.
    /// </summary>
    private static string DaFor(PdfAnnotation annotation)
    {
        var rf = ((annotation.ColorArgb >> 16) & 0xff) / 255.0;
        var gf = ((annotation.ColorArgb >> 8) & 0xff) / 255.0;
        var bf = (annotation.ColorArgb & 0xff) / 255.0;
        var size = (int)Math.Round(annotation.FontSize <= 0 ? 12 : annotation.FontSize);
        return string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###} rg /Helv {3} Tf", rf, gf, bf, size);
    }
}
