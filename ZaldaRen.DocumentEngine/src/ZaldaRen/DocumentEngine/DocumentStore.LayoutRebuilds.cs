using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The embedded, local document-set store. It and the database it owns are
/// private to the running process; another application adopts a document set
/// only through the local gateway.
///
/// Layout learning was captured behind the confirmation write. A type's first positive label named
/// its layout asynchronously, and every later label re-queued the type's whole layout
/// reconciliation on a one-slot coalescing queue. Absorbing label M+1 behind a queued rebuild
/// cancelled and restarted the build that was absorbing label M, so under page/document fan-out the
/// derived state could never converge and the queue grew without bound.
///
/// Cost is now proportional to what a label changed. Confirming one document re-tokenizes that one
/// stream and reads its assignments and values; review decisions on its instances appended to one
/// floor-backed ledger that formation resolves spans from. Nothing rescans the job, one type's work
/// never touches another type's state, and no rebuild runs behind a confirmation. Startup learning
/// and the bounded set reconciliation that runs once per job carry an explicit stream budget and
/// stop at exactly that many streams, so size bounds work instead of freezing the design.
///
/// The store is the single structured-data engine: local documents and documents on the other side of
/// the local gateway share one operation table. Adoption of either kind begins with a operation_id
/// claim; composing an already-stored file only adds the document to a confirmed set, and an observed
/// duplicate additionally becomes a location record.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Read in the exception filter of RebuildLayoutIndexNow while shutdown may set it from another
    /// thread. Volatile makes each read see the latest write.
    /// </summary>
    volatile bool _closing;

    /// <summary>
    /// The layout index's derived learning, durability, maps and coverage work used to run on queues
    /// that waited indefinitely behind guarded reads, so a saturated read workload holding the guard
    /// starved a pending repair past its deadline, and the deadline re-issue chain could re-request an
    /// operation it had cancelled behind itself. A separate layer must respect the OS rather than
    /// compete with it: each kind of work has one slot and a named place to wait, and waiting is
    /// cancellable by the item's own deadline and by shutdown instead of being an open ended queue.
    /// </summary>
    readonly LayoutRebuildSlots _layoutRebuilds;

    /// <summary>
    /// Run the rebuild inline. A slot holder does this instead of asking for its own slot: waiting for the same
    /// slot behind itself and giving up while its full rebuild is in flight was the failure.
    ///
    /// A label persists the corrected snapshot without this running. Confirming a document therefore
    /// commits in a fixed, small amount of work that does not grow with the types or instances already
    /// present, so one label can never wait behind an unrelated type's re-tokenization. This is the
    /// caller's single named spot for the learning work a confirmation defers, and it never builds in
    /// the background.
    /// </summary>
    public LayoutIndexBuildReport RebuildLayoutIndexNow(string jobId, bool full)
    {
        var clock = Stopwatch.StartNew();
        // Claimed, not gated: a queued background learning item waits on this same slot while it is
        // synchronously confirming, so a confirmation blocked in an unbounded wait stayed in flight and
        // starved that caller past its own watchdog. A queued slot is its work's pending marker, so none
        // is written, and the event form keeps every long running waiter low resource.
        if (!_layoutRebuilds.TryBegin(jobId, full, out var nextFull, full)) return new LayoutIndexBuildReport("busy", 0, 0, 0, 0, 0, 0, 0, "a rebuild of this job is already running");
        // This is set to false only on the paths that return after ContinueIfOwed declines. Those
        // paths skip the finally block. An exception leaves it true, so the finally either
        // releases the slot or records the failure.
        var completed = true;
        // Stays null on success and on cancellation during shutdown. Either way the finally calls
        // Abandon rather than CompleteFailedLayoutRebuild.
        string? failureError = null;
        try
        {
            while (true)
            {
                // Capture the generation before reading confirmations, so a writer that lands mid
                // rebuild is observed on the next pass rather than lost to this one.
                var capture = ReadLayoutLearningState(jobId);
                LayoutIndexBuildReport report;
                if (nextFull)
                {
                    // Layouts are named before the cache key is computed, so the key covers the
                    // layouts this pass just named.
                    NameLayoutsFromConfirmations(jobId);
                    string? cacheHash;
                    int cacheFingerprint;
                    using (Enter("RebuildLayoutIndexNow")) (cacheHash, cacheFingerprint) = LayoutCacheKey(jobId);
                    // A null hash means the job has no confirmations. The stale index cache is
                    // deleted under the guard and a "none" report is returned.
                    if (cacheHash is null) { using (Enter("RebuildLayoutIndexNow")) DeleteLayoutIndexCache(jobId); report = new LayoutIndexBuildReport("none", clock.ElapsedMilliseconds, 0, 0, 0, 0, 0, 0, "this job has no confirmations to learn from"); }
                    else
                    {
                        var rebuilt = BuildLayoutIndexNow(jobId, cacheHash, cacheFingerprint);
                        report = new LayoutIndexBuildReport("full", clock.ElapsedMilliseconds, rebuilt, 0, 0, 0, ConfirmedTypesUnlocked(jobId).Count, 0, null);
                    }
                    // Membership counts as attempted only if it was due at capture time. Maps
                    // count as attempted if either kind of work was due.
                    PublishLayoutLearningState(jobId, capture, membershipEvaluated: capture.MembershipDue, mapsEvaluated: capture.MembershipDue || capture.MapsDue);
                }
                else if (capture.MembershipDue)
                {
                    // A current snapshot normally absorbs only the facts it changed.
                    string? cacheHash;
                    int cacheFingerprint;
                    using (Enter("RebuildLayoutIndexNow")) (cacheHash, cacheFingerprint) = LayoutCacheKey(jobId);
                    if (cacheHash is null) { using (Enter("RebuildLayoutIndexNow")) DeleteLayoutIndexCache(jobId); report = new LayoutIndexBuildReport("none", clock.ElapsedMilliseconds, 0, 0, 0, 0, 0, 0, "this job has no confirmations to learn from"); }
                    else
                    {
                        // A null result sends the job to an unbounded full rebuild. A non-null
                        // result may still call for the bounded reconciliation.
                        var incremental = TryAbsorbConfirmations(jobId);
                        if (incremental is not null)
                        {
                            // This identifies only a snapshot too far behind to absorb incrementally. A bounded
                            // exact reconciliation settles a held backlog rather than leaving it indefinitely
                            // waiting for an unrelated later conclusiveness event.
                            if (!NeedsImmediateFullReconciliation(incremental))
                            {
                                report = IncrementalReport(clock, incremental, null);
                            }
                            else
                            {
                                // The bounded reconciliation covers at most 200 streams. A
                                // negative return means the snapshot was larger than that, so
                                // nothing was rebuilt and the incremental result is reported with
                                // a note.
                                var rebuilt = BuildLayoutIndexNow(jobId, cacheHash, cacheFingerprint, exactSnapshotDocumentBound: 200);
                                report = rebuilt >= 0
                                    ? new LayoutIndexBuildReport("full", clock.ElapsedMilliseconds, rebuilt, 0, 0, 0, ConfirmedTypesUnlocked(jobId).Count, 0, null)
                                    : IncrementalReport(clock, incremental, "the bounded setup reconciliation was held because its exact snapshot grew past 200 documents");
                            }
                        }
                        else
                        {
                            var rebuilt = BuildLayoutIndexNow(jobId, cacheHash, cacheFingerprint);
                            report = new LayoutIndexBuildReport("full", clock.ElapsedMilliseconds, rebuilt, 0, 0, 0, ConfirmedTypesUnlocked(jobId).Count, 0, null);
                        }
                    }
                    // Both membership and maps are marked attempted whichever route was taken,
                    // because a full rebuild also refreshes the maps.
                    PublishLayoutLearningState(jobId, capture, membershipEvaluated: true, mapsEvaluated: true);
                }
                else if (capture.MapsDue)
                {
                    // Only map freshness remains. The current snapshot remains bound, partial coverage stays
                    // exact, and full output is not recomputed or repersisted.
                    RefreshLayoutMapsNow(jobId);
                    PublishLayoutLearningState(jobId, capture, membershipEvaluated: false, mapsEvaluated: true);
                    report = new LayoutIndexBuildReport("incremental", clock.ElapsedMilliseconds, 0, 0, 0, 0, ConfirmedTypesUnlocked(jobId).Count, 0, "field and line-item maps refreshed from the latest confirmations");
                }
                else
                {
                    // Nothing was due at capture, but layouts are still named from confirmations
                    // before the incremental absorb is tried.
                    NameLayoutsFromConfirmations(jobId);
                    if (!nextFull)
                    {
                        var incremental = TryAbsorbConfirmations(jobId);
                        if (incremental is not null)
                        {
                            if (!NeedsImmediateFullReconciliation(incremental))
                            {
                                report = IncrementalReport(clock, incremental, null);
                                ClearLayoutUpkeepError(jobId);
                                // If no newer generation is owed, the method returns with the slot
                                // handed off and the finally does nothing. Otherwise another pass
                                // runs, full or incremental as the slot reports.
                                if (!_layoutRebuilds.ContinueIfOwed(jobId, capture.Generation, out var next)) { completed = false; return report; }
                                nextFull = next;
                                continue;
                            }

                            string? reconcileHash;
                            int reconcileFingerprint;
                            using (Enter("RebuildLayoutIndexNow")) (reconcileHash, reconcileFingerprint) = LayoutCacheKey(jobId);
                            if (reconcileHash is null) { report = new LayoutIndexBuildReport("none", clock.ElapsedMilliseconds, 0, 0, 0, 0, 0, 0, "this job has no confirmations to learn from"); ClearLayoutUpkeepError(jobId); }
                            else
                            {
                                // This bound of 200 matches the one in the membership branch. A
                                // negative result is reported as held in the same way.
                                var bounded = BuildLayoutIndexNow(jobId, reconcileHash, reconcileFingerprint, exactSnapshotDocumentBound: 200);
                                report = bounded >= 0
                                    ? new LayoutIndexBuildReport("full", clock.ElapsedMilliseconds, bounded, 0, 0, 0, ConfirmedTypesUnlocked(jobId).Count, 0, null)
                                    : IncrementalReport(clock, incremental, "the bounded setup reconciliation was held because its exact snapshot grew past 200 documents");
                                ClearLayoutUpkeepError(jobId);
                            }
                            // A reconciled pass checks for owed work just as the incremental path
                            // does, then loops instead of falling through to the unbounded rebuild
                            // below.
                            if (!_layoutRebuilds.ContinueIfOwed(jobId, capture.Generation, out var reconciledNext)) { completed = false; return report; }
                            nextFull = reconciledNext;
                            continue;
                        }
                    }
                    string? cacheHash;
                    int cacheFingerprint;
                    using (Enter("RebuildLayoutIndexNow")) (cacheHash, cacheFingerprint) = LayoutCacheKey(jobId);
                    if (cacheHash is null) { using (Enter("RebuildLayoutIndexNow")) DeleteLayoutIndexCache(jobId); report = new LayoutIndexBuildReport("none", clock.ElapsedMilliseconds, 0, 0, 0, 0, 0, 0, "this job has no confirmations to learn from"); }
                    else
                    {
                        // This is reached only when the incremental absorb returns null. The
                        // rebuild covers the whole job with no stream budget.
                        var rebuilt = BuildLayoutIndexNow(jobId, cacheHash, cacheFingerprint);
                        report = new LayoutIndexBuildReport("full", clock.ElapsedMilliseconds, rebuilt, 0, 0, 0, ConfirmedTypesUnlocked(jobId).Count, 0, null);
                    }
                    ClearLayoutUpkeepError(jobId);
                }
                // Owed work after any branch loops back for another pass. Only when nothing is
                // owed does the method return with completed set to false.
                if (!_layoutRebuilds.ContinueIfOwed(jobId, capture.Generation, out nextFull)) { completed = false; return report; }
            }
        }
        catch (OperationCanceledException) when (_closing) { throw; }
        catch (Exception error)
        {
            // Only the exception type's name is kept as the recorded error. The exception itself
            // is rethrown unchanged.
            failureError = error.GetType().Name;
            throw;
        }
        finally
        {
            if (completed)
            {
                // An exception thrown before the first ContinueIfOwed arrives here with nextFull
                // still set from TryBegin or from the last loop pass. The failure is recorded
                // against that pending kind of rebuild.
                if (failureError is null) _layoutRebuilds.Abandon(jobId);
                else CompleteFailedLayoutRebuild(jobId, failureError, nextFull);
            }
        }
    }
}
