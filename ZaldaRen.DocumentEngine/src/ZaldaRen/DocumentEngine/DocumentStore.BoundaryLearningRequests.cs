using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The engine's durable store: open work, committed batches and reviewer
/// decisions in one SQLite file.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Continues a job after an acquisition. The prior result's documents are preserved verbatim; only new ones are appended and page numbers shifted to join the batch's absolute sequence.</summary>
    private ProcessResult AppendToBatchCore(string jobId, ProcessResult previous, ProcessResult addition, string acquisitionId, IReadOnlyCollection<string>? skeletonDocumentIds = null, bool answerWholeBatch = true)
    {
        // Highest page already in the prior result; 0 when it has no pages, so an empty previous
        // result does not throw from Max.
        var priorMax = previous.Documents.SelectMany(d => d.Pages).Select(p => p.Number).DefaultIfEmpty(0).Max();
        long count;
        using (var countCmd = _connection.CreateCommand())
        {
            // Stored pages and boundary-context pages both take numbers in the batch's sequence,
            // so the offset must clear whichever holds the highest number.
            countCmd.CommandText = "SELECT MAX(page_number) FROM (\n    SELECT page_number FROM batch_pages WHERE batch_id=$batchId\n    UNION ALL SELECT page_number FROM batch_boundary_context WHERE batch_id=$batchId);";
            countCmd.Parameters.AddWithValue("$batchId", previous.BatchId);
            // MAX over no rows returns NULL, which is not a long, so an empty batch counts as 0.
            count = countCmd.ExecuteScalar() is long n ? n : 0;
        }
        // The offset is the largest of the prior result, the stored rows and removed pages, so new
        // pages never reuse a number. Example: prior max 12, stored max 14, removed max 15 gives
        // offset 15, so the addition's page 1 becomes 16. The checked cast throws rather than
        // wrapping if the stored maximum exceeds int.
        var pageOffset = Math.Max(Math.Max(priorMax, checked((int)count)), HighestRemovedPageNumber(previous.BatchId));
        // Only page numbers change; each appended document keeps its identity, so it stays matched
        // to its source by index below.
        var newDocuments = addition.Documents.Select(d => d with
        {
            Pages = d.Pages.Select(p => p with { Number = p.Number + pageOffset }).ToList(),
        }).ToList();

        var timings = PipelineTimings.Combine(previous.Timings, addition.Timings);
        var merged = previous with
        {
            CompletedAt = addition.CompletedAt,
            Documents = [.. previous.Documents, .. newDocuments],
            Warnings = previous.Warnings.Concat(addition.Warnings.Select(warning => NotReadWarningRenumbered(warning, pageOffset))).Distinct(StringComparer.Ordinal).ToList(),
            // Timings sum across acquisitions, so a job read in pieces still shows the work it cost.
            Timings = timings,
            BootstrapProposal = addition.BootstrapProposal ?? previous.BootstrapProposal,
            BlankPagesRemoved = previous.BlankPagesRemoved is not null || addition.BlankPagesRemoved is not null
                ? checked((previous.BlankPagesRemoved ?? 0) + (addition.BlankPagesRemoved ?? 0)) : null,
            RemovedBoundaryPages = addition.RemovedBoundaryPages?.Select(p => p with { Number = p.Number + pageOffset }).ToArray(),
        };
        // newDocuments was built from addition.Documents in the same order, so equal indexes pair
        // each source document with its shifted copy.
        for (var index = 0; index < newDocuments.Count; index++)
        {
            ReviewState.CarryLineCheck(addition.Documents[index], newDocuments[index]);
        }

        GatePhases.MarkCurrent("append-shift");
        // A join extends finished batches, so the batch table's write cost here is real work.
        GatePhases.NoteCurrent("pages", addition.Documents.Sum(d => (long)d.Pages.Count));
        // Row estimate per document: one per page, one per page-to-page pair (PageCount - 1,
        // floored at 0 for an empty document), plus one per field and per validation finding.
        GatePhases.NoteCurrent("rows", addition.Documents.Sum(d => (long)d.Pages.Count + Math.Max(0, d.Pages.Count - 1) + d.Fields.Count + d.ValidationFindings.Count));
        // The first appended page number is pageOffset + 1. Only the new document ids are passed,
        // so earlier documents are saved as they were.
        return SaveBatch(
            jobId,
            merged,
            acquisitionId,
            [.. newDocuments.Select(d => d.Id)],
            pageOffset + 1,
            skeletonDocumentIds: skeletonDocumentIds,
            answerWholeBatch: answerWholeBatch);
    }

    /// <summary>
    /// Group 1 is the count prefix, group 2 is the comma-separated page list with optional ranges,
    /// and group 3 is the closing ". ". Only group 2 is renumbered, and the ^ anchor only matches
    /// at the start of the warning.
    /// </summary>
    [GeneratedRegex("^([0-9]+ of [0-9]+ pages? (?:was|were) NOT READ: )([0-9]+(?:-[0-9]+)?(?:, [0-9]+(?:-[0-9]+)?)*)(\\. )", RegexOptions.CultureInvariant)]
    private static partial Regex NotReadWarningPages();

    /// <summary>
    /// Shifts the page numbers a NOT-READ warning names by the batch's page offset,
    /// so the warning still names the right pages once the batch is joined.
    /// </summary>
    internal static string NotReadWarningRenumbered(string warning, int pageOffset)
    {
        // With an offset of zero no page moves, so the warning is returned unchanged without
        // running the regex.
        if (pageOffset == 0)
        {
            return warning;
        }

        // Each number is shifted, both ends of a range included. Example: "5-7, 9" with offset 10
        // becomes "15-17, 19". The count of 1 rewrites at most the first match. int.Parse can
        // overflow on a page number too long for int.
        return NotReadWarningPages().Replace(warning, match =>
            match.Groups[1].Value
            + Regex.Replace(match.Groups[2].Value, "[0-9]+", number =>
                (int.Parse(number.Value, CultureInfo.InvariantCulture) + pageOffset).ToString(CultureInfo.InvariantCulture))
            + match.Groups[3].Value, 1);
    }


    /// <summary>
    /// The committed acquisition for one job, rebuilt on demand.
    /// </summary>
    public ProcessResult? GetCommittedAcquisition(string jobId, string acquisitionId)
    {
        using var guard = Enter("GetCommittedAcquisition");
        return GetCommittedAcquisitionCore(jobId, acquisitionId);
    }

    /// <summary>Whether "Learning Soon" training runs while an operator's answers accumulate.</summary>
    internal bool LearnsBoundariesAfterAnswers { get; set; }

    /// <summary>Pass starts wait until the answer stream has been quiet this long. Mutable so a test can change it.</summary>
    internal static TimeSpan BoundaryLearningQuiet { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>The smallest interval between starts of boundary passes for one job (Learning Soon). Mutable, like the quiet time, so a test can change it.</summary>
    internal static TimeSpan BoundaryLearningSpacing { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>Whether a Learning-Soon pass belongs to the engine session that is asking.</summary>
    private bool IsBoundaryLearningSoonSession(string sessionId) =>
        string.Equals(_boundaryLearningSessionId, sessionId, StringComparison.Ordinal);

    /// <summary>Runs at the end of each Learning-Soon pass with its verdict. Production leaves it null.</summary>
    internal Action<string, ReadingLearningOutcome>? BoundaryLearningSoonFinishedForTests { get; set; }

    /// <summary>A test hook called during a Learning-Soon turn with the turn's stage and the job.</summary>
    internal Action<string, string>? BoundaryLearningTurnForTests { get; set; }

    /// <summary>Restarts the quiet wait for one job's boundary-learning pass. Two boundary moves in quick succession cancel each other's queued pass, and a job whose last pass started within the spacing interval waits out the rest of it.</summary>
    internal void RequestBoundaryLearning(string jobId)
    {
        // With the feature off or the store closing, the request is dropped and nothing is queued.
        if (!LearnsBoundariesAfterAnswers || _closing || _learningAdmissionClosed) return;
        var wait = new CancellationTokenSource();
        // Cancelling the queued wait before replacing it leaves only the newest request pending
        // for the job, which gives the restart behaviour.
        if (_boundaryLearningTimers.TryGetValue(jobId, out var previous)) previous.Cancel();
        _boundaryLearningTimers[jobId] = wait;

        // Restarts keep the spacing against the last pass they actually ran
        // (_boundaryLearningStarted), so a stream of quick answers waits out the
        // rest of the spacing interval once instead of opening a new pass on every
        // answer, and the pass finally runs after the last post-job move.
        var spacing = _boundaryLearningStarted.TryGetValue(jobId, out var lastStart)
            ? BoundaryLearningSpacing - (DateTimeOffset.UtcNow - lastStart)
            : TimeSpan.Zero;
        // The delay is the longer of the quiet time and what remains of the spacing. Example:
        // spacing 60s with the last start 50s ago leaves 10s, which beats the 4s quiet time. If no
        // pass ran before, or the spacing has already passed, the quiet time alone applies.
        var delay = spacing > BoundaryLearningQuiet ? spacing : BoundaryLearningQuiet;
        // The pass runs on its own after the quiet wait, as BoundaryLearningDelay.StartBoundaryLearning
        // (DocumentStore.CapabilityRouteEvaluator.cs) runs it: a later request cancels this wait, and only the newest
        // request's timer is removed.
        _ = new BoundaryLearningDelay { delay = delay, wait = wait, store = this, jobId = jobId }.StartBoundaryLearning();
    }

    /// <summary>Starts a boundary pass for one job now and returns its verdict.</summary>
    internal async Task<ReadingLearningOutcome?> RunBoundaryLearningSoonAsync(string jobId)
    {
        EngineLog.Write($"job={EngineLogTerm.Word(jobId)}");
        BoundaryLearningTurnForTests?.Invoke("before gate", jobId);
        // LearnReadingAfterBoundaryAsync (DocumentStore.ConfirmedBarcodeSources.cs) takes the run gate, records the
        // start, runs the pass as a learning session and reports it to the finish hook.
        var outcome = await LearnReadingAfterBoundaryAsync(jobId);
        EngineLog.Write($"job={EngineLogTerm.Word(jobId)}");
        return outcome;
    }

    /// <summary>
    /// Cancels the held boundary-learning turn, then waits a bounded time for its task before the caller may cut the store.
    /// </summary>
    internal void StopBoundaryLearningSoon()
    {
        Task? runTask;
        lock (_boundaryLearningRunGate)
        {
            // When no turn is published, nothing is cancelled and nothing is waited on.
            if (_boundaryLearningRun is not { } run)
            {
                // No train has been handed over: nothing to stop, nothing to wait for.
                return;
            }

            // Cancel only the held turn.
            try
            {
                run.Cancel.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The turn finished and released its source on its own; the wait below has nothing left to prevent.
            }
            runTask = run.Task;
        }

        // Bounded, because this is the engine's own shutdown path.
        runTask.Wait(TimeSpan.FromSeconds(10));
    }

    /// <summary>Applies a just-confirmed boundary lesson to every multi-page batch that still holds active documents. forOperator is passed through to the warmed store entry.</summary>
    /// <returns>The joins and splits made in open work, the count reported as left, and an operator-readable summary.</returns>
    internal BoundaryLessonOpenWork ApplyBoundaryLessonToOpenWork(string jobId, string decisionId, CancellationToken token = default, bool forOperator = false)
    {
        // Runs inside the warmed store entry for this job under the boundary-lesson entry.
        using var guard = EnterWarmed(jobId, null, () => EnterBesideConfirmations(jobId, null, nameof(ApplyBoundaryLessonToOpenWork)), forOperator);
        // The decision and its pair of outcomes, verbatim. A missing outcome — a decision the
        // reviewer resolved without a commit — replays nothing.
        string openingId, kind;
        JobDefinition? restored, withCommitted;
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = """
                SELECT d.candidate_id, c.kind, d.before_json, d.after_json
                FROM suggestion_decisions d JOIN suggestion_candidates c ON c.candidate_id = d.candidate_id
                WHERE d.job_id = $job AND d.decision_id = $decision AND d.decision IN ('apply', 'self-apply')
                  AND c.status = 'applied' AND c.kind IN ($opening, $continuation);
                """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$decision", decisionId);
            command.Parameters.AddWithValue("$opening", "boundary-opening");
            command.Parameters.AddWithValue("$continuation", "boundary-continuation");
            using var reader = command.ExecuteReader();
            // Only an applied boundary decision whose before and after snapshots are both present
            // can be replayed. Anything else returns None without touching batches.
            if (!reader.Read() || reader.IsDBNull(2) || reader.IsDBNull(3))
            {
                return BoundaryLessonOpenWork.None;
            }
            openingId = reader.GetString(0);
            kind = reader.GetString(1);
            restored = JsonSerializer.Deserialize<JobDefinition>(reader.GetString(2), _json);
            withCommitted = JsonSerializer.Deserialize<JobDefinition>(reader.GetString(3), _json);
        }

        var current = ReadJob(null, jobId);
        // When the job's separation mode decides boundaries itself, a learned lesson has nothing
        // to change, so no batch is replayed.
        if (current is null || restored is null || withCommitted is null || SeparationMode.DecidesBoundaries(current.SeparationMode, current.SeparationBarcodeText))
        {
            return BoundaryLessonOpenWork.None;
        }
        JobDefinition openWorkDefinition;
        try
        {
            // The open-work definition drops any profile the decision created, or else restores
            // the prior one. A snapshot that cannot be reconciled gives up on the whole lesson.
            openWorkDefinition = BoundaryProfileUndo.WithoutCreatedProfile(current, restored, withCommitted, kind)
                ?? BoundaryProfileUndo.Restore(current, restored, withCommitted, kind);
        }
        catch (InvalidDataException)
        {
            return BoundaryLessonOpenWork.None;
        }
        var tuning = BoundaryTuningFor(jobId);
        var definition = ReplayConfiguration(current);
        var restoredCareer = ReplayConfiguration(openWorkDefinition);
        var batchIds = new List<string>();
        using (var command = _connection.CreateCommand())
        {
            // Every multi-page batch that still holds an active document: one page opens
            // no pair, so it can never change.
            command.CommandText = """
                SELECT b.batch_id FROM batches b
                WHERE b.job_id = $job AND b.page_count > 1
                  AND EXISTS (SELECT 1 FROM batch_documents d WHERE d.batch_id = b.batch_id AND d.workflow_state = 'active')
                ORDER BY b.started_at, b.batch_id;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                batchIds.Add(reader.GetString(0));
            }
        }
        var opened = 0;
        var continued = 0;
        var skipped = 0;
        foreach (var batchId in batchIds)
        {
            // Cancellation is checked between batches, so the batches already done stay as
            // replayed.
            token.ThrowIfCancellationRequested();
            try
            {
                var pass = ApplyLessonToBatch(jobId, batchId, openingId, decisionId, restoredCareer, definition, current, token);
                opened += pass.Item1;
                continued += pass.Item2;
                skipped += pass.Item3;
            }
            catch (InvalidDataException error)
            {
                // This batch keeps the state the operator saw.
                EngineLog.Write(
                    $"Boundary lesson left an open batch as it was batch={EngineLogTerm.Word(batchId)} decision={EngineLogTerm.Word(decisionId)} after={EngineLogTerm.Kind(error)}");
            }
        }
        // Nothing is logged when no batch was touched.
        if (opened + continued + skipped > 0)
        {
            EngineLog.Write(
                $"Boundary lesson applied to open work job={EngineLogTerm.Word(jobId)} decision={EngineLogTerm.Word(decisionId)} joined={opened} split={continued} left={skipped}");
        }
        // Open-work replay never restores documents, so the restored count and its summary text
        // are always zero here.
        return new BoundaryLessonOpenWork(opened, continued, 0, skipped, OpenWorkSummary(
            joined: opened,
            split: continued,
            restored: 0));

        // Missing opening or continuation profiles become empty lists, so the replay
        // configuration never carries null profile lists.
        BoundaryReplayConfiguration ReplayConfiguration(JobDefinition setting) =>
            new(setting.SeparationMode, setting.SeparationBarcodeText, setting.BoundaryOpeningProfiles ?? [],
                setting.BoundaryContinuationProfiles ?? [], tuning);
    }

    /// <summary>What the operator-readable graph summary says the open work now holds, by effect.</summary>
    private static string? OpenWorkSummary(int joined, int split, int restored)
    {
        static string Documents(int count) => count == 1 ? "1 document" : $"{count} documents";
        var parts = new List<string>();
        if (joined > 0)
        {
            parts.Add(Documents(joined) + " joined to the document before " + (joined == 1 ? "it" : "them"));
        }
        if (split > 0)
        {
            parts.Add(Documents(split) + " started where " + (split == 1 ? "it" : "they") + " begin");
        }
        if (parts.Count > 0)
        {
            return "Applied to the open work: " + string.Join(", and ", parts) + ".";
        }
        // When nothing was joined, split or restored, the result is null, not an empty sentence.
        if (restored <= 0)
        {
            return null;
        }
        return "Put back in the open work: " + Documents(restored) + " grouped as before the lesson.";
    }

}
