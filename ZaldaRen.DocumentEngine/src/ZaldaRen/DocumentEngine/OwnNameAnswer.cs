namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What the engine's own model read for one slice of one document, set against the name the
/// slice was drawn with. <see cref="Lines"/> holds the case lines for that slice.
/// </summary>
/// <param name="Truth">The field's own name, which the slice was drawn with.</param>
/// <param name="Read">What the model read back, or null when it gave no reading.</param>
internal sealed record OwnNameAnswer(
    string Document,
    LearningSlice Slice,
    string Truth,
    string? Read,
    IReadOnlyList<CaseLine> Lines)
{
    /// <summary>
    /// Any slice other than Train counts as held back, so a new slice kind is treated as held back
    /// by default.
    /// </summary>
    public bool HeldBack => Slice != LearningSlice.Train;
}

/// <summary>
/// How many readings were right, how many were wrong, and how many were blank.
/// </summary>
internal sealed record OwnNameScore(int Right, int Wrong, int Blank);
