using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using IxtaRo.Domain.Annotations;
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Signing;

namespace IxtaRo.App.ViewModels;

/// <summary>Operations on the document as a whole: pages, redaction, OCR, conversion, printing, checks and signing.</summary>
public partial class MainWindowViewModel
{
    // ---- Organise pages ----

    [RelayCommand]
    private Task RotatePage()
        => ChangePagesAsync("Page rotated.", session => session.RotatePageAsync(CurrentPage), old => old, CurrentPage);

    [RelayCommand]
    private Task DeletePage()
    {
        var deleted = CurrentPage;
        if (PageCount <= 1)
        {
            StatusMessage = "A document keeps at least one page.";
            return Task.CompletedTask;
        }
        return ChangePagesAsync($"Page {deleted} deleted.", session => session.DeletePageAsync(deleted),
            old => old == deleted ? 0 : old > deleted ? old - 1 : old, Math.Min(deleted, PageCount - 1));
    }

    [RelayCommand]
    private Task MovePageUp() => MovePage(CurrentPage, CurrentPage - 1);

    [RelayCommand]
    private Task MovePageDown() => MovePage(CurrentPage, CurrentPage + 1);

    private Task MovePage(int from, int to)
    {
        if (to < 1 || to > PageCount)
        {
            return Task.CompletedTask;
        }
        return ChangePagesAsync($"Page {from} moved to {to}.", session => session.MovePageAsync(from, to),
            old => old == from ? to : from < to && old > from && old <= to ? old - 1 : from > to && old >= to && old < from ? old + 1 : old, to);
    }

    /// <summary>Inserts every page of another PDF after the current page.</summary>
    public Task InsertPagesAsync(string path)
    {
        var at = CurrentPage + 1;
        var before = PageCount;
        var inserted = 0;
        return ChangePagesAsync("Pages inserted.", async session => inserted = await session.ImportPagesAsync(path, at) - before,
            old => old >= at ? old + inserted : old, at);
    }

    /// <summary>
    /// Applies a page edit in the engine, then rebuilds the pages from the engine's page list. Each page's
    /// annotations follow it to its new number; <paramref name="renumber"/> gives 0 for a page that is gone.
    /// </summary>
    private async Task ChangePagesAsync(string done, Func<IPdfDocumentSession, Task> edit, Func<int, int> renumber, int showPage)
    {
        if (workspace.Session is not { } session)
        {
            return;
        }

        await RunAsync("Working…", async () =>
        {
            // Annotations written by an earlier save come out of the document first: the pages keep them and
            // the next save writes them at their new places.
            session.Annotations.Replace([]);
            await edit(session);
            var kept = Pages.SelectMany(page => page.Annotations.Select(a => a with { PageNumber = renumber(page.PageNumber) }))
                .Where(a => a.PageNumber > 0).ToList();
            await workspace.RefreshPagesAsync();
            BuildPages(kept);
            RenderGeneration++;
            IsDirty = true;
            GoToPage(Math.Clamp(showPage, 1, PageCount));
            StatusMessage = done;
        });
    }

    /// <summary>Writes the chosen pages, with the annotations they carry now, to a new PDF.</summary>
    public async Task ExtractPagesAsync(IReadOnlyList<int> pageNumbers, string destination)
    {
        if (workspace.Session is not { } session || !IsAllowed("extract pages"))
        {
            return;
        }

        await RunAsync("Extracting pages…", async () =>
        {
            var snapshot = Path.Combine(Path.GetTempPath(), $"ixtaro-extract-{Guid.NewGuid():N}.pdf");
            try
            {
                session.Annotations.Replace(AllAnnotations());
                await session.Writer.SaveFullRewriteAsync(snapshot);
                await session.ExtractPagesToFileAsync(snapshot, pageNumbers, destination);
            }
            finally
            {
                File.Delete(snapshot);
            }
            StatusMessage = $"Extracted {pageNumbers.Distinct().Count()} page(s) to {Path.GetFileName(destination)}.";
        });
    }

    /// <summary>Parses "1-3, 5" into page numbers of the open document; null when the text is not such a list.</summary>
    public List<int>? ParsePageList(string text)
    {
        var pages = new List<int>();
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bounds = part.Split('-', StringSplitOptions.TrimEntries);
            if (bounds.Length > 2 || !int.TryParse(bounds[0], out var first) || !int.TryParse(bounds[^1], out var last)
                || first < 1 || last > PageCount || first > last)
            {
                return null;
            }
            pages.AddRange(Enumerable.Range(first, last - first + 1));
        }
        return pages.Count > 0 ? pages : null;
    }

    // ---- Redact ----

    /// <summary>Removes what lies under the marked areas; the pages and thumbnails are rebuilt to show it.</summary>
    [RelayCommand]
    private Task ApplyRedactions()
    {
        var marked = Pages.SelectMany(page => page.Annotations.Where(a => a.Kind == PdfAnnotationKind.Redaction).Select(a => (page, a))).ToList();
        if (marked.Count == 0)
        {
            StatusMessage = "Mark areas with the Redact tool first.";
            return Task.CompletedTask;
        }

        return ChangePagesAsync($"Applied {marked.Count} redaction(s). Save to make them permanent.", async session =>
        {
            await session.ApplyRedactionsAsync(marked.Select(m => new PdfRedactionArea(m.page.PageNumber, m.a.Bounds)).ToList());
            foreach (var (page, annotation) in marked)
            {
                page.RemoveSilent(annotation.Id);
            }
            rewriteOnSave = true;
        }, old => old, CurrentPage);
    }

    // ---- OCR and conversion ----

    /// <summary>Whether an outside program answers; when it does not, the user is told what the job needs.</summary>
    private async Task<bool> IsInstalledAsync(Task<bool> availability, string need)
    {
        if (await availability)
        {
            return true;
        }

        StatusMessage = need + ", which is not installed.";
        return false;
    }

    /// <summary>Recognises the images' text into a searchable PDF, one image a page, and opens it.</summary>
    public async Task MakeSearchablePdfAsync(IReadOnlyList<string> images, string destination)
    {
        if (!await IsInstalledAsync(ocr.IsAvailableAsync(), "OCR needs tesseract and qpdf"))
        {
            return;
        }

        await RunAsync("Recognising text…", () => ocr.MakeSearchablePdfAsync(images, destination));
        if (File.Exists(destination))
        {
            await LoadDocumentAsync(destination);
        }
    }

    /// <summary>Recognises one image's text and puts it on the clipboard.</summary>
    public async Task RecogniseImageTextAsync(string image)
    {
        if (!await IsInstalledAsync(ocr.IsAvailableAsync(), "OCR needs tesseract and qpdf"))
        {
            return;
        }

        await RunAsync("Recognising text…", async () => CopyPlainText(await ocr.ExtractTextAsync(image)));
    }

    /// <summary>Converts a document that LibreOffice reads into a PDF, and opens it.</summary>
    public async Task ConvertToPdfAsync(string source, string destination)
    {
        if (!await IsInstalledAsync(converter.IsAvailableAsync(), "Converting needs LibreOffice (soffice)"))
        {
            return;
        }

        await RunAsync("Converting…", () => converter.ConvertAsync(source, destination, ConversionTarget.Pdf));
        if (File.Exists(destination))
        {
            await LoadDocumentAsync(destination);
        }
    }

    /// <summary>Converts the saved document to a Word file.</summary>
    public async Task ExportWordAsync(string destination)
    {
        if (FilePath is null || !IsAllowed("export to Word"))
        {
            return;
        }
        if (!await IsInstalledAsync(converter.IsAvailableAsync(), "Converting needs LibreOffice (soffice)"))
        {
            return;
        }

        await RunAsync("Converting…", async () =>
        {
            await converter.ConvertAsync(FilePath, destination, ConversionTarget.Word);
            StatusMessage = "Exported " + Path.GetFileName(destination) + ".";
        });
    }

    // ---- Print, check, optimise ----

    public IPrintService PrintService => printService;

    public async Task PrintAsync(PrintOptions options)
    {
        if (workspace.Session is not { } session || FilePath is null)
        {
            return;
        }

        await RunAsync("Printing…", async () =>
        {
            await printService.PrintAsync(FilePath, session, options);
            StatusMessage = $"Sent {Path.GetFileName(FilePath)} to {options.PrinterName}.";
        });
    }

    /// <summary>The engine's structure and signature findings, then qpdf's check of the saved file.</summary>
    public async Task<IReadOnlyList<string>> CheckDocumentAsync()
    {
        var findings = new List<string>();
        if (workspace.Session is not { } session || FilePath is null)
        {
            return findings;
        }

        StatusMessage = "Checking…";
        findings.AddRange((await session.Validation.ValidateStructureAsync()).Select(i => $"{i.Severity}: {i.Message}"));
        // A signature is called valid only by an engine that verifies signatures.
        var verifies = workspace.State.Engine.Capabilities.CanValidateSignatures;
        findings.AddRange((await session.Validation.ValidateSignaturesAsync()).Select(s => verifies
            ? $"Signature {s.FieldName}: {s.Status}. {s.Summary}"
            : $"Signature {s.FieldName}: not verified. This engine cannot validate signatures."));
        var check = await structureTool.CheckAsync(FilePath);
        if (!check.ToolAvailable)
        {
            findings.Add("The deep structure check needs qpdf, which is not installed.");
        }
        else
        {
            findings.Add(check.IsStructurallyValid ? "qpdf: no structural problems found." : "qpdf found problems in the file:");
            findings.AddRange(check.Issues.Select(i => $"{i.Severity}: {i.Message}"));
        }
        StatusMessage = check.ToolAvailable && !check.IsStructurallyValid ? "The check found problems." : "Check complete.";
        return findings;
    }

    /// <summary>A linearised copy of the saved file, for fast viewing on the web.</summary>
    public async Task SaveOptimisedCopyAsync(string destination)
    {
        if (FilePath is null || !IsAllowed("save an optimised copy"))
        {
            return;
        }
        if (!await IsInstalledAsync(structureTool.IsAvailableAsync(), "Optimising needs qpdf"))
        {
            return;
        }

        await RunAsync("Optimising…", async () =>
        {
            await structureTool.SaveLinearisedAsync(FilePath, destination);
            StatusMessage = "Saved optimised copy " + Path.GetFileName(destination) + ".";
        });
    }

    // ---- Sign with a certificate ----

    /// <summary>Signs the saved document into a new file, with a visible box on the current page.</summary>
    public async Task<SignResult?> SignAsync(SigningCertificate certificate, string destination)
    {
        if (FilePath is null || !IsAllowed("sign"))
        {
            return null;
        }

        var source = FilePath;
        var request = new PdfSignRequest(
            SignerName: certificate.SubjectName,
            ContactInfo: settings.Email,
            Visible: new PdfVisibleSignature(CurrentPage, SignaturePosition.BottomRight));
        var result = await Task.Run(() => PdfSigner.Sign(source, destination, certificate, request));
        StatusMessage = result.Message;
        return result;
    }
}
