/*
 * Presents an open PDFium document as a session. The constructor builds the renderer, writer,
 * annotation, validation and search services around one shared document context. The methods here
 * read text and page geometry and edit pages. Each method runs its PDFium work through the
 * context's scheduler and turns one-based page numbers into the zero-based indices that PDFium and
 * the page cache use. Delete, move and import call the annotation store's CloseHandlesOnWorker and
 * then drop every cached page handle, because the cached indices no longer match the document.
 * Rotation and redaction mark the page dirty instead.
 */
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using PDFiumCore;

namespace IxtaRo.Engine.Pdfium;

internal sealed class PdfiumDocumentSession : IPdfDocumentSession
{
    private readonly PdfiumDocumentContext context;

    public PdfiumDocumentSession(PdfiumDocumentContext context, PdfDocumentMetadata metadata, IReadOnlyList<PdfPageDescriptor> pages)
    {
        this.context = context;
        Metadata = metadata;
        Pages = pages;
        Renderer = new PdfiumRenderer(context);
        Writer = new PdfiumWriter(context);
        Annotations = new PdfiumAnnotationStore(context);
        // The form store gets only the AcroForm flag from the metadata, and the signature store
        // gets nothing from this document.
        Forms = new PdfiumFormStore(metadata.IsAcroForm);
        Signatures = new PdfiumSignatureStore();
        Validation = new PdfiumValidationService(context, metadata);
        Search = new PdfiumTextSearch(context);
    }

    public PdfDocumentMetadata Metadata { get; }

    public IReadOnlyList<PdfPageDescriptor> Pages { get; }

    public IPdfRenderer Renderer { get; }

    public IPdfWriter Writer { get; }

    public IPdfAnnotationStore Annotations { get; }

    public IPdfFormStore Forms { get; }

    public IPdfSignatureStore Signatures { get; }

    public IPdfValidationService Validation { get; }

    public IPdfTextSearch Search { get; }

    public Task<string> ExtractPageTextAsync(int pageNumber, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync(() =>
        {
            // Page number 1 maps to index 0. EnsurePage throws if the context is closed or the
            // page cannot be loaded.
            FpdfTextpageT textPage = fpdf_text.FPDFTextLoadPage(context.EnsurePage(pageNumber - 1));
            try
            {
                int length = fpdf_text.FPDFTextCountChars(textPage);
                if (length <= 0)
                {
                    return string.Empty;
                }

                // PDFium writes a terminating NUL after the characters and counts it in its return
                // value, so the buffer has one extra slot and written - 1 characters are decoded.
                // For example, 10 characters give written = 11, and 10 are decoded.
                ushort[] buffer = new ushort[length + 1];
                int written = fpdf_text.FPDFTextGetText(textPage, 0, length, ref buffer[0]);
                return PdfiumNative.DecodeUtf16(buffer, Math.Max(0, written - 1));
            }
            finally
            {
                // The text page is closed on every path, including when decoding throws. The page
                // handle itself stays cached in the context.
                fpdf_text.FPDFTextClosePage(textPage);
            }
        }, cancellationToken);
    }

    public Task RotatePageAsync(int pageNumber, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync(() =>
        {
            context.ThrowIfClosed();
            FpdfPageT page = context.EnsurePage(pageNumber - 1);
            int currentRotation = fpdf_edit.FPDFPageGetRotation(page);
            // Rotation is stored as quarter turns 0 to 3. Adding one turns the page a further 90
            // degrees, and 3 wraps to 0, which brings 270 degrees back to upright.
            fpdf_edit.FPDFPageSetRotation(page, (currentRotation + 1) % 4);
            // Page indices do not change here, so the handle stays cached and is only flagged for
            // the next GenerateDirtyContent pass.
            context.MarkDirty(pageNumber - 1);
        }, cancellationToken);
    }

    public Task DeletePageAsync(int pageNumber, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync(() =>
        {
            context.ThrowIfClosed();
            (Annotations as PdfiumAnnotationStore)?.CloseHandlesOnWorker();
            // After a deletion every later page moves down one index, so the cached handles would
            // sit under stale keys until they are dropped below.
            fpdf_edit.FPDFPageDelete(context.Document, pageNumber - 1);
            context.InvalidatePages();
        }, cancellationToken);
    }

    public Task MovePageAsync(int fromPageNumber, int toPageNumber, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync(() =>
        {
            context.ThrowIfClosed();
            (Annotations as PdfiumAnnotationStore)?.CloseHandlesOnWorker();
            int fromIndex = fromPageNumber - 1;
            // The binding takes an index array by reference. Passing one int moves just that page:
            // with five pages, moving page 2 to page 4 passes index 1 and destination 3.
            fpdf_edit.FPDF_MovePages(context.Document, ref fromIndex, 1, toPageNumber - 1);
            context.InvalidatePages();
        }, cancellationToken);
    }

    public Task<int> ImportPagesAsync(string sourcePath, int atPageNumber, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync(() =>
        {
            context.ThrowIfClosed();
            (Annotations as PdfiumAnnotationStore)?.CloseHandlesOnWorker();
            FpdfDocumentT source = fpdfview.FPDF_LoadDocument(sourcePath, null);
            if (source is null)
            {
                throw new InvalidOperationException("The PDF to combine could not be opened.");
            }

            try
            {
                // The insert position is clamped to the current page range. With 5 pages,
                // atPageNumber 0 gives index 0 (insert first), and atPageNumber 99 gives 5 (append
                // after the last page).
                int at = Math.Clamp(atPageNumber - 1, 0, fpdfview.FPDF_GetPageCount(context.Document));
                // A null page range imports every page of the source. A zero result means PDFium
                // rejected the import.
                if (fpdf_ppo.FPDF_ImportPages(context.Document, source, null, at) == 0)
                {
                    throw new InvalidOperationException("The pages could not be combined.");
                }
            }
            finally
            {
                // The source document is closed whether or not the import succeeded.
                fpdfview.FPDF_CloseDocument(source);
            }

            context.InvalidatePages();
            // Returns the page count after the import: a 5-page document plus a 3-page source
            // gives 8.
            return fpdfview.FPDF_GetPageCount(context.Document);
        }, cancellationToken);
    }

    public Task ApplyRedactionsAsync(IReadOnlyList<PdfRedactionArea> areas, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync(() =>
        {
            context.ThrowIfClosed();
            (Annotations as PdfiumAnnotationStore)?.CloseHandlesOnWorker();
            // Areas are grouped by page, so each page is loaded once and its object list is
            // scanned once for all of that page's rectangles.
            foreach (IGrouping<int, PdfRedactionArea> group in areas.GroupBy(a => a.PageNumber))
            {
                int pageIndex = group.Key - 1;
                FpdfPageT page = context.EnsurePage(pageIndex);
                List<PdfRect> rects = group.Select(a => a.Bounds).ToList();

                // Objects are visited from the last index down, so removing one does not shift the
                // indices still to be visited.
                for (int i = fpdf_edit.FPDFPageCountObjects(page) - 1; i >= 0; i--)
                {
                    FpdfPageobjectT? pageObject = fpdf_edit.FPDFPageGetObject(page, i);
                    if (pageObject is null)
                    {
                        continue;
                    }

                    float left = 0, bottom = 0, right = 0, top = 0;
                    if (fpdf_edit.FPDFPageObjGetBounds(pageObject, ref left, ref bottom, ref right, ref top) == 0)
                    {
                        // An object whose bounds cannot be read stays on the page.
                        continue;
                    }

                    if (rects.Any(r => Intersects(left, bottom, right, top, r)) &&
                        fpdf_edit.FPDFPageRemoveObject(page, pageObject) != 0)
                    {
                        // The object is destroyed only after the page has released it. If removal
                        // fails, it stays owned by the page and is left alone.
                        fpdf_edit.FPDFPageObjDestroy(pageObject);
                    }
                }

                // The covering boxes are added after the removal loop, so the loop never sees them
                // and cannot remove them.
                foreach (PdfRect rect in rects)
                {
                    FpdfPageobjectT box = fpdf_edit.FPDFPageObjCreateNewRect(
                        (float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
                    fpdf_edit.FPDFPageObjSetFillColor(box, 0, 0, 0, 255);
                    // Fill mode 1 with stroke off fills each box in opaque black (alpha 255) with
                    // no outline.
                    fpdf_edit.FPDFPathSetDrawMode(box, 1, 0);
                    fpdf_edit.FPDFPageInsertObject(page, box);
                }

                // Regenerating here puts the removals and boxes into the page content at once. The
                // page is also marked dirty for the context's next GenerateDirtyContent pass.
                fpdf_edit.FPDFPageGenerateContent(page);
                context.MarkDirty(pageIndex);
            }
        }, cancellationToken);
    }

    public Task ExtractPagesToFileAsync(string sourcePath, IReadOnlyList<int> pageNumbers, string destinationPath, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync(() =>
        {
            // Requested numbers are one-based, and duplicates collapse in the set.
            HashSet<int> keep = [.. pageNumbers];
            // This is a separate document loaded from sourcePath, so deleting and moving pages
            // here does not touch the session's own document or page cache.
            FpdfDocumentT doc = fpdfview.FPDF_LoadDocument(sourcePath, null);
            if (doc is null)
            {
                throw new InvalidOperationException("The document could not be opened for extraction.");
            }

            try
            {
                int total = fpdfview.FPDF_GetPageCount(doc);
                // Deletion runs from the last page down so that lower indices stay valid. For
                // example, with 4 pages and pageNumbers [3, 1, 3], indices 3 and 1 (pages 4 and 2)
                // are deleted, leaving pages 1 and 3.
                for (int p = total - 1; p >= 0; p--)
                {
                    if (!keep.Contains(p + 1))
                    {
                        fpdf_edit.FPDFPageDelete(doc, p);
                    }
                }

                // After deletion, the remaining pages appear in ascending page-number order. This
                // list mirrors the document's current order as pages are moved; each kept page is
                // placed once, at the position of its first mention.
                List<int> wanted = [.. pageNumbers.Where(p => p >= 1 && p <= total).Distinct()];
                List<int> order = [.. wanted.Order()];
                // In the same example, wanted is [3, 1] and order is [1, 3]. At target 0, page 3
                // sits at position 1, so it moves to 0 and order becomes [3, 1]. Page 1 is then
                // already at target 1, so the output reads page 3, then page 1.
                for (int target = 0; target < wanted.Count; target++)
                {
                    int page = wanted[target];
                    int current = order.IndexOf(page);
                    if (current == target)
                    {
                        continue;
                    }

                    // The binding takes the index by reference, so a copy is passed and current
                    // stays available for the list update.
                    int from = current;
                    fpdf_edit.FPDF_MovePages(doc, ref from, 1, target);
                    order.RemoveAt(current);
                    order.Insert(target, page);
                }

                SaveDocumentCopy(doc, destinationPath);
            }
            finally
            {
                fpdfview.FPDF_CloseDocument(doc);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The test is strict on all four sides, so an object that only touches a redaction edge is
    /// kept. For example, an object with right = 100 against a rectangle starting at X = 100 stays.
    /// </summary>
    private static bool Intersects(float left, float bottom, float right, float top, PdfRect r)
    {
        double rectLeft = r.X, rectBottom = r.Y, rectRight = r.X + r.Width, rectTop = r.Y + r.Height;
        return right > rectLeft && left < rectRight && top > rectBottom && bottom < rectTop;
    }

    private static void SaveDocumentCopy(FpdfDocumentT doc, string destinationPath)
    {
        // The temporary file sits in the destination's directory, so the final File.Move stays
        // within that directory. GetFullPath resolves a bare file name against the current
        // directory.
        string temp = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(destinationPath)) ?? ".",
            $".ixtaro-{Guid.NewGuid():N}.tmp");
        try
        {
            using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (FPDF_FILEWRITE_ writer = new() { Version = 1 })
            {
                // PDFium calls this for each block of output. Returning 1 continues the save. Any
                // exception from the copy or write returns 0 instead, which makes FPDF_SaveAsCopy
                // report failure.
                Delegates.Func_int___IntPtr___IntPtr_ulong block = (nint self, nint data, ulong size) =>
                {
                    int n = (int)size;
                    // The pooled array can be longer than n, so only the first n bytes are copied
                    // and written.
                    byte[] chunk = System.Buffers.ArrayPool<byte>.Shared.Rent(n);
                    try
                    {
                        System.Runtime.InteropServices.Marshal.Copy(data, chunk, 0, n);
                        stream.Write(chunk, 0, n);
                        return 1;
                    }
                    catch
                    {
                        return 0;
                    }
                    finally
                    {
                        System.Buffers.ArrayPool<byte>.Shared.Return(chunk);
                    }
                };
                writer.WriteBlock = block;

                // A full rewrite, so the deleted pages are not carried over in the original bytes.
                int saved = fpdf_save.FPDF_SaveAsCopy(doc, writer, PdfiumWriter.SaveNoIncremental);
                // Keeps the delegate reachable until the native save returns, so it is not
                // collected while PDFium can still call it.
                GC.KeepAlive(block);
                if (saved == 0)
                {
                    throw new IOException("PDFium failed to write the extracted pages.");
                }
            }

            // File.Move without an overwrite flag throws when the destination exists, so an
            // existing file is deleted first.
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            File.Move(temp, destinationPath);
        }
        finally
        {
            // This also runs after a failed save or move. A leftover temporary file is removed,
            // and an error while deleting it is swallowed so it does not replace the exception
            // already in flight.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch { }
            }
        }
    }

    public Task<string> ExtractTextInRegionAsync(int pageNumber, PdfRect region, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync(() =>
        {
            context.ThrowIfClosed();
            FpdfTextpageT textPage = fpdf_text.FPDFTextLoadPage(context.EnsurePage(pageNumber - 1));
            try
            {
                double l = region.X, r = region.X + region.Width;
                double bottom = region.Y, top = region.Y + region.Height;
                ushort unused = 0;
                // The first call passes a zero-length buffer and returns how many characters lie
                // in the region. PDFium takes the edges in left, top, right, bottom order, which
                // is why top comes before bottom.
                int count = fpdf_text.FPDFTextGetBoundedText(textPage, l, top, r, bottom, ref unused, 0);
                if (count <= 0)
                {
                    return string.Empty;
                }

                ushort[] buffer = new ushort[count + 1];
                // The second call fills a buffer one longer than the count. The returned length is
                // clamped to 0..count before decoding.
                int written = fpdf_text.FPDFTextGetBoundedText(textPage, l, top, r, bottom, ref buffer[0], count + 1);
                return PdfiumNative.DecodeUtf16(buffer, Math.Clamp(written, 0, count));
            }
            finally
            {
                fpdf_text.FPDFTextClosePage(textPage);
            }
        }, cancellationToken);
    }

    public Task<IReadOnlyList<PdfRect>> ExtractTextLineRectsInRegionAsync(int pageNumber, PdfRect region, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync<IReadOnlyList<PdfRect>>(() =>
        {
            context.ThrowIfClosed();
            FpdfTextpageT textPage = fpdf_text.FPDFTextLoadPage(context.EnsurePage(pageNumber - 1));
            try
            {
                double l = region.X, r = region.X + region.Width;
                double bottom = region.Y, top = region.Y + region.Height;
                int count = fpdf_text.FPDFTextCountChars(textPage);

                // Each accepted character essentially merges into an existing vertical band if they vertically overlap
                List<double[]> lines = [];
                for (int i = 0; i < count; i++)
                {
                    double cl = 0, cr = 0, cb = 0, ct = 0;
                    fpdf_text.FPDFTextGetCharBox(textPage, i, ref cl, ref cr, ref cb, ref ct);
                    if (cr <= cl || ct <= cb)
                    {
                        continue; // ignore non-rendered chars
                    }

                    // A character is kept when the centre of its box lies inside the region, edges
                    // included, even if part of the box sticks out.
                    double cx = (cl + cr) / 2.0;
                    double cy = (cb + ct) / 2.0;
                    if (cx < l || cx > r || cy < bottom || cy > top)
                    {
                        continue;
                    }

                    bool merged = false;
                    foreach (double[] line in lines)
                    {
                        // A character joins only the first band it strictly overlaps, and that
                        // band widens to include it. A character spanning y 100 to 110 joins a
                        // band spanning 105 to 115, which grows to 100 to 115. Bands are never
                        // merged with each other.
                        if (cb < line[3] && ct > line[2]) // Vertical overlap
                        {
                            line[0] = Math.Min(line[0], cl);
                            line[1] = Math.Max(line[1], cr);
                            line[2] = Math.Min(line[2], cb);
                            line[3] = Math.Max(line[3], ct);
                            merged = true;
                            break;
                        }
                    }
                    if (!merged)
                    {
                        // A band is stored as [left, right, bottom, top], in the same order as the
                        // char box outputs.
                        lines.Add([cl, cr, cb, ct]);
                    }
                }

                // Each band becomes a rectangle of left, bottom, width and height, listed in the
                // order the bands were first created.
                return [.. lines.Select(line => new PdfRect(line[0], line[2], line[1] - line[0], line[3] - line[2]))];
            }
            finally
            {
                fpdf_text.FPDFTextClosePage(textPage);
            }
        }, cancellationToken);
    }

    public Task<PdfPageText> GetPageTextAsync(int pageNumber, CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync(() =>
        {
            context.ThrowIfClosed();
            FpdfTextpageT textPage = fpdf_text.FPDFTextLoadPage(context.EnsurePage(pageNumber - 1));
            try
            {
                int length = fpdf_text.FPDFTextCountChars(textPage);
                if (length <= 0)
                {
                    return PdfPageText.Empty(pageNumber);
                }

                ushort[] buffer = new ushort[length + 1];
                int written = fpdf_text.FPDFTextGetText(textPage, 0, length, ref buffer[0]);
                // The terminating NUL is dropped here in the same way as in ExtractPageTextAsync.
                string flat = PdfiumNative.DecodeUtf16(buffer, Math.Max(0, written - 1));
                List<PdfCharBox> chars = new(length);
                for (int i = 0; i < length; i++)
                {
                    double left = 0, right = 0, bottom = 0, top = 0;
                    fpdf_text.FPDFTextGetCharBox(textPage, i, ref left, ref right, ref bottom, ref top);
                    // Character boxes share their indices with the decoded text, so an index past
                    // the end of the string gets '\0'.
                    char c = i < flat.Length ? flat[i] : '\0';
                    // Widths and heights are clamped to zero, so the rectangle never has a
                    // negative size even when right < left or top < bottom.
                    chars.Add(new PdfCharBox(i, c, new PdfRect(left, bottom, Math.Max(0, right - left), Math.Max(0, top - bottom))));
                }

                return new PdfPageText(pageNumber, flat, chars);
            }
            finally
            {
                fpdf_text.FPDFTextClosePage(textPage);
            }
        }, cancellationToken);
    }

    public Task<IReadOnlyList<PdfPageDescriptor>> ReadPagesAsync(CancellationToken cancellationToken = default)
    {
        return context.Scheduler.InvokeAsync<IReadOnlyList<PdfPageDescriptor>>(() =>
        {
            context.ThrowIfClosed();
            int count = fpdfview.FPDF_GetPageCount(context.Document);
            List<PdfPageDescriptor> result = new(count);
            for (int index = 0; index < count; index++)
            {
                // Every page is loaded into the cache here, so later calls on these pages reuse
                // the same handles.
                FpdfPageT page = context.EnsurePage(index);
                double width = fpdfview.FPDF_GetPageWidth(page);
                double height = fpdfview.FPDF_GetPageHeight(page);
                // Any value outside 1..3, including 0, maps to None.
                PageRotation rotation = fpdf_edit.FPDFPageGetRotation(page) switch
                {
                    1 => PageRotation.Rotate90,
                    2 => PageRotation.Rotate180,
                    3 => PageRotation.Rotate270,
                    _ => PageRotation.None
                };
                result.Add(new PdfPageDescriptor(index + 1, new PdfSize(width, height), rotation));
            }

            return result;
        }, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        // No cancellation token is passed. The annotation handles are released before the context
        // closes its pages and the document.
        return new ValueTask(context.Scheduler.InvokeAsync(() =>
        {
            (Annotations as PdfiumAnnotationStore)?.CloseHandlesOnWorker();
            context.Close();
        }, default));
    }
}
