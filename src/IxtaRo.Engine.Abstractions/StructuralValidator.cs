namespace IxtaRo.Engine.Abstractions;

/// <summary>
/// A deep structural integrity check of the document file. It reports corruption the
/// engine's own reader cannot even see — notably a damaged cross-reference table, which
/// kills every viewer but which the engine quietly reconstructs around. Implementations
/// report through <see cref="PdfValidationIssue"/> so the result feeds straight into the
/// existing validation report.
/// </summary>
public interface IStructuralValidator
{
    /// <summary>
    /// IsStructurallyValid is false both when corruption was found and when the tool never ran, so
    /// read ToolAvailable first to tell them apart. Omitting the token means the check cannot be
    /// cancelled.
    /// </summary>
    Task<PdfStructureCheckResult> CheckAsync(
        string path,
        string? password = null,
        CancellationToken cancellationToken = default);
}

/// <param name="ToolAvailable">
/// False when the checking tool could not run at all (not on PATH, no sandbox). A host
/// can fail open: skip the check rather than reject a document it never actually examined.
/// </param>
/// <param name="IsStructurallyValid">True only when the tool ran and found no corruption.</param>
/// <param name="Issues">Warnings and errors tagged <see cref="PdfValidationAreas.Structure"/>.</param>
public sealed record PdfStructureCheckResult(
    bool ToolAvailable,
    bool IsStructurallyValid,
    IReadOnlyList<PdfValidationIssue> Issues,
    string RawOutput);
