namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// One record per boundary check: whether the document was expected to start here and whether
    /// the read said so. Comparing ExpectedStart with SaidStart gives the verdict, and VerifiedAt
    /// keeps when that comparison was made.
    /// </summary>
    private sealed record BoundaryVerdict(string Key, bool ExpectedStart, bool SaidStart, DateTimeOffset VerifiedAt);
    /// <summary>A not-read candidate Check with AI's second read can reach: each Check
    /// trigger's own shape filter, so the sweep never drafts against a valid hold.</summary>
    internal sealed record AiReviewCandidate(string BatchId, string DocumentId);

    /// <summary>The same batch's already-verified fleet, handed back as reading
    /// examples alongside the candidate. Check with AI borrows reasoning that is
    /// already correct - no settled answer yet - so a source the fleet already holds
    /// is proposed from a fleet that holds it, and one it lacks still is not. This is
    /// the AI-half analogue of completion's Overlay (the batch that fixed one
    /// document line-completes its siblings): it needs no hand-coded format contract,
    /// because the source of a source's verified reading is that source's own
    /// document, which the loader declared - a condition, not a prophecy.</summary>
    internal sealed record AiReviewTeaching(IReadOnlyDictionary<string, IReadOnlyList<string>> Examples);
}
