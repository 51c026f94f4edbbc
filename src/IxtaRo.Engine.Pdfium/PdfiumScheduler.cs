/*
 * Runs all PDFium work on one lazily created background thread. That thread initialises the
 * library, runs queued actions one at a time in the order they were added, and tears the library
 * down if the loop ever ends. Callers get a Task that completes once their delegate has run there.
 */
using System.Collections.Concurrent;
using PDFiumCore;

namespace IxtaRo.Engine.Pdfium;

internal sealed class PdfiumScheduler
{
    private static readonly Lazy<PdfiumScheduler> LazyInstance = new(() => new PdfiumScheduler());
    /// <summary>
    /// The collection is unbounded and uses a FIFO queue by default, so Add never waits for space.
    /// </summary>
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread worker;

    private PdfiumScheduler()
    {
        worker = new Thread(RunLoop)
        {
            IsBackground = true,
            Name = "IxtaRo.PdfiumEngine",
        };
        worker.Start();
    }

    public static PdfiumScheduler Instance => LazyInstance.Value;

    private void RunLoop()
    {
        // Initialisation happens on the worker itself, before any queued work runs.
        fpdfview.FPDF_InitLibrary();
        try
        {
            foreach (var work in queue.GetConsumingEnumerable())
            {
                work();
            }
        }
        finally
        {
            fpdfview.FPDF_DestroyLibrary();
        }
    }

    public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken cancellationToken = default)
    {
        // RunContinuationsAsynchronously stops awaiting code from resuming inline on the PDFium
        // thread, which would hold up the queue.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            // Work cancelled while it is still queued is skipped without calling func.
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
                return;
            }

            try
            {
                completion.TrySetResult(func());
            }
            catch (OperationCanceledException)
            {
                completion.TrySetCanceled(cancellationToken);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        }, cancellationToken);

        return completion.Task;
    }

    public Task InvokeAsync(Action action, CancellationToken cancellationToken = default)
    {
        // The action is wrapped as a function that returns null, so both overloads share one path
        // for cancellation and errors.
        return InvokeAsync<object?>(() =>
        {
            action();
            return null;
        }, cancellationToken);
    }
}
