using IxtaRo.Domain.Editing;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Licensing;

namespace IxtaRo.Application.Workspace;

/// <summary>
/// The open document's session, the active tool and the licence, published as one immutable state.
/// </summary>
public sealed class IxtaRoWorkspace
{
    public IxtaRoWorkspace(IPdfEngine engine, LicenceState licence)
    {
        Engine = engine;
        State = IxtaRoWorkspaceState.Empty(engine.Descriptor, licence);
    }

    public IPdfEngine Engine { get; }

    public IxtaRoWorkspaceState State { get; private set; }

    public IPdfDocumentSession? Session { get; private set; }

    public LicenceState Licence => State.Licence;

    /// <summary>Replaces the open document; a failed open leaves the current one open.</summary>
    public async Task<IPdfDocumentSession> OpenAsync(string filePath, string? password = null, CancellationToken cancellationToken = default)
    {
        var session = await Engine.OpenAsync(new PdfOpenRequest(filePath, password), cancellationToken);
        await CloseAsync();
        Session = session;
        State = State with { ActiveDocument = session.Metadata, Pages = session.Pages, IsDocumentOpen = true };
        return session;
    }

    /// <summary>Rereads the page list after edits that change pages.</summary>
    public async Task RefreshPagesAsync(CancellationToken cancellationToken = default)
    {
        if (Session is not null)
        {
            State = State with { Pages = await Session.ReadPagesAsync(cancellationToken) };
        }
    }

    public async Task CloseAsync()
    {
        var session = Session;
        Session = null;
        State = State with { ActiveDocument = null, Pages = [], IsDocumentOpen = false };
        if (session is not null)
        {
            await session.DisposeAsync();
        }
    }

    public void SelectTool(PdfTool tool) => State = State with { ActiveTool = tool };

    public void UpdateLicence(LicenceState licence) => State = State with { Licence = licence };
}
