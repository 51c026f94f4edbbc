using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;

namespace IxtaRo.Tools;

/// <summary>Prints through the Windows printers, each page rendered by the open session.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPrintService : IPrintService
{
    private const double PrintDpi = 300;

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(PrinterSettings.InstalledPrinters.Count > 0);

    public Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken cancellationToken = default)
    {
        var defaultName = new PrinterSettings().PrinterName;
        IReadOnlyList<PrinterInfo> printers = PrinterSettings.InstalledPrinters.Cast<string>()
            .Select(name => new PrinterInfo(name, name == defaultName, string.Empty))
            .ToList();
        return Task.FromResult(printers);
    }

    public Task PrintAsync(string pdfPath, IPdfDocumentSession session, PrintOptions options, CancellationToken cancellationToken = default)
    {
        var pages = PageNumbers(options.PageRange, session.Pages.Count);
        return Task.Run(() =>
        {
            using var document = new PrintDocument { DocumentName = Path.GetFileName(pdfPath) };
            document.PrinterSettings.PrinterName = options.PrinterName;
            document.PrinterSettings.Copies = (short)options.Copies;
            document.PrinterSettings.Collate = options.Collate;
            document.DefaultPageSettings.Landscape = options.Orientation == PrintOrientation.Landscape;
            var paper = document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.PaperName.StartsWith(options.PaperSize, StringComparison.OrdinalIgnoreCase));
            if (paper is not null)
            {
                document.DefaultPageSettings.PaperSize = paper;
            }

            var next = 0;
            document.PrintPage += (_, e) =>
            {
                var render = session.Renderer.RenderPageAsync(new PdfRenderRequest(pages[next], 1, PageRotation.None, PrintDpi), cancellationToken).GetAwaiter().GetResult();
                using var bitmap = new Bitmap(render.Width, render.Height, PixelFormat.Format32bppArgb);
                var data = bitmap.LockBits(new Rectangle(0, 0, render.Width, render.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (var row = 0; row < render.Height; row++)
                {
                    Marshal.Copy(render.BgraPixels, row * render.Width * 4, data.Scan0 + row * data.Stride, render.Width * 4);
                }
                bitmap.UnlockBits(data);
                // The page keeps its proportions inside the margins.
                var margins = e.MarginBounds;
                var scale = Math.Min((double)margins.Width / render.Width, (double)margins.Height / render.Height);
                e.Graphics!.DrawImage(bitmap, margins.X, margins.Y, (float)(render.Width * scale), (float)(render.Height * scale));
                next++;
                e.HasMorePages = next < pages.Count;
            };
            document.Print();
        }, cancellationToken);
    }

    /// <summary>"1-3, 5" gives 1, 2, 3, 5; an empty range gives every page.</summary>
    private static List<int> PageNumbers(string? range, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(range))
        {
            return Enumerable.Range(1, pageCount).ToList();
        }

        var pages = new List<int>();
        foreach (var part in range.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bounds = part.Split('-', StringSplitOptions.TrimEntries);
            // A range that is not numbers fails the print, as lp does.
            if (!int.TryParse(bounds[0], out var first) || !int.TryParse(bounds.Length > 1 ? bounds[1] : bounds[0], out var last))
            {
                throw new PdfEngineException($"\"{range}\" is not a page range.");
            }
            pages.AddRange(Enumerable.Range(first, Math.Max(0, last - first + 1)).Where(p => p >= 1 && p <= pageCount));
        }
        return pages;
    }
}
