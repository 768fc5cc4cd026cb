namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The measured throughput of a stage run across this machine and its helpers.
/// </summary>
public sealed record HelperDispatchReport(
    string Stage,
    int HelperCount,
    int HelpersUsedThisBatch,
    int TotalHelperCapacity,
    int LocalConcurrency,
    int UnitsTotal,
    int UnitsCompletedByHelpers,
    int UnitsCompletedLocally,
    int UnitsRequeuedLocally,
    int LateAnswersDiscarded,
    int PageCount,
    double WallMilliseconds,
    double PagesPerMinute,
    IReadOnlyList<HelperContribution> Helpers);

/// <summary>What a helper can take on for one kind of work.</summary>
internal sealed record HelperWorkCapability(
    bool Eligible,
    string? Identity,
    int Busy,
    int Capacity);

/// <summary>What a helper said about itself before any work was sent to it.</summary>
internal sealed record HelperHealth(
    string AppVersion,
    string SemanticModel,
    bool Gpu,
    int Busy,
    int Capacity,
    string? RecogniserIdentity = null,
    string? RecognizerIdentity = null,
    IReadOnlyDictionary<string, HelperWorkCapability>? Work = null,
    long? TransportGeneration = null)
{
    /// <summary>
    /// Both spellings are accepted; the first non-blank one wins, so a blank RecogniserIdentity
    /// falls through to RecognizerIdentity.
    /// </summary>
    private string? StatedRecognizer =>
        !string.IsNullOrWhiteSpace(RecogniserIdentity) ? RecogniserIdentity : RecognizerIdentity;

    /// <summary>
    /// Resolves one kind of work in order: an explicit "work" entry, then for OCR a stated
    /// recogniser identity, then for extraction the semantic model. Boundary work without an
    /// explicit entry is never eligible.
    /// </summary>
    internal HelperWorkCapability For(HelperWorkKind kind)
    {
        var key = kind == HelperWorkKind.Ocr ? "ocr" :
            kind == HelperWorkKind.Boundary ? "boundary" : "extract";
        // A null value under a present key counts as absent and falls back to the older top-level
        // fields.
        if (Work is not null && Work.TryGetValue(key, out var specific) && specific is not null)
            return specific;

        if (kind == HelperWorkKind.Ocr && !string.IsNullOrWhiteSpace(StatedRecognizer))
        {
            // The fallback reuses the helper-wide Busy and Capacity, since no per-kind counts were
            // reported.
            return new HelperWorkCapability(
                true, StatedRecognizer, Busy, Capacity);
        }
        if (kind != HelperWorkKind.Extract)
            return new HelperWorkCapability(false, null, 0, 0);
        return new HelperWorkCapability(
            !string.IsNullOrWhiteSpace(SemanticModel), SemanticModel, Busy, Capacity);
    }
}
