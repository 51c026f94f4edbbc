/*
 * Contract for printing: probe availability, list printers, and print a PDF given both its file
 * path and an open session.
 */
namespace IxtaRo.Engine.Abstractions;

public interface IPrintService
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken cancellationToken = default);

    Task PrintAsync(
        string pdfPath,
        IPdfDocumentSession session,
        PrintOptions options,
        CancellationToken cancellationToken = default);
}
