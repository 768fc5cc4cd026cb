/*
 * Merges the AI reviewer's answer with the engine's own reading of a document, choosing the merge
 * by switch. Run first passes the answer through SetAsideOurName, keeping what it sets aside as
 * reasons, then applies the job's whole-document rule through WholeByJob before merging. Merged
 * takes one of three paths: reviewer-wins, a plain merge when corroboration is off, or a
 * corroborated merge. Each path except the plain merge logs its counts.
 */
namespace ZaldaRen.DocumentEngine;

// Merges the AI reviewer's answer with what the engine read.
internal static class AiReviewMerge
{
    internal const string Switch = "Review__Corroborate";

    internal const string ReviewerWinsSwitch = "Review__ReviewerWins";

    /// <summary>
    /// Corroboration stays on unless the switch turns it off.
    /// </summary>
    internal static bool Corroborate => ReviewSwitches.On(Switch, fallback: true);
    /// <summary>
    /// Without the switch, reviewer-wins follows whatever ProcessorReviewer.Chosen() returns.
    /// </summary>
    internal static bool ReviewerWins => ReviewSwitches.On(ReviewerWinsSwitch, ProcessorReviewer.Chosen());

    internal static bool KeepsFilled() => Corroborate || ReviewerWins;

    internal static AiReview.Outcome Run(
        JobDefinition job,
        JobDocumentTypeDefinition type,
        DocumentResult document,
        AiReview.Answer answer,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? confirmed = null,
        AiReview.PageView? view = null,
        OwnNames? ownNames = null)
    {
        var (freed, setAside) = AiReview.SetAsideOurName(type, document, answer, ownNames);
        var withheld = setAside;
        answer = freed;
        var leaned = AiReview.WholeByJob(job, document, answer, view);
        // Logged only when the job's rule settles wholeness although the reviewer doubted the
        // pages form one complete document.
        if (leaned.WholeBy is not null && !answer.OneCompleteDocument)
            EngineLog.Write($"AI review: the reviewer doubted these {document.Pages.Count} pages are one document, naming no other opening form; the job's {EngineLogTerm.Word(leaned.WholeBy)} settle them.");
        var why = AiReview.LongerReasons(view, leaned);
        // Any reason here marks the outcome unsettled, even a confirmed one. With none, the merged
        // outcome is returned unchanged.
        IReadOnlyList<string> reasons = [.. why, .. withheld];
        var outcome = Merged(job, type, document, leaned, confirmed);
        return reasons.Count == 0
            ? outcome
            : LeanReviewMerge.Unsettled(outcome, reasons);
    }

    private static AiReview.Outcome Merged(JobDefinition job, JobDocumentTypeDefinition type,
        DocumentResult document, AiReview.Answer leaned,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? confirmed)
    {
        if (ReviewerWins)
        {
            var reviewer = AiReview.MergeTakingReviewer(job, type, document, leaned, confirmed);
            // The corroborated cross-check runs only when the reviewer's merge has already
            // settled.
            var other = reviewer.Confirmed
                ? AiReview.MergeCorroborated(job, type, document, leaned, confirmed, ProcessorReviewer.Chosen()).Outcome
                : null;
            var settledAlike = other is { Confirmed: true } && AiReview.SameSettledValues(type, reviewer, other);
            EngineLog.Write($"AI review reviewer-wins merge: settled {reviewer.Confirmed}, agreed {settledAlike}, fields agreed {reviewer.FieldsAgreed}, changed {reviewer.FieldsChanged.Count}, rows changed {reviewer.RowsChanged}.");
            // The reviewer's outcome stays confirmed only if the corroborated merge also confirmed
            // and settled the same values. Otherwise it is downgraded to unconfirmed.
            return settledAlike ? reviewer : AiReview.Unconfirmed(reviewer);
        }
        if (!Corroborate)
            return AiReview.Merge(job, type, document, leaned, confirmed);
        var corroboration = AiReview.MergeCorroborated(job, type, document, leaned, confirmed);
        // When corroboration refused before comparing fields, the log shows the refusal instead of
        // field counts.
        if (corroboration.RefusedBeforeFields is { } refused)
            EngineLog.Write($"AI review corroborated merge: confirmed {corroboration.Outcome.Confirmed}, fields not compared: {EngineLogTerm.Word(refused)}.");
        else
        {
            // Counts fields by their basis. For bases agreed, ocr and agreed, From("agreed") gives
            // 2.
            int From(string basis) => corroboration.FieldBasis.Values.Count(value => value == basis);
            EngineLog.Write($"AI review corroborated merge: confirmed {corroboration.Outcome.Confirmed}, fields agreed {From("agreed")}, ocr {From("ocr")}, arithmetic {From("arithmetic")}, form {From("form")}; row descriptions agreed {corroboration.RowDescriptionsAgreed} of {corroboration.RowDescriptionsCompared}.");
        }
        return corroboration.Outcome;
    }
}
