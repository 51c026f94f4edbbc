using IxtaRo.Domain.Documents;

namespace IxtaRo.Domain.Annotations;

public readonly record struct PdfAnnotationId(Guid Value)
{
    public static PdfAnnotationId New() => new(Guid.NewGuid());
}

public enum PdfAnnotationKind
{
    FormField,
    SignatureField,
    Text,
    OutlinedText,
    Highlight,
    Ink,
    Shape,
    Stamp,
    Comment,
    Redaction,
    Image,
}

public enum PdfAnnotationStatus
{
    Open,
    Resolved,
}

/// <summary>Pixels of an image stamp: tightly packed BGRA rows.</summary>
public sealed record PdfImagePayload(byte[] Bgra, int PixelWidth, int PixelHeight);

public sealed record PdfAnnotation(
    PdfAnnotationId Id,
    PdfAnnotationKind Kind,
    int PageNumber,
    PdfRect Bounds,
    string? Label,
    DateTimeOffset CreatedAt)
{
    public uint ColorArgb { get; init; } = 0xFF000000u;

    public PdfAnnotationStatus Status { get; init; }

    public IReadOnlyList<PdfPoint>? InkPoints { get; init; }

    public double FontSize { get; init; }

    public PdfImagePayload? Image { get; init; }
}
