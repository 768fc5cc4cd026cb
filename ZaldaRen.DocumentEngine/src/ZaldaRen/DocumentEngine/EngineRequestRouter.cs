/*
 * Connects engine requests to the document store and the processing pipeline, with the job-level
 * steps in between. Results from the pipeline are combined with per-job data read from the store,
 * and projected for the workspace when the request asks for a subset. The finite OCR capacity
 * handler is called twice per job and preparation group, once to begin and once to end; the key
 * built from those two ids lets the end call find the file count the begin call stored. Some state
 * is kept per job or for the router as a whole: a per-job guard that stops two background name
 * upgrades from running at once, and a count of boundary rereads in progress. The operator page
 * turn turns the image on disk and reads the page again, optionally reads the document again under
 * its type, and saves a correction; when anything fails before the save, it turns the image back.
 */
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class EngineRequestRouter
{
    private bool FinishGroundTruthSet(string jobId, IReadOnlyList<string> batchIds)
    {
        // The store call runs first, so an exception from it skips the hold release and every
        // notification. The two learners called with ?. are optional, and the method returns true
        // whenever it returns at all.
        store.FinishGroundTruthSet(jobId, batchIds);
        jobOperations.ReleaseForegroundHold();
        tableRuleLearner?.Notify(jobId);
        heldWorkRejudger?.Notify(jobId);
        saveBookkeeping.Notify(jobId, confirmation: true);
        junkShapeLearner.Notify(jobId);
        return true;
    }

    internal static CorrectionBatchResult SaveDocumentCorrectionsRetryingBatchRace(DocumentStore targetStore, string jobId,
                                                                                   string batchId,
                                                                                   IReadOnlyList<DocumentCorrectionBatchEntry> entries,
                                                                                   IReadOnlyList<DocumentResult>? expectedDocuments = null)
    {
        // Null when no expected documents are given. Otherwise they are keyed by id with ordinal
        // comparison, and a duplicate id makes ToDictionary throw before anything is saved.
        var expected = expectedDocuments?.ToDictionary(document => document.Id, StringComparer.Ordinal);
        // The save is passed as a lambda so the retry helper can call it again with the same job,
        // batch, entries and expected map.
        return ConfirmationRaceRetry.Retrying(() => targetStore.SaveDocumentCorrections(
            jobId, batchId, entries, expected));
    }

    private ProcessResult WithTypeShapeAgreement(string jobId, ProcessResult saved,
                                                 bool project = false)
    {
        using var checking = ProgressStream.Phase("Checking types and values against similar documents");
        var adjusted = store.RescoredAfterCommittedWave(jobId, saved);
        // When rescoring hands back the very same instance, it is returned as is; the workspace
        // projection runs only when rescoring produced a new result and the caller asked for
        // projection.
        return ReferenceEquals(adjusted, saved) ? saved :
            project ? ProjectForWorkspace(adjusted) : adjusted;
    }

    private IReadOnlyList<JobSuggestion> ListJobSuggestionsAndUpgradeNames(string jobId)
    {
        // Tracing is on only when the variable is exactly "1". Without it, each Mark call returns
        // at once and the trace id stays empty.
        var trace = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1";
        var traceId = trace ? Guid.NewGuid().ToString("N") : string.Empty;
        var clock = Stopwatch.StartNew();
        var previous = 0L;
        void Mark(string step)
        {
            if (!trace)
            {
                return;
            }

            var now = clock.ElapsedTicks;
            EngineLog.Write($"ListJobSuggestions {EngineLogTerm.Word(traceId)} {EngineLogTerm.Word(step)} elapsedTicks={now} deltaTicks={now - previous}");
            previous = now;
            // The clock restarts after each mark, so elapsedTicks on the next line counts only
            // from the previous mark.
            clock.Restart();
        }

        Mark("started");
        try
        {
            var durable = store.ListJobSuggestions(jobId, out var doubtedLayoutCandidates);
        Mark("store-list");
        // Every suggestion is kept except document-type suggestions whose proposed label is a
        // guess; those are left for the background upgrade below.
        var suggestions = durable.Where(item => item.Kind != "document-type" || !item.ProposedLabelIsGuess)
            .ToList();
        // The guesses are taken from the full durable list, so they can include the suggestions
        // held back above.
        var guesses = durable.Where(RulesLearning.NeedsPictureType).ToList();
        var doubted = store.DoubtedLayoutsToAsk(jobId, doubtedLayoutCandidates);
        Mark("doubted-layouts");
        StartSuggestedTypeFieldDesigns(jobId, suggestions);
        // The background upgrade starts only when there are guesses or doubted layouts, the job is
        // not paused, and no upgrade is running for this job yet. TryAdd acts as a per-job guard,
        // so a second call while one is running adds no task.
        if ((guesses.Count > 0 || doubted.Count > 0) && !jobOperations.IsPaused(jobId) &&
            suggestionNameUpgradesInFlight.TryAdd(jobId, true))
        {
            // The task is not awaited: the caller gets the suggestions at once, and upgraded names
            // show up only on a later listing.
            _ = Task.Run(async () =>
            {
                try
                {
                    await AskAboutLayoutsAsync(jobId, doubted);
                    if (guesses.Count > 0)
                    {
                        using var progress = ProgressStream.Phase("Classifying suggested pictures");
                        tableRuleLearner!.UpgradeDocumentTypeGuesses(guesses);
                    }
                }
                finally
                {
                    // The guard is removed even when the upgrade throws, so a later listing can
                    // start a new one for the same job.
                    suggestionNameUpgradesInFlight.TryRemove(jobId, out _);
                }
            });
        }

        return suggestions;
        }
        finally
        {
            // The finished mark runs on the exception path too, so a traced failure still logs its
            // timing.
            Mark("finished");
        }
    }

    private async Task<object?> PrepareJournalledCaptureAsync(EngineRequest request, Action<PipelineProgress>? progress)
    {
        // The rolling setting is read once, so preparation and the returned result use the same
        // value even if the setting changes during the await.
        var rolling = RollingPreparationOn;
        var classificationContext = SemanticContextFor(request);
        await JournalledCaptureSourceSeparation.PrepareAndClassifyAsync(
            store, pipeline, request.JobId!, request.AcquisitionId!,
            request.Files!, pipeline.ArchiveJobStorageRoot,
            rolling, classificationContext,
            readers => TuneJournalledSourceSeparation(request, readers), progress);
        // Built only after preparation and classification have completed. It reports the OCR
        // profile of the context that was used, and the pipeline's reader count.
        return new QueuedClassificationResult(
            request.AcquisitionId!, classificationContext.OcrProfile,
            rolling, pipeline.ClassificationReaderCount);
    }

    private async Task<object?> ChangeFiniteOcrCapacityAsync(EngineRequest request, bool begin)
    {
        // Both the begin and the end call need a job id and a group id that parses as a Guid,
        // because together they form the owner key.
        if (!Guid.TryParse(request.PreparationGroupId, out _) || string.IsNullOrWhiteSpace(request.JobId))
        {
            throw new InvalidDataException("A finite folder capacity phase requires its job and group identity.");
        }

        // For example, job "j1" and group G give the owner "j1:G"; the end call must pass the same
        // pair to reach the stored file count.
        var owner = request.JobId + ":" + request.PreparationGroupId;
        // Rolling preparation applies only to a begin call with rolling on and an OCR profile
        // other than "enhanced". An end call always has rolling false.
        var rolling = begin && RollingPreparationOn &&
                      SemanticContextFor(request).OcrProfile != "enhanced";
        if (begin)
        {
            if (!store.ListJobs().Any(job => job.Id == request.JobId))
            {
                throw new InvalidDataException("The finite folder job no longer exists.");
            }

            var exclusive = request.PreparationExclusiveCapacity;
            if (rolling)
            {
                // Under rolling preparation, an unset exclusive choice becomes shared (false), so
                // the metadata policy below is skipped.
                exclusive ??= false;
            }

            // The choice is worked out from the captures only when neither the request nor rolling
            // settled it and no finite OCR capacity is active.
            if (exclusive is null && !pipeline.IsFiniteOcrCapacityActive)
            {
                var shape = Stopwatch.GetTimestamp();
                var captures = request.PreparationCaptures;
                // Every capture needs a Guid id and at least one non-blank file, and no capture id
                // may repeat. A null capture list passes this check.
                if (captures is not null &&
                    (captures.Any(capture => !Guid.TryParse(capture.CaptureId, out _) ||
                                             capture.Files is not { Length: > 0 } ||
                                             capture.Files.Any(string.IsNullOrWhiteSpace)) ||
                     captures.Select(capture => capture.CaptureId).Distinct(StringComparer.Ordinal).Count() !=
                     captures.Count))
                {
                    throw new InvalidDataException("The finite folder source metadata plan is invalid.");
                }

                // The predicate counts a capture as having journalled work when its wave journal
                // summary shows pages.
                exclusive = DocumentPipeline.PreferExclusiveFiniteOcr(
                    captures,
                    captureId => store.SummarizeWaveJournal(request.JobId, captureId).Pages > 0,
                    DocumentPipeline.CountFiniteSourcePages,
                    pipeline.CardHoldsNoReader);
                EngineLog.Write($"Finite OCR page metadata policy: elapsedMs={(long)Stopwatch.GetElapsedTime(shape).TotalMilliseconds}, preferExclusive={exclusive.GetValueOrDefault()}; shared through100 known unrecognized pages unless no reader holds the card, unknown or recovered work stays shared.");
            }

            var semanticContext = SemanticContextFor(request);
            // The first processing mode already pinned for any of the request's captures is
            // applied to the context, so a capture that was pinned earlier keeps its mode.
            var pinnedMode = (request.PreparationCaptures ?? []).Select(
                    capture => store.ReadProcessingMode(request.JobId, capture.CaptureId))
                .FirstOrDefault(mode => mode is not null);
            if (pinnedMode is not null)
            {
                semanticContext = pinnedMode.Apply(semanticContext);
            }

            // The sum of file counts over all captures, where a capture with null files counts 0;
            // for example, captures with 3 and 2 files give 5.
            var knownRun = (request.PreparationCaptures ?? []).Sum(capture => capture.Files?.Length ?? 0);
            if (rolling)
            {
                // With rolling, readers start now for the known run. Otherwise the count is stored
                // under the owner key and used only when this phase ends.
                await pipeline.StartReadersForKnownRunAsync(knownRun, CancellationToken.None);
            }
            else if (knownRun > 0)
            {
                _knownRunAfterOcr[owner] = knownRun;
            }
            if (knownRun > 0)
            {
                // Not awaited; card lanes warm while capacity begins.
                _ = pipeline.WarmCardLanesForKnownRunAsync(CancellationToken.None);
            }
            // Without an explicit choice, the pipeline's current exclusive setting is used.
            await pipeline.BeginProcessingOcrCapacityAsync(owner, CancellationToken.None, exclusive ?? pipeline.FiniteOcrExclusiveCapacity,
                request.PreparationCaptures, semanticContext);
            // The mode is resolved after capacity begins and is then pinned on each capture and on
            // the acquisition, so later reads of those sources use the same mode.
            var fixedMode = pipeline.ResolveProcessingMode(semanticContext, owner);
            foreach (var capture in request.PreparationCaptures ?? [])
            {
                store.PinProcessingMode(request.JobId, capture.CaptureId, fixedMode);
            }

            if (!string.IsNullOrWhiteSpace(request.AcquisitionId))
            {
                store.PinProcessingMode(request.JobId, request.AcquisitionId, fixedMode);
            }
        }
        else
        {
            await pipeline.EndFiniteOcrPhaseAsync(owner, CancellationToken.None);
            // TryRemove lets the stored count start readers at most once per owner, and only for a
            // begin call that was not rolling and had files.
            if (_knownRunAfterOcr.TryRemove(owner, out var storedContinuation))
            {
                _ = pipeline.StartReadersAfterOcrAsync(storedContinuation, CancellationToken.None);
            }
        }

        // Exclusive and rolling are read from the pipeline after the call, so rolling is reported
        // only while the pipeline is not exclusive.
        return new
        {
            groupId = request.PreparationGroupId,
            active = begin,
            exclusive = pipeline.FiniteOcrExclusiveCapacity,
            rolling = rolling && !pipeline.FiniteOcrExclusiveCapacity
        };
    }

    private async Task<ProcessResult> ContinueBootstrapAsync(EngineRequest request,
        CancellationToken cancellationToken, Action<PipelineProgress>? progress = null)
    {
        var semanticContext = SemanticContextFor(request);
        var waveJournal = WaveJournalFor(request, semanticContext);
        // Boundary tuning is read only when the request names a job; without one, the pipeline
        // runs with no tuning.
        var boundaryTuning = string.IsNullOrWhiteSpace(request.JobId) ? null
            : await store.RuntimeBoundaryTuningForReadingAsync(request.JobId, cancellationToken);
        // The work root is claimed and released under the request's job, or under WorkOwnerJobId
        // when there is no job id.
        var result = await pipeline.ProcessAsync(request.Files!, [], cancellationToken,
            request.SeparationMode, request.SeparationBarcodeText, progress, request.BoundaryOpeningProfiles,
            request.BoundaryContinuationProfiles, request.MaxDocumentsToUnderstand, waveJournal: waveJournal,
            boundaryTuning: boundaryTuning,
            workRootClaim: WorkRootClaimFor(request.JobId ?? request.WorkOwnerJobId),
            workRootRelease: WorkRootReleaseFor(request.JobId ?? request.WorkOwnerJobId),
            semanticContext: semanticContext,
            fileSources: request.FileSources);
        // The new result is merged into the batch the request carried.
        return DocumentPipeline.MergeBootstrapResults(request.Batch!, result);
    }

    // When the stored batch still shows one of the request's sources as its
    // origin, the source's own arrival is carried over; when no source is
    // left, the files stand as given.
    internal static IReadOnlyList<FileSource>? StoredFileSources(ProcessResult stored,
                                                                  IReadOnlyList<string> files)
    {
        // Paths are compared as full paths, ignoring case. Pages with no source path or no source
        // separation add nothing.
        var byPath = new Dictionary<string, FileSource>(StringComparer.OrdinalIgnoreCase);
        foreach (var page in stored.Documents.SelectMany(document => document.Pages))
        {
            if (!string.IsNullOrWhiteSpace(page.SourcePath) && page.SourceSeparation is not null)
            {
                // TryAdd keeps the first page seen for each path, so later pages from the same
                // file cannot replace its source.
                byPath.TryAdd(Path.GetFullPath(page.SourcePath), new FileSource(
                    page.SourceSeparation, page.SourceKind, page.Arrival));
            }
        }

        if (byPath.Count == 0)
        {
            return null;
        }

        // The result keeps the order of the files. A file whose full path matches no stored page
        // gets a null entry.
        return [.. files.Select(file => byPath.GetValueOrDefault(Path.GetFullPath(file))!)];
    }

    private async Task<ProcessResult> ReprocessReviewedAsync(EngineRequest request, CancellationToken cancellationToken,
                                                             Action<PipelineProgress>? progress = null,
                                                             CancellationToken stopBeforeNextDocument = default)
    {
        try
        {
            return await HandleRefreshBatchSchemaAsync(request, progress, cancellationToken, stopBeforeNextDocument);
        }
        catch (OperationCanceledException) when (stopBeforeNextDocument.IsCancellationRequested &&
                                                   !cancellationToken.IsCancellationRequested)
        {
            var stored = store.GetBatch(request.JobId!, request.BatchId!) ??
                         throw new InvalidDataException("The active batch could not be found. Reopen the job before refreshing it.");
            // The stored batch is returned unchanged and marked as stopped, with 0 and the stored
            // document count.
            return stored with { RereadStopped = new RereadStopped(0, stored.Documents.Count) };
        }
    }

    private async Task<ProcessResult> ApplyConfirmedTypeExamplesToStoredBatchOnceAsync(EngineRequest request, System.Threading.CancellationToken cancellationToken)
    {
        // Null loaded ids leave the whole result unprojected; otherwise the batch must contain
        // them, and the result is cut down to them.
        var loadedIds = WorkspaceResponseProjection.ValidateLoadedDocumentIds(request.DocumentIds);
        // Description maps are read once, before the command runs, and then applied to its result.
        var descriptionMaps = store.ReadLayoutRuntimeRoutes(request.JobId!).Descriptions;
        var folded = await StoredBatchCommands.ApplyConfirmedTypeExamplesAsync(
            store, request.JobId!, request.BatchId!,
            async (batch, lookups) =>
            {
                // Membership is checked on the batch the command supplies, inside the command, not
                // on a batch read earlier.
                WorkspaceResponseProjection.ValidateMembership(batch, loadedIds);
                return FinalLineItemDescriptionProjection.Apply(
                    await ApplyConfirmedTypeExamplesAsync(
                        request.JobId!, batch, request.DocumentTypes ?? [], cancellationToken,
                        lookups, true, SemanticContextFor(request), reextractBudget: int.MaxValue),
                    descriptionMaps);
            });
        return loadedIds is null ? folded :
            WorkspaceResponseProjection.Project(folded, loadedIds);
    }

    internal async Task<ProcessResult> ReclassifyBoundaryDocumentsAsync(EngineRequest request,
                                                                        System.Threading.CancellationToken cancellationToken,
                                                                        bool forOperator = false)
    {
        // The counter goes up before the reread and back down in finally, so it stays right when
        // the reread throws or is cancelled.
        Interlocked.Increment(ref boundaryRereadsRunning);
        try
        {
            return await RereadBatchFieldsAsync(request, cancellationToken, forOperator);
        }
        finally
        {
            Interlocked.Decrement(ref boundaryRereadsRunning);
        }
    }

    private ProcessResult ProjectForWorkspace(ProcessResult batch) => WorkspaceResponseProjection.Project(batch);

    private async Task<ProcessResult> ApplyConfirmedTypeExamplesAsync(string jobId, ProcessResult batch,
                                                                      IReadOnlyList<DocumentTypeSchema> documentTypes,
                                                                      CancellationToken cancellationToken,
                                                                      LookupPlan? lookups = null,
                                                                      bool reextractTypeChanges = true,
                                                                      SemanticWorkContext? semanticContext = null,
                                                                      int reextractBudget = 3)
    {
        using var applying = ProgressStream.Phase("Applying what you confirmed before");
        // All per-job inputs are read from the store when this call is made, and the progress
        // phase covers the whole pipeline call.
        return await pipeline.ApplyConfirmedTypeExamplesAsync(batch, documentTypes,
            store.GetDocumentTypeExamples(jobId, 5000), json, cancellationToken, lookups,
            store.TypeTuningFor(jobId), reextractTypeChanges, semanticContext, reextractBudget,
            PreparedDocumentCommands.AdoptedRoutesFor(store, jobId), store.TypeEvidenceFor(jobId),
            store.CaseRouteFor(jobId), store.ReadOwnNames(jobId));
    }

    private Func<DocumentResult, DocumentTypeSuggestion?>? EarnedTypeFor(string? jobId)
    {
        // Returns null when there is no job id or the job has no type evidence, so callers can
        // tell there is nothing to suggest. The evidence is read once and captured by the returned
        // function.
        if (!string.IsNullOrWhiteSpace(jobId))
        {
            var evidence = store.TypeEvidenceFor(jobId);
            if (evidence is not null)
            {
                return document => evidence.Suggest(document, json);
            }
        }

        return null;
    }

    internal static async Task<ProcessResult> BesideTruthSuppliedAsync(EngineRequest request,
        ProcessResult batch, System.Func<ProcessResult, Task<ProcessResult>> project)
    {
        // Documents are matched by the full path of their source against the truth-supplied set.
        var supplied = DocumentPipeline.TruthSuppliedSources(request.TruthSuppliedFiles);
        if (!batch.Documents.Any(document =>
                document.SourcePath is not null && supplied.Contains(Path.GetFullPath(document.SourcePath))))
        {
            // When no document comes from a truth-supplied file, the whole batch is projected as
            // usual.
            return await project(batch);
        }

        var live = batch.Documents.Where(document => document.SourcePath is null ||
                      !supplied.Contains(Path.GetFullPath(document.SourcePath))).ToList();
        if (live.Count == 0)
        {
            // Every member rides the pass itself; nothing corpus-bound is left
            // to project or budget, and counts need no re-shaping over the pass.
            return batch;
        }

        // Only documents from other files are projected.
        var projected = await project(batch with { Documents = live });
        var byId = projected.Documents.ToDictionary(document => document.Id, StringComparer.Ordinal);
        // The original order is rebuilt: truth-supplied documents stay in their places, and the
        // rest are swapped for their projected copies by id. A document the projection dropped is
        // left out by OfType. For example, [A truth, B, C] with the projection returning [B', D]
        // gives [A, B'], and D is added next.
        List<DocumentResult> slots = [.. batch.Documents.Select(
            document => document.SourcePath is not null && supplied.Contains(Path.GetFullPath(document.SourcePath))
                ? document : byId.GetValueOrDefault(document.Id)).OfType<DocumentResult>()];
        var placed = slots.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
        // Projected documents with ids that are not in the batch go at the end, giving [A, B', D]
        // in the example.
        slots.AddRange(projected.Documents.Where(document => !placed.Contains(document.Id)));
        // The other batch properties come from the projected result. A repeated id in the
        // projection would make ToDictionary throw.
        return projected with { Documents = slots };
    }

    private static bool IsDocumentConfirmation(CorrectionInput? correction) =>
        correction?.Kind.Equals("document-confirmed", StringComparison.OrdinalIgnoreCase) == true;
}

internal sealed partial class EngineRequestRouter
{
    /// <summary>Reads one page of a batch again at the turn its image now holds, its page reserved
    /// like any other read; the job's turn lessons are left out, so the operator's turn stands.</summary>
    Task<PageResult> AddPageToBatchAsync(PageResult page, CancellationToken cancellationToken) =>
        pipeline.RereadUnreadPageAsync(page, "", cancellationToken);

    /// <summary>
    /// Reads a reviewed batch's documents again under one type. Documents named in
    /// <paramref name="keep"/>, and with <paramref name="requireVisibleSheets"/> those with a page
    /// that was not read, stay as they are; <paramref name="preserveIntendedRouting"/> keeps each
    /// document's type instead of checking it again.
    /// </summary>
    async Task<ProcessResult> ConfirmReviewedBatchReadAsync(ProcessResult batch, IReadOnlyCollection<string> keep,
        bool requireVisibleSheets, CancellationToken cancellationToken, DocumentTypeSchema schema, bool preserveIntendedRouting = false)
    {
        // Documents are read again one at a time, and their order stays as it was. Since && binds
        // tighter than ||, a document is kept when its id is in keep, or when requireVisibleSheets
        // is set and it has an unread page.
        List<DocumentResult> documents = [];
        foreach (var document in batch.Documents)
            documents.Add(keep.Contains(document.Id) || requireVisibleSheets && document.Pages.Any(UnreadPageReread.IsUnread)
                ? document
                : await pipeline.ReextractPreparedDocumentAsync(document, schema, cancellationToken, verifyType: !preserveIntendedRouting));
        return batch with { Documents = documents };
    }
}

internal static partial class OperatorPageTurn
{
    /// <summary>The operator's turn of one page of a stored document (its place among the
    /// document's pages, first is 1): the image is turned on disk, the page read again at that
    /// turn, the document carried onto the turned page and, when its type is named, read again
    /// under it with the reviewed work kept; then it is saved as a page-turned correction. A turn
    /// its owner already saved answers with that receipt.</summary>
    internal static async Task<BatchBoundaryMutationResult> RunAsync(
        DocumentStore store, string jobId, string batchId, string documentId, int position, int quarterTurns,
        DocumentTypeSchema? expectedType,
        Func<PageResult, CancellationToken, Task<PageResult>> readPageAsync,
        Func<ProcessResult, DocumentTypeSchema, bool, CancellationToken, Task<ProcessResult>> confirmReadAsync,
        Action<PipelineProgress>? progress, CancellationToken cancellationToken, PageTurnOwnership.Owner? ownership)
    {
        var stored = store.GetBatchDocument(jobId, batchId, documentId) ??
            throw new InvalidDataException("That document no longer exists. Reload the batch before trying again.");
        if (position < 1 || position > stored.Pages.Count)
            throw new InvalidDataException("That page is not in the document. Reload the document before trying again.");
        var page = stored.Pages[position - 1];
        // A receipt the owner already saved is returned before the type check, so a repeated
        // request still gets its answer after the document's type has changed.
        if (ownership is not null && store.PageTurnReceipt(jobId, batchId, documentId, page.Number, ownership.Id) is { } receipt)
            return receipt;
        if (expectedType is not null && !SameType(stored, expectedType))
            throw new InvalidDataException("This document is no longer read as that type. Reopen it before turning its page.");

        progress?.Invoke(new PipelineProgress(ProgressStage, 0, 1));
        // quarterTurns is first brought into 0 to 3, so negative turns work. For example, a page
        // at 90 turned by -1 gives (-1%4+4)%4 = 3, then (90+270)%360 = 0; a turn of 5 from 90
        // gives 180.
        int wanted = (page.RotationDegrees + (quarterTurns % 4 + 4) % 4 * 90) % 360;
        // The returned angle is compared with the wanted turn and with the stored one to tell a
        // full, partial or failed turn apart.
        int onDisk = SetTurn(page.PreviewPath, page.RotationDegrees, wanted);
        // Nothing on disk moved: the stored page still matches its image.
        if (onDisk == page.RotationDegrees && onDisk != wanted)
            throw new InvalidDataException(PageImageTurnNotFinished);
        try
        {
            // If the image reached a turn other than the one asked for, the page is marked not
            // read at that angle. Otherwise it is read at the wanted turn and carried onto the
            // stored page.
            var turned = onDisk != wanted
                ? NotReadAt(page, page.PreviewPath, onDisk)
                : Carry(page, await readPageAsync(page with { RotationDegrees = wanted }, cancellationToken), page.PreviewPath, wanted);
            // The quarter turns from the old angle to the new one, kept in 0 to 3; for example,
            // from 90 to 0 gives (−90+360)%360/90 = 3.
            int relative = ((turned.RotationDegrees - page.RotationDegrees) % 360 + 360) % 360 / 90;
            // The stored page's pixel size is passed so the document can be rebased from the
            // original dimensions.
            var replacement = Rebase(stored, page, turned, relative, page.PixelWidth, page.PixelHeight);
            // The document is read again under its type only when the turned page was read. A page
            // that was not read keeps its type.
            if (expectedType is not null && string.IsNullOrWhiteSpace(turned.NotReadReason))
            {
                var now = DateTimeOffset.UtcNow;
                var read = await confirmReadAsync(new ProcessResult(batchId, now, now, [replacement], []), expectedType, true, cancellationToken);
                // If the reread leaves out this document, the rebased replacement is used, and the
                // reviewed work is merged with the protection stored for this document.
                replacement = KeepReviewedWork(replacement,
                    read.Documents.FirstOrDefault(document => document.Id == documentId) ?? replacement,
                    store.ReadPageTurnProtection(jobId, batchId, documentId));
            }
            // Rotation findings are worked out from the final pages, after any reread.
            replacement = replacement with { ValidationFindings = WithRotationFindings(replacement.ValidationFindings, replacement.Pages) };
            // The correction records the rotation before and after, and the operation id when the
            // turn is owned, which is what the receipt lookup above relies on.
            var correction = new CorrectionInput("page-turned", PageTarget(documentId, page.Number),
                System.Text.Json.JsonSerializer.Serialize(new { rotationDegrees = page.RotationDegrees }, Json),
                System.Text.Json.JsonSerializer.Serialize(new { rotationDegrees = turned.RotationDegrees }, Json),
                ownership is null ? null : System.Text.Json.JsonSerializer.Serialize(new { operationId = ownership.Id }, Json));
            var saved = store.TurnPage(jobId, batchId, stored, replacement, page.Number, correction, ownership);
            progress?.Invoke(new PipelineProgress(ProgressStage, 1, 1));
            return saved;
        }
        catch
        {
            // An unsaved turn puts the image back the way the stored page holds it.
            if (ownership is null || !store.PageTurnWasSaved(jobId, batchId, documentId, page.Number, ownership.Id))
                SetTurn(page.PreviewPath, onDisk, page.RotationDegrees);
            throw;
        }
    }
}
