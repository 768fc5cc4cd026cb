/*
 * Keeps per-job layout learning state in SQLite and drives its publication: edits raise a
 * generation and mark membership or map evidence as requested, publication lifts the published
 * generations to a requested target, and waiters compare the two. WithLayoutTruth and
 * PrintedTitlesOf check a layout snapshot against the job's confirmed pages. They record which
 * layouts recognised a page as a different type than it was confirmed as, and how often printed
 * titles agreed with the confirmation. Reads memoise the rebuilt runtime layout index per job,
 * keyed on the stored header, inherited layouts, tuning and adoption time. Recovery after a
 * restart resumes jobs with unpublished requests or an outdated algorithm stamp, while deletion
 * handling parks rebuild work and later drops or requeues it; a per-job LayoutPublicationSignal
 * lets WaitForLayoutCatchUpAsync wake on a publication instead of only polling.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Re-measures the snapshot against the job's confirmed pages. Each of the snapshot's own
    /// layouts that recognises a confirmed page as a type other than the one stamped on it collects
    /// that stamped type in LostTo. Because LostTo feeds back into the index, recognition is rerun
    /// until a round adds nothing new.
    /// </summary>
    private LayoutIndexSnapshot WithLayoutTruth(
        string jobId,
        LayoutIndexSnapshot snapshot,
        InheritedLayouts? inherited,
        IReadOnlyList<(string Id, string Type, PageResult Result)> confirmed,
        Func<PageResult, float[]?> inkOf)
    {
        // Only the job's non-removed types are passed to recognition and to the printed-title
        // tally.
        var configured = ConfiguredTypes(jobId);
        // Layout id to the stamped types it misnamed; inner sets compare case-insensitively, so
        // "Invoice" and "invoice" count once.
        var lost = new Dictionary<string, HashSet<string>>(
            StringComparer.Ordinal);
        // Only the snapshot's own layout ids can be marked; a page recognised through an inherited
        // layout is skipped below.
        var ids = snapshot.Layouts.Select(entry => entry.Id)
            .ToHashSet(StringComparer.Ordinal);
        var truthful = snapshot with
        {
            PrintedTitles = PrintedTitlesOf(configured, confirmed)
        };
        // The loop is bounded at Layouts.Count + 1 rounds; every round that continues has added at
        // least one new stamped type, and the loop stops as soon as a round adds none.
        for (var round = 0;
            round <= snapshot.Layouts.Count;
            round++)
        {
            // The index is rebuilt each round from the latest truthful snapshot plus the inherited
            // layouts, so LostTo marks from the previous round already take effect.
            var index = IndexFrom(WithInherited(truthful, inherited));
            var changed = false;
            foreach (var (_, stamped, result) in confirmed)
            {
                var measured = DocumentPipeline.RecogniseLayout(
                    index,
                    [result],
                    configured,
                    inkOf);
                // Skips the page when nothing was recognised, the layout is not one of the
                // snapshot's own, or the recognised type matches the stamp ignoring case.
                if (measured?.LayoutId is not { } id ||
                    measured.DocumentType is not { } type ||
                    !ids.Contains(id) ||
                    type.Equals(
                        stamped,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!lost.TryGetValue(id, out var others))
                {
                    lost[id] = others = new(
                        StringComparer.OrdinalIgnoreCase);
                }

                // HashSet.Add returns false for a type already recorded, so changed stays false
                // once a round only reproduces known mismatches.
                changed |= others.Add(stamped);
            }
            if (!changed)
            {
                break;
            }

            // LostTo is rebuilt from the untouched snapshot entries using the accumulated sets,
            // sorted case-insensitively so the list does not depend on page order; unmarked
            // entries keep their original values.
            truthful = truthful with
            {
                Layouts = snapshot.Layouts
                    .Select(entry => lost.TryGetValue(
                        entry.Id,
                        out var others)
                        ? entry with
                        {
                            LostTo = others
                                .Order(StringComparer.OrdinalIgnoreCase)
                                .ToList()
                        }
                        : entry)
                    .ToList()
            };
        }
        // The logged count is of layouts marked, not of pages.
        if (lost.Count > 0)
        {
            EngineLog.Write(
                $"Layouts measured against the job's answers: {lost.Count} named a confirmed page as another kind and stand down from naming.");
        }
        return truthful;
    }

    /// <summary>
    /// Reads the job inside a read snapshot; a missing job or one without document types gives an
    /// empty list.
    /// </summary>
    private List<DocumentTypeSchema> ConfiguredTypes(string jobId) =>
        (ReadSnapshot(
                (_, transaction) =>
                    ReadJob(transaction, jobId))?
            .DocumentTypes ?? [])
            .Where(type => type.Status is not "removed")
            .Select(ToDocumentTypeSchema)
            .ToList();

    /// <summary>
    /// For each configured type whose printed title is the first matched on a confirmed page,
    /// tallies pages matched (Seen) and, of those, pages also stamped with that type (Right). For
    /// example, three pages matching "Invoice", two stamped "invoice", give Seen 3 and Right 2.
    /// </summary>
    private static Dictionary<string, LayoutPrintedTitle>
        PrintedTitlesOf(
            IReadOnlyList<DocumentTypeSchema> types,
            IEnumerable<(string Id, string Type, PageResult Result)>
                confirmed)
    {
        var titles = new Dictionary<string, LayoutPrintedTitle>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var (_, stamped, result) in confirmed)
        {
            // Pages on which no configured type's printed title matches add to no tally.
            if (DocumentPipeline.MatchFirstPrintedConfiguredType(
                [result],
                types) is not { } matched)
            {
                continue;
            }

            // A type seen for the first time starts from zero; each page replaces the record
            // rather than mutating it.
            var current = titles.GetValueOrDefault(matched.Name) ??
                new LayoutPrintedTitle(0, 0);
            titles[matched.Name] = new LayoutPrintedTitle(
                current.Seen + 1,
                current.Right +
                    (matched.Name.Equals(
                        stamped,
                        StringComparison.OrdinalIgnoreCase)
                    ? 1
                    : 0));
        }
        return titles;
    }

    /// <summary>
    /// Deletes the job's cached layout index under the store guard and writes the hold reason to
    /// standard error; the returned 0 is constant.
    /// </summary>
    private int PublishEmptyLayoutIndex(string jobId, string reason)
    {
        using var guard = Enter();
        DeleteLayoutIndexCache(jobId);
        Console.Error.WriteLine(
            $"[layout-index] {jobId}: full rebuild published HOLD - {reason}");
        return 0;
    }

    /// <summary>
    /// Keeps only the weights of marks still in play, while the returned default is the larger of
    /// DefaultMarkWeight and the highest weight in the whole input, trimmed marks included. For
    /// example, {a:2, b:5} with marks {a, c} keeps {a:2}, with a default of 5 if DefaultMarkWeight
    /// is below 5.
    /// </summary>
    private static (
            Dictionary<string, double> Weights,
            double DefaultWeight)
        TrimWeights(
            Dictionary<string, double> weights,
            HashSet<string> marksInPlay)
    {
        var kept = new Dictionary<string, double>(StringComparer.Ordinal);
        // Marks in play that have no learned weight are left out of the kept map.
        foreach (var mark in marksInPlay)
        {
            if (weights.TryGetValue(mark, out var weight))
            {
                kept[mark] = weight;
            }
        }

        var defaultWeight = LayoutFingerprint.DefaultMarkWeight;
        foreach (var weight in weights.Values)
        {
            if (weight > defaultWeight)
            {
                defaultWeight = weight;
            }
        }
        return (kept, defaultWeight);
    }

    /// <summary>
    /// Ink counts as usable only with at least two readable members and at least 80% of all
    /// members, rounded up: five members need 4 readable, three need 3, and a single member never
    /// qualifies because of the floor of two.
    /// </summary>
    private static bool InkIsUsable(int readable, int members) =>
        readable >= 2 && readable >= (int)Math.Ceiling(members * 0.8);

    /// <summary>
    /// Builds a key for a set of confirmations: upper-case hex SHA-256 over the algorithm version
    /// followed by one "id:type" line per document. List order is part of the key, and a new
    /// algorithm version changes every key.
    /// </summary>
    private static string LayoutConfirmationsKeyOf(
        IReadOnlyList<ConfirmedDocument> confirmed)
    {
        var text = new StringBuilder(LayoutAlgorithmVersion);
        foreach (var document in confirmed)
        {
            text.Append(document.DocumentId).Append(':')
                .Append(document.DocumentType).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// Maps an edit kind to the layout evidence it makes stale, as (membership, maps). Field and
    /// line-item edits stale only maps; type, boundary, page and confirmation edits stale both; any
    /// other kind stales nothing.
    /// </summary>
    private static (bool Membership, bool Maps)
        LayoutEvidenceDebtFor(string kind) => kind switch
    {
        "document-type-correction" or "document-type-verified" => (true, true),
        "boundary-split" or "boundary-merge" or "boundary-undo" or
            "page-restored" or "page-removed" or "page-turned" => (true, true),
        "field-value-correction" or "field-value-verified" or
            "line-item-correction" or "line-item-added" or
            "table-confirmed" or "line-item-deleted" or
            "line-items-verified" => (false, true),
        "document-confirmed" => (true, true),
        _ => (false, false)
    };

    /// <summary>
    /// Records, inside the caller's transaction, that layout evidence must be recomputed; with
    /// neither flag set nothing is written.
    /// </summary>
    private void MarkLayoutEvidenceDirty(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        bool membership,
        bool maps)
    {
        if (!membership && !maps)
        {
            return;
        }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // A first insert stores the flags themselves (1 or 0) as requested generations against
        // generation 1. Later calls raise generation by one and set each flagged part's request to
        // that new value: generation 4 with only maps flagged gives generation 5, maps requested
        // 5, membership unchanged. Any recorded error is cleared.
        command.CommandText = """
            INSERT INTO layout_learning_state (
                job_id, generation,
                membership_requested_generation, membership_published_generation,
                maps_requested_generation, maps_published_generation,
                last_error, updated_at)
            VALUES ($jobId, 1, $membership, 0, $maps, 0, NULL, $at)
            ON CONFLICT(job_id) DO UPDATE SET
                generation = layout_learning_state.generation + 1,
                membership_requested_generation = CASE WHEN $membership <> 0
                    THEN layout_learning_state.generation + 1
                    ELSE layout_learning_state.membership_requested_generation END,
                maps_requested_generation = CASE WHEN $maps <> 0
                    THEN layout_learning_state.generation + 1
                    ELSE layout_learning_state.maps_requested_generation END,
                last_error = NULL,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$membership", membership ? 1 : 0);
        command.Parameters.AddWithValue("$maps", maps ? 1 : 0);
        command.Parameters.AddWithValue("$at",
            DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the job's layout publication state.
    /// </summary>
    private LayoutLearningState ReadLayoutLearningState(string jobId)
    {
        // Takes the store guard; the Unlocked variant below expects its caller to hold it already.
        using var guard = Enter();
        return ReadLayoutLearningStateUnlocked(jobId);
    }

    /// <summary>
    /// Reads the state and captures the job's current attempt task under one guard, so no guarded
    /// state write falls between the two; the waiter starts from this pair.
    /// </summary>
    private (
            LayoutLearningState State,
            Task<LayoutPublicationOutcome> ObservedAttempt)
        OpenLayoutCatchUpWait(
            string jobId,
            LayoutPublicationSignal signal)
    {
        using var guard = Enter();
        return (
            ReadLayoutLearningStateUnlocked(jobId),
            signal.Capture());
    }

    /// <summary>
    /// Callers hold the store guard; the optional transaction lets the read see uncommitted changes
    /// of an open write.
    /// </summary>
    private LayoutLearningState ReadLayoutLearningStateUnlocked(
        string jobId,
        SqliteTransaction? transaction = null)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT generation,
                   membership_requested_generation, membership_published_generation,
                   maps_requested_generation, maps_published_generation,
                   last_error
            FROM layout_learning_state WHERE job_id = $jobId;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        // A job without a state row reads as all zeros and no error: nothing requested, nothing
        // published.
        return reader.Read()
            ? new LayoutLearningState(
                reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2),
                reader.GetInt64(3), reader.GetInt64(4),
                reader.IsDBNull(5) ? null : reader.GetString(5))
            : new LayoutLearningState(0, 0, 0, 0, 0, null);
    }

    /// <summary>
    /// Resumes changed-map and full-search slots after a restart.
    /// </summary>
    internal void ResumePendingLayoutPublications()
    {
        // With no gate and an unbounded admission count, every pending job is resumed
        // synchronously on the calling thread.
        ResumePendingLayoutPublications(int.MaxValue, null, CancellationToken.None);
    }

    /// <summary>Same resumption, admitting at most <paramref name="atOnce"/> at a time.</summary>
    internal void ResumePendingLayoutPublications(
        int atOnce,
        Func<bool>? resumeWhen,
        CancellationToken stop)
    {
        // Resume checks deletion through JobOperations, so recovery refuses to run without it.
        if (JobOperations is null)
        {
            throw new InvalidOperationException(
                "Job operation admission must be attached before publication recovery.");
        }

        // Pending jobs are collected under the guard and acted on only after it is released.
        var pending = new List<(
            string JobId, bool AlgorithmChanged,
            string Confirmations, int ConfirmationCount)>();
        using (var guard = Enter())
        using (var command = _connection.CreateCommand())
        {
            // Selects undeleted jobs whose requested generation exceeds the published one, or
            // whose cached index carries no algorithm stamp or a different one. Jobs without a
            // state row qualify only through the algorithm check, since comparisons with NULL are
            // false. Missing cache values read as an empty key and a count of zero.
            command.CommandText = """
                SELECT jobs.job_id,
                    CASE WHEN cache.job_id IS NOT NULL
                        AND (cache.algorithm IS NULL OR cache.algorithm<>$algorithm) THEN 1 ELSE 0 END,
                    COALESCE(cache.confirmations_key,''), COALESCE(cache.document_count,0)
                FROM jobs
                LEFT JOIN layout_learning_state state ON state.job_id=jobs.job_id
                LEFT JOIN layout_index_cache cache ON cache.job_id=jobs.job_id
                WHERE NOT EXISTS(SELECT 1 FROM deleted_jobs deleted WHERE deleted.job_id=jobs.job_id)
                  AND (state.membership_requested_generation>state.membership_published_generation
                   OR state.maps_requested_generation>state.maps_published_generation
                   OR (cache.job_id IS NOT NULL AND (cache.algorithm IS NULL OR cache.algorithm<>$algorithm)));
                """;
            command.Parameters.AddWithValue("$algorithm", LayoutAlgorithmVersion);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                pending.Add((
                    reader.GetString(0),
                    reader.GetInt32(1) != 0,
                    reader.GetString(2),
                    reader.GetInt32(3)));
            }
        }

        // An atOnce of zero or less still admits one job at a time.
        var limit = Math.Max(1, atOnce);
        // Work leaves the caller's thread only when a gate is given or there are more pending jobs
        // than the limit.
        if (resumeWhen is null && pending.Count <= limit)
        {
            // The predictable path: resume synchronously on the caller's thread.
            // No ThreadPool thread is involved.
            foreach (var job in pending)
            {
                Resume(job);
            }
        }
        else
        {
            // Large queues and gated resumptions only.
            _ = Task.Run(Later);
        }

        if (pending.Count > 0)
        {
            EngineLog.Write(
                $"Layout publication recovery requested for {pending.Count} job(s); {pending.Count(item => item.AlgorithmChanged)} have an outdated algorithm stamp.");
        }

        // Background path: waits until the core reports live and current and, if a gate is given,
        // until it opens; then feeds jobs through AtOnceStep so that at most limit run at once.
        async Task Later()
        {
            var kind = BoundedSlotStarter.KindOf<DocumentStore>();
            const string slot = "publication-recovery";
            do
            {
                try
                {
                    await CoreWorkBoot.Waiter.WaitUntilLiveAndCurrentAsync(stop);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // The slot shows Engaged while the gate is closed and Waiting otherwise, and the
                // finally block forgets it on every pass.
                var engaged = resumeWhen is not null &&
                    !resumeWhen();
                Work.Mark(kind, slot,
                    engaged ? WorkSlotState.Engaged : WorkSlotState.Waiting);
                try
                {
                    stop.ThrowIfCancellationRequested();
                    // A closed gate sends the loop back to wait for the core again; an open or
                    // absent gate ends the waiting.
                    if (resumeWhen?.Invoke() == false)
                    {
                        continue;
                    }
                    break;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                finally
                {
                    Work.Forget(kind, slot);
                }
            } while (true);

            var step = new AtOnceStep();
            var handed = 0;
            foreach (var job in pending)
            {
                // Stops handing out jobs after cancellation or once the gate closes; jobs already
                // queued keep running.
                if (stop.IsCancellationRequested ||
                    resumeWhen?.Invoke() == false)
                {
                    break;
                }
                // A null from BeginAsync means no slot was taken, so the job is counted in handed
                // and not resumed.
                var begun = await step.BeginAsync(limit, stop);
                if (begun is null)
                {
                    handed++;
                    continue;
                }

                // Each job runs on the thread pool without the execution context, and its slot is
                // released in finally even when Resume throws.
                ThreadPool.UnsafeQueueUserWorkItem(_ =>
                {
                    try
                    {
                        Resume(job);
                    }
                    finally
                    {
                        step.Finish(begun);
                    }
                }, null);
            }

            try
            {
                if (!stop.IsCancellationRequested)
                {
                    await step.WaitForAllAsync(stop);
                }
            }
            catch (OperationCanceledException)
            {
                // The service is going away; anything queued already runs
                // under its own cancellation.
            }
            // Logs pending jobs minus those that got no slot, and only when recovery was neither
            // cancelled nor gated shut at the end.
            if (!stop.IsCancellationRequested &&
                resumeWhen?.Invoke() != false)
            {
                EngineLog.Write(
                    $"Layout publication recovery resumed {pending.Count - handed} job(s).");
            }
        }

        // Resumes one job: an outdated algorithm stamp gets a full index rebuild from the cached
        // confirmations key and count; otherwise the stored index is loaded through the memoised
        // read path.
        void Resume((
            string JobId, bool AlgorithmChanged,
            string Confirmations, int ConfirmationCount)
            job)
        {
            if (stop.IsCancellationRequested ||
                JobOperations.IsDeletingOrDeleted(job.JobId))
            {
                return;
            }
            if (job.AlgorithmChanged)
            {
                try
                {
                    // A rebuild failure is logged as handled and does not stop other jobs;
                    // OutOfMemoryException, and any failure while the store is closing, is not
                    // caught.
                    QueueLayoutIndexRebuild(
                        job.JobId,
                        job.Confirmations,
                        job.ConfirmationCount,
                        false,
                        false);
                }
                catch (Exception exception)
                    when (!_closing &&
                        exception is not OutOfMemoryException)
                {
                    if (!_closing)
                    {
                        EngineFailureLog.Handled(
                            EngineFailureSite.LayoutRebuild,
                            exception);
                    }
                }
                return;
            }
            // Only the side effect of reading the index is wanted; the returned index, header and
            // tuning are discarded.
            ReadMemoizedRuntimeLayoutIndex(
                job.JobId,
                inherited: null,
                out _,
                out _);
        }
    }

    /// <summary>
    /// The receipt of the layout tuning this job adopted, when the tuning in force is an adopted
    /// one and the index was built under it; null otherwise. Read on the writer connection, whose
    /// gate the caller holds.
    /// </summary>
    private LayoutImprovementReceipt? ReadLayoutImprovementReceipt(string jobId, LayoutTuning tuning, string builtAt)
    {
        if (tuning == LayoutTuning.InForce) return null;
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT MAX(adopted_at) FROM job_layout_tuning WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        // MAX is NULL when the job never adopted a tuning, which gives no receipt. A receipt is
        // given only when the index was built at or after the latest adoption, compared as ordinal
        // strings, so both timestamps need the same sortable text format.
        return command.ExecuteScalar() is string adoptedAt && string.CompareOrdinal(builtAt, adoptedAt) >= 0
            ? new LayoutImprovementReceipt(jobId, adoptedAt)
            : null;
    }

    /// <summary>
    /// Reads the usable snapshot for the engine's in-memory publication slot.
    /// The header is read first; the full index is rebuilt only when the memo
    /// no longer matches it.
    /// </summary>
    private LayoutIndex? ReadMemoizedRuntimeLayoutIndex(
        string jobId,
        InheritedLayouts? inherited,
        out LayoutCacheHeader? row,
        out LayoutTuning snapshotTuning)
    {
        // Only the stored header is read first; the full index is read and rebuilt only on a memo
        // miss.
        var current = ReadStoredLayoutHeader(_connection, null, jobId);
        snapshotTuning = LayoutTuning.InForce;
        row = current?.Header;
        if (current is null)
        {
            _runtimeLayoutMemos.Remove(jobId);
            return null;
        }
        // Inherited layouts enter the memo key as a SHA-256 of their JSON, so any change in what
        // is inherited misses the memo; no inherited layouts use the fixed digest "none".
        var inheritedDigest = inherited is null
            ? "none"
            : Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(
                    System.Text.Json.JsonSerializer.Serialize(inherited))));
        var tuning = LayoutTuningFor(jobId);
        var adoption = ReadLayoutImprovementReceipt(
            jobId,
            tuning,
            current.BuiltAt);
        // A change in revision, build time, header, inherited digest, current tuning or adoption
        // time misses the memo.
        RuntimeLayoutMemoKey KeyOf(StoredLayoutIndex value) => new(
            value.Revision,
            value.BuiltAt,
            value.Header,
            inheritedDigest,
            tuning,
            adoption?.AdoptedAt);
        // On a hit the tuning reported is the one the rebuild gave when the index was cached.
        if (_runtimeLayoutMemos.TryGet(
            jobId,
            KeyOf(current),
            out var cached))
        {
            snapshotTuning = cached.Tuning;
            return cached.Index;
        }

        // The full read may see a newer row than the header read; the memo is stored under the key
        // of this full read.
        current = ReadStoredLayoutIndex(
            _connection,
            null,
            jobId,
            LayoutIndexParts.Full);
        row = current?.Header;
        if (current is null)
        {
            _runtimeLayoutMemos.Remove(jobId);
            return null;
        }
        // A null from the rebuild also drops the memo.
        var index = RebuildLayoutIndex(
            current.Snapshot,
            inherited,
            out snapshotTuning);
        if (index is null)
        {
            _runtimeLayoutMemos.Remove(jobId);
            return null;
        }
        // The receipt is computed again with the tuning the rebuild reports, not the tuning used
        // in the key.
        index.ImprovementReceipt = ReadLayoutImprovementReceipt(
            jobId,
            snapshotTuning,
            current.BuiltAt);
        // Sealed before storing, since later memo hits hand out this same instance.
        index.SealForRuntime();
        _runtimeLayoutMemos.Store(
            jobId,
            KeyOf(current),
            (index, snapshotTuning));
        return index;
    }

    /// <summary>
    /// Deletion still preserves an unserved complete-search obligation.
    /// </summary>
    private void StopLayoutRebuildForDeletion(
        string jobId,
        bool owesFullSearch)
    {
        // Releases the running rebuild but keeps any owed full search, then parks the job in the
        // stopped-by-deletion map; whoever removes that entry decides whether the work is dropped
        // or queued again.
        _layoutRebuilds.ReleaseKeepingOwed(jobId, owesFullSearch);
        _layoutRebuildsStoppedByDeletion[jobId] = 0;
        var admission = JobOperations;
        // Without job admission the job simply stays parked.
        if (admission is null)
        {
            return;
        }
        // Deletion already committed: owed work is dropped, but only by the caller that still
        // found the parked entry.
        if (admission.IsDeleted(jobId))
        {
            if (_layoutRebuildsStoppedByDeletion.TryRemove(
                jobId,
                out _))
            {
                _layoutRebuilds.DropOwed(jobId);
            }
            return;
        }
        if (admission.IsDeletingOrDeleted(jobId))
        {
            // An old-generation teardown may still be running here. Its End
            // callback owns the decision once deletion commits or rolls back.
            return;
        }
        // The job is not being deleted, so the parked work is queued again at once.
        QueueLayoutRebuildStoppedByDeletion(jobId);
    }

    /// <summary>
    /// Completion of a deletion: if committed, the parked entry and owed work are dropped; if
    /// rolled back, the parked work is queued again.
    /// </summary>
    private void AfterJobDeletionFinished(string jobId, bool deleted)
    {
        if (deleted)
        {
            _layoutRebuildsStoppedByDeletion.TryRemove(
                jobId,
                out _);
            _layoutRebuilds.DropOwed(jobId);
            return;
        }
        QueueLayoutRebuildStoppedByDeletion(jobId);
    }

    /// <summary>
    /// Removing the parked entry first means each parking is requeued at most once, whichever path
    /// arrives first; nothing is queued while the store is closing.
    /// </summary>
    private void QueueLayoutRebuildStoppedByDeletion(string jobId)
    {
        if (_closing ||
            !_layoutRebuildsStoppedByDeletion.TryRemove(
                jobId,
                out _))
        {
            return;
        }
        try
        {
            // Without an owed full search only a catch-up is queued; otherwise a full rebuild uses
            // the confirmations key read under the guard.
            if (!_layoutRebuilds.FullSearchOwed(jobId))
            {
                QueueLayoutCatchUpForConfirmation(jobId);
                return;
            }
            string confirmations;
            int count;
            using (var guard = Enter())
            {
                (confirmations, count) = LayoutCacheKey(jobId);
            }
            QueueLayoutIndexRebuild(
                jobId,
                confirmations,
                count,
                false,
                false);
        }
        catch (Exception exception)
            when (!_closing &&
                exception is not OutOfMemoryException)
        {
            if (!_closing)
            {
                EngineFailureLog.Handled(
                    EngineFailureSite.LayoutRebuild,
                    exception);
            }
        }
    }

    /// <summary>
    /// Queues a catch-up rebuild unless the state reports the job caught up; the check and key read
    /// share one guard, and queueing happens after it is released.
    /// </summary>
    private void QueueLayoutCatchUpForConfirmation(string jobId)
    {
        string confirmations;
        int count;
        using (var guard = Enter())
        {
            if (ReadLayoutLearningStateUnlocked(jobId).IsCaughtUp)
            {
                return;
            }
            (var cachedConfirmations, count) = LayoutCacheKey(jobId);
            // A job with no cached key is queued with an empty confirmations string.
            confirmations = cachedConfirmations ?? string.Empty;
        }
        QueueLayoutIndexRebuild(
            jobId,
            confirmations,
            count,
            false,
            true);
    }

    /// <summary>
    /// Waits up to maximumWait for the generations requested when the wait opens; later requests do
    /// not extend it. Opening at membership 7 and maps 5 succeeds once the published values reach 7
    /// and 5. The report gives whether anything was due, whether it ended published, and elapsed
    /// milliseconds capped at int.MaxValue.
    /// </summary>
    public async Task<LayoutCatchUpReport> WaitForLayoutCatchUpAsync(
        string jobId,
        TimeSpan maximumWait,
        CancellationToken cancellationToken = default)
    {
        // A zero wait skips the loop and only checks the state once more.
        if (maximumWait < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumWait));
        }
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // One signal per job, shared by waiters and publishers and created on first use.
        var signal = _layoutPublicationSignals.GetOrAdd(
            jobId,
            _ => new LayoutPublicationSignal());
        var (opening, observedAttempt) = OpenLayoutCatchUpWait(jobId, signal);
        var targetMembership = opening.MembershipRequestedGeneration;
        var targetMaps = opening.MapsRequestedGeneration;
        var changed = opening.MembershipDue || opening.MapsDue;
        // An attempt already known to have failed ends the wait at once, even when nothing is due.
        if (observedAttempt.IsCompleted &&
            await observedAttempt.ConfigureAwait(false) ==
                LayoutPublicationOutcome.Failed)
        {
            return new LayoutCatchUpReport(
                changed,
                false,
                (int)Math.Min(
                    int.MaxValue,
                    timer.ElapsedMilliseconds));
        }
        // Nothing requested beyond what is published counts as already done, with zero elapsed
        // time.
        if (!changed)
        {
            return new LayoutCatchUpReport(false, true, 0);
        }
        var retryingOpeningFailure = false;
        // A stale error from an earlier attempt triggers one new catch-up, and the flag stops that
        // old error from ending the wait until this retry's attempt completes.
        if (!string.IsNullOrEmpty(opening.LastError))
        {
            retryingOpeningFailure = true;
            QueueLayoutCatchUpForConfirmation(jobId);
        }

        while (timer.Elapsed < maximumWait)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A completed attempt is judged first: a failure ends the wait, a success clears the
            // retry flag and captures a fresh attempt task.
            if (observedAttempt.IsCompleted)
            {
                if (await observedAttempt.ConfigureAwait(false) ==
                    LayoutPublicationOutcome.Failed)
                {
                    return new LayoutCatchUpReport(
                        true,
                        false,
                        (int)Math.Min(
                            int.MaxValue,
                            timer.ElapsedMilliseconds));
                }
                retryingOpeningFailure = false;
                observedAttempt = signal.Capture();
            }
            var state = ReadLayoutLearningState(jobId);
            if (!observedAttempt.IsCompleted)
            {
                // Publication only raises published generations, so reaching the opening targets
                // is success.
                if (state.MembershipPublishedGeneration >=
                        targetMembership &&
                    state.MapsPublishedGeneration >= targetMaps)
                {
                    return new LayoutCatchUpReport(
                        true,
                        true,
                        (int)Math.Min(
                            int.MaxValue,
                            timer.ElapsedMilliseconds));
                }
                // A recorded error ends the wait as a failure, except while the retry of the
                // opening error is outstanding.
                if (!string.IsNullOrEmpty(state.LastError) &&
                    !retryingOpeningFailure)
                {
                    return new LayoutCatchUpReport(
                        true,
                        false,
                        (int)Math.Min(
                            int.MaxValue,
                            timer.ElapsedMilliseconds));
                }
                // Outside that retry, each pass asks for a catch-up again; the request does
                // nothing once the job is caught up.
                if (!retryingOpeningFailure)
                {
                    QueueLayoutCatchUpForConfirmation(jobId);
                }
                var remaining = maximumWait - timer.Elapsed;
                if (remaining <= TimeSpan.Zero)
                {
                    break;
                }
                // Sleeps until the attempt completes or the time runs out; a cancelled delay ends
                // the wait with OperationCanceledException.
                var timeout = Task.Delay(remaining, cancellationToken);
                if (await Task.WhenAny(observedAttempt, timeout)
                    .ConfigureAwait(false) == timeout)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    break;
                }
            }
        }

        // After the loop, a failure of the last captured attempt wins over the stored generations.
        if (observedAttempt.IsCompleted &&
            await observedAttempt.ConfigureAwait(false) ==
                LayoutPublicationOutcome.Failed)
        {
            return new LayoutCatchUpReport(
                true,
                false,
                (int)Math.Min(
                    int.MaxValue,
                    timer.ElapsedMilliseconds));
        }
        var final = ReadLayoutLearningState(jobId);
        // Checked again because the attempt may have failed while the state was being read.
        if (observedAttempt.IsCompleted &&
            await observedAttempt.ConfigureAwait(false) ==
                LayoutPublicationOutcome.Failed)
        {
            return new LayoutCatchUpReport(
                true,
                false,
                (int)Math.Min(
                    int.MaxValue,
                    timer.ElapsedMilliseconds));
        }
        // Otherwise the result rests on the final stored generations alone.
        return new LayoutCatchUpReport(
            true,
            final.MembershipPublishedGeneration >= targetMembership &&
                final.MapsPublishedGeneration >= targetMaps,
            (int)Math.Min(
                int.MaxValue,
                timer.ElapsedMilliseconds));
    }

    /// <summary>
    /// Lifts the published generations to the target's requested ones for the evaluated parts and
    /// refreshes teaching in one transaction; waiters are pulsed only after commit, outside the
    /// guard.
    /// </summary>
    private void PublishLayoutLearningState(
        string jobId,
        LayoutLearningState target,
        bool membershipEvaluated,
        bool mapsEvaluated)
    {
        LayoutPublishedForTests?.Invoke(jobId);
        var now = DateTimeOffset.UtcNow;
        using (
            var guard = EnterWarmed(
                jobId,
                null,
                () => EnterBesideConfirmations(
                    jobId,
                    null,
                    nameof(PublishLayoutLearningState))))
        using (var transaction = _connection.BeginTransaction())
        {
            // When the job may no longer be written, the transaction is disposed uncommitted and
            // nobody is pulsed.
            if (!JobMayBeWritten(transaction, jobId))
            {
                return;
            }
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // MAX keeps published generations from moving backwards when an older target publishes
            // after a newer one; a job without a state row is left untouched. Success clears any
            // recorded error.
            command.CommandText = """
                UPDATE layout_learning_state SET
                    membership_published_generation = CASE WHEN $membership <> 0
                        THEN MAX(membership_published_generation, $membershipGeneration)
                        ELSE membership_published_generation END,
                    maps_published_generation = CASE WHEN $maps <> 0
                        THEN MAX(maps_published_generation, $mapsGeneration)
                        ELSE maps_published_generation END,
                    last_error = NULL,
                    updated_at = $at
                WHERE job_id = $jobId;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue(
                "$membership",
                membershipEvaluated ? 1 : 0);
            command.Parameters.AddWithValue(
                "$membershipGeneration",
                target.MembershipRequestedGeneration);
            command.Parameters.AddWithValue("$maps", mapsEvaluated ? 1 : 0);
            command.Parameters.AddWithValue(
                "$mapsGeneration",
                target.MapsRequestedGeneration);
            command.Parameters.AddWithValue("$at", now.ToString("O"));
            command.ExecuteNonQuery();
            // The teaching refresh runs in this same transaction, so both
            // land together or neither does.
            RefreshTeachingAfterPublication(transaction, jobId);
            transaction.Commit();
        }
        // No Guard or transaction is held here.
        _layoutPublicationSignals.GetOrAdd(
                jobId,
                _ => new LayoutPublicationSignal())
            .Pulse(LayoutPublicationOutcome.Published);
        // Membership listeners hear only of publications that evaluated membership.
        if (membershipEvaluated)
        {
            LayoutMembershipPublished?.Invoke(jobId);
        }
    }

    /// <summary>
    /// Clears a recorded upkeep error and pulses waiters as if a publication had succeeded, so a
    /// waiter blocked on that attempt captures a fresh one.
    /// </summary>
    private void ClearLayoutUpkeepError(string jobId)
    {
        using (var guard = Enter())
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = """
                UPDATE layout_learning_state SET last_error = NULL, updated_at = $at
                WHERE job_id = $jobId AND last_error IS NOT NULL;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue(
                "$at",
                DateTimeOffset.UtcNow.ToString("O"));
            if (command.ExecuteNonQuery() == 0)
            {
                return;
            }
        }
        // Only a cleared error wakes waiters: a job that had no error
        // changes nothing a worker observes.
        _layoutPublicationSignals.GetOrAdd(
                jobId,
                _ => new LayoutPublicationSignal())
            .Pulse(LayoutPublicationOutcome.Published);
    }
}
