namespace ZaldaRen.DocumentEngine;

// One reading of a document's pixels serves the bounded repair gate and every
// parameter proposal; rereading would multiply the most expensive purely
// geometric work without improving the evidence. The source fingerprint lets
// callers prove the returned reading belongs to the stream they request.
internal sealed record BoundaryImageReading(BoundaryImageEvidence Evidence, string SourceFingerprint);

internal static class BoundaryImageReader
{
    /// <summary>
    /// The returned fingerprint comes from the same preparation pass as the evidence, tying the
    /// reading to the pages that were read.
    /// </summary>
    internal static Task<BoundaryImageReading> ReadAsync(
        DocumentPipeline pipeline,
        DocumentStore store,
        string jobId,
        IReadOnlyList<PageResult> originals,
        CancellationToken token)
    {
        // The learning execution context is fetched once and shared by every page preparation in
        // this read.
        SemanticWorkContext execution = store.LearningExecutionFor(jobId);
        // Progress and grouping callbacks are disabled because this reading only collects boundary
        // evidence; claim and release still track the job's work root for cleanup.
        return BarcodeBlindReader.ReadPreparedEvidenceCoreAsync(
            originals,
            (files, claim, release, cancellation) => pipeline.PreparePagesAsync(
                files,
                cancellation,
                claimWorkRoot: claim,
                releaseWorkRoot: release,
                semanticContext: execution),
            async (pages, fingerprint, cancellation) => new BoundaryImageReading(
                await pipeline.ReadBoundaryFingerprintsAsync(pages, cancellation),
                fingerprint),
            root => store.ClaimJobWorkRoot(jobId, root),
            root => BarcodeBlindReader.ReleaseTransientWork(store, jobId, root),
            token);
    }
}
