namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Admits a stage's workers up to a width the parallelism controller moves between Min and Max
/// while a batch runs. Waiters are let in in arrival order as the width allows.
/// </summary>
internal sealed class StageGate
{
    readonly object sync = new();
    readonly Func<(int Waiting, int Active)>? external;
    readonly Queue<TaskCompletionSource<IDisposable>> waiters = new();
    int active;
    long completed;

    internal StageGate(string stage, int min, int start, int max, Func<(int Waiting, int Active)>? external)
    {
        Stage = stage;
        this.external = external;
        Configure(min, start, max);
    }

    internal string Stage { get; }
    internal int Min { get; private set; }
    internal int Start { get; private set; }
    internal int Max { get; private set; }
    internal int Allowed { get; private set; }

    /// <summary>How many workers have finished and left the gate.</summary>
    internal long Completed => Interlocked.Read(ref completed);

    /// <summary>The workers waiting and working, with what a surface outside the gate reports.</summary>
    internal (int Waiting, int Active) Load
    {
        get
        {
            var (waiting, working) = external?.Invoke() ?? (0, 0);
            lock (sync) return (waiting + waiters.Count(waiter => !waiter.Task.IsCompleted), working + active);
        }
    }

    internal void Configure(int min, int start, int max)
    {
        lock (sync)
        {
            Max = Math.Max(1, max);
            Min = Math.Clamp(min, 1, Max);
            Start = Math.Clamp(start, Min, Max);
            Allowed = Start;
        }
        Pump();
    }

    internal void SetAllowed(int allowed)
    {
        lock (sync) Allowed = Math.Clamp(allowed, Min, Max);
        Pump();
    }

    /// <summary>A place at once, or null when the width is taken or others wait first.</summary>
    internal IDisposable? TryEnter()
    {
        lock (sync)
        {
            if (active >= Allowed || waiters.Any(waiter => !waiter.Task.IsCompleted)) return null;
            active++;
            return new Lease(this);
        }
    }

    internal Task<IDisposable> EnterAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource<IDisposable> waiter;
        lock (sync)
        {
            if (active < Allowed && !waiters.Any(queued => !queued.Task.IsCompleted))
            {
                active++;
                return Task.FromResult<IDisposable>(new Lease(this));
            }
            waiter = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
            waiters.Enqueue(waiter);
        }
        if (cancellationToken.CanBeCanceled)
        {
            var registration = cancellationToken.Register(() => waiter.TrySetCanceled(cancellationToken));
            waiter.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }
        return waiter.Task;
    }

    void Exit()
    {
        lock (sync) active--;
        Interlocked.Increment(ref completed);
        Pump();
    }

    void Pump()
    {
        lock (sync)
        {
            while (active < Allowed && waiters.Count > 0)
            {
                var waiter = waiters.Dequeue();
                if (waiter.Task.IsCompleted) continue;
                active++;
                // A waiter cancelled at this moment gives its place straight back.
                if (!waiter.TrySetResult(new Lease(this))) active--;
            }
        }
    }

    sealed class Lease(StageGate gate) : IDisposable
    {
        int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0) gate.Exit();
        }
    }
}
