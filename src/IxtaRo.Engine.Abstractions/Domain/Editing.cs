namespace IxtaRo.Domain.Editing;

public enum PdfTool
{
    AddText,
    Select,
    Pan,
    Ink,
    Shape,
    HighlightText,
    HighlightBox,
    Comment,
    DrawSignature,
    TypeSignature,
    Tick,
    Cross,
    Dot,
    Line,
    FillableField,
    ImageStamp,
    Redact,
}
