/*
 * Contract that searches document text for a query, returning matches asynchronously.
 */
namespace IxtaRo.Engine.Abstractions;

public interface IPdfTextSearch
{
    Task<IReadOnlyList<PdfTextMatch>> SearchAsync(string query, CancellationToken cancellationToken = default);
}
