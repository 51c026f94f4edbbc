/*
 * Contract for one open PDF document. It exposes metadata and page descriptors, and groups the
 * rendering, writing, annotation, form, signature, validation and search services as properties.
 * It also adds page edits, redaction, page extraction and text queries addressed by page number.
 * It extends IAsyncDisposable, so a holder should release it with await using or DisposeAsync.
 */
using IxtaRo.Domain.Documents;

namespace IxtaRo.Engine.Abstractions;

public interface IPdfDocumentSession : IAsyncDisposable
{
    PdfDocumentMetadata Metadata { get; }

    IReadOnlyList<PdfPageDescriptor> Pages { get; }

    IPdfRenderer Renderer { get; }

    IPdfWriter Writer { get; }

    IPdfAnnotationStore Annotations { get; }

    IPdfFormStore Forms { get; }

    IPdfSignatureStore Signatures { get; }

    IPdfValidationService Validation { get; }

    IPdfTextSearch Search { get; }

    Task RotatePageAsync(int pageNumber, CancellationToken cancellationToken = default);

    Task DeletePageAsync(int pageNumber, CancellationToken cancellationToken = default);

    Task MovePageAsync(int fromPageNumber, int toPageNumber, CancellationToken cancellationToken = default);

    Task<int> ImportPagesAsync(string sourcePath, int atPageNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a whole batch of redaction areas in a single call.
    /// </summary>
    Task ApplyRedactionsAsync(IReadOnlyList<PdfRedactionArea> areas, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an explicit source path alongside the page numbers and the destination, so the caller
    /// names the file that is read.
    /// </summary>
    Task ExtractPagesToFileAsync(
        string sourcePath,
        IReadOnlyList<int> pageNumbers,
        string destinationPath,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PdfPageDescriptor>> ReadPagesAsync(CancellationToken cancellationToken = default);

    Task<string> ExtractTextInRegionAsync(int pageNumber, PdfRect region, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one rectangle per text line inside <paramref name="region"/>.
    /// </summary>
    Task<IReadOnlyList<PdfRect>> ExtractTextLineRectsInRegionAsync(int pageNumber, PdfRect region, CancellationToken cancellationToken = default);

    Task<PdfPageText> GetPageTextAsync(int pageNumber, CancellationToken cancellationToken = default);
}
