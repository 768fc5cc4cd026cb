using ZaldaRen.CloudSemanticProtocol;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>Every not-read document Ask with AI can act on. A document already
    /// under review (a draft awaiting the operator) is eligible: the operator may want
    /// a better answer than the first one, and re-asking writes nothing - it supersedes
    /// the pending draft.</summary>
    internal sealed record AskAiCandidate(string BatchId, string DocumentId);
    private sealed record SettlementDecision(string Revision, DocumentResult Next, string TuningUse, TypeProfileTuning Tuning, bool Unchanged);
    private sealed partial record RegroupedWindow(int Start, int StoredEnd, int SavedEnd, IReadOnlyList<string> StoredIds)
    {
        /// <summary>
        /// Positive when the saved window ends later than the stored one, negative when it ends
        /// earlier. For example, StoredEnd 7 and SavedEnd 9 give a shift of 2 for pages after the
        /// window.
        /// </summary>
        public int Shift => SavedEnd - StoredEnd;
    }
    /// <summary>
    /// Reason, Cause and HoldSince are optional, so a candidate can be built from just job, batch
    /// and document.
    /// </summary>
    internal sealed record NotReadCandidate(
        string JobId,
        string BatchId,
        string DocumentId,
        string? Reason = null,
        string? Cause = null,
        string? HoldSince = null);
}
