namespace ZaldaRen.DocumentEngine;

/// <summary>The parallelism-profile and retune-parallelism requests: the active profile and why it would be retuned.</summary>
internal static class ParallelismDiagnostics
{
    internal static object Describe(ParallelismTuner? tuner)
    {
        var profile = ParallelismProfileStore.Current;
        return new
        {
            source = profile.Source,
            machine = profile.FingerprintKey,
            runtime = profile.RuntimeIdentity,
            measuredAt = profile.MeasuredAt,
            disabled = ParallelismProfileStore.Disabled,
            retuneReason = ParallelismTuner.RetuneReason(),
            tuner = tuner is null ? null : new { givesWay = tuner.GivesWay, cancelled = tuner.Cancelled },
            stages = profile.Stages.Values.OrderBy(stage => stage.Stage, StringComparer.Ordinal).Select(stage => new
            {
                stage = stage.Stage,
                best = new { stage.Best.Workers, stage.Best.Threads },
                start = new { stage.Start.Workers, stage.Start.Threads },
                unit = stage.Unit,
                source = stage.Source,
                trials = stage.Trials.Count
            })
        };
    }

    /// <summary>Drops the cached profile so it is resolved again from the file or this machine's defaults.</summary>
    internal static object Retune(ParallelismTuner? tuner)
    {
        tuner?.Cancel();
        ParallelismProfileStore.Reset();
        return Describe(tuner);
    }
}
