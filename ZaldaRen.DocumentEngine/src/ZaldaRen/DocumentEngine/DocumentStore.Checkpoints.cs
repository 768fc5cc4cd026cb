using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Asks for a passive checkpoint of the store's log once the writer gate is released. One
    /// checkpoint runs at a time, on the thread pool and on its own connection; a request made while
    /// one runs is folded into one more pass. Each pass then trims the log when that is due.
    /// </summary>
    private void CheckpointOffGate()
    {
        if (!_checkpointsOffGate || _checkpointStop.IsCancellationRequested)
            return;
        Volatile.Write(ref _checkpointRequested, 1);
        if (Interlocked.CompareExchange(ref _checkpointRunning, 1, 0) != 0)
            return;
        _checkpointIdle.Reset();
        ThreadPool.UnsafeQueueUserWorkItem(static store => store.RunCheckpoints(), this, preferLocal: false);
    }

    private void RunCheckpoints()
    {
        try
        {
            while (Interlocked.Exchange(ref _checkpointRequested, 0) == 1 && !_checkpointStop.IsCancellationRequested)
            {
                using (var connection = new SqliteConnection(_checkpointConnectionString))
                {
                    connection.Open();
                    LogCheckpoint(connection, "PRAGMA wal_checkpoint(PASSIVE);", 3);
                }
                Interlocked.Increment(ref CheckpointsRunForTests);
                Volatile.Write(ref _checkpointLastTicks, Stopwatch.GetTimestamp());
                TrimLogIfDue();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Only the first failure is logged; the next release asks again.
            if (Interlocked.Exchange(ref _checkpointFailureLogged, 1) == 0)
                EngineLog.Write($"A checkpoint of the store's log failed and is tried again: kind={EngineLogTerm.Kind(exception)}");
        }
        finally
        {
            Volatile.Write(ref _checkpointRunning, 0);
            _checkpointIdle.Set();
        }
    }

    /// <summary>Stops further checkpoints and waits for one that runs, so no connection is closed under it.</summary>
    private void StopCheckpoints()
    {
        _checkpointStop.Cancel();
        _logTrimStop.Cancel();
        _logTrimRetry?.Dispose();
        _checkpointIdle.Wait(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Reports on stderr a writer-gate hold that reached the report window (250 ms unless the
    /// diagnostics set one), naming its owner. A hold that was never stamped reports nothing.
    /// </summary>
    private void ReportLongWriterGateHold(string? owner, long heldSince)
    {
        if (heldSince == 0)
            return;
        long heldMilliseconds = (long)Stopwatch.GetElapsedTime(heldSince).TotalMilliseconds;
        int window = WriterGateReportMilliseconds > 0 ? WriterGateReportMilliseconds : 250;
        if (heldMilliseconds < window)
            return;
        try
        {
            Console.Error.WriteLine($"@@STORE-WRITER-GATE-HOLD@@ owner={owner ?? "none"} hold_ms={heldMilliseconds}");
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // A closed stderr must not fail the release it reports on.
        }
    }

    /// <summary>
    /// The log's bytes not yet copied into the database: uncheckpointed frames times the page size,
    /// e.g. 120 frames with 40 checkpointed at 4096 bytes gives 327680. A busy checkpoint or a
    /// negative frame count reports long.MaxValue, so any size threshold treats the log as needing
    /// attention.
    /// </summary>
    private static long UncopiedLogBytes(SqliteConnection connection, long pageBytes)
    {
        var (busy, logFrames, checkpointed) = LogCheckpoint(connection, "PRAGMA wal_checkpoint(NOOP);", 3);
        return busy == 0 && logFrames >= 0 ? (logFrames - checkpointed) * pageBytes : long.MaxValue;
    }
}
