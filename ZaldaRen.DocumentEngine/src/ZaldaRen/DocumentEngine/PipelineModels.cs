using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

// Text read for extraction, together with the pages and regions it covers
// and whether the read is complete.
internal sealed record ExtractionEvidence(
    string Text,
    bool IsComplete,
    IReadOnlyList<int> CoveredPageNumbers,
    IReadOnlyList<int> AllPageNumbers,
    IReadOnlyList<string> Regions,
    string Reason,
    // Pages deliberately left unread because the read budget dropped them.
    // Null when nothing was dropped.
    IReadOnlyList<int>? NotReadPageNumbers = null)
{
    // Returns a copy in which every page that the read budget did not drop
    // counts as covered.
    internal ExtractionEvidence AsReadPageByPage()
    {
        // Null NotReadPageNumbers means no page is excluded, so every page in AllPageNumbers
        // becomes covered. Example: AllPageNumbers [1,2,3] with NotReadPageNumbers [2] gives
        // CoveredPageNumbers [1,3], after which UnreadPageNumbers is [2] and
        // BudgetDroppedPageNumbers is also [2], leaving no open work. Page order follows
        // AllPageNumbers, and a dropped number absent from AllPageNumbers has no effect.
        var evidence = this with { CoveredPageNumbers = [.. AllPageNumbers.Where(number => !(NotReadPageNumbers?.Contains(number) ?? false))] };
        // The with expression copies every other member unchanged, including IsComplete and
        // Reason, so callers must set those separately if the new coverage changes them.
        return evidence;
    }

    // Pages not yet covered by this evidence.
    internal IReadOnlyList<int> UnreadPageNumbers =>
        [.. AllPageNumbers.Where(number => !CoveredPageNumbers.Contains(number))];

    // Unread pages the read budget deliberately dropped - already decided,
    // not open work.
    internal IReadOnlyList<int> BudgetDroppedPageNumbers =>
        [.. UnreadPageNumbers.Where(number => NotReadPageNumbers?.Contains(number) ?? false)];
}

// Pages grouped into one document, with the confidence and the reasons for
// the boundary that produced the group.
internal sealed record PageGroup(
    IReadOnlyList<PageResult> Pages,
    double BoundaryConfidence,
    IReadOnlyList<string> BoundaryReasons);

// A decision on whether a page starts a new document.
public sealed record SemanticBoundaryDecision(
    int PageNumber,
    bool StartsNewDocument,
    string DocumentType,
    string Reason);

/// <summary>
/// One operator change to an extracted field value; <see cref="Via"/>
/// records how the correction was made, when known.
/// </summary>
public sealed record OperatorCorrection(
    string EventId,
    DateTimeOffset OccurredAt,
    string Kind,
    string DocumentId,
    string FieldName,
    string Before,
    string After,
    string? Via = null);
