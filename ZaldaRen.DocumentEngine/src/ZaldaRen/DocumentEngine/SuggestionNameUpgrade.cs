namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Upgrades the names of suggestions using the first page of the suggestion's
/// member documents.
/// </summary>
internal static class SuggestionNameUpgrade
{
    /// <summary>Candidancy from the store: first-page texts of the suggestion's members.</summary>
    internal static Candidate CandidateFor(DocumentStore store, string jobId, JobSuggestion suggestion)
    {
        // Null evidence counts as no members, so the threshold is 0 and the candidate is never
        // unresolved.
        var members = suggestion.EvidenceDocumentIds ?? [];
        var texts = store.FirstPageTexts(jobId, members, 3);
        // Unresolved when fewer texts than the smaller of 2 and the distinct members (ordinal).
        // Three members with one text is unresolved; one member with one text is not.
        return new Candidate(suggestion.Id, texts,
            Unresolved: texts.Count < Math.Min(2, members.Distinct(StringComparer.Ordinal).Count()));
    }

    /// <summary>
    /// One suggestion, carrying its member texts and whether fewer texts were found
    /// than its distinct members require.
    /// </summary>
    internal sealed record Candidate(string SuggestionId, IReadOnlyList<string> MemberTexts, bool Unresolved = false);
}
