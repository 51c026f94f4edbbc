/*
 * Immutable records that carry requests to a PDF engine and results back from it: opening a file,
 * rendering a page, validation issues and signature checks.
 */
using IxtaRo.Domain.Documents;
using IxtaRo.Domain.Signatures;

namespace IxtaRo.Engine.Abstractions;

public sealed record PdfOpenRequest(string FilePath, string? Password = null);

public sealed record PdfRenderRequest(int PageNumber, double Zoom, PageRotation Rotation, double Dpi);

/// <summary>
/// The result repeats the Dpi next to the pixel buffer and its dimensions.
/// </summary>
public sealed record PdfRenderResult(int Width, int Height, double Dpi, byte[] BgraPixels);

public sealed record PdfValidationIssue(string Code, string Message, PdfValidationSeverity Severity);

public sealed record PdfSignatureValidation(string FieldName, SignatureValidationStatus Status, string Summary);
