/*
 * Holds an immutable snapshot of the workspace (open document, its pages, selected tool, engine
 * and licence), with a factory for the state before any document is opened.
 */
using IxtaRo.Domain.Documents;
using IxtaRo.Domain.Editing;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Licensing;

namespace IxtaRo.Application.Workspace;

public sealed record IxtaRoWorkspaceState(
    PdfDocumentMetadata? ActiveDocument,
    IReadOnlyList<PdfPageDescriptor> Pages,
    PdfTool ActiveTool,
    PdfEngineDescriptor Engine,
    LicenceState Licence,
    bool IsDocumentOpen)
{
    /// <summary>
    /// Starts with no document, an empty page list, AddText selected and IsDocumentOpen false,
    /// carrying the given engine and licence through unchanged.
    /// </summary>
    public static IxtaRoWorkspaceState Empty(PdfEngineDescriptor engine, LicenceState licence)
    {
        return new IxtaRoWorkspaceState(null, Array.Empty<PdfPageDescriptor>(), PdfTool.AddText, engine, licence, false);
    }
}
