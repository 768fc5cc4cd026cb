using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Warms the save readings of the batches outside the writer gate, then takes the gate through
    /// <paramref name="enter"/> (the plain writer gate when none is given). A null batch list warms
    /// the whole job. <paramref name="skipWarm"/> says the caller has already warmed the same batches (or may not
    /// afford the warm here), so the guard is taken on what is kept.
    /// </summary>
    private Guard EnterWarmed(
        string jobId, IReadOnlyCollection<string>? batchIds = null, Func<Guard>? enter = null,
        bool forOperator = false, bool skipWarm = false)
    {
        if (!skipWarm)
            WarmSaveReadings(jobId, batchIds ?? [], forOperator, everyBatch: batchIds is null);
        return enter is null ? Enter(nameof(EnterWarmed)) : enter();
    }

    /// <summary>
    /// Counts one confirmation under way for the job until the returned scope is disposed; work that
    /// enters beside confirmations waits for it.
    /// </summary>
    private IDisposable ConfirmationUnderWay(string jobId)
    {
        lock (_confirmationsUnderWay)
            _confirmationsUnderWay[jobId] = _confirmationsUnderWay.GetValueOrDefault(jobId) + 1;
        t_confirmingOnThisThread++;
        return new ConfirmationScope(this, jobId);
    }

    /// <summary>
    /// Takes the writer gate for background work on the job once no confirmation is under way for
    /// it, waiting at most <see cref="ConfirmationWaitMilliseconds"/>. A thread that is confirming
    /// itself does not wait on its own confirmation. A wait that reaches the bound is reported once
    /// per <paramref name="waits"/>.
    /// </summary>
    private Guard EnterBesideConfirmations(
        string jobId, ConfirmationWaits? waits = null, [CallerMemberName] string caller = "unknown")
    {
        if (t_confirmingOnThisThread == 0 && !Monitor.IsEntered(_gate))
        {
            var waited = Stopwatch.StartNew();
            while (ConfirmationsUnderWay(jobId) > 0)
            {
                if (waited.ElapsedMilliseconds >= ConfirmationWaitMilliseconds)
                {
                    if (waits is { BoundLogged: false })
                    {
                        waits.BoundLogged = true;
                        Console.Error.WriteLine($"[confirmations] {caller}: went ahead after {ConfirmationWaitMilliseconds} ms beside confirmations");
                    }
                    break;
                }
                Thread.Sleep(5);
            }
        }
        return Enter(caller);
    }

    private int ConfirmationsUnderWay(string jobId)
    {
        lock (_confirmationsUnderWay)
            return _confirmationsUnderWay.GetValueOrDefault(jobId);
    }

    /// <summary>
    /// One turn of deferred startup repair: <paramref name="work"/> runs under the writer gate, and
    /// the turn's wait for the gate and its hold are added to the repair's counters.
    /// </summary>
    private (long WaitedMs, long HeldMs) RepairTurn(Action work, string phase)
    {
        _deferredRepairsStopping.ThrowIfCancellationRequested();
        var clock = Stopwatch.StartNew();
        long waited, held;
        using (Enter(phase))
        {
            waited = clock.ElapsedMilliseconds;
            work();
            held = clock.ElapsedMilliseconds - waited;
        }
        Interlocked.Add(ref _repairWaitedMs, waited);
        Interlocked.Add(ref _repairHeldMs, held);
        for (long longest = Interlocked.Read(ref _repairLongestHoldMs); held > longest;
             longest = Interlocked.Read(ref _repairLongestHoldMs))
            if (Interlocked.CompareExchange(ref _repairLongestHoldMs, held, longest) == longest) break;
        return (waited, held);
    }

    /// <summary>Records a one-time migration as done, so <see cref="MigrationCompleted"/> finds it.</summary>
    private void MarkMigrationCompleted(string key)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "INSERT OR IGNORE INTO engine_migrations(migration_key, completed_at) VALUES($key, $at);";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }
}
