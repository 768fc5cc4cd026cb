namespace ZaldaRen.DocumentEngine;

// The split wave's end of file: if the last open document was read to the source's end — the
// very last page, or a reject cut off exactly there — it is complete by what the source holds,
// and re-running adds nothing. Only a source read to its end or a file-per-document job is
// closed here, and never while the trailing document is held.
internal static class SourceEnd
{
    /// <summary>
    /// A null SourceComplete or HoldTrailingDocument counts as not set: only an explicit true
    /// closes or holds.
    /// </summary>
    internal static ProcessResult Close(ProcessResult wave, EngineRequest request) =>
        (request.SourceComplete == true || SeparationMode.IsFilePerDocument(request.SeparationMode)) && request.HoldTrailingDocument != true
            ? Close(wave)
            : wave;

    internal static ProcessResult Close(ProcessResult wave)
    {
        ArgumentNullException.ThrowIfNull(wave);
        DocumentResult? last = null;
        int end = int.MinValue;
        // The >= lets a later document with the same highest page number replace an earlier one,
        // so on a tie the last in wave order is chosen; documents with no pages are never picked.
        foreach (DocumentResult document in wave.Documents)
            if (document.Pages.Count > 0 && document.Pages.Max(candidate => candidate.Number) >= end)
            {
                end = document.Pages.Max(candidate => candidate.Number);
                last = document;
            }
        // With no paged document, or one already marked complete, the same wave instance is
        // returned unchanged.
        if (last is null || last.SourceComplete) return wave;
        // Matching is by record equality, so any other document equal in value to the chosen one
        // is marked complete too.
        return wave with { Documents = [.. wave.Documents.Select(document => document == last ? document with { SourceComplete = true } : document)] };
    }
}

// Operator-stated splitting authority. Normalize and SplitSuggestion are the producer
// half; SettledByClosedOpenings is its engine half.
public static class SourceSeparation
{
    // Values: "whole" (one document), "stack" (several), "unknown".
    public const string Whole = "whole";
    public const string Stack = "stack";
    public const string Unknown = "unknown";

    // The demand sentence.
    public const string LooksLikeSeveral = "This file looks like";

    // Durable note for a pattern the operator kept whole.
    public const string KeptByLesson = "Kept whole:";

    // The generic phrase for the page that opens the work.
    internal const string PersonConfirmedStart = "You confirmed this document starts here";

    /// <summary>
    /// Any other value, including null, empty or a misspelling, becomes Unknown, so callers only
    /// ever see the three constants.
    /// </summary>
    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        Whole => Whole,
        Stack => Stack,
        _ => Unknown,
    };

    // One lowercase kind without punctuation, or null: free prose comes back null, so it
    // flows the same as a kind called unknown.
    public static string? NormalizeKind(string? value)
    {
        string? normalized = value?.Trim().ToLowerInvariant();
        // Example: " Photo-2 " gives "photo-2", while "photo 2" or a 33-character value gives
        // null.
        return normalized is { Length: > 0 and <= 32 } && normalized.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-') ? normalized : null;
    }

    // The suggested split, or none: fewer than two pages, no later start, or a start
    // already confirmed.
    public static SourceSplitSuggestion? SplitSuggestion(DocumentResult document)
    {
        if (document.Pages.Count < 2) return null;
        IReadOnlyList<string> reasons = document.Pages[0].BoundaryReasons ?? [];
        // This is a loose, case-insensitive match, so it catches PersonConfirmedStart and any
        // other reason containing the phrase.
        if (reasons.Any(reason => reason.Contains("You confirmed", StringComparison.OrdinalIgnoreCase))) return null;
        int[] starts = [.. document.Pages.Skip(1).Where(page => page.DetectedStart == true).Select(page => page.Number)];
        // Example: starts on pages 4 and 9 give Documents = 3 with StartPages [4, 9].
        return starts.Length is 0 ? null : new(starts.Length + 1, starts, reasons.Any(reason => reason.StartsWith(KeptByLesson, StringComparison.Ordinal)));
    }

    // The engine-side half: a whole-settled document whose likely starts are none of the
    // job's closed openings stays unsplit, and the reason is stated on its first page.
    internal static DocumentResult SettledByClosedOpenings(
        DocumentResult document,
        IReadOnlyList<BoundaryOpeningProfile> openingProfiles,
        BoundaryTuning? tuning = null)
    {
        SourceSplitSuggestion? suggestion = SplitSuggestion(document);
        // A pattern already kept whole is left as it stands, so the note is never added twice.
        if (suggestion is null || suggestion.KeptByLesson) return document;
        PageResult open = document.Pages[0];
        IReadOnlyList<string> reasons = open.BoundaryReasons ?? [];
        if (Normalize(open.SourceSeparation) != Whole
            || !DocumentBoundaryDetector.ClosedOpeningsKeepWhole(openingProfiles, document.Pages, tuning)) return document;
        int starts = suggestion.StartPages.Count;
        string phrase = $"{KeptByLesson} documents in this job start only on pages like its openings, and none of the {starts} likely start{(starts == 1 ? "" : "s")} inside (page{(starts == 1 ? "" : "s")} {string.Join(", ", suggestion.StartPages)}) is one";
        return document with
        {
            Pages = [
                open with
                {
                    BoundaryConfidence = 1.0,
                    BoundaryReasons = [.. reasons.Where(reason => !reason.StartsWith(LooksLikeSeveral, StringComparison.Ordinal)), phrase],
                },
                .. document.Pages.Skip(1)
            ]
        };
    }
}
