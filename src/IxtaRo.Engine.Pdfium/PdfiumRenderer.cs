/*
 * Renders one PDF page into a tightly packed BGRA pixel array by running PDFium calls on the
 * context's scheduler worker. The request's page number, zoom, DPI and rotation set the bitmap
 * size. PDFium draws into a white-filled native bitmap, and the pixels are copied out before the
 * bitmap is destroyed.
 */
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using PDFiumCore;
using static PDFiumCore.fpdfview;

namespace IxtaRo.Engine.Pdfium;

internal sealed class PdfiumRenderer(PdfiumDocumentContext context) : IPdfRenderer {
    public Task<PdfRenderResult> RenderPageAsync(PdfRenderRequest request, CancellationToken cancellationToken = default)
        => context.Scheduler.InvokeAsync(() => RenderOnWorker(request), cancellationToken);

    private PdfRenderResult RenderOnWorker(PdfRenderRequest request) {
        // PageNumber counts from 1, while PDFium's page index counts from 0.
        int index = request.PageNumber - 1;
        FpdfPageT page = context.EnsurePage(index);
        // PDF sizes are in points of 1/72 inch, so zoom 1.5 at 144 DPI gives a scale of 3, and a
        // 612-point-wide page becomes 1836 pixels wide.
        double scale = request.Zoom * (request.Dpi / 72d);
        if (scale <= 0) scale = 1;
        // Math.Max keeps each side at least one pixel when a tiny page or scale would round down
        // to zero.
        int width = Math.Max(1, (int)Math.Round(FPDF_GetPageWidth(page) * scale));
        int height = Math.Max(1, (int)Math.Round(FPDF_GetPageHeight(page) * scale));
        // A quarter turn swaps the bitmap's sides, so the page keeps its proportions.
        if (request.Rotation is PageRotation.Rotate90 or PageRotation.Rotate270) (width, height) = (height, width);
        // The final argument 1 requests an alpha channel, giving 4 bytes per pixel in BGRA order.
        FpdfBitmapT bitmap = FPDFBitmapCreate(width, height, 1);
        try {
            // The page is pre-filled with opaque white so that areas left transparent by the page
            // come out white.
            FPDFBitmapFillRect(bitmap, 0, 0, width, height, 0xFFFFFFFFu);
            FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, RotationToFlag(request.Rotation), PdfiumNative.RenderAnnotations);
            nint buffer = FPDFBitmapGetBuffer(bitmap);
            int stride = FPDFBitmapGetStride(bitmap);
            // The buffer belongs to the native bitmap and is freed in the finally block, so the
            // pixels must be copied out before returning.
            byte[] pixels = CopyTightBgra(buffer, stride, width, height);
            return new PdfRenderResult(width, height, request.Dpi, pixels);
        }
        finally {
            FPDFBitmapDestroy(bitmap);
        }
    }

    /// <summary>
    /// Rows in the native buffer can be padded beyond width * 4. For example, with width 3 and
    /// stride 16, each 12-byte row is copied and the 4 padding bytes are skipped.
    /// </summary>
    private static byte[] CopyTightBgra(nint buffer, int stride, int width, int height) {
        int rowBytes = width * 4;
        byte[] pixels = new byte[rowBytes * height];
        if (stride == rowBytes) {
            System.Runtime.InteropServices.Marshal.Copy(buffer, pixels, 0, pixels.Length);
        }
        else {
            for (int y = 0; y < height; y++) {
                System.Runtime.InteropServices.Marshal.Copy(nint.Add(buffer, y * stride), pixels, y * rowBytes, rowBytes);
            }
        }
        return pixels;
    }

    /// <summary>
    /// Gives PDFium's rotate argument as the number of clockwise quarter turns.
    /// </summary>
    private static int RotationToFlag(PageRotation rotation) => rotation switch {
        PageRotation.Rotate90 => 1,
        PageRotation.Rotate180 => 2,
        PageRotation.Rotate270 => 3,
        _ => 0
    };
}
