namespace ZaldaRen.DocumentEngine;

/// <summary>
/// An answer set's standing against its own kind's junk text: the answers, the junk
/// among them, and how many were right and wrong.
/// </summary>
public sealed record JunkShapeSliceScore(int Answers, int Junk, int Right, int Wrong)
{
    /// <summary><c>Right − 4·Wrong</c>: wrong answers weigh four right ones, so a degraded
    /// slice reads negative even when its right count is non-zero.</summary>
    public int Score => Right - 4 * Wrong;
}
