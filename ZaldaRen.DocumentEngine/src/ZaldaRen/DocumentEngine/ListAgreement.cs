namespace ZaldaRen.DocumentEngine;

/// <summary>The answers of a list's column from one source, taken across
/// the document, with the truth and the keyed value beside it.</summary>
internal sealed record ListAgreementAnswer(
    string Document,
    LearningSlice Slice,
    string Truth,
    string Own,
    string Keyed,
    IReadOnlyList<PageResult> Pages)
{
    /// <summary>Whether the record is held back from learning.</summary>
    public bool HeldBack => Slice != LearningSlice.Train;

    /// <summary>The lines of the first page, empty where there is
    /// none.</summary>
    public IReadOnlyList<CaseLine> Lines =>
        _lines ??= Pages.Count == 0 ? [] : CasePages.Of(Pages[0]).Lines;
    /// <summary>
    /// Filled on first read of Lines and kept, so later changes to the first page are not seen.
    /// </summary>
    private IReadOnlyList<CaseLine>? _lines;
}

/// <summary>
/// What one list field's agreement came to across the documents it was
/// tried on.
/// </summary>
internal sealed record ListAgreementVerdict(
    string DocumentType,
    string Field,
    string Source,
    bool InForce,
    string Mode,
    int Answers,
    int Disagree,
    int OwnRight,
    int KeyedRight,
    int PutRight,
    int Swapped,
    int TurnedWrong,
    int TestRight,
    int TestWrong,
    double Confidence,
    string Decision,
    IReadOnlyList<string> Trials)
{
    /// <summary>
    /// Both default to empty, so a verdict built without them still reads as having no misses and
    /// no places.
    /// </summary>
    public IReadOnlyList<string> Misses { get; init; } = [];
    /// <summary>
    /// A set, so the same page and ordinal pair is held once.
    /// </summary>
    public IReadOnlySet<(int Page, int Ordinal)> Place { get; init; } =
        new HashSet<(int Page, int Ordinal)>();
}
