namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Settles a lean review answer. A complete one goes through the ordinary merge, keeping the
/// document's longer row descriptions. A cut one merges only the fields the reviewer reached, and
/// is then held with the reasons it was cut.
/// </summary>
internal static class LeanReviewMerge
{
    /// <summary>The reason given when a cut answer's rows were not finished.</summary>
    internal const string RowsCut = "The AI reviewer's rows were cut at the answer limit.";

    /// <summary>The reason given when a cut answer's fields were not finished.</summary>
    internal const string FieldsCut = "The AI reviewer's answer was cut at its limit before every field was read.";

    /// <summary>
    /// The reason given when a cut answer finished its fields and rows but not its whole-document check.
    /// </summary>
    internal const string VerdictCut = "The AI reviewer's answer was cut at its limit before its whole-document check.";

    /// <summary>
    /// Merges a lean answer. An answer that is not lean, and a lean answer that completed, go through
    /// the ordinary merge. A cut answer is merged under a type without the fields it never printed,
    /// and the result is held (<see cref="Unsettled"/>).
    /// </summary>
    internal static AiReview.Outcome Merge(JobDefinition job, JobDocumentTypeDefinition type, DocumentResult document, AiReview.Answer answer,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? confirmed = null, AiReview.PageView? view = null, OwnNames? ownNames = null)
    {
        var reading = LeanReviewAnswer.Of(answer);
        if (reading is null)
        {
            return AiReviewMerge.Run(job, type, document, answer, confirmed, view, ownNames);
        }

        // Descriptions are widened before either merge path, so a complete answer and a cut one
        // both carry the document's longer text.
        var kept = KeepLongerDescriptions(document, answer);
        var cut = reading.Cut;
        if (cut is null)
        {
            return AiReviewMerge.Run(job, type, document, kept, confirmed, view, ownNames);
        }

        // The fields the reviewer never printed are left out of the merge rather than read as silence.
        var reached = type with { Fields = type.Fields.Where(field => !cut.Missing.Contains(field.Name)).ToList() };
        // A cut answer still runs the full merge, but only so its entries can be filtered.
        // Unsettled applies none of its changes.
        return Unsettled(AiReviewMerge.Run(job, reached, document, kept, confirmed, view, ownNames), Reasons(cut));
    }

    /// <summary>
    /// Where the document's own description of a row runs past the reviewer's and starts with it,
    /// the longer reading stands.
    /// </summary>
    internal static AiReview.Answer KeepLongerDescriptions(DocumentResult document, AiReview.Answer answer)
    {
        if (answer.LineItems is not { } rows)
        {
            return answer;
        }

        // Rows pair with the document's rows only by index. The document's text wins only when it
        // strictly extends a non-empty reviewer text by ordinal prefix, so "Widget" becomes
        // "Widget, blue 10mm", but a differing text is kept as the reviewer gave it.
        var kept = rows.Select((row, index) =>
            index < document.LineItems.Count && document.LineItems[index].Description is { } own && row.Description.Length > 0 && own.Length > row.Description.Length && own.StartsWith(row.Description, StringComparison.Ordinal)
                ? row with { Description = own }
                : row).ToList();
        return answer with { LineItems = kept };
    }

    /// <summary>
    /// Why a cut answer is held: its fields, its rows, or, when both finished, its whole-document check.
    /// </summary>
    private static List<string> Reasons(LeanReviewAnswer.Cut cut)
    {
        var reasons = new List<string>();
        if (cut.Fields)
        {
            reasons.Add(FieldsCut);
        }

        if (cut.Rows)
        {
            reasons.Add(RowsCut);
        }

        // A cut answer always has at least one reason. When neither fields nor rows were left
        // open, only the verdict can have been lost.
        if (reasons.Count == 0)
        {
            reasons.Add(VerdictCut);
        }

        return reasons;
    }

    /// <summary>
    /// Holds a merge: nothing is applied, and the reasons join what is left for a person. Only the
    /// entries the merge made that do not settle on their own words are kept.
    /// </summary>
    internal static AiReview.Outcome Unsettled(AiReview.Outcome merged, IReadOnlyList<string> reasons)
    {
        // A confirmed merge lists its change entries first, one per changed field and row, so this
        // takes only those. Otherwise the filled entries are used, or none.
        IEnumerable<DocumentCorrectionBatchEntry> made = merged.Confirmed
            ? merged.Entries.Take(merged.FieldsChanged.Count + merged.RowsChanged)
            : merged.Filled ?? [];
        var settled = made.Where(entry => !entry.Corrections.Any(correction => Settles(correction.Kind))).ToList();
        // Zero changes and empty lists are returned, so nothing from a held merge is applied. Only
        // the unsettling entries survive, alongside the person's list plus the cut reasons.
        return new AiReview.Outcome([], [.. merged.LeftForPerson, .. reasons], 0, [], 0, settled);
    }

    /// <summary>
    /// Whether a correction's kind is a settlement on its own words rather than a change of value.
    /// </summary>
    internal static bool Settles(string kind) => kind is "field-value-verified" or "boundary-verified"
        or "document-type-verified" or "document-confirmed" or "table-confirmed" or "line-items-verified";
}
