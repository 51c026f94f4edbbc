using Avalonia.Media;
using Avalonia.Media.Immutable;
using IxtaRo.Domain.Annotations;

namespace IxtaRo.App.ViewModels;

/// <summary>
/// One entry in the sidebar's comment list: an annotation paired with its live
/// page-strip item.
/// </summary>
public sealed class MarkupRow
{
    /// <summary>
    /// Keeps references rather than copies; every row property reads through to these objects on
    /// each access.
    /// </summary>
    public MarkupRow(PageViewModel page, PdfAnnotation annotation)
    {
        Page = page;
        Annotation = annotation;
    }

    public PageViewModel Page { get; }
    public PdfAnnotation Annotation { get; }

    public PdfAnnotationId Id => Annotation.Id;
    /// <summary>
    /// Read from the live page item on every access, so the row shows the current number after
    /// pages are reordered or removed.
    /// </summary>
    public int PageNumber => Page.PageNumber;
    public PdfAnnotationKind Kind => Annotation.Kind;
    /// <summary>
    /// Any status other than Resolved shows as Open.
    /// </summary>
    public PdfAnnotationStatus Status => Annotation.Status;

    /// <summary>The swatch color, mirrored from the annotation.</summary>
    public uint ColorArgb => Annotation.ColorArgb;

    /// <summary>
    /// Swatch brush built from the annotation color with full opacity and no transform.
    /// </summary>
    public IBrush ColorBrush =>
        new ImmutableSolidColorBrush(Color.FromUInt32(ColorArgb), 1.0, null);

    /// <summary>Status label for the row's status chip.</summary>
    public string StatusLabel => Status == PdfAnnotationStatus.Resolved ? "Resolved" : "Open";

    /// <summary>True when the annotation is resolved.</summary>
    public bool IsResolved => Status == PdfAnnotationStatus.Resolved;

    public DateTimeOffset CreatedAt => Annotation.CreatedAt;

    /// <summary>
    /// Type name for the annotation's kind.
    /// </summary>
    public string TypeLabel => LabelFor(Kind);

    /// <summary>
    /// The comment body, falling back to the type name when the annotation
    /// has no label of its own.
    /// </summary>
    public string Text =>
        !string.IsNullOrWhiteSpace(Annotation.Label) ? Annotation.Label! : TypeLabel;

    /// <summary>
    /// Delegates to the shared type-name table, so the row's type label and the Text fallback use
    /// the same wording as the rest of the app.
    /// </summary>
    public static string LabelFor(PdfAnnotationKind kind) => IxtaRo.Application.Markups.MarkupTypeNames.LabelFor(kind);
}
