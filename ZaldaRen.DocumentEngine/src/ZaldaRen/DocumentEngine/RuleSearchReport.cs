namespace ZaldaRen.DocumentEngine;

using System.Collections.Generic;

/// <summary>
/// One search invocation's record: the exact question asked, and the answer. The
/// corpus shape and the validation reason are recorded beside it, never folded in —
/// the same search reads differently over different documents.
/// </summary>
public sealed record RuleSearchReport(
    string DocumentType,
    string Field,
    int Examples,
    int HeldBackExamples,
    bool Adopted,
    string Decision,
    int Rules,
    int Rounds,
    int CandidatesTried,
    double Seconds,
    IReadOnlyList<int> HeldBack,
    IReadOnlyList<int> Model,
    int Disagreed,
    int ChecksPassed,
    int ChecksFailed,
    IReadOnlyDictionary<string, int> Errors,
    IReadOnlyList<string> Descriptions)
{
    /// <summary>Why the search stopped.</summary>
    public string Stop { get; init; }

    /// <summary>The fit corpus's slice sizes, smallest first, with the last the whole.</summary>
    public IReadOnlyList<int> Slices { get; init; }

    /// <summary>
    /// The corpus size at which the validation reason peaked — the second opinion on
    /// whether the rules stop earning, or whether the reason only ever wavers.
    /// </summary>
    public int? BestValidation { get; init; }

    /// <summary>The test corpus's size, when a test file was named.</summary>
    public IReadOnlyList<int> Test { get; init; }

    /// <summary>
    /// What the search was allowed to draw samples from, where a night's bank ran
    /// past a search's caps: a sample is drawn afresh for each round, and the record
    /// refuses a draw already made, so a search never sees the whole bank. Zero when
    /// the corpus was exactly what it was allowed to search over.
    /// </summary>
    public int Pooled { get; init; }
}
