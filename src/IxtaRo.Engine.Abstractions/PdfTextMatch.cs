using IxtaRo.Domain.Documents;

namespace IxtaRo.Engine.Abstractions;

/// <summary>
/// One occurrence of a search term. <paramref name="Bounds"/> is in PDF user-space points
/// with a bottom-left origin — the same space the outline and link rectangles use — so the
/// viewer maps it onto a page bitmap by dividing by the page bounds, exactly as it already
/// does for links.
/// </summary>
public sealed record PdfTextMatch(int PageNumber, PdfRect Bounds);
