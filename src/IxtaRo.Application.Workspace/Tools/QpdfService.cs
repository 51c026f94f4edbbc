using IxtaRo.Engine.Abstractions;
using IxtaRo.Tools;

namespace IxtaRo.Engine.Qpdf;

/// <summary>qpdf's structure check (<c>qpdf --check</c>) and linearised copies (<c>qpdf --linearize</c>).</summary>
public sealed class QpdfService(string qpdfCommand) : IPdfStructureTool
{
    // qpdf exits 0 when all is well, 3 when it only warned, 2 on errors.
    internal const int WarningsExitCode = 3;

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => ToolProcess.IsInstalledAsync(qpdfCommand, "--version", cancellationToken);

    public async Task<PdfStructureCheckResult> CheckAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (!await IsAvailableAsync(cancellationToken))
        {
            return new PdfStructureCheckResult(false, false, [], string.Empty);
        }

        var output = await ToolProcess.RunAsync(qpdfCommand, ["--check", filePath], cancellationToken);
        var raw = (output.StandardOutput + output.StandardError).Trim();
        var issues = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.StartsWith("WARNING:", StringComparison.Ordinal))
            .Select(line => new PdfValidationIssue("QPDF-WARNING", line["WARNING:".Length..].Trim(), PdfValidationSeverity.Warning))
            .ToList();
        if (output.ExitCode is not (0 or WarningsExitCode))
        {
            issues.Add(new PdfValidationIssue("QPDF-ERROR", output.Message, PdfValidationSeverity.Error));
        }

        return new PdfStructureCheckResult(true, output.ExitCode == 0, issues, raw);
    }

    public Task SaveLinearisedAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
        => ToolProcess.RunCheckedAsync(qpdfCommand, ["--linearize", sourcePath, destinationPath], cancellationToken, WarningsExitCode);
}
