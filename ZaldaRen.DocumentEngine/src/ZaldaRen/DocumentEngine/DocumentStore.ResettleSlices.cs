namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Re-settles one slice of a batch's documents (the deferred resettle's short runs), keeping the
    /// confirmations they carry; reports whether the rows were written by document, as the whole
    /// batch, or lie outside the slices.
    /// </summary>
    private Resettled PersistRescoringOfSlice(
        string jobId, string batchId, string[] slice, bool holdsFirst, bool lowerMatters) =>
        ResettleLegacyBatchPreservingConfirmation(jobId, batchId, slice.ToHashSet(StringComparer.Ordinal));
}
