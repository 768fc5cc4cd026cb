using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

// Background-work bookkeeping that publication recovery (DocumentStore.72) uses: the boot gate it
// waits on, the slot-state board it marks, and the admission step that keeps at most N resumes
// running at once.

/// <summary>The state a named background-work slot is in while it waits to run.</summary>
internal enum WorkSlotState
{
    Waiting,
    Engaged,
}

/// <summary>Names the kind of owner a work slot belongs to.</summary>
internal static class BoundedSlotStarter
{
    internal static string KindOf<T>() => typeof(T).Name;
}

/// <summary>Which background-work slots are waiting or engaged now, by owner kind and slot.</summary>
internal static class Work
{
    private static readonly ConcurrentDictionary<(string Kind, string Slot), WorkSlotState> Slots = new();

    internal static void Mark(string kind, string slot, WorkSlotState state) => Slots[(kind, slot)] = state;

    internal static void Forget(string kind, string slot) => Slots.TryRemove((kind, slot), out _);

    internal static WorkSlotState? StateOf(string kind, string slot) =>
        Slots.TryGetValue((kind, slot), out var state) ? state : null;
}

/// <summary>The engine's boot: core background work waits until the store is recovered.</summary>
internal static class CoreWorkBoot
{
    internal static BootWaiter Waiter { get; } = new();

    /// <summary>Opens the gate once the store is recovered and current; later calls do nothing.</summary>
    internal static void MarkLive() => Waiter.Open();

    internal sealed class BootWaiter
    {
        private readonly TaskCompletionSource _live = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal void Open() => _live.TrySetResult();

        internal Task WaitUntilLiveAndCurrentAsync(CancellationToken stop) => _live.Task.WaitAsync(stop);
    }
}

/// <summary>Admits at most a given number of steps at once and waits for every admitted one.</summary>
internal sealed class AtOnceStep
{
    private SemaphoreSlim? _lanes;
    private int _running;
    private TaskCompletionSource _idle = Idle();

    internal sealed class Admission
    {
        internal bool Finished;
    }

    /// <summary>Waits for a free lane; null when <paramref name="stop"/> ends the wait.</summary>
    internal async Task<Admission?> BeginAsync(int limit, CancellationToken stop)
    {
        _lanes ??= new SemaphoreSlim(Math.Max(1, limit));
        try
        {
            await _lanes.WaitAsync(stop).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        lock (this)
        {
            if (_running++ == 0) _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        return new Admission();
    }

    internal void Finish(Admission admission)
    {
        lock (this)
        {
            if (admission.Finished) return;
            admission.Finished = true;
            if (--_running == 0) _idle.TrySetResult();
        }
        _lanes!.Release();
    }

    internal Task WaitForAllAsync(CancellationToken stop)
    {
        lock (this) return _idle.Task.WaitAsync(stop);
    }

    private static TaskCompletionSource Idle()
    {
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        idle.TrySetResult();
        return idle;
    }
}
