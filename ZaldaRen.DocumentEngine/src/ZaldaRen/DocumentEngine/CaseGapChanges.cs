namespace ZaldaRen.DocumentEngine;

/// <summary>A change of the boundaries, weighed and tried.</summary>
/// <remarks>
/// Counts, over the boundaries that were asked about, the answers a change would put
/// right and those it would turn wrong, each wrong one costing <c>WrongCostsRight</c> right ones.
/// </remarks>
public sealed record CaseGapChanges(int PutRight, int TurnedWrong, int Asked, double WrongCostsRight)
{
    /// <summary>Whether the change pays for itself: more put right than turned wrong, weighed.</summary>
    public bool Pays => PutRight - WrongCostsRight * TurnedWrong > 0;

    internal static CaseGapChanges Measure(bool[] said, IReadOnlyList<bool?> read, IReadOnlyList<bool> starts, double wrongCostsRight)
    {
        var putRight = 0;
        var turnedWrong = 0;
        var asked = 0;
        for (var i = 0; i < said.Length; i++)
        {
            // A boundary with no read answer is neither counted as asked nor weighed.
            if (read[i] is not { } toStart)
            {
                continue;
            }

            asked++;

            // Only a boundary whose answer would change counts either way.
            if (said[i] != toStart)
            {
                // The change flips this answer, so it is put right when the new answer matches the
                // start, and turned wrong otherwise.
                if (said[i] == starts[i])
                {
                    putRight++;
                }
                else
                {
                    turnedWrong++;
                }
            }
        }

        // With 5 put right, 2 turned wrong and WrongCostsRight 2, 5 - 4 = 1 > 0, so the change
        // pays.
        return new CaseGapChanges(putRight, turnedWrong, asked, wrongCostsRight);
    }
}
