namespace ZaldaRen.DocumentEngine;

internal sealed partial class EngineRequestRouter
{
    /// <summary>The durable journal of a wave that names its job and acquisition, so an interrupted wave
    /// resumes rather than restarts; none for work without both.</summary>
    IWaveJournal? WaveJournalFor(EngineRequest request, SemanticWorkContext? semanticContext) =>
        string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.AcquisitionId)
            ? null
            : store.OpenWaveJournal(request.JobId, request.AcquisitionId);

    /// <summary>
    /// Reads the request's files as a new wave of its job and stores it (a committed acquisition is
    /// answered from the store); without a job, the files are only read.
    /// </summary>
    async Task<ProcessResult> ProcessAndStoreAsync(EngineRequest request, CancellationToken cancellationToken,
        Action<PipelineProgress> progress)
    {
        var semanticContext = SemanticContextFor(request);
        if (string.IsNullOrWhiteSpace(request.JobId))
            return await pipeline.ProcessAsync(request.Files ?? [], request.DocumentTypes ?? [], cancellationToken,
                request.SeparationMode, request.SeparationBarcodeText, progress, request.BoundaryOpeningProfiles,
                request.BoundaryContinuationProfiles, request.MaxDocumentsToUnderstand,
                semanticContext: semanticContext, fileSources: request.FileSources);
        if (!string.IsNullOrWhiteSpace(request.AcquisitionId)
            && store.GetCommittedAcquisition(request.JobId, request.AcquisitionId) is { } saved)
            return ProjectForWorkspace(saved);
        using var lookups = store.OpenLookupPlan(request.JobId);
        var (layoutIndex, layoutFields, layoutTable, layoutNumeric, layoutDescriptions) = store.ReadLayoutRuntimeRoutes(request.JobId);
        var read = await pipeline.ProcessAsync(
            request.Files ?? [],
            request.DocumentTypes ?? [],
            cancellationToken,
            request.SeparationMode,
            request.SeparationBarcodeText,
            progress,
            request.BoundaryOpeningProfiles,
            request.BoundaryContinuationProfiles,
            request.MaxDocumentsToUnderstand,
            lookups: lookups,
            layouts: layoutIndex,
            layoutFields: layoutFields,
            layoutTable: layoutTable,
            layoutNumeric: layoutNumeric,
            layoutDescriptions: layoutDescriptions,
            waveJournal: WaveJournalFor(request, semanticContext),
            boundaryTuning: await store.RuntimeBoundaryTuningForReadingAsync(request.JobId, cancellationToken),
            workRootClaim: WorkRootClaimFor(request.JobId),
            workRootRelease: WorkRootReleaseFor(request.JobId),
            semanticContext: semanticContext,
            intake: store.ReadIntakeRules(request.JobId),
            fileSources: request.FileSources,
            truthSuppliedFiles: request.TruthSuppliedFiles,
            earnedTypeFor: EarnedTypeFor(request.JobId));
        var recovery = read.Recovery;
        read = await BesideTruthSuppliedAsync(request, read, plain => ApplyConfirmedTypeExamplesAsync(
            request.JobId, plain, request.DocumentTypes ?? [], cancellationToken, lookups, semanticContext: semanticContext));
        read = FinalLineItemDescriptionProjection.Apply(read, layoutDescriptions);
        read = await WithChoiceFieldsAsync(request.JobId, read, cancellationToken);
        using (ProgressStream.Phase("Saving the batch"))
        {
            var stored = ProjectForWorkspace(store.SaveOrAppendWave(
                request.JobId,
                SourceEnd.Close(read, request) with { Recovery = null },
                request.AcquisitionId,
                hold: request.HoldTrailingDocument == true ? new WaveHold(request.Files) : null,
                sessionBatchDocuments: parts.SessionBatches ? 500 : null));
            stored = WithoutLearnedJunk(request.JobId, stored, read.Documents.Select(document => document.Id));
            stored = WithTypeShapeAgreement(request.JobId, stored, true) with { ConsumedSourceCount = stored.ConsumedSourceCount };
            return recovery is null ? stored : stored with { Recovery = recovery };
        }
    }

    /// <summary>The job's learning picture; asking for it also queues the job's new layouts to be named soon.</summary>
    LearningAccelerationReport NameNewLayoutsSoon(string jobId, LearningAccelerationReport report)
    {
        parts.LayoutNaming?.Queue(jobId);
        return report;
    }

    /// <summary>
    /// A window of a batch's documents whole, for ground truth: the named documents in the batch's
    /// order when ids are given, else up to <paramref name="limit"/> documents from
    /// <paramref name="offset"/> (held between 1 and 1,000).
    /// </summary>
    ProcessResult ReadGroundTruthDocuments(string jobId, string batchId, int offset, int limit, string[]? documentIds)
    {
        var batch = store.GetBatch(jobId, batchId)
            ?? throw new InvalidDataException("The batch could not be found. Reopen the job before reading its ground truth.");
        var named = documentIds?.ToHashSet(StringComparer.Ordinal);
        IEnumerable<DocumentResult> documents = named is { Count: > 0 }
            ? batch.Documents.Where(document => named.Contains(document.Id))
            : batch.Documents.Skip(Math.Max(0, offset)).Take(Math.Clamp(limit, 1, 1000));
        return batch with { Documents = [.. documents] };
    }
}
