/*
 * Keeps one open PDFium document and caches its page handles by zero-based index, so repeated
 * operations on a page reuse one handle. Pages marked dirty get their content regenerated in one
 * pass. InvalidatePages drops every cached handle once page indices may have shifted. Close
 * releases the pages before the document, and after that page loads throw.
 */
using PDFiumCore;

namespace IxtaRo.Engine.Pdfium;

internal sealed class PdfiumDocumentContext
{
    private readonly Dictionary<int, FpdfPageT> loadedPages = [];
    private readonly HashSet<int> dirtyPages = [];

    private bool closed;

    public PdfiumDocumentContext(PdfiumScheduler scheduler, FpdfDocumentT document)
    {
        Scheduler = scheduler;
        Document = document;
    }

    public PdfiumScheduler Scheduler { get; }

    public FpdfDocumentT Document { get; }

    public void ThrowIfClosed() => ObjectDisposedException.ThrowIf(closed, this);

    public FpdfPageT EnsurePage(int pageIndex)
    {
        ObjectDisposedException.ThrowIf(closed, this);
        // A page is loaded only on first request. A failed load reports the one-based number, so
        // index 4 is reported as page 5.
        if (!loadedPages.TryGetValue(pageIndex, out FpdfPageT page))
        {
            page = fpdfview.FPDF_LoadPage(Document, pageIndex);
            if (page is null)
            {
                throw new InvalidOperationException($"PDFium could not load page {pageIndex + 1}.");
            }

            loadedPages[pageIndex] = page;
        }

        return page;
    }

    public void MarkDirty(int pageIndex) => dirtyPages.Add(pageIndex);

    public void GenerateDirtyContent()
    {
        foreach (int pageIndex in dirtyPages)
        {
            if (loadedPages.TryGetValue(pageIndex, out FpdfPageT page))
            {
                // Dirty indices whose page is no longer cached are skipped, but they are still
                // cleared below.
                fpdf_edit.FPDFPageGenerateContent(page);
            }
        }

        dirtyPages.Clear();
    }

    public void InvalidatePages()
    {
        foreach (FpdfPageT page in loadedPages.Values)
        {
            fpdfview.FPDF_ClosePage(page);
        }

        loadedPages.Clear();
        dirtyPages.Clear();
    }

    public void Close()
    {
        // Repeated calls return here, so the document is closed at most once.
        if (closed)
        {
            return;
        }

        foreach (FpdfPageT page in loadedPages.Values)
        {
            fpdfview.FPDF_ClosePage(page);
        }

        loadedPages.Clear();
        fpdfview.FPDF_CloseDocument(Document);
        closed = true;
    }
}
