using System.Runtime.ExceptionServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Re-reads documents of a finished run and saves the readings that succeed.
/// </summary>
internal static class BoundaryReread
{
    /// <summary>
    /// Reads each of the rereadable documents again, with the document
    /// reader's slowest configured route.
    /// </summary>
    /// <remarks>
    /// At most <paramref name="readsAtOnce"/> documents are read at one time.
    /// Once the pass has stopped, the reader has proved unreachable or the
    /// caller has cancelled, no further document is offered and the remaining
    /// ones count as failed.
    /// </remarks>
    internal static async Task<Outcome> RunAsync(
        ProcessResult batch,
        IReadOnlyCollection<string> documentIds,
        Func<DocumentResult, Task<DocumentResult>> read,
        Func<ProcessResult, IReadOnlyCollection<string>, ProcessResult> save,
        CancellationToken cancellationToken,
        int readsAtOnce = 1)
    {
        // Only documents of the batch whose id is offered are read again; an id not in the batch
        // is never read but still counts toward the offered total.
        var offered = documentIds.ToHashSet(StringComparer.Ordinal);
        // Starts as every offered id and loses each document that is dropped, so what remains is
        // the set saved.
        var toSave = documentIds.ToHashSet(StringComparer.Ordinal);
        // A copy of the documents, so each read writes its own slot without touching the batch it
        // came from.
        var projected = batch.Documents.ToArray();
        var gate = new object();
        ExceptionDispatchInfo? firstFailure = null;
        ExceptionDispatchInfo? stop = null;
        var failed = 0;
        var readerUnreachable = false;

        // A zero or negative limit still allows one read at a time.
        var lanes = new SemaphoreSlim(Math.Max(1, readsAtOnce));
        try
        {
            var reads = new List<Task>();
            for (var index = 0; index < projected.Length; index++)
            {
                var document = projected[index];
                if (!offered.Contains(document.Id))
                {
                    continue;
                }

                // The wait ignores the caller's token so a free lane is always taken first;
                // cancellation is checked under the lock right after, and the lane is handed back
                // there.
                await lanes.WaitAsync(CancellationToken.None);
                lock (gate)
                {
                    // Once the pass is stopped, the reader is unreachable or the caller cancels,
                    // each document not yet started is counted as failed rather than read.
                    if (stop is not null || readerUnreachable || cancellationToken.IsCancellationRequested)
                    {
                        lanes.Release();
                        Drop(document);
                        continue;
                    }
                }

                reads.Add(ReadOne(index, document));
            }

            // A started read never throws out of ReadOne, so every read has settled before any
            // failure is raised here.
            await Task.WhenAll(reads);

            // A failure that stopped the pass, and a cancellation by the caller,
            // are propagated once every started read has settled.
            stop?.Throw();
            cancellationToken.ThrowIfCancellationRequested();
            // Per-document failures are raised only when nothing at all could be read again; with
            // at least one success they are logged and the pass saves.
            if (firstFailure is not null && toSave.Count == 0)
            {
                firstFailure.Throw();
            }

            if (failed > 0)
            {
                EngineLog.Write($"Document re-read saved {toSave.Count} of {offered.Count} document(s); {failed} could not be read again and were left as they were.");
            }

            // Documents that failed keep their old reading in the copy, because a failed read
            // never writes its slot.
            var outcome = save(batch with { Documents = [.. projected] }, toSave);
            return new Outcome(outcome, toSave, failed);
        }
        finally
        {
            lanes.Dispose();
        }

        async Task ReadOne(
            int index,
            DocumentResult document)
        {
            try
            {
                // Only a successful read replaces the document's slot, which belongs to this read
                // alone.
                projected[index] = await read(document);
            }
            catch (Exception ex) when (ex is not FocusedOcrResourceHandoffException
                                              and not OcrChildTrackingException
                                              and not OutOfMemoryException
                                       && (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested))
            {
                // A document this pass cannot read again keeps its own failure
                // record and is left as it was. The first such failure is what
                // is reported if no document could be read again at all.
                EngineFailureLog.Handled(EngineFailureSite.DocumentReread, ex);
                lock (gate)
                {
                    // Only the first failure is kept; later ones are logged but not reported.
                    firstFailure ??= ExceptionDispatchInfo.Capture(ex);
                    if (ModelReachability.WhyUnreachable(ex) is not null)
                    {
                        // An unreachable reader is offered no further document.
                        readerUnreachable = true;
                    }
                }

                Drop(document);
            }
            catch (Exception ex)
            {
                // Every failure other than a per-document one stops the pass.
                lock (gate)
                {
                    stop ??= ExceptionDispatchInfo.Capture(ex);
                }

                // The document that stopped the pass is also counted as failed, so the failed
                // count and the saved set agree.
                Drop(document);
            }
            finally
            {
                // Released on every path so a waiting document can proceed, even after a failure.
                lanes.Release();
            }
        }

        void Drop(DocumentResult document)
        {
            lock (gate)
            {
                // Removing is harmless if the id is already gone, yet failed still rises each
                // time.
                _ = toSave.Remove(document.Id);
                failed++;
            }
        }
    }

    /// <summary>
    /// What the pass produced: the run with its single documents replaced by the
    /// re-reads, the ids of those documents, and how many of the offered
    /// documents could not be read again after all.
    /// </summary>
    internal sealed record Outcome(
        ProcessResult Saved,
        IReadOnlySet<string> ReadDocumentIds,
        int Failed);
}
