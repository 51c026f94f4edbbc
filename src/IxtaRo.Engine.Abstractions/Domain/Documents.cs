namespace IxtaRo.Domain.Documents;

/// <summary>A rectangle in PDF user space: origin at the bottom left, in points.</summary>
public readonly record struct PdfRect(double X, double Y, double Width, double Height);

public readonly record struct PdfPoint(double X, double Y);

public readonly record struct PdfSize(double Width, double Height)
{
    public static PdfSize A4PortraitPoints { get; } = new(595, 842);
}

public enum PageRotation
{
    None,
    Rotate90,
    Rotate180,
    Rotate270,
}

public sealed record PdfPageDescriptor(int PageNumber, PdfSize Size, PageRotation Rotation = PageRotation.None);

public readonly record struct PdfDocumentId(Guid Value)
{
    public static PdfDocumentId New() => new(Guid.NewGuid());
}

public sealed record PdfDocumentMetadata(
    PdfDocumentId Id,
    string Title,
    string FilePath,
    int PageCount,
    bool IsPasswordProtected,
    bool IsAcroForm,
    bool HasSignatures);

public sealed record PdfCharBox(int Index, char Char, PdfRect Bounds);

public sealed record PdfPageText(int PageNumber, string Text, IReadOnlyList<PdfCharBox> Chars)
{
    public static PdfPageText Empty(int pageNumber) => new(pageNumber, string.Empty, []);
}

public sealed record PdfRedactionArea(int PageNumber, PdfRect Bounds);
