using System.Collections.Concurrent;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Serial when the machine is short of memory, parallel when it comes back.
///
/// A decision made on the free memory at the instant of launch cannot protect
/// lanes that are already running and growing.
///
/// So this watches free memory while lanes are running, holds more launches back
/// when it drops below the floor, and lets one back once it has recovered.  It
/// retires one lane, never all: one lane always stays in service, so the card
/// always finishes — it may just take longer.
///
/// Growth is the issue, not state.  While the reader is taking memory the floor
/// rises, and the guard retires harder.
/// </summary>
internal static class CardLaneGuard
{
    internal const int HardFloorMegabytes = 512;

    internal const double UnsustainedCeiling = 1.25;

    internal static readonly TimeSpan RecoverAfter = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan SustainedFor = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan LaneSettles = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan BusySample = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan IdleSample = TimeSpan.FromSeconds(10);

    internal sealed record CardLanes(
        int Running,
        int HeldByGuard,
        int HeldAtStart,
        int? ObservedLaneMiB,
        int FloorMiB);

    private static readonly ConcurrentDictionary<string, CardLanes> State
        = new(StringComparer.OrdinalIgnoreCase);

    internal static void Publish(string card, CardLanes lanes) => State[card] = lanes;

    internal static CardLanes? On(string card) => State.TryGetValue(card, out var lanes) ? lanes : null;

    internal enum Step { None, RetireOne, RestoreOne }

    // What one lane has been seen to need, on this card.
    private static readonly ConcurrentDictionary<string, Queue<int>> Samples
        = new(StringComparer.OrdinalIgnoreCase);
    private const int SamplesKept = 32;

    // How many observations are enough to act on.  Below this the median is
    // capped at an assumed figure, so a lane not yet met is not trusted alone.
    private const int SamplesTrusted = 6;

    internal static void NoteLaneSize(string card, int megabytes)
    {
        // Zero or negative sizes are dropped so they cannot pull the median down.
        if (megabytes <= 0) return;
        var row = Samples.GetOrAdd(card, static _ => new Queue<int>());
        // The queue is not thread-safe; the same lock guards the copy in ObservedLaneMegabytes.
        lock (row)
        {
            // Only the newest 32 samples are kept; older ones drop out first.
            row.Enqueue(megabytes);
            while (row.Count > SamplesKept) row.Dequeue();
        }
    }

    /// <summary>
    /// What one lane has been observed to need, taken as the median once there are
    /// enough observations to discount a single odd one; until then, the median
    /// capped at an assumed figure.
    /// </summary>
    internal static int? ObservedLaneMegabytes(string card)
    {
        // Until this card has been observed enough times to trust.
        const int AssumedLaneUntil = 4875;

        if (!Samples.TryGetValue(card, out var row)) return null;
        int[] have;
        // The copy is sorted under the lock so the median is read without holding it.
        lock (row) have = row.Order().ToArray();
        if (have.Length == 0) return null;

        // Upper median: with an even count the higher of the two middle values is taken, e.g. 4
        // samples of 3000, 3500, 4000, 5000 give 4000.
        var median = have[have.Length / 2];
        // With fewer than six samples the result never exceeds 4875, so a few large early readings
        // cannot by themselves inflate the lane size.
        return have.Length >= SamplesTrusted ? median : Math.Min(median, AssumedLaneUntil);
    }

    /// <summary>How many MiB one lane on this card is expected to take.</summary>
    internal static int LaneMegabytesOn(string card)
    {
        const int LaneMegabytesAssumed = 3900;

        // The assumed 3900 is a floor on the estimate: observations can only raise the expected
        // size, never lower it.
        return Math.Max(LaneMegabytesAssumed, ObservedLaneMegabytes(card) ?? 0);
    }

    internal static void Forget()
    {
        State.Clear();
        Samples.Clear();
    }

    /// <summary>
    /// How much free memory has to remain while lanes are running. The floor rises
    /// while the reader is taking memory, and again while rendering is in use.
    /// </summary>
    internal static int FloorMegabytes(bool readerGrowing, bool displayActive)
    {
        const int BaseFloorMegabytes = 1536;
        const int ReaderGrowingMegabytes = 2048;
        const int DisplayMegabytes = 1024;

        // Only the larger of the two applies, so a growing reader raises the floor from 1536 to
        // 2048 rather than adding the two.
        var need = readerGrowing ? Math.Max(ReaderGrowingMegabytes, BaseFloorMegabytes) : BaseFloorMegabytes;

        if (displayActive) need += DisplayMegabytes;

        return need;
    }

    /// <summary>
    /// Whether a pass took memory rather than holding it: free memory fell by more
    /// than 256 MiB between two readings while no more lanes had children running
    /// than before.
    /// </summary>
    internal static bool ReaderGrowing(int? previousFreeMegabytes, int freeMegabytes, int lanesWithChildBefore, int lanesWithChildNow)
        => previousFreeMegabytes is { } previous
           && previous - freeMegabytes > 256
           && lanesWithChildNow <= lanesWithChildBefore;

    /// <summary>
    /// Retires one lane when free memory is below the hard floor, or has stayed
    /// below the floor long enough, while more than one lane is running; restores
    /// one when there is room for another lane and memory has stayed above long
    /// enough (or nothing is running).
    /// </summary>
    internal static Step Decide(
        int freeMegabytes,
        int floorMegabytes,
        int laneMegabytes,
        int running,
        int held,
        DateTimeOffset? aboveSince,
        DateTimeOffset? belowSince,
        DateTimeOffset now,
        int? poolRunning = null,
        int notStarted = 0)
    {
        // Retiring needs more than one lane running across the pool, when a pool count is given,
        // so the last lane is never retired.
        if (running > 0 && (poolRunning ?? running) > 1)
        {
            // Below the hard floor a lane is retired at once, without waiting for the drop to be
            // sustained.
            if (freeMegabytes < HardFloorMegabytes)
                return Step.RetireOne;
            if (freeMegabytes < floorMegabytes && belowSince is { } below && now - below >= SustainedFor)
                return Step.RetireOne;
        }

        // Memory that lanes not yet started will claim is set aside first; e.g. 12000 free, 2 not
        // started at 3900, floor 1536 leaves 4200, short of the 5436 needed.
        if (held > 0 && freeMegabytes - notStarted * laneMegabytes >= floorMegabytes + laneMegabytes)
        {
            // With nothing running a held lane is restored at once, so the card cannot stall with
            // every lane held.
            if (running == 0 || (aboveSince is { } above && now - above >= RecoverAfter))
                return Step.RestoreOne;
        }

        return Step.None;
    }

    /// <summary>When free memory first had room for one more lane; null while it has not.</summary>
    internal static DateTimeOffset? AboveSince(DateTimeOffset? previous, int freeMegabytes, int floorMegabytes, int laneMegabytes, DateTimeOffset now)
    {
        if (freeMegabytes < floorMegabytes + laneMegabytes) return null;
        // The first qualifying time is kept across readings; a single reading short of room resets
        // it to null.
        return previous ?? now;
    }

    /// <summary>When free memory first fell below the floor; null while it is not.</summary>
    internal static DateTimeOffset? BelowSince(DateTimeOffset? previous, int freeMegabytes, int floorMegabytes, DateTimeOffset now)
    {
        if (freeMegabytes >= floorMegabytes) return null;
        // Like AboveSince, a single reading at or above the floor clears the timer.
        return previous ?? now;
    }

    /// <summary>The average of the reported lane sizes, rounded up; null when none were reported.</summary>
    internal static int? LaneSizeSeen(IReadOnlyCollection<int> reported)
    {
        if (reported.Count == 0) return null;
        // Integer ceiling division; e.g. 3 sizes summing to 10 give 4. Assumes the sum stays
        // within int range.
        return (reported.Sum() + reported.Count - 1) / reported.Count;
    }
}
