/*
 * Converts a file by running the soffice command headless in a new temporary folder, then moving
 * the result to the destination. The target picks the arguments: Writer's PDF import to docx for
 * Word, plain PDF output otherwise.
 */
using IxtaRo.Engine.Abstractions;

namespace IxtaRo.Tools;

/// <summary>
/// Converts with LibreOffice run headless: documents to PDF, and a PDF to Word through Writer's PDF import.
/// </summary>
public sealed class LibreOfficeConverter(string sofficeCommand) : IDocumentConverter
{
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => ToolProcess.IsInstalledAsync(sofficeCommand, "--version", cancellationToken);

    public async Task ConvertAsync(string sourcePath, string destinationPath, ConversionTarget target, CancellationToken cancellationToken = default)
    {
        var work = Directory.CreateTempSubdirectory("ixtaro-convert-");
        try
        {
            // A profile of its own lets the conversion run while the user has LibreOffice open.
            List<string> arguments = ["--headless", "--norestore", "-env:UserInstallation=" + new Uri(Path.Combine(work.FullName, "profile")).AbsoluteUri];
            if (target == ConversionTarget.Word)
            {
                arguments.AddRange(["--infilter=writer_pdf_import", "--convert-to", "docx:MS Word 2007 XML"]);
            }
            else
            {
                arguments.AddRange(["--convert-to", "pdf"]);
            }
            arguments.AddRange(["--outdir", work.FullName, sourcePath]);

            var output = await ToolProcess.RunAsync(sofficeCommand, arguments, cancellationToken);
            // soffice names its output after the source's base name, so converting "report.odt" to
            // PDF is expected at work/report.pdf.
            var produced = Path.Combine(work.FullName, Path.GetFileNameWithoutExtension(sourcePath) + (target == ConversionTarget.Word ? ".docx" : ".pdf"));
            // The missing file is what signals failure here; the process output is used only for
            // the message.
            if (!File.Exists(produced))
            {
                throw new PdfEngineException($"{sofficeCommand} could not convert the file: {output.Message}");
            }

            File.Move(produced, destinationPath, overwrite: true);
        }
        finally
        {
            // This runs on success, failure or cancellation, removing the temporary profile and
            // any leftover output.
            work.Delete(recursive: true);
        }
    }
}
