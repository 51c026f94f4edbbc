/*
 * Contract for a document's current annotation list: replace it wholesale, flatten it, and read
 * form field values as annotation objects.
 */
using IxtaRo.Domain.Annotations;

namespace IxtaRo.Engine.Abstractions;

public interface IPdfAnnotationStore
{
    IReadOnlyList<PdfAnnotation> Current { get; }

    void Replace(IReadOnlyList<PdfAnnotation> annotations);

    Task FlattenAsync(CancellationToken cancellationToken = default);

    /// <summary>Reads AcroForm widget/field values as annotation model objects.</summary>
    Task<IReadOnlyList<PdfAnnotation>> ReadFieldsAsync(CancellationToken cancellationToken = default);
}
