namespace ZaldaRen.DocumentEngine;

using System;
using System.Diagnostics;

// Where a case's time goes, for the profile.
//
// Each stage of the pipeline is run through its own stopwatch: the reading,
// the types, the gaps, the evidence, the readers, the judges, the publishing,
// and the shared discovery. Stages can overlap, so the sums are _total work_,
// not elapsed time; `Whole` is the elapsed number.

internal sealed class CaseRouteTimes
{
    /// <summary>
    /// Started when the object is built, so Whole and FirstRoute count from construction, not from
    /// the first stage.
    /// </summary>
    readonly Stopwatch _whole = Stopwatch.StartNew();

    /// <summary>
    /// These totals are not guarded against concurrent adds, so overlapping stages should be timed
    /// from one thread.
    /// </summary>
    public long Read { get; private set; }
    public long Types { get; private set; }
    public long Gaps { get; private set; }
    public long Evidence { get; private set; }
    public long Readers { get; private set; }
    public long Judges { get; private set; }
    public long Publish { get; private set; }

    // Time spent in the shared discovery, kept apart from `Types`.
    public long Discovery { get; private set; }

    // How long callers waited for discovery, set by the caller.
    public long DiscoveryWaited { get; set; }

    // Elapsed time when the first route was kept.
    public long FirstRoute { get; private set; }

    public int Documents { get; set; }
    public int GapsTrainedOn { get; set; }
    public int FieldsWeighed { get; set; }
    public int ReadersKept { get; set; }
    public int JudgesKept { get; set; }

    /// <summary>What the fields weighed did to the gaps they carry.</summary>
    public CaseGapChanges GapChanges { get; set; }

    /// <summary>
    /// Runs one stage and adds its milliseconds to a total even when the stage throws, because the
    /// add sits in finally. A stage that fails after 120 ms still adds 120 to its sum.
    /// </summary>
    static T Timed<T>(Func<T> stage, Action<long> spent)
    {
        var stopwatch = Stopwatch.StartNew();
        try { return stage(); }
        finally { spent(stopwatch.ElapsedMilliseconds); }
    }

    /// <summary>
    /// Each call adds to the total rather than replacing it, so a stage run three times for 40, 50
    /// and 30 ms reports 120.
    /// </summary>
    public T InRead<T>(Func<T> stage) =>
        Timed(stage, spent => Read += spent);

    public T InTypes<T>(Func<T> stage) =>
        Timed(stage, spent => Types += spent);

    public T InGaps<T>(Func<T> stage) =>
        Timed(stage, spent => Gaps += spent);

    public T InEvidence<T>(Func<T> stage) =>
        Timed(stage, spent => Evidence += spent);

    public T InReaders<T>(Func<T> stage) =>
        Timed(stage, spent => Readers += spent);

    public T InJudges<T>(Func<T> stage) =>
        Timed(stage, spent => Judges += spent);

    public T InPublish<T>(Func<T> stage) =>
        Timed(stage, spent => Publish += spent);

    public T InDiscovery<T>(Func<T> stage) =>
        Timed(stage, spent => Discovery += spent);

    /// <summary>
    /// Each call overwrites the last value, so only the most recent call is kept.
    /// </summary>
    public void FirstRouteKept() => FirstRoute = _whole.ElapsedMilliseconds;

    public long Whole => _whole.ElapsedMilliseconds;
}
