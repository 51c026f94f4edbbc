/*
 * Opens a PDF file through PDFium and packages it as a document session. OpenAsync checks the path
 * on the calling thread, then hands the real work to the shared PDFium worker thread, so every
 * native call made here happens on that thread. There the document is loaded and load failures
 * become typed exceptions. The title, page sizes and signature presence are then read into
 * metadata, which goes to the session along with a context that holds the native handle.
 */
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using PDFiumCore;

namespace IxtaRo.Engine.Pdfium;

public sealed class PdfiumPdfEngine : IPdfEngine
{
    public PdfEngineDescriptor Descriptor { get; } = new(
        Name: "IxtaRo Engine",
        Vendor: "Milalor Development Pty Ltd",
        Version: "1.0",
        Capabilities: new PdfEngineCapabilities(
            CanRender: true,
            CanReadStructure: true,
            CanWriteIncrementally: true,
            CanRewriteFullDocument: true,
            CanEditContentStreams: false,
            CanCreateAnnotations: true,
            CanCreateForms: true,
            CanValidateSignatures: false,
            CanCreateCertificateSignatures: false));

    public Task<IPdfDocumentSession> OpenAsync(PdfOpenRequest request, CancellationToken cancellationToken = default)
    {
        // The path checks run before anything is queued, so a bad path throws straight away
        // without using the worker.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.FilePath);

        if (!File.Exists(request.FilePath))
        {
            throw new FileNotFoundException("The selected PDF file does not exist.", request.FilePath);
        }

        return PdfiumScheduler.Instance.InvokeAsync(
            () => OpenOnWorker(request),
            cancellationToken);
    }

    // Everything here runs on the dedicated PDFium thread.
    private static IPdfDocumentSession OpenOnWorker(PdfOpenRequest request)
    {
        var document = fpdfview.FPDF_LoadDocument(request.FilePath, request.Password);
        if (document is null)
        {
            // A password error gets its own exception type, and any unrecognised code keeps its
            // raw number in the message.
            var error = (long)fpdfview.FPDF_GetLastError();
            PdfEngineException exception = error switch
            {
                PdfiumNative.ErrPassword => new PdfPasswordRequiredException(),
                PdfiumNative.ErrFormat => new PdfEngineException("This file is not a readable PDF."),
                PdfiumNative.ErrFile => new PdfEngineException("The PDF file could not be read from disk."),
                _ => new PdfEngineException($"The PDF could not be opened (engine error {error})."),
            };
            throw exception;
        }

        var pageCount = fpdfview.FPDF_GetPageCount(document);
        var file = new FileInfo(request.FilePath);
        // A missing title or one holding only the terminator comes back empty, and the metadata
        // below then falls back to the file name.
        var title = PdfiumNative.ReadUtf16((buffer, length) => fpdf_doc.FPDF_GetMetaText(document, "Title", buffer, length));

        var pages = BuildPageDescriptors(document, pageCount);
        var hasSignatures = fpdf_signature.FPDF_GetSignatureCount(document) > 0;
        // IsPasswordProtected only records whether a password was supplied, and IsAcroForm is
        // always false here.
        var metadata = new PdfDocumentMetadata(
            Id: PdfDocumentId.New(),
            Title: string.IsNullOrWhiteSpace(title) ? file.Name : title,
            FilePath: file.FullName,
            PageCount: pageCount,
            IsPasswordProtected: !string.IsNullOrEmpty(request.Password),
            IsAcroForm: false,
            HasSignatures: hasSignatures);

        // The context receives the native handle together with the scheduler whose thread loaded
        // it.
        var context = new PdfiumDocumentContext(PdfiumScheduler.Instance, document);
        return new PdfiumDocumentSession(context, metadata, pages);
    }

    private static IReadOnlyList<PdfPageDescriptor> BuildPageDescriptors(FpdfDocumentT document, int pageCount)
    {
        // Math.Max keeps the list capacity from going negative; with a negative count the loop
        // simply adds nothing.
        var pages = new List<PdfPageDescriptor>(Math.Max(0, pageCount));
        for (var index = 0; index < pageCount; index++)
        {
            double width = 0;
            double height = 0;
            fpdfview.FPDF_GetPageSizeByIndex(document, index, ref width, ref height);
            // PDFium indexes pages from 0 while descriptors number them from 1, so index 0 becomes
            // page 1.
            pages.Add(new PdfPageDescriptor(index + 1, new PdfSize(width, height)));
        }

        return pages;
    }
}
