using IxtaRo.Engine.Abstractions;

namespace IxtaRo.Engine.Milalor;

/// <summary>
/// The designer's engine: it describes itself so that design-time views have a workspace, and opens no
/// document.
/// </summary>
public sealed class MilalorPlanningPdfEngine : IPdfEngine
{
    public PdfEngineDescriptor Descriptor { get; } = new(
        Name: "Milalor Planning Engine",
        Vendor: "Milalor Development Pty Ltd",
        Version: "1.0",
        Capabilities: new PdfEngineCapabilities(false, false, false, false, false, false, false, false, false));

    public Task<IPdfDocumentSession> OpenAsync(PdfOpenRequest request, CancellationToken cancellationToken = default)
        => throw new PdfEngineException("The planning engine opens no documents.");
}
