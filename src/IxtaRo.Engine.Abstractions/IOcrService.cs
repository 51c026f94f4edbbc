namespace IxtaRo.Engine.Abstractions;

/// <summary>
/// Recognises text in images and can produce searchable PDFs from them.
/// </summary>
public interface IOcrService
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs OCR on a single image file and returns the recognised text.
    /// </summary>
    Task<string> ExtractTextAsync(string imagePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs OCR on each image file in <paramref name="orderedImagePaths"/> and assembles the
    /// results into a single PDF.
    /// </summary>
    Task MakeSearchablePdfAsync(IReadOnlyList<string> orderedImagePaths, string destinationPdf, CancellationToken cancellationToken = default);
}
