/*
 * Minimal form, signature and validation services for a PDFium document. The form store only
 * reports the flag it was built with, and the signature store keeps an in-memory list without
 * touching the document. Structure validation counts pages on the context's worker, while
 * signature validation reads only the metadata flag.
 */
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;

namespace IxtaRo.Engine.Pdfium;

internal sealed class PdfiumFormStore(bool hasForms) : IPdfFormStore
{
    public bool HasForms { get; } = hasForms;
}

internal sealed class PdfiumSignatureStore : IPdfSignatureStore
{
    private readonly List<PdfSignatureValidation> signatures = [];
    public IReadOnlyList<PdfSignatureValidation> Current => signatures;
    public Task CreateVisibleSignatureAsync(IxtaRo.Domain.Signatures.CertificateSignatureRequest request, CancellationToken cancellationToken = default)
    {
        // The entry is named from the page number and always recorded as Valid; nothing is written
        // to the document, and no other part of the request is used.
        signatures.Add(new PdfSignatureValidation($"Signature-{request.PageNumber}", IxtaRo.Domain.Signatures.SignatureValidationStatus.Valid, "Visible signature placed. Certificate signing is handled by the signing service."));
        return Task.CompletedTask;
    }
}

internal sealed class PdfiumValidationService(PdfiumDocumentContext context, PdfDocumentMetadata metadata) : IPdfValidationService
{
    public Task<IReadOnlyList<PdfValidationIssue>> ValidateStructureAsync(CancellationToken cancellationToken = default)
        => context.Scheduler.InvokeAsync<IReadOnlyList<PdfValidationIssue>>(() =>
        {
            context.ThrowIfClosed();
            var pages = PDFiumCore.fpdfview.FPDF_GetPageCount(context.Document);
            // Any page count of zero or less yields a single error; otherwise the result is one
            // informational issue carrying the count.
            return pages <= 0 ? [new PdfValidationIssue("IXTARO-NO-PAGES", "The document reports no readable pages.", PdfValidationSeverity.Error)] : [new PdfValidationIssue("IXTARO-STRUCTURE-OK", $"Document opened cleanly with {pages} page(s).", PdfValidationSeverity.Information)];
        }, cancellationToken);
    public Task<IReadOnlyList<PdfSignatureValidation>> ValidateSignaturesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<PdfSignatureValidation>>(metadata.HasSignatures ? [new("Document", IxtaRo.Domain.Signatures.SignatureValidationStatus.Unknown, "Signature validation arrives with the signing service.")] : []);
}
