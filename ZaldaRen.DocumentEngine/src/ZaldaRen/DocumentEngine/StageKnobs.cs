namespace ZaldaRen.DocumentEngine;

/// <summary>One stage's parallel shape: how many workers, and how many threads each runs.</summary>
internal sealed record StageKnobs(int Workers, int Threads)
{
    /// <summary>The processor threads the shape occupies when every worker is busy.</summary>
    internal int Cores => Workers * Threads;
}
