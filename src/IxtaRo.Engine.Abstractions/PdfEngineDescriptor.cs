/*
 * Identifies a PDF engine by name, vendor and version, and records as flags which operations it
 * supports.
 */
namespace IxtaRo.Engine.Abstractions;

public sealed record PdfEngineDescriptor(
    string Name,
    string Vendor,
    string Version,
    PdfEngineCapabilities Capabilities);

/// <summary>
/// Being a positional record, its constructor takes the nine flags in exactly this declared order.
/// </summary>
public sealed record PdfEngineCapabilities(
    bool CanRender,
    bool CanReadStructure,
    bool CanWriteIncrementally,
    bool CanRewriteFullDocument,
    bool CanEditContentStreams,
    bool CanCreateAnnotations,
    bool CanCreateForms,
    bool CanValidateSignatures,
    bool CanCreateCertificateSignatures);
