using IxtaRo.Engine.Abstractions;
using IxtaRo.Engine.Qpdf;

namespace IxtaRo.Tools;

/// <summary>OCR with tesseract, one image a page; qpdf joins the one-page PDFs into one.</summary>
public sealed class TesseractOcrService(string tesseractCommand, string qpdfCommand, string language) : IOcrService
{
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => await ToolProcess.IsInstalledAsync(tesseractCommand, "--version", cancellationToken)
            && await ToolProcess.IsInstalledAsync(qpdfCommand, "--version", cancellationToken);

    public async Task<string> ExtractTextAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        var output = await ToolProcess.RunCheckedAsync(tesseractCommand, [imagePath, "stdout", "-l", language], cancellationToken);
        return output.StandardOutput.Trim();
    }

    public async Task MakeSearchablePdfAsync(IReadOnlyList<string> orderedImagePaths, string destinationPdf, CancellationToken cancellationToken = default)
    {
        if (orderedImagePaths.Count == 0)
        {
            throw new ArgumentException("Choose at least one image.", nameof(orderedImagePaths));
        }

        var work = Directory.CreateTempSubdirectory("ixtaro-ocr-");
        try
        {
            var pages = new List<string>();
            for (var i = 0; i < orderedImagePaths.Count; i++)
            {
                // tesseract adds ".pdf" to the output base name it is given.
                var outputBase = Path.Combine(work.FullName, $"page{i:D4}");
                await ToolProcess.RunCheckedAsync(tesseractCommand, [orderedImagePaths[i], outputBase, "-l", language, "pdf"], cancellationToken);
                pages.Add(outputBase + ".pdf");
            }

            await ToolProcess.RunCheckedAsync(qpdfCommand, ["--empty", "--pages", .. pages, "--", destinationPdf], cancellationToken, QpdfService.WarningsExitCode);
        }
        finally
        {
            work.Delete(recursive: true);
        }
    }
}
