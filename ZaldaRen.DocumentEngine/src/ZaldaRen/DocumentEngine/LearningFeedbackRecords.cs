namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The closed-loop learning records: the adopted, explainable node-type profile
/// tuning that mining applies, and the candidate log that records what each
/// round changed, what it scored, and which candidate won.
/// </summary>
public sealed record TypeProfileTuning(
    int ExamplesNeeded = 3,
    double StabilityShare = 0.6,
    double DistinguishingShare = 0.25,
    int MatchingCuesNeeded = 2,
    double CoverageFloor = 0.25,
    double WinningMargin = 0.12,
    double NeighbourBar = 0.0)
{
    /// <summary>The tuning in force when no learning round has run — the defaults.</summary>
    public static readonly TypeProfileTuning InForce = new();

    /// <summary>
    /// Reads as one line of rules; shares print with at most two decimals, so 0.125 shows as 0.13.
    /// The neighbour clause appears only when NeighbourBar is above zero, so the default 0.0 leaves
    /// it out.
    /// </summary>
    public string Describe() =>
        $"examples>={ExamplesNeeded}, stable>={StabilityShare:0.##}, distinct<={DistinguishingShare:0.##}, " +
        $"cues>={MatchingCuesNeeded}, coverage>={CoverageFloor:0.##}, margin>={WinningMargin:0.##}" +
        (NeighbourBar > 0 ? $", nearest confirmed document>={NeighbourBar:0.##}" : "");
}

/// <summary>How one candidate configuration scored on a data folder.</summary>
public sealed record CandidateScore(
    int Answered, int Right, int Wrong, int Declined, double Precision, double Coverage, double Fitness);

/// <summary>
/// One learning attempt: what the mind tried, what it scored, whether the guard
/// rails allowed it, and which candidate the mind settled on.
/// </summary>
public sealed record LearningCandidate(
    int Round,
    string Lever,
    string Summary,
    string Reasoning,
    CandidateScore Mining,
    CandidateScore Validation,
    bool RegressedSomething,
    string Verdict,
    TypeProfileTuning? Tuning = null)
{
    /// <summary>
    /// Set apart from the constructor, so a candidate is recorded first and marked adopted later
    /// with a with-expression.
    /// </summary>
    public bool Adopted { get; init; }

    /// <summary>
    /// Optional text kept beside Adopted; nothing here ties the two together.
    /// </summary>
    public string? AdoptionHoldReason { get; init; }
}
