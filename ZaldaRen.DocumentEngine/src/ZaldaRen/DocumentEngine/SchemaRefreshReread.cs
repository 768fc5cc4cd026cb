using System.Runtime.ExceptionServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads the materiality-dirty documents of a field refresh again, after the outline has
/// rebuilt — recovering the one field that pass could not recover, with the class it now sets
/// rather than a blank that reads as <em>absent</em>.
///
/// <para>
/// A field refresh runs before the document outline is known, so its recovery pass must not wait
/// for it. Reading the dirty documents a second time, once their text is settled, is what lets
/// the outline — rather than ordering — decide the result.
/// </para>
///
/// <para>
/// Reading first and <em>clearing</em> the field afterwards is not acceptable: a document whose
/// second read cannot run would lose the value the first read had supplied. Each document is
/// therefore caught on its own — one that cannot be read again keeps its current result.
/// The caller's cancellation and out-of-memory are still rethrown rather than mistaken for
/// “could not read”.
/// </para>
///
/// <para>
/// The pass is paced by a caller-supplied budget check, consulted once per document before its
/// read; a document left without a slot keeps its current result and reads on the next pass.
/// </para>
///
/// <para>
/// Published as an internal seam: the method the pipeline calls, rather than a re-declared copy
/// of it, is what the tests exercise. The callbacks keep the method off the pipeline type.
/// </para>
/// </summary>
internal static class SchemaRefreshReread
{
    /// <summary>
    /// The time the re‑reads of one refresh may take in total.
    /// </summary>
    internal static readonly TimeSpan ReadBudget = TimeSpan.FromSeconds(60);

    /// <summary>The documents, the reads that ran, the reads that failed, and the reads left for the next pass.</summary>
    internal sealed record Outcome(
        IReadOnlyList<DocumentResult> Documents,
        int Read,
        int Failed,
        int Deferred = 0);

    /// <summary>
    /// Reads the documents caught up again, against the text they now carry, and returns the files
    /// in their original positions. <paramref name="withoutReading"/> returns the document to keep
    /// when it needs no read again, or <c>null</c> when it must be read.
    ///
    /// <para>
    /// <paramref name="budgetSpent"/> is consulted once per document before its read. A document
    /// left without a slot keeps its current result and reads on the next pass.
    /// <paramref name="read"/> is entered at most <em>once</em> per document, and on its success
    /// the returned result takes the document's place.
    /// </para>
    /// </summary>
    internal static async Task<Outcome> RunAsync(
        IReadOnlyList<DocumentResult> documents,
        Func<DocumentResult, DocumentResult> withoutReading,
        Func<DocumentResult, Task<DocumentResult>> read,
        CancellationToken cancellationToken,
        Func<bool>? budgetSpent = null)
    {
        var projected = new List<DocumentResult>(documents.Count);
        // Only the first failure is kept. Later failures are counted and logged but never
        // rethrown.
        ExceptionDispatchInfo? firstFailure = null;
        int readCount = 0;
        int failed = 0;
        int deferred = 0;
        bool changed = false;

        // Once one document's read fails because the reader cannot be reached the rest are
        // skipped — they would fail the same way.
        bool readerUnreachable = false;

        foreach (DocumentResult document in documents)
        {
            DocumentResult? stripped = withoutReading(document);
            if (stripped is not null)
            {
                // A stripped document counts as a change only when withoutReading returned a
                // different instance. Returning the same object leaves the refresh looking
                // unsettled if a later read fails.
                changed |= !ReferenceEquals(stripped, document);
                projected.Add(stripped);
                continue;
            }

            // A document left without a slot reads on the next pass; it keeps its current result.
            if (budgetSpent?.Invoke() == true)
            {
                // The budget is checked before the unreachable-reader guard. Once the budget is
                // spent, the remaining documents count as deferred rather than failed, even after
                // the reader was found unreachable.
                deferred++;
                projected.Add(document);
                continue;
            }

            if (readerUnreachable)
            {
                // A document skipped because the reader is unreachable counts as failed, yet read
                // is never entered for it and nothing is logged for it alone.
                failed++;
                projected.Add(document);
                continue;
            }

            try
            {
                // Reads run one at a time, in list order. Each awaits before the next budget
                // check, so the budget is asked at most once per document that needs a read.
                projected.Add(await read(document));
                readCount++;
                changed = true;
            }
            catch (Exception ex) when (ex is not (FocusedOcrResourceHandoffException
                                                 or OcrChildTrackingException
                                                 or OutOfMemoryException)
                                        && (ex is not OperationCanceledException
                                            || !cancellationToken.IsCancellationRequested))
            {
                // The caller's own cancellation is not "the document could not be read" — it is
                // rethrown. OutOfMemoryException is not swallowed either: catching it here would
                // silently drop the document from the caller's result.
                firstFailure ??= ExceptionDispatchInfo.Capture(ex);
                // A filtered-out exception propagates straight out of the loop. No Outcome is
                // returned and none of the counts are reported.
                failed++;

                // An unreachable reader is a typed witness: remember it and let the loop's guard
                // above skip the rest of this refresh's re-reads rather than fail once per document.
                readerUnreachable = ModelReachability.WhyUnreachable(ex) is not null;
                EngineFailureLog.Handled(EngineFailureSite.SchemaRefreshReread, ex);
                projected.Add(document);
            }
        }

        // Nothing was settled at all: surface the first witness rather than keep the document the
        // caller already had — a refresh that cannot be completed must not look completed.
        // One read settling leaves it false.
        if (firstFailure is not null && !changed)
        {
            // Throw rethrows the original exception with its original stack trace. It fires only
            // when every document kept its own instance, which includes a list whose stripped
            // documents all came back as the same object.
            firstFailure.Throw();
        }

        // With failures and deferrals together, both lines are logged, and each repeats the same
        // readCount.
        if (failed > 0)
        {
            EngineLog.Write($"Field refresh read {readCount} document(s) again; {failed} could not be read again and were left as they were.");
        }

        if (deferred > 0)
        {
            EngineLog.Write($"Field refresh read {readCount} document(s) again in its {(int)ReadBudget.TotalSeconds} s; {deferred} are left for the next pass.");
        }

        // projected has exactly one entry per input document, in input order, so indexes match the
        // caller's list. An empty input returns an empty list with all counts at zero.
        return new Outcome(projected, readCount, failed, deferred);
    }
}
