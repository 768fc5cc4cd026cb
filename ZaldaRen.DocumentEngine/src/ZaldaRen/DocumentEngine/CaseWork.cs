using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

internal static class CaseWork
{
    // The helpers outlive the case being trained, so a loop the engine runs at every point of
    // every page yields its threads instead of spawning a set of its own each time.
    private static readonly BlockingCollection<Action> Pieces = new();

    private static readonly object Starting = new();
    private static int _started;

    /// <summary>The width the case-route work runs at; one, and a loop simply runs on the caller.</summary>
    internal static int Threads => Math.Max(1, EngineHostDefaults.CaseRoutes.TrainingThreads);

    /// <summary>
    /// Runs the bodies across <paramref name="count"/> indexes, each index's body running once from whichever thread takes it; the call returns when every index has run and any failure surfaces here. A body must combine into per-index slots or behind its own lock, no thread bound, the results being the same at one thread and at many.
    /// </summary>
    internal static void For(int count, Action<int> body)
    {
        // The width never exceeds the count, so a loop of one index, or none, always runs serially
        // on the caller.
        var threads = Math.Min(Threads, count);

        if (threads <= 1)
        {
            for (var index = 0; index < count; index++)
            {
                body(index);
            }

            return;
        }

        // The caller takes pieces itself, so the helpers must number one below the width.
        Start(threads - 1);

        // Starts one below zero so the first Increment hands out index 0.
        var next = -1;
        var left = count;
        Exception? failure = null;

        // Set by whichever thread finishes the last index, so the caller may wait past its own
        // share of pieces.
        var done = new ManualResetEventSlim();
        void Take()
        {
            int index;
            // Each index is taken exactly once; a thread that draws past the count stops taking.
            while ((index = Interlocked.Increment(ref next)) < count)
            {
                try
                {
                    body(index);
                }
                catch (Exception exception)
                {
                    // Only the first failure is kept; later ones are dropped and every other index
                    // still runs.
                    Interlocked.CompareExchange(ref failure, exception, null);
                }

                // Counted even for a failed body, so the wait always ends.
                if (Interlocked.Decrement(ref left) == 0)
                {
                    done.Set();
                }
            }
        }

        for (var helper = 1; helper < threads; helper++)
        {
            Pieces.Add(Take);
        }

        Take();
        done.Wait();

        // The first failure surfaces with the caller's own trace, the way the serial loop raised it.
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        }
    }

    private static void Start(int helpers)
    {
        // Helpers are never stopped, so their number only grows to the widest loop seen.
        if (Volatile.Read(ref _started) >= helpers)
        {
            return;
        }

        lock (Starting)
        {
            // Read again under the lock so two callers racing past the check start no more than
            // needed.
            while (_started < helpers)
            {
                _started++;

                // Below normal so the helpers never outrank other work waiting for the processor.
                new Thread(() =>
                {
                    foreach (var piece in Pieces.GetConsumingEnumerable())
                    {
                        piece();
                    }
                })
                { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "case route training helper" }.Start();
            }
        }
    }
}
