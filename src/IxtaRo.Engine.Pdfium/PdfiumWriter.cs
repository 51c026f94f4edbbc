/*
 * Saves the open PDFium document to a path, either incrementally or as a full rewrite, on the
 * context's scheduler worker. PDFium streams the output through a write callback into a temporary
 * file in the destination's directory. Only after a successful save is that file moved over the
 * destination. Any failure deletes the temporary file and rethrows.
 */
using System.Buffers;
using IxtaRo.Engine.Abstractions;
using PDFiumCore;
using static PDFiumCore.fpdf_save;

namespace IxtaRo.Engine.Pdfium;

// FPDF_SaveAsCopy with FPDF_INCREMENTAL preserves history; full rewrite uses FPDF_NO_INCREMENTAL.
internal sealed class PdfiumWriter(PdfiumDocumentContext context) : IPdfWriter {
    /// <summary>
    /// These values are passed to FPDF_SaveAsCopy unchanged as its save flags.
    /// </summary>
    private const ulong SaveIncremental = 1UL;
    internal const ulong SaveNoIncremental = 2UL;

    public Task SaveIncrementalAsync(string destinationPath, CancellationToken cancellationToken = default)
        => SaveAsync(destinationPath, SaveIncremental, cancellationToken);

    public Task SaveFullRewriteAsync(string destinationPath, CancellationToken cancellationToken = default)
        => SaveAsync(destinationPath, SaveNoIncremental, cancellationToken);

    private Task SaveAsync(string destinationPath, ulong flags, CancellationToken cancellationToken) {
        // The path is checked on the caller's thread, so a blank path fails before any work is
        // queued.
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        return context.Scheduler.InvokeAsync(() => SaveOnWorker(destinationPath, flags), cancellationToken);
    }

    private void SaveOnWorker(string destinationPath, ulong flags) {
        context.ThrowIfClosed();
        // This runs before serializing, so whatever it prepares in the document is included in the
        // bytes that get written.
        context.GenerateDirtyContent();
        // Keeping the temporary file next to the destination keeps the final move on the same
        // volume. Resolving the full path first also handles relative paths.
        string directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath)) ?? ".";
        string temporaryPath = Path.Combine(directory, $".ixtaro-{Guid.NewGuid():N}.tmp");
        try {
            using (FileStream stream = new(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                // PDFium calls this once per chunk of output. Returning 0 makes FPDF_SaveAsCopy
                // report failure. Because the rented array can be larger than count, only count
                // bytes are written.
                Delegates.Func_int___IntPtr___IntPtr_ulong callback = (_, data, size) => {
                    int count = (int)size;
                    byte[] chunk = ArrayPool<byte>.Shared.Rent(count);
                    try {
                        System.Runtime.InteropServices.Marshal.Copy(data, chunk, 0, count);
                        stream.Write(chunk, 0, count);
                    }
                    catch {
                        return 0;
                    }
                    finally {
                        ArrayPool<byte>.Shared.Return(chunk);
                    }

                    return 1;
                };
                FPDF_FILEWRITE_ writer = new() { Version = 1 };
                using (writer) {
                    writer.WriteBlock = callback;
                    int saved = FPDF_SaveAsCopy(context.Document, writer, flags);
                    // This keeps the delegate reachable until the native save returns, so its
                    // marshalled function pointer is not collected mid-save.
                    GC.KeepAlive(callback);
                    if (saved == 0) throw new IOException("PDFium failed to save the document.");
                }
            }
            // The move happens after the stream is disposed, so all bytes are flushed and the file
            // is unlocked. The overwrite flag replaces any existing destination.
            File.Move(temporaryPath, destinationPath, overwrite: true);
        }
        catch {
            // A failed save or move leaves no temporary file behind, and `throw;` preserves the
            // original exception.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            throw;
        }
    }
}
