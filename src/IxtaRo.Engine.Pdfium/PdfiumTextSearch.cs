/*
 * Finds every occurrence of a query across all pages of an open PDFium document and returns one
 * match per highlight rectangle. The work runs on the context's scheduler, page by page: each
 * page's text layer is loaded and searched with PDFium's find API, and each hit's rectangles
 * become page-numbered boxes. Native text-page and search handles are released in finally blocks
 * for each page.
 */
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using PDFiumCore;

namespace IxtaRo.Engine.Pdfium;

internal sealed class PdfiumTextSearch : IPdfTextSearch
{
    private readonly PdfiumDocumentContext context;

    public PdfiumTextSearch(PdfiumDocumentContext context)
    {
        this.context = context;
    }

    public Task<IReadOnlyList<PdfTextMatch>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        // A null or empty query returns an empty list at once, without using the scheduler or the
        // document.
        if (string.IsNullOrEmpty(query))
        {
            return Task.FromResult<IReadOnlyList<PdfTextMatch>>(Array.Empty<PdfTextMatch>());
        }

        // PDFium calls run on the scheduler's worker; the token goes only to the scheduling call,
        // and the page loop never checks it.
        return context.Scheduler.InvokeAsync<IReadOnlyList<PdfTextMatch>>(() => SearchOnWorker(query), cancellationToken);
    }

    private IReadOnlyList<PdfTextMatch> SearchOnWorker(string query)
    {
        context.ThrowIfClosed();
        List<PdfTextMatch> matches = new();
        // The extra last slot stays zero, giving the NUL-terminated UTF-16 string PDFium expects.
        ushort[] needle = new ushort[query.Length + 1];
        for (int i = 0; i < query.Length; i++)
        {
            needle[i] = query[i];
        }

        int total = fpdfview.FPDF_GetPageCount(context.Document);
        for (int page = 0; page < total; page++)
        {
            FpdfTextpageT textPage = fpdf_text.FPDFTextLoadPage(context.EnsurePage(page));
            try
            {
                FpdfSchhandleT search = fpdf_text.FPDFTextFindStart(textPage, ref needle[0], 0, 0);
                try
                {
                    while (fpdf_text.FPDFTextFindNext(search) != 0)
                    {
                        int index = fpdf_text.FPDFTextGetSchResultIndex(search);
                        int count = fpdf_text.FPDFTextGetSchCount(search);
                        // A hit that wraps across lines yields several rectangles; this call
                        // computes them, and FPDFTextGetRect then reads each by index.
                        int rects = fpdf_text.FPDFTextCountRects(textPage, index, count);
                        for (int i = 0; i < rects; i++)
                        {
                            double left = 0;
                            double top = 0;
                            double right = 0;
                            double bottom = 0;
                            fpdf_text.FPDFTextGetRect(textPage, i, ref left, ref top, ref right, ref bottom);
                            // Page numbers become 1-based, and the edges become left, bottom,
                            // width and height; for example, left 10, top 50, right 40, bottom 30
                            // gives (10, 30, 30, 20).
                            matches.Add(new PdfTextMatch(page + 1, new PdfRect(left, bottom, right - left, top - bottom)));
                        }
                    }
                }
                finally
                {
                    fpdf_text.FPDFTextFindClose(search);
                }
            }
            finally
            {
                fpdf_text.FPDFTextClosePage(textPage);
            }
        }

        return matches;
    }
}
