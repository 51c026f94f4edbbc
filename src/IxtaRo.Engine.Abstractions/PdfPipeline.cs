/*
 * Declares the per-session contracts for rendering pages, saving, signatures and validation, the
 * severity scale for validation issues, and a file-based structure tool. Unlike the session
 * services, the structure tool works on file paths and has its own availability check.
 */
using IxtaRo.Domain.Signatures;

namespace IxtaRo.Engine.Abstractions;

public interface IPdfRenderer
{
    Task<PdfRenderResult> RenderPageAsync(PdfRenderRequest request, CancellationToken cancellationToken = default);
}

public interface IPdfWriter
{
    Task SaveIncrementalAsync(string destinationPath, CancellationToken cancellationToken = default);

    Task SaveFullRewriteAsync(string destinationPath, CancellationToken cancellationToken = default);
}

public interface IPdfSignatureStore
{
    IReadOnlyList<PdfSignatureValidation> Current { get; }

    Task CreateVisibleSignatureAsync(CertificateSignatureRequest request, CancellationToken cancellationToken = default);
}

public interface IPdfValidationService
{
    Task<IReadOnlyList<PdfValidationIssue>> ValidateStructureAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PdfSignatureValidation>> ValidateSignaturesAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Ordered from least to most severe. As an enum without explicit values, Information is 0, Warning
/// is 1 and Error is 2.
/// </summary>
public enum PdfValidationSeverity
{
    Information,
    Warning,
    Error
}

public interface IPdfStructureTool
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    Task<PdfStructureCheckResult> CheckAsync(string filePath, CancellationToken cancellationToken = default);

    Task SaveLinearisedAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default);
}
