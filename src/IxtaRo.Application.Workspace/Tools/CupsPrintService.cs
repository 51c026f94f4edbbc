using IxtaRo.Engine.Abstractions;

namespace IxtaRo.Tools;

/// <summary>Prints through CUPS: <c>lpstat</c> lists the printers, <c>lp</c> sends the job.</summary>
public sealed class CupsPrintService : IPrintService
{
    /// <summary>True when lpstat is installed and says that the CUPS scheduler runs.</summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var output = await ToolProcess.RunAsync("lpstat", ["-r"], cancellationToken);
            return output.StandardOutput.Contains("scheduler is running", StringComparison.Ordinal);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken cancellationToken = default)
    {
        var defaultOutput = await ToolProcess.RunAsync("lpstat", ["-d"], cancellationToken);
        var defaultName = defaultOutput.StandardOutput.Split(':', 2) is [_, var name] ? name.Trim() : null;
        var printers = await ToolProcess.RunAsync("lpstat", ["-p"], cancellationToken);
        // Each printer's line reads "printer NAME is idle.  enabled since ..." or "printer NAME disabled since ...".
        return printers.StandardOutput.Split('\n')
            .Where(line => line.StartsWith("printer ", StringComparison.Ordinal))
            .Select(line => line["printer ".Length..].Split(' ', 2))
            .Select(parts => new PrinterInfo(parts[0], parts[0] == defaultName, parts.Length > 1 ? parts[1].Replace("is ", string.Empty).Split('.')[0].Trim() : string.Empty))
            .ToList();
    }

    public Task PrintAsync(string pdfPath, IPdfDocumentSession session, PrintOptions options, CancellationToken cancellationToken = default)
    {
        List<string> arguments = ["-d", options.PrinterName, "-n", options.Copies.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-o", "media=" + options.PaperSize,
            "-o", "orientation-requested=" + (options.Orientation == PrintOrientation.Landscape ? "4" : "3"),
            "-o", options.Collate ? "collate=true" : "collate=false"];
        if (!string.IsNullOrWhiteSpace(options.PageRange))
        {
            arguments.AddRange(["-P", options.PageRange.Replace(" ", string.Empty)]);
        }
        arguments.Add(pdfPath);
        return ToolProcess.RunCheckedAsync("lp", arguments, cancellationToken);
    }
}
