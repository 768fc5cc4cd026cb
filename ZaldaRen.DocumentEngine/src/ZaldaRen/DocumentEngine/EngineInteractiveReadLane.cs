using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A few dedicated threads that run the continuations of interactive requests, fed from a
/// bounded queue, so those requests do not wait behind background work.
/// </summary>
internal sealed class EngineInteractiveReadLane : IDisposable
{
    internal const int WorkerCount = 2;
    internal const int QueueCapacity = 64;

    /// <summary>
    /// Commands not listed here, and not in the other lists, run without a dedicated lane.
    /// </summary>
    internal static bool Admits(string command) => command is
        "batch-document" or "latest-batch-overview" or "batch-document-window" or "job-work-summary"
        or "interpret-fields" or "review-outcomes" or "interpret-field" or "review-week"
        or "same-answer" or "batch-document-index" or "search-pages" or "boundary-pages-like"
        or "ground-truth-documents";

    internal static bool AdmitsOperatorWrite(string command) => command is
        "save-document-correction" or "save-document-corrections" or "save-boundary-mutation" or
        "apply-ground-truth-set";

    /// <summary>
    /// A single worker, so operator writes run one at a time in the order they were queued.
    /// </summary>
    internal static EngineInteractiveReadLane CreateOperatorWrites() => new(1, "operator write");

    internal static bool AdmitsControl(string command) => command is
        "health" or "workstation-health" or "apply-learning-to-waiting-work"
        or "requests-in-flight" or "page-turn-protocol" or "page-turn-operation";

    internal static EngineInteractiveReadLane CreateControl() => new(2, "control");

    internal static bool AdmitsQuickRead(string command) => command is
        "list-jobs" or "graphics-placement" or "reader-memory-plan" or "page-ledger-budget" or "learning-run-state"
        or "table-rules-status" or "parallelism-profile" or "page-ledger-pending"
        or "list-legacy-imports" or "export-activity" or "export-settings" or "learning-status"
        or "hold-background-learning" or "acquisition-export-state" or "hold-automatic-reading"
        or "layout-reader-progress" or "ai-review-status" or "list-data-tables" or "wave-recovery"
        or "host-holds" or "learning-progress" or "legacy-import-status"
        or "list-held-work-releases";

    internal static EngineInteractiveReadLane CreateQuickReads() => new(2, "quick read");

    /// <summary>
    /// Reserves a queue slot for the awaiting work. False when the lane is disposed or its
    /// queue is full.
    /// </summary>
    internal bool TryYield(out YieldAwaitable awaitable)
    {
        awaitable = default;
        // CA1849: a synchronous Wait(0) never parks the thread, so there is nothing for an
        // awaited call to yield to.
        if (Volatile.Read(ref _disposed) != 0 || !_queuedSlots.Wait(0)) return false;
        awaitable = new YieldAwaitable(this);
        return true;
    }

    internal EngineInteractiveReadLane() : this(WorkerCount, "read") { }

    private readonly BlockingCollection<Action> _queue = new(QueueCapacity);
    private readonly SemaphoreSlim _queuedSlots = new(QueueCapacity, QueueCapacity);

    private EngineInteractiveReadLane(int workerCount, string kind)
    {
        _remainingWorkers = workerCount;
        // Background threads, so a lane left undisposed does not keep the process alive.
        _workers = [.. Enumerable.Range(0, workerCount).Select(index =>
            new Thread(Drain) { IsBackground = true, Name = $"ZaldaRen interactive {kind} {index + 1}" })];
        foreach (var worker in _workers) worker.Start();
    }

    private readonly Thread[] _workers;
    private int _remainingWorkers;
    private int _disposed;

    /// <summary>
    /// Continues the awaiting work on this lane's threads; throws when the queue is full.
    /// </summary>
    internal YieldAwaitable Yield()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // CA1849: Wait(0) never blocks, and a full queue must be refused rather than waited on.
        if (!_queuedSlots.Wait(0))
            throw new InvalidOperationException("Interactive work is busy. Retry this operation shortly.");
        return new YieldAwaitable(this);
    }

    private void Drain()
    {
        try
        {
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                // The slot is released before the work runs, so a long request does not hold queue
                // space.
                _queuedSlots.Release();
                work();
            }
        }
        finally
        {
            // The last worker to end disposes the queue and its slots.
            if (Interlocked.Decrement(ref _remainingWorkers) == 0)
            {
                // The queue and semaphore are disposed by the last worker, not by Dispose, so no
                // worker still in the loop uses a disposed object.
                _queue.Dispose();
                _queuedSlots.Dispose();
            }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Workers first empty the items already queued and then exit, so continuations that were
        // queued still run.
        _queue.CompleteAdding();
        foreach (var worker in _workers)
        {
            // Disposed from a request on this lane, the worker doing this cannot join itself.
            if (!ReferenceEquals(worker, Thread.CurrentThread)) worker.Join();
        }
    }

    internal readonly struct YieldAwaitable(EngineInteractiveReadLane owner)
    {
        public Awaiter GetAwaiter() => new(owner);

        internal readonly struct Awaiter(EngineInteractiveReadLane owner) : INotifyCompletion
        {
            /// <summary>
            /// Always false, so each await queues its continuation rather than running inline.
            /// </summary>
            public bool IsCompleted => false;

            public void GetResult() { }
            /// <summary>
            /// A slot was reserved first, so this Add does not block on the bounded collection;
            /// once CompleteAdding has run it throws instead.
            /// </summary>
            public void OnCompleted(Action continuation) => owner._queue.Add(continuation);
        }
    }
}
