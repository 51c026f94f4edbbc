using IxtaRo.Domain.Annotations;

namespace IxtaRo.Application.Markups;

/// <summary>The type names that the markups list shows for each annotation kind.</summary>
public static class MarkupTypeNames
{
    public static string LabelFor(PdfAnnotationKind kind) => kind switch
    {
        PdfAnnotationKind.FormField => "Field",
        PdfAnnotationKind.SignatureField => "Signature field",
        PdfAnnotationKind.Text => "Text",
        PdfAnnotationKind.OutlinedText => "Outlined text",
        PdfAnnotationKind.Highlight => "Highlight",
        PdfAnnotationKind.Ink => "Ink",
        PdfAnnotationKind.Shape => "Shape",
        PdfAnnotationKind.Stamp => "Mark",
        PdfAnnotationKind.Comment => "Comment",
        PdfAnnotationKind.Redaction => "Redaction",
        PdfAnnotationKind.Image => "Image",
        _ => kind.ToString(),
    };
}
