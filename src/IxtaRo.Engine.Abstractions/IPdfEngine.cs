/*
 * Contract for a PDF engine: a descriptor plus an asynchronous open that yields a document
 * session.
 */
namespace IxtaRo.Engine.Abstractions;

public interface IPdfEngine
{
    PdfEngineDescriptor Descriptor { get; }

    Task<IPdfDocumentSession> OpenAsync(PdfOpenRequest request, CancellationToken cancellationToken = default);
}
