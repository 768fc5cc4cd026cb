/*
 * Adds one wave of files to an existing batch and returns the combined batch as the workspace sees
 * it. When the request's acquisition id is already committed, the saved result is returned without
 * reading anything. Otherwise it loads the job's lookups, layout routes and intake rules, runs the
 * pipeline, applies confirmed types, line-item descriptions and choice fields, saves the wave, and
 * then trims learned junk and checks type shape. The other two methods retry the confirmed-type
 * pass on a stored batch when another write changed it, and ask the model to type doubted layouts
 * by majority answer.
 */
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class EngineRequestRouter : IDisposable
{
    /// <summary>Appends work to a batch.</summary>
    public async Task<ProcessResult> AppendToBatchAsync(EngineRequest request, CancellationToken cancellationToken, Action<PipelineProgress> progress)
    {
        // Phase timings are kept in milliseconds per phase name. They feed the summary that is
        // written when an append is slow.
        var appendClock = Stopwatch.StartNew();
        var appendPhases = new Dictionary<string, long>(StringComparer.Ordinal);
        long appendPhaseStarted = 0;
        // A single shared start stamp is used, so phases must not overlap: each phase must
        // complete before the next starts. For example, a phase started at 120ms and completed at
        // 450ms adds 330.
        void StartAppendPhase(string phase, string state)
        {
            var now = appendClock.ElapsedMilliseconds;
            // Time is added only for a phase that was started; a completion without a start is
            // logged but records nothing.
            if (string.Equals(state, "completed", StringComparison.Ordinal) && appendPhases.TryGetValue(phase, out var active))
                appendPhases[phase] = active + (now - appendPhaseStarted);
            if (state == "completed")
                EngineLog.Write($"Append wave phase {EngineLogTerm.Word(phase)} completed at {now}ms.");
            else
                EngineLog.Write($"Append wave phase {EngineLogTerm.Word(phase)} {EngineLogTerm.Word(state)} at {now}ms.");
            // The reset runs after the log line, so starting a phase again discards its earlier
            // time.
            if (state == "started") { appendPhases[phase] = 0; appendPhaseStarted = now; }
        }
        StartAppendPhase("append-preparation", "started");
        var semanticContext = SemanticContextFor(request);
        // This is the replay path, and it runs before the batch check. State counts that are
        // missing show as 0 in the log.
        if (!string.IsNullOrWhiteSpace(request.AcquisitionId))
        {
            var saved = store.GetCommittedAcquisition(request.JobId, request.AcquisitionId);
            if (saved is not null)
            {
                var batchStates = store.BatchDocumentStates(request.JobId, saved.BatchId);
                EngineLog.Write($"append-to-batch: this wave's work is already saved (batch {EngineLogTerm.Word(saved.BatchId)}: {saved.Documents.Count} documents in work; " +
                    $"active {batchStates.GetValueOrDefault("active")}, training {batchStates.GetValueOrDefault("training")}, exported {batchStates.GetValueOrDefault("exported")}, " +
                    $"frozen {batchStates.GetValueOrDefault("frozen")}, deleted {batchStates.GetValueOrDefault("deleted")}, {batchStates.Values.Sum()} in all); answered from the store without reading again.");
                return ProjectForWorkspace(saved);
            }
        }
        if (!store.BatchExists(request.JobId, request.BatchId))
            throw new InvalidDataException("The active batch could not be found. Reopen the job before adding pages.");
        // The lookup plan stays open until the method ends. The confirmed-type step below captures
        // it after the pipeline has finished.
        using var lookups = store.OpenLookupPlan(request.JobId);
        var (layoutIndex, layoutFields, layoutTable, layoutNumeric, layoutDescriptions) = store.ReadLayoutRuntimeRoutes(request.JobId);
        var intakeRules = store.ReadIntakeRules(request.JobId);
        var journal = WaveJournalFor(request, semanticContext);
        StartAppendPhase("append-preparation", "completed");
        StartAppendPhase("append-pipeline", "started");
        // Boundary tuning is awaited before the pipeline starts, and the same layout routes read
        // above are handed over.
        var stored = await pipeline.ProcessAsync(
            request.Files,
            request.DocumentTypes ?? [],
            cancellationToken,
            request.SeparationMode,
            request.SeparationBarcodeText,
            progress,
            request.BoundaryOpeningProfiles,
            request.BoundaryContinuationProfiles,
            lookups: lookups,
            layouts: layoutIndex,
            layoutFields: layoutFields,
            layoutTable: layoutTable,
            layoutNumeric: layoutNumeric,
            layoutDescriptions: layoutDescriptions,
            waveJournal: journal,
            boundaryTuning: await store.RuntimeBoundaryTuningForReadingAsync(request.JobId, cancellationToken),
            workRootClaim: WorkRootClaimFor(request.JobId),
            workRootRelease: WorkRootReleaseFor(request.JobId),
            semanticContext: semanticContext,
            intake: intakeRules,
            fileSources: request.FileSources,
            truthSuppliedFiles: request.TruthSuppliedFiles,
            earnedTypeFor: EarnedTypeFor(request.JobId));
        StartAppendPhase("append-pipeline", "completed");
        // The wave's plain reading takes the confirmed types of the job's active types before it is stored.
        Task<ProcessResult> ApplyActiveConfirmedTypeToPlainStoredAsync(ProcessResult plain) =>
            ApplyConfirmedTypeExamplesAsync(request.JobId, plain, request.DocumentTypes ?? [], cancellationToken,
                lookups, semanticContext: semanticContext);
        // Recovery is taken from the pipeline result here because the saved copy has it cleared;
        // it is put back on the returned result at the end.
        var recovery = stored.Recovery;
        StartAppendPhase("confirmed-type-projection", "started");
        // The confirmed-type projection is passed as a delegate together with the request rather
        // than being applied directly.
        stored = await BesideTruthSuppliedAsync(request, stored, ApplyActiveConfirmedTypeToPlainStoredAsync);
        StartAppendPhase("confirmed-type-projection", "completed");
        StartAppendPhase("description-projection", "started");
        // This uses the same layout descriptions that the pipeline received.
        stored = FinalLineItemDescriptionProjection.Apply(stored, layoutDescriptions);
        StartAppendPhase("description-projection", "completed");
        StartAppendPhase("choice-fields", "started");
        stored = await WithChoiceFieldsAsync(request.JobId, stored, cancellationToken);
        StartAppendPhase("choice-fields", "completed");
        StartAppendPhase("wave-persistence", "started");
        using (ProgressStream.Phase("Saving the batch"))
        {
            // The acquisition id passed here is the same key that the replay lookup at the top
            // checks. A trailing document is held only when the nullable flag is exactly true.
            var combined = ProjectForWorkspace(store.AppendToBatchLatest(
                request.JobId,
                request.BatchId,
                SourceEnd.Close(stored, request) with { Recovery = null },
                request.AcquisitionId,
                hold: request.HoldTrailingDocument == true ? new WaveHold(request.Files) : null));
            StartAppendPhase("wave-persistence", "completed");
            // Junk removal is limited to the ids of this wave's documents, not the whole batch.
            combined = WithoutLearnedJunk(request.JobId, combined, stored.Documents.Select(document => document.Id));
            // The consumed source count from the save is copied back so that it survives the
            // type-shape pass.
            combined = WithTypeShapeAgreement(request.JobId, combined, true) with
            {
                ConsumedSourceCount = combined.ConsumedSourceCount,
            };
            // Timing summary, written only when the whole append took ten seconds or more.
            if (appendClock.ElapsedMilliseconds >= 10_000)
                EngineLog.Write($"Append wave total_ms={appendClock.ElapsedMilliseconds} documents={stored.Documents.Count} preparation_ms={appendPhases.GetValueOrDefault("append-preparation")} reading_ms={appendPhases.GetValueOrDefault("append-pipeline")} types_ms={appendPhases.GetValueOrDefault("confirmed-type-projection")} saving_ms={appendPhases.GetValueOrDefault("wave-persistence")}");
            // A null recovery leaves the combined result as it is.
            return recovery is null ? combined : combined with { Recovery = recovery };
        }
    }

    /// <summary>
    /// Applies the confirmed type examples to the stored batch, trying again on the newer batch when another write
    /// changed it meanwhile, up to three attempts.
    /// </summary>
    public async Task<ProcessResult> ApplyConfirmedTypeExamplesToStoredBatchAsync(EngineRequest request, CancellationToken cancellationToken)
    {
        // Attempts 1 and 2 swallow the batch-changed exception and try again. On attempt 3 the
        // filter fails, so the exception propagates, which means there are at most three tries.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await ApplyConfirmedTypeExamplesToStoredBatchOnceAsync(request, cancellationToken);
            }
            catch (DocumentStore.BatchChangedWhilePreservingException) when (attempt < 3)
            {
                EngineLog.Write($"apply-confirmed-type-examples met a newer write to its batch on attempt {attempt}; applying again to the newer batch.");
            }
        }
    }

    /// <summary>
    /// Asks the model to classify the texts of each doubted layout and records the majority answer as that layout's type.
    /// </summary>
    internal async Task AskAboutLayoutsAsync(string jobId, IReadOnlyList<DocumentStore.DoubtedLayoutCandidate> candidates)
    {
        // Texts are classified one at a time with no cancellation, so this loop cannot be
        // cancelled.
        foreach (var candidate in candidates)
        {
            var answers = new List<string>();
            foreach (var askText in candidate.AskTexts)
            {
                // Blank texts are not sent to the model, but they still count in the total that is
                // recorded below.
                if (string.IsNullOrWhiteSpace(askText)) continue;
                answers.Add(await pipeline.ClassifyOpenAsync(askText, CancellationToken.None,
                    new(SemanticExecutionOrigin.LearningReplay, jobId)));
            }
            // A candidate with no majority answer is skipped and nothing is recorded for it.
            if (DocumentStore.MajorityAnswer(answers) is not { } majority) continue;
            var agreeing = answers.Count(answer => answer == majority);
            // For example, with 5 ask texts of which one is blank, and 3 of the 4 answers saying
            // the same type, that type is recorded as 3 agreeing out of 5.
            store.RecordLayoutTypeAnswer(jobId, candidate.LayoutKey, majority, agreeing, candidate.AskTexts.Count, candidate.MemberDocumentIds);
            EngineLog.Write($"Missing-type route: layout with {candidate.MemberDocumentIds.Count} model-typed document(s) filed as {EngineLogTerm.Word(candidate.FiledType)} answered {EngineLogTerm.Word(majority)} {agreeing} of {candidate.AskTexts.Count} time(s).");
        }
    }
}
