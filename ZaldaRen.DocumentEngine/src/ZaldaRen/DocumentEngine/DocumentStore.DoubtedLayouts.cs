/*
 * Declares the value types DocumentStore keeps for doubted layouts: a corpus print and a stored
 * print of one document, plus a memo that bundles both with a ledger cursor, tuning, candidates
 * and member digests.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    internal sealed record CaptureRow(string On, string Source);

    private readonly record struct DoubtedCorpusPrint(
        string DocumentId, string DocumentType, bool Verified, string Source, string PageDigest);

    /// <summary>
    /// Unlike the corpus print, this keeps both the stored type and a separate type id.
    /// </summary>
    private readonly record struct DoubtedStoredPrint(
        string DocumentId, string StoredType, string TypeId, bool StoredVerified, string Source, string PageDigest);

    private sealed class DoubtedLayoutMemo
    {
        public required LedgerCursor Cursor { get; init; }
        public required LayoutTuning Tuning { get; init; }
        /// <summary>
        /// Values are nullable, so a key can be present with no stored print.
        /// </summary>
        public required IReadOnlyDictionary<long, DoubtedStoredPrint?> Stored { get; init; }
        public required IReadOnlyList<DoubtedCorpusPrint> Corpus { get; init; }
        public required string LegacyDigest { get; init; }
        public required IReadOnlyList<DoubtedLayoutCandidate> Candidates { get; init; }
        public required IReadOnlyDictionary<string, (string PageDigest, string ExtractorVersion)> Members { get; init; }
    }
}
