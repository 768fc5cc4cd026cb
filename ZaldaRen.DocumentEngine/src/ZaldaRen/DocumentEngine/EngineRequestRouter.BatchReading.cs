using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class EngineRequestRouter : IDisposable
{
    public async Task<JobSpeedMeasurement> MeasureJobSpeedAsync(EngineRequest request, CancellationToken cancellationToken, Action<PipelineProgress>? progress)
    {
        var context = SemanticContextFor(request);
        var jobId = request.JobId;
        // Throws rather than returns an empty measurement, so the caller never receives a figure
        // built on no batch.
        var latest = store.GetLatestBatch(jobId) ?? throw new InvalidDataException("This job has no processed batch yet, so there is nothing to measure against.");
        var files = new List<string>();
        var examined = 0;
        foreach (var source in latest.Documents)
        {
            // Documents that recorded several source paths use all of them; older entries with
            // only a single SourcePath fall back to that one path.
            var sourcePaths = source.SourcePaths is { Count: > 0 } stored ? stored : [source.SourcePath];
            // Files that have been deleted since the batch ran are skipped, and a path shared by
            // several documents is queued only once.
            foreach (var file in sourcePaths.Where(File.Exists).Where(path => !files.Contains(path)))
            {
                files.Add(file);
            }
            examined += source.Pages.Count;
            // The check runs after a whole document is added, so the sample can pass 40 pages:
            // documents of 30 and 25 pages give 55.
            if (examined >= 40) break;
        }
        // Raised only when every recorded source file has gone from disk.
        if (files.Count == 0) throw new InvalidDataException("The last batch's source files are no longer on disk, so there is nothing to re-read.");
        using var boundaryLookups = store.OpenLookupPlan(jobId);
        var (layouts, fieldRoutes, tableRoutes, numericRoutes, descriptionRoutes) = store.ReadLayoutRuntimeRoutes(jobId);
        var intakeRules = store.ReadIntakeRules(jobId);
        var tuning = store.RuntimeBoundaryTuningFor(jobId);
        var ephemeralWorkRoots = new List<string>();
        JobSpeedMeasurement measurement;
        try
        {
            // Latency, not yield: processing is asynchronous, so page 1 cannot tell us
            // whether page 2 still needed starting. The first run therefore pays one small
            // boot; it is discarded. The second is the speed the operator is promised. We
            // time the second run alone and keep its result, because it is the run that
            // actually finishes this job — so its reviewable pages are the right figure.
            if (files.Count > 1)
            {
                // Warm-up run on the first file only. Its result is ignored, but any work roots it
                // creates are still collected for cleanup.
                await pipeline.ProcessAsync(
                    new[] { files[0] }, request.DocumentTypes, cancellationToken,
                    request.SeparationMode, request.SeparationBarcodeText, progress,
                    request.BoundaryOpeningProfiles, request.BoundaryContinuationProfiles,
                    lookups: boundaryLookups, layout: layouts, layoutFieldMaps: fieldRoutes,
                    layoutTableMaps: tableRoutes,
                    layoutNumericMaps: numericRoutes,
                    layoutLineItemDescriptionMaps: descriptionRoutes,
                    boundaryTuning: tuning,
                    ephemeralWorkRootCreated: root => ephemeralWorkRoots.Add(root),
                    releaseWorkRoot: WorkRootReleaseFor(jobId),
                    semanticContext: context,
                    intakeRules: intakeRules);
                // The warm-up file is left out of the timed set, so the timed figures never count
                // it. A job with a single file skips the warm-up and times that file.
                files.RemoveAt(0);
            }
            // The timer starts after the warm-up and covers processing, confirmed-example typing
            // and description projection.
            var timer = Stopwatch.StartNew();
            var result = await pipeline.ProcessAsync(
                files.ToArray(), request.DocumentTypes, cancellationToken,
                request.SeparationMode, request.SeparationBarcodeText, progress,
                request.BoundaryOpeningProfiles, request.BoundaryContinuationProfiles,
                lookups: boundaryLookups, layout: layouts, layoutFieldMaps: fieldRoutes,
                layoutTableMaps: tableRoutes,
                layoutNumericMaps: numericRoutes,
                layoutLineItemDescriptionMaps: descriptionRoutes,
                boundaryTuning: tuning,
                ephemeralWorkRootCreated: root => ephemeralWorkRoots.Add(root),
                releaseWorkRoot: WorkRootReleaseFor(jobId),
                semanticContext: context,
                intakeRules: intakeRules);
            result = await ApplyConfirmedTypeExamplesAsync(jobId, result, request.DocumentTypes, cancellationToken, boundaryLookups, semanticContext: context);
            result = FinalLineItemDescriptionProjection.Apply(result, descriptionRoutes);
            timer.Stop();
            var reviewable = result.Documents.Sum(document => document.Pages.Count);
            var documents = result.Documents.Count;
            // A document counts as classified when its type came from a layout or from confirmed
            // examples. A null source counts as unclassified.
            var classified = result.Documents.Count(document => (document.DocumentTypeSource ?? "").StartsWith("layout", StringComparison.Ordinal) || document.DocumentTypeSource == "confirmed-examples");
            measurement = new JobSpeedMeasurement(jobId, reviewable, documents,
                Math.Round(reviewable / Math.Max(timer.Elapsed.TotalMinutes, 0.000001), 1),
                classified, documents > 0 ? Math.Round(classified / (double)documents, 4) : 0d,
                Math.Round(timer.Elapsed.TotalSeconds, 1));
        }
        catch
        {
            // On failure, each root is discarded separately and a cleanup error is only logged, so
            // the original exception is the one rethrown.
            foreach (var root in ephemeralWorkRoots) { try { store.DiscardReleasedJobWorkRoot(jobId, root); } catch (Exception exception) { EngineLog.Write($"Speed-check cleanup for {EngineLogTerm.Word(root)} could not complete after {EngineLogTerm.Word(exception.GetType().Name)}."); } }
            throw;
        }
        // On success there is no guard, so a cleanup failure here surfaces to the caller instead
        // of the measurement.
        foreach (var root in ephemeralWorkRoots) store.DiscardReleasedJobWorkRoot(jobId, root);
        return measurement;
    }

    public async Task<object> PrepareFolderAsync(
        EngineRequest request,
        Action<PipelineProgress>? progress)
    {
        // Captured before validation and capacity entry, so StartedAt includes any wait for OCR
        // capacity.
        var preparationStartedAt = DateTimeOffset.UtcNow;
        // The acquisition id must parse as a GUID, and the job must already be listed by the
        // store. Otherwise nothing is prepared.
        if (string.IsNullOrWhiteSpace(request.JobId)
            || string.IsNullOrWhiteSpace(request.AcquisitionId)
            || !Guid.TryParse(request.AcquisitionId, out _)
            || !store.ListJobs().Any(job => job.Id == request.JobId))
        {
            throw new InvalidDataException("A live job and its durable acquisition are required for folder preparation.");
        }

        await ChangeFiniteOcrCapacityAsync(request, begin: true);

        // Give this exact acquisition one durable preparation and represent
        // it as the existing first-run journal. Recovery never starts another
        // preparation of the same acquisition while that journal or its
        // retention fence remains active. Terminal cleanup of that same
        // acquisition may install its successor inside the same storage
        // acquire without opening a doubly counted work budget.
        var journal = WaveJournalFor(request, null);
        var preparedPages = await FolderPreparationWork.PrepareAsync(
            store,
            request.JobId,
            (ephemeralWorkRootCreated, releaseWorkRoot) => pipeline.PreparePagesAsync(
                request.Files,
                CancellationToken.None,
                progress,
                journal,
                claimWorkRoot: ephemeralWorkRootCreated,
                releaseWorkRoot: releaseWorkRoot,
                semanticContext: pipeline.ResolveProcessingMode(store.LearningExecutionFor(request.JobId))));
        if (preparedPages.Timings is { } preparationTimings
            && journal is IPreparationTimingsJournal timings)
        {
            // Timings are recorded only when the preparation produced them and the journal can
            // hold them.
            timings.RecordPreparationTimings(preparationTimings);
        }
        var unreadBeforeProcessing = preparedPages.Pages.Count(page =>
            !string.IsNullOrWhiteSpace(page.Page.NotReadReason));
        // With image preparation, its own source count is used. Otherwise sources are counted as
        // distinct full paths, ignoring case, so "A.pdf" and "a.pdf" count once.
        var acquisitionSourceCount = preparedPages.ImagePreparation?.SourceCount
            ?? preparedPages.Pages.Select(page => Path.GetFullPath(page.SourcePath))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        // This names which evidence the completeness check and the result are judged on.
        var completenessEvidence = preparedPages.ImagePreparation is null ? "ocr" : "images";
        if (!FolderPreparationCompleteness.Accept(
                request.AcquisitionId,
                completenessEvidence,
                preparedPages.RecoverableDroppedSourceCount,
                unreadBeforeProcessing,
                out var preparationAttempt))
        {
            // A refused preparation ends the request here, so no result or log line is produced
            // for it.
            throw new FolderPreparationIncompleteException();
        }
        // An accepted preparation may still be partial; this logs how much was dropped or left
        // unread.
        if (preparedPages.DroppedSourceCount > 0 || unreadBeforeProcessing > 0)
        {
            EngineLog.Write($"Folder preparation ({EngineLogTerm.Word(completenessEvidence)}) continued without {preparedPages.DroppedSourceCount} of {request.Files.Length} source(s) and with {unreadBeforeProcessing} page(s) not read, after {preparationAttempt} refused attempt(s); processing reads or holds them.");
        }
        return new
        {
            AcquisitionId = request.AcquisitionId,
            SourceCount = acquisitionSourceCount,
            DroppedSourceCount = preparedPages.DroppedSourceCount,
            NotReadPages = unreadBeforeProcessing,
            Evidence = completenessEvidence,
            PageCount = preparedPages.ImagePreparation?.PageCount ?? preparedPages.Pages.Count,
            PagesReused = journal.Recovered.PagesReused,
            Warnings = preparedPages.Warnings.Count,
            StartedAt = preparationStartedAt,
            FinishedAt = DateTimeOffset.UtcNow,
            Timings = preparedPages.Timings
        };
    }

    private async Task<string?> ReextractDocumentAsync(DocumentResult document, DocumentTypeSchema schema, CancellationToken token, string jobId, string field)
    {
        // This is one operator's request for one field on one document, so it
        // runs alone. There is no batch waiting on it, and settling the file
        // pass and the layout pool around it for a single document would stop a
        // wave that is mid-flight for nothing. Read the job's execution mode the
        // same way the run this is correcting did, so a singleton enhancement
        // does not quietly do less work than the run it sits inside.
        var context = pipeline.ResolveProcessingMode(store.LearningExecutionFor(jobId));
        var result = await pipeline.ReextractPreparedDocumentAsync(
            document with
            {
                Fields = [.. document.Fields.Where(f => !string.Equals(f.Name, field, StringComparison.Ordinal))]
            },
            schema,
            token,
            semanticContext: context);
        // null (not ""), so a request that asked for nothing and one that asked
        // for something but did not take it can never be told apart wrongly.
        return result.Fields.FirstOrDefault(result => string.Equals(result.Name, field, StringComparison.Ordinal))?.Value;
    }

    /// <summary>
    /// Reads one document of a batch again after its pages changed: under the configured type its
    /// first page's learned layout names, else classified again among the request's types.
    /// </summary>
    private Task<DocumentResult> ReadBatchDocumentAsync(
        DocumentResult document,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        LookupPlan lookups,
        LayoutIndex? layouts,
        CancellationToken cancellationToken,
        SemanticWorkContext semanticContext,
        AdoptedRoutes adoptedRoutes)
    {
        var layoutType = document.Pages.Count == 0 || layouts is null ? null
            : DocumentPipeline.RecogniseLayout(layouts, document.Pages, documentTypes)?.DocumentType;
        return documentTypes.FirstOrDefault(type => type.Name.Equals(layoutType, StringComparison.OrdinalIgnoreCase)) is { } schema
            ? pipeline.ReextractPreparedDocumentAsync(document, schema, cancellationToken, verifyType: false,
                lookups: lookups, semanticContext: semanticContext, adoptedRoutes: adoptedRoutes)
            : pipeline.ReclassifyPreparedDocumentAsync(document, documentTypes, cancellationToken, lookups, semanticContext,
                adoptedRoutes: adoptedRoutes);
    }

    private async Task<ProcessResult> RereadBatchFieldsAsync(EngineRequest request, CancellationToken cancellationToken, bool forOperator)
    {
        // A recommendation from a capable backend, when one is configured on the job,
        // so a document the operator edits here is read the way it was read in the run.
        var semanticContext = SemanticContextFor(request);
        var batch = store.GetBatch(request.JobId, request.BatchId)
            ?? throw new InvalidDataException("The corrected batch could not be found. Reopen the job before retrying.");
        var affectedIds = request.DocumentIds.ToHashSet(StringComparer.Ordinal);
        var affectedDocuments = batch.Documents.Where(document => affectedIds.Contains(document.Id));
        // Only requested ids that exist in the batch are kept, so ids for documents that are gone
        // never reach the junk-type step.
        var existingAffectedIds = affectedDocuments
            .Select(document => document.Id)
            .ToHashSet(StringComparer.Ordinal);

        // Open the job's live acquisition exactly as the run this corrects did.
        // The engine does the opening, so the API knows nothing about storage.
        using var lookups = store.OpenLookupPlan(request.JobId);
        var (layouts, _, _, _, descriptionRoutes) = store.ReadLayoutRuntimeRoutes(request.JobId);
        var priorAdoptedRoutes = PreparedDocumentCommands.AdoptedRoutesFor(store, request.JobId);
        BoundaryReread.Outcome? outcome = null;
        outcome = await BoundaryReread.RunAsync(
            batch,
            affectedIds,
            document => ReadBatchDocumentAsync(
                document,
                request.DocumentTypes ?? [],
                lookups,
                layouts,
                cancellationToken,
                semanticContext,
                priorAdoptedRoutes),
            (saved, documentIds) =>
            {
                // If the batch can no longer be read, the saved copy stands in, and the check
                // below finds no conflict.
                var current = store.GetBatch(request.JobId, request.BatchId) ?? saved;
                foreach (var document in current.Documents)
                {
                    // Documents this re-read touched are expected to change and are not compared.
                    if (documentIds.Contains(document.Id)) continue;
                    var before = saved.Documents.FirstOrDefault(candidate => string.Equals(candidate.Id, document.Id, StringComparison.Ordinal));
                    if (before is null) continue;
                    foreach (var field in document.Fields)
                    {
                        // Any changed field value on an untouched document means another write
                        // landed meanwhile. The exception lets the schema refresh retry from the
                        // newer batch.
                        if (!string.Equals(field.Value, before.Fields.FirstOrDefault(candidate => string.Equals(candidate.Name, field.Name, StringComparison.Ordinal))?.Value, StringComparison.Ordinal))
                            throw new DocumentStore.BatchChangedWhilePreservingException("The batch changed before its reviewed state could be preserved. Try again.");
                    }
                }
                // Only the documents this re-read touched take the learned descriptions again.
                return saved with { Documents = [.. saved.Documents.Select(document => documentIds.Contains(document.Id)
                    ? FinalLineItemDescriptionProjection.Apply(document, descriptionRoutes) : document)] };
            },
            cancellationToken,
            pipeline.DocumentRereadsAtOnce);
        var result = outcome.Saved;

        // A junk type an operator has since filed this document OUT OF is no
        // longer this document's answer, and the re-read just re-derived it from
        // the same page. Left alone, "That is not what it is" would be decided
        // and the document would still be reviewed under it. Done here — where
        // a wave, the one-off measurement and every field request share the
        // code — so no caller has to remember it.
        result = WithoutLearnedJunkAfterReread(store, request.JobId, existingAffectedIds, result, outcome.ReadDocumentIds);
        // Only the documents this re-read actually read settle the model's
        // reachability; this is the one place every caller of a re-read goes
        // through, so no caller has to remember it.
        pipeline.SettleModelReachability(result.Documents.Where(document => outcome.ReadDocumentIds.Contains(document.Id)).Select(document => document.SourceName));

        if (outcome.Failed == 0) return result;

        // The existing warnings are kept, and one summary line for the failed documents is
        // appended at the end.
        var warnings = new string[result.Warnings.Count + 1];
        Array.Copy(result.Warnings.ToArray(), warnings, result.Warnings.Count);
        warnings[^1] = outcome.Failed == 1
            ? "1 document could not be read again and was left as it was."
            : $"{outcome.Failed} documents could not be read again and were left as they were.";
        return result with { Warnings = warnings };
    }

    public async Task<ProcessResult> RefreshBatchSchemaAsync(EngineRequest request, CancellationToken cancellationToken)
    {
        // At most three attempts are made. A third batch change is not caught and reaches the
        // caller, and other exceptions are never retried.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var refreshed = await RefreshBatchSchemaCoreAsync(request, cancellationToken);
                return refreshed;
            }
            catch (DocumentStore.BatchChangedWhilePreservingException) when (attempt < 3)
            {
                EngineLog.Write($"refresh-batch-schema met a newer write to its batch on attempt {attempt}; refreshing again from the newer batch.");
            }
        }
    }
}
