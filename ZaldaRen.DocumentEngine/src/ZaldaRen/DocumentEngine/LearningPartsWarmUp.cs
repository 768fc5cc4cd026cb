namespace ZaldaRen.DocumentEngine;

using System.Diagnostics;
using System.Threading;

// Derives the obtainment half of every learned part ahead of the first question, in the background while the host is idle.
internal sealed class LearningPartsWarmUp : IDisposable
{
    // Predicted resident bytes one document costs while its job is warmed.
    internal const long PredictedBytesPerDocument = 200 * 1000;

    // The share of machine memory the warm-up budget is derived from.
    internal const double BudgetShareOfMemory = 0.25;

    // The absolute ceiling on the warm-up budget (6 GiB).
    internal const long BudgetCapBytes = 6_442_450_944;

    // While less than this share of the budget is already predicted, a job is warmed even if it would overrun the budget.
    internal const double SmallShareOfBudget = 0.1;

    // A job is skipped when the engine's current memory plus the job's prediction would exceed this share of the machine.
    internal const double EngineShareCeiling = 0.5;

    private readonly DocumentStore _store;
    private readonly Func<bool> _busy;
    private readonly CancellationToken _token;
    private int _started;
    private int _warmed;
    private int _disposed;
    private readonly CancellationTokenSource _stop = new();
    private Task _loop = Task.CompletedTask;

    // The warm-up runs only when ZALDAREN_WARM_LEARNING_PARTS=1.
    internal static bool Enabled => Environment.GetEnvironmentVariable("ZALDAREN_WARM_LEARNING_PARTS") == "1";

    // How long the host must stay idle before the warm-up starts.
    internal TimeSpan Quiet { get; init; } = TimeSpan.FromSeconds(10);

    // How often the quiet condition is re-checked while waiting.
    internal TimeSpan Poll { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// TotalAvailableMemoryBytes reflects the GC's view of memory, which can be a container or
    /// configured limit rather than physical RAM.
    /// </summary>
    private static long ReadMachineBytes() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    // The warm-up budget in bytes: a quarter of machine memory, capped at BudgetCapBytes.
    internal long BudgetBytes { get; init; } = Math.Min((long)(ReadMachineBytes() * BudgetShareOfMemory), BudgetCapBytes);

    // The machine measure the engine-share gate divides against, captured once.
    internal long MachineBytes { get; init; } = ReadMachineBytes();

    // The engine's current memory, measured after a forced collection.
    internal Func<long> EngineBytes { get; init; } = static () => { GC.Collect(); return GC.GetTotalMemory(forceFullCollection: false); };

    /// <summary>
    /// Counts only jobs warmed while incremental derivations are on; read volatile because the
    /// warm-up thread writes it.
    /// </summary>
    internal int JobsWarmed => Volatile.Read(in _warmed);

    // Completes when the warm-up has nothing further to do, whether it finished or was cancelled.
    internal Task Finished => _loop;

    // Splits the listed jobs into those inside the budget and those skipped, always taking the most recently touched first.
    // A job that would overrun the budget is still taken while less than a tenth of the budget is predicted so far.
    internal static (List<JobDefinition> Warm, int Skipped, long PredictedBytes) SelectJobs(IEnumerable<JobDefinition> jobs, IReadOnlyDictionary<string, (DateTimeOffset TouchedAt, long Documents)> stats, long budgetBytes)
    {
        // Jobs with no stats sort last, since a null key orders below every touch time in
        // descending order; the list is materialised so the loop and the skipped count see the
        // same order.
        List<JobDefinition> ordered = jobs.OrderByDescending(job => stats.TryGetValue(job.Id, out var measure) ? (DateTimeOffset?)measure.TouchedAt : null).ToList();
        var warm = new List<JobDefinition>();
        long predicted = 0;
        foreach (JobDefinition job in ordered)
        {
            long cost = PredictedCost(job, stats);
            // The second test lets the first jobs in even when one alone exceeds the budget: with
            // a 1 GiB budget, a 2 GiB job is taken while predicted is still at most about 107 MB.
            if (predicted + cost <= budgetBytes || predicted <= budgetBytes * SmallShareOfBudget)
            {
                warm.Add(job);
                predicted += cost;
            }
        }

        // Skipped counts every listed job not taken, so it always equals ordered minus warm.
        return (warm, ordered.Count - warm.Count, predicted);
    }

    /// <summary>
    /// A job without stats predicts zero bytes, so it never trips the budget test and always fits.
    /// </summary>
    private static long PredictedCost(JobDefinition job, IReadOnlyDictionary<string, (DateTimeOffset TouchedAt, long Documents)> stats) => (stats.TryGetValue(job.Id, out var measure) ? measure.Documents : 0) * PredictedBytesPerDocument;

    internal LearningPartsWarmUp(DocumentStore store, Func<bool> busy)
    {
        _store = store;
        _busy = busy;
        _token = _stop.Token;
    }

    // Runs the work on a dedicated background thread rather than a pool thread.
    private static Task RunOnBackgroundThreadAsync(Action work)
    {
        // Continuations run asynchronously so the awaiting loop never resumes on the dedicated
        // thread that completed the task.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try { work(); done.SetResult(); }
            catch (OperationCanceledException ex) { done.SetCanceled(ex.CancellationToken); }
            catch (Exception ex) { done.SetException(ex); }
        }) { IsBackground = true, Name = "Learning parts warm-up" }.Start();
        return done.Task;
    }

    internal LearningPartsWarmUp Start()
    {
        // The exchange makes Start idempotent; a second call returns the same instance without
        // launching another loop.
        if (Interlocked.Exchange(ref _started, 1) == 0) _loop = Task.Run(RunAsync);
        return this;
    }

    // Idle means no startup repair is pending and the host reports no engine call in progress.
    private bool Idle => !_store.StartupRepairsPending && !_busy();

    private async Task WaitIdleAsync(TimeSpan quiet)
    {
        long idleSince = Stopwatch.GetTimestamp();
        while (true)
        {
            _token.ThrowIfCancellationRequested();
            // Any busy moment restarts the quiet interval, so the host must stay idle for the
            // whole span.
            if (!Idle) idleSince = Stopwatch.GetTimestamp();
            else if (Stopwatch.GetElapsedTime(idleSince) >= quiet) return;
            await Task.Delay(Poll, _token).ConfigureAwait(false);
        }
    }

    // Blocks the warm-up thread until the host is idle again.
    private void WaitWhileNotIdle()
    {
        while (!Idle)
        {
            _token.ThrowIfCancellationRequested();
            // This blocks synchronously because it runs on the dedicated thread and is also passed
            // as a pause callback into WarmLearningParts.
            Task.Delay(Poll, _token).GetAwaiter().GetResult();
        }
        // A stop requested while already idle still ends the wait, so no job starts after
        // cancellation.
        _token.ThrowIfCancellationRequested();
    }

    private async Task RunAsync()
    {
        try
        {
            // The warm-up yields until the host has been idle for the quiet interval.
            await WaitIdleAsync(Quiet).ConfigureAwait(false);
            List<JobDefinition> active;
            Dictionary<string, (DateTimeOffset TouchedAt, long Documents)> stats;
            (List<JobDefinition> Warm, int Skipped, long PredictedBytes) plan;
            try
            {
                active = _store.ListJobs().Where(static job => job.Status != "archived").ToList();
                stats = _store.JobWarmUpStats();
                plan = SelectJobs(active, stats, BudgetBytes);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
            {
                // Failures caused by shutdown or closed connections end silently instead of being
                // logged.
                if (_stop.IsCancellationRequested || _store.ConnectionsClosed) return;
                EngineLog.Write($"Learning parts warm-up could not list jobs after {EngineLogTerm.Kind(ex)}.");
                return;
            }

            Stopwatch? clock = Stopwatch.StartNew();
            EngineLog.Write($"Learning parts warm-up started jobs={plan.Warm.Count} skipped={plan.Skipped} predicted_mb={plan.PredictedBytes / 1048576} budget_mb={BudgetBytes / 1048576}");
            int skippedForMemory = 0;
            foreach (JobDefinition job in plan.Warm)
            {
                await RunOnBackgroundThreadAsync(() =>
                {
                    try
                    {
                        WaitWhileNotIdle();
                        // A job deleted after planning is passed over without counting as skipped.
                        if (!_store.JobStillExists(job.Id)) return;

                        // A job whose prediction, added to the engine's current memory, would exceed the engine's share of the machine is skipped.
                        if (EngineBytes() + PredictedCost(job, stats) > MachineBytes * EngineShareCeiling) { Interlocked.Increment(ref skippedForMemory); return; }
                        // The pause callback lets warming stop mid-job whenever the host becomes
                        // busy again.
                        _store.WarmLearningParts(job.Id, WaitWhileNotIdle);
                        if (DocumentStore.IncrementalDerivations) Interlocked.Increment(ref _warmed);
                    }
                    catch (OperationCanceledException) when (_stop.IsCancellationRequested) { throw; }
                    catch (Exception) when (_stop.IsCancellationRequested || _store.ConnectionsClosed) { throw new OperationCanceledException(); }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { EngineLog.Write($"Learning parts warm-up failed for a job after {EngineLogTerm.Kind(ex)}."); }
                }).ConfigureAwait(false);
            }

            EngineLog.Write($"Learning parts warm-up finished jobs={plan.Warm.Count} elapsed_ms={clock.ElapsedMilliseconds} skipped_for_memory={Volatile.Read(ref skippedForMemory)}");
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        try
        {
            // The wait is bounded so disposal never hangs on a job that ignores cancellation; any
            // fault or cancellation of the loop is swallowed.
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }

        // The token source is disposed only once the loop has ended, since a running loop may
        // still read its token.
        if (_loop.IsCompleted) _stop.Dispose();
    }
}
