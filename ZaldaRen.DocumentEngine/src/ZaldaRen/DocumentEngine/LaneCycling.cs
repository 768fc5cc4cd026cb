namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Counts how a sequence of worker moves alternates between light and heavy documents.
/// </summary>
internal static class LaneCycling
{
    internal const int Threshold = 3;

    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Counts the light moves, the other moves, and the light moves that come after at
    /// least one other move.
    /// </summary>
    internal static (int LightTurns, int HeavyTurns, int Unpaired) Count(IReadOnlyList<(DateTimeOffset At, bool Light)> moves)
    {
        // The first count is raised by light moves and the second by the heavy ones, and the tuple
        // returns them in that order.
        int toggles = 0, heavyTurns = 0, unpaired = 0;
        foreach ((DateTimeOffset at, bool light) in moves)
        {
            if (!light)
            {
                heavyTurns++;
                continue;
            }

            toggles++;

            if (heavyTurns > 0)
            {
                // Each light move after any earlier non-light move is counted, not just the first
                // one after each switch.
                unpaired++;
            }
        }

        return (toggles, heavyTurns, unpaired);
    }
}
