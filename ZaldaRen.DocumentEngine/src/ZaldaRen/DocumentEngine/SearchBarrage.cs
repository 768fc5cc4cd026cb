namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One self-contained run of the barrage: the adopted rules, the challenger the search settled
/// on, what the decision was, how many examples it was judged on (and how many of them were
/// held back), and what it took.
/// </summary>
internal sealed record BarrageOutcome(AdoptedFieldRules Adopted, AdoptedFieldRules Challenger, string Decision, int Examples, int HeldBackExamples, int Rounds, int CandidatesTried, double Seconds, IReadOnlyDictionary<string, int> Errors)
{
    /// <summary>Whether this run replaces the rules the pipeline reads.</summary>
    internal bool Yielded { get; init; }
}

internal sealed record SearchOutcome(IReadOnlyList<SearchedRule> Rules, int Examples, int Covered, int Rounds, int CandidatesTried)
{
    public int Right { get; init; }

    public int Wrong { get; init; }

    public int Declined { get; init; }

    public int Disagreed { get; init; }

    /// <summary>
    /// The score is derived only from Right and Wrong; declined and disagreed examples do not count
    /// toward it.
    /// </summary>
    public int Score => RuleSearch.Score(Right, Wrong);

    public IReadOnlyDictionary<string, int> Errors { get; init; } = new Dictionary<string, int>();
}

/// <summary>One experimental search configuration. Data, not behaviour: a profile only selects
/// which settings the search runs with. Keeping the selection in one named place means an
/// adopted setting can be reproduced without remembering an argument list.</summary>
internal sealed record SearchProfile(
    string Name,
    int MaximumRounds,
    bool AlternativeSeeds,
    int ParentsPerRound,
    int StaleRounds,
    bool TiesKeepIncumbent = true,
    int MinimumHeldBackAnswered = 3)
{
    /// <summary>
    /// Ties keep the incumbent, and at least 3 held-back examples must be answered.
    /// </summary>
    internal static SearchProfile Default { get; } = new("default", 400, true, 12, 6, true, 3);

    /// <summary>A short run: few rounds, no alternative seeds, and no stop for stale rounds.</summary>
    internal static SearchProfile Short { get; } = new("short", 12, false, 6, int.MaxValue, false, 3);

    /// <summary>The default settings with the opposite tie handling: an equal score adopts the
    /// candidate rather than keeping the incumbent. Named as an arm so it runs beside
    /// <see cref="Default"/> rather than replacing it.</summary>
    internal static SearchProfile LongTiesReplace { get; } = new("long-ties-replace", 400, true, 12, 6, TiesKeepIncumbent: false);

    /// <summary>
    /// Any name that matches no profile gets Default, so a typo silently runs the default settings.
    /// </summary>
    internal static SearchProfile Named(string name)
    {
        string normalised = name;
        // Matching is exact and ordinal, so a name differing only in case or spacing falls through
        // to the default profile. A name like "held-back-5" yields the default settings with at
        // least 5 held-back examples answered, and keeps that name so the run can be told apart.
        return normalised switch
        {
            "short" => Short,
            "long-ties-replace" => LongTiesReplace,
            string heldBack when heldBack.StartsWith("held-back-", StringComparison.Ordinal)
                && int.TryParse(heldBack["held-back-".Length..], out int answered)
                => Default with { Name = heldBack, MinimumHeldBackAnswered = answered },
            _ => Default,
        };
    }
}
