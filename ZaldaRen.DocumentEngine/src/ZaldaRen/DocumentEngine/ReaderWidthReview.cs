namespace ZaldaRen.DocumentEngine;

/// <summary>
/// When a running backlog should put the reader back at the width free cores allow.
/// Finished reader work probes at most every fifteen seconds, every sixty once widest.
/// A move up waits five minutes (doubling after each recent move down); a move down
/// does not wait. Three consecutive recovering samples arm the up target, which must
/// hold thirty seconds. Retreat needs two pressured samples.
/// </summary>
internal static class ReaderWidthReview
{
    internal static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan WidestProbeInterval = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan UpSettledFor = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MinimumBetweenChanges = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan BackoffForgottenAfter = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan RetryAfterAbandon = TimeSpan.FromMinutes(1);
    internal const int UpProbesRequired = 3;
    internal const int DownProbesRequired = 2;
    internal const int MaximumBackoffLevel = 3;
    internal const int ShortMegabytes = 1536;
    internal const int UpMarginMegabytes = 256;
    internal enum Move { None, Up, Down }
    /// <summary>True only when a probe could use it: reader ready, runtime not held elsewhere, probe due.</summary>
    internal static bool MayProbe(State state, long nowTicks,
        bool readerReadyOnCard, bool runtimeHeldElsewhere)
        => readerReadyOnCard && !runtimeHeldElsewhere && nowTicks >= state.NextProbeTicks;
    /// <summary>
    /// The streaks are the only change. The up streak compares supportedSlots
    /// against the SERVING width; pressure needs more than one slot and free
    /// memory under ShortMegabytes.
    /// </summary>
    internal static State Observe(State state, long nowTicks, int slots,
        int supportedSlots, int ceilingSlots, int freeMegabytes, bool measured)
    {
        // With one slot, the reader is never counted as pressured, since it has no narrower width
        // to step down to.
        bool pressured = measured && slots > 1 && freeMegabytes < ShortMegabytes;
        var widest = slots >= ceilingSlots && !pressured
            ? WidestProbeInterval : ProbeInterval;
        var nextProbe = nowTicks + widest.Ticks;
        // An unmeasured sample wipes all evidence instead of counting as calm.
        if (!measured)
            return state with { UpStreak = 0, UpTarget = 0, UpSinceTicks = 0,
                DownStreak = 0, NextProbeTicks = nextProbe };
        // The down streak counts consecutive pressured samples; any calm sample resets it to zero.
        var pressuredCount = pressured ? state.DownStreak + 1 : 0;
        if (!pressured && supportedSlots > slots)
            return state with
            {
                UpTarget = state.UpStreak > 0
                    ? Math.Min(state.UpTarget, supportedSlots) : supportedSlots,
                UpSinceTicks = state.UpStreak > 0 ? state.UpSinceTicks : nowTicks,
                UpStreak = state.UpStreak + 1, DownStreak = pressuredCount,
                NextProbeTicks = nextProbe
            };
        return state with { UpStreak = 0, UpTarget = 0, UpSinceTicks = 0,
            DownStreak = pressuredCount, NextProbeTicks = nextProbe };
    }
    internal readonly record struct Decision(Move Move, int Slots);
    /// <summary>Down on two pressured samples; up after the settle gate and the backoff wait.</summary>
    internal static Decision Decide(State state, long nowTicks, int slots,
        bool readerStalledRecently = false)
    {
        // Retreat ignores the backoff wait and goes to 2, or to 1 when serving 2.
        if (slots > 1 && state.DownStreak >= DownProbesRequired)
            return new(Move.Down, slots > 2 ? 2 : 1);
        if (!readerStalledRecently && state.UpStreak >= UpProbesRequired && state.UpTarget > slots
            && nowTicks - state.UpSinceTicks >= UpSettledFor.Ticks
            && (state.LastChangeTicks == 0 || nowTicks - state.LastChangeTicks
                >= WaitAfterChange(LevelNow(state, nowTicks)).Ticks))
            return new(Move.Up, state.UpTarget);
        return new Decision(Move.None, slots);
    }
    /// <summary>Doubles per recent move: 5, 10, 20, 40 minutes (the cap).</summary>
    internal static TimeSpan WaitAfterChange(int backoffLevel)
        => MinimumBetweenChanges * (1 << Math.Clamp(backoffLevel, 0, MaximumBackoffLevel));
    /// <summary>A quiet spell since the last move up resets the backoff first.</summary>
    private static int LevelNow(State state, long nowTicks)
        => state.LastMove == Move.Up && state.LastChangeTicks != 0
            && nowTicks - state.LastChangeTicks >= BackoffForgottenAfter.Ticks
                ? 0 : state.BackoffLevel;
    internal readonly record struct State(int UpStreak, int UpTarget, long UpSinceTicks,
        int DownStreak, long NextProbeTicks, long LastChangeTicks,
        int BackoffLevel, Move LastMove = Move.None);
    /// <summary>
    /// What the move did once the serving width is read back. The observed width
    /// decides; without it only a requested move down counts.
    /// </summary>
    internal static Move MoveMade(int fromSlots, int? cameUpAtOnCard, Move asked)
        => cameUpAtOnCard is { } slots
            ? (slots > fromSlots ? Move.Up : slots < fromSlots ? Move.Down : Move.None)
            : (asked == Move.Down ? Move.Down : Move.None);
    /// <summary>
    /// A move that came up short. No backoff penalty; the evidence resets
    /// and the next probe waits RetryAfterAbandon.
    /// </summary>
    internal static State AfterAbandon(State state, long nowTicks)
        => state with { UpStreak = 0, UpTarget = 0, UpSinceTicks = 0, DownStreak = 0,
            NextProbeTicks = nowTicks + RetryAfterAbandon.Ticks };
    /// <summary>Resets for the next move: fresh evidence first, then the wait.</summary>
    internal static State AfterChange(State state, long nowTicks, Move move)
        => move == Move.None
            ? state with { UpStreak = 0, UpTarget = 0, UpSinceTicks = 0, DownStreak = 0,
                NextProbeTicks = nowTicks + ProbeInterval.Ticks }
            : new State(0, 0, 0, 0, nowTicks + ProbeInterval.Ticks, nowTicks,
                move == Move.Down ? Math.Min(MaximumBackoffLevel, LevelNow(state, nowTicks) + 1)
                    : LevelNow(state, nowTicks), move);
}
