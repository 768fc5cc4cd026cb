namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Counts consecutive slot-acquisition timeouts for one admission generation.
/// Reaching the threshold counts one stalled generation; an answer clears the
/// stall count again.
/// </summary>
internal sealed class RuntimeStallDetector
{
    private readonly object _sync = new();
    /// <summary>
    /// Starts at -1 so the first recorded generation always resets the count.
    /// </summary>
    private long _generation = -1;
    private int _consecutiveTimeouts;
    private int _stalledGenerations;

    internal int StalledGenerations { get { lock (_sync) return _stalledGenerations; } }

    /// <summary>
    /// Returns true when the generation's consecutive timeouts reach the
    /// larger of two and the slot count; a new generation restarts the count.
    /// </summary>
    internal bool RecordTimeout(long generation, int slots)
    {
        lock (_sync)
        {
            // A timeout from a different generation discards the previous generation's count and
            // becomes current.
            if (generation != _generation)
            {
                _generation = generation;
                _consecutiveTimeouts = 0;
            }
            // Example: with four slots the fourth consecutive timeout trips; with zero or one
            // slot, the second does.
            if (++_consecutiveTimeouts < Math.Max(2, slots))
                return false;
            // Tripping resets the count, so a generation still timing out counts as stalled again
            // after the same number of further timeouts.
            _consecutiveTimeouts = 0;
            _stalledGenerations++;
            return true;
        }
    }

    /// <summary>
    /// An answer arrived: reset the timeout count when it belongs to the
    /// current generation, and always reset the stalled generations.
    /// </summary>
    internal void RecordAnswer(long generation)
    {
        lock (_sync)
        {
            if (generation == _generation)
                _consecutiveTimeouts = 0;
            // Any answer, even from an older generation, clears the stalled total.
            _stalledGenerations = 0;
        }
    }

    /// <summary>
    /// From two stalled generations on, halves the width once per stalled
    /// generation beyond the first, never below one.
    /// </summary>
    internal static int NarrowedWidth(int width, int stalledGenerations)
        => stalledGenerations >= 2 ? Math.Max(1, width >> Math.Min(30, stalledGenerations - 1)) : width;
}

/// <summary>
/// What a local runtime holds in device memory. Memory facts only: total and
/// free memory and the model and working buffer sizes, in MiB.
/// </summary>
internal sealed record RuntimeDeviceResidency(
    string Id,
    string Name,
    int? TotalMemoryMib,
    int? FreeMemoryMib,
    double ModelBufferMib,
    double WorkingBufferMib);
