namespace ZaldaRen.DocumentEngine;

/// <summary>Decision counts, with the share of <see cref="Of"/> that was right,
/// rounded to four places.</summary>
internal sealed record AcceptanceTally(int Right, int Wrong, int NeedsReview, int Unknown, int Of)
{
    /// <summary>
    /// With no decisions the share is null rather than a division by zero. For example, 3 right of
    /// 7 gives 0.4286, and 7 right of 7 gives 1.
    /// </summary>
    public double? RightShare => Of == 0 ? null : Math.Round(Right / (double)Of, 4);
}

/// <summary>One field's acceptance, on first reading and today.</summary>
internal sealed record AcceptanceField(
    string Type,
    string Field,
    string Kind,
    bool ChoiceList,
    AcceptanceTally FirstReading,
    AcceptanceTally Today);

/// <summary>A type's field-read acceptance with its confusions: the value a
/// field was later corrected to against the value this engine read.</summary>
internal sealed record AcceptanceTypes(
    int Right,
    int Of,
    IReadOnlyList<AcceptanceConfusion> Confusions);

/// <summary>One observed confusion: the corrected value (<see cref="Confirmed"/>)
/// and the value read from the source (<see cref="Read"/>, which may be empty
/// when the read missed).</summary>
internal sealed record AcceptanceConfusion(
    string Confirmed,
    string Read,
    int Documents);

/// <summary>Break-line acceptance against the human decision: flagged breaks
/// confirmed right (<see cref="Right"/>/<see cref="Of"/>), starts that were
/// missed (<see cref="MissedStarts"/>) and starts flagged in excess
/// (<see cref="ExtraStarts"/>).</summary>
internal sealed record AcceptanceBreaks(
    int Right,
    int Of,
    int MissedStarts,
    int ExtraStarts);
