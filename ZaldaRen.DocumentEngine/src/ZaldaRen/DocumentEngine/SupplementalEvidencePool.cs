using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>A bounded queue of identical Python reader clients for the work that really does
/// wait: TableFormer.</summary>
internal sealed class SupplementalEvidencePool : ITableReader, IDisposable
{
    private readonly SupplementalEvidenceClient[] _clients;
    private readonly ConcurrentStack<SupplementalEvidenceClient> _available = new();
    private readonly SemaphoreSlim _leases;
    /// <summary>Walkers alone while the processor is waiting on the operator. Two large predictions at
    /// once buys little speed and costs the document's first answer. The other two lanes take the
    /// tables that already know their cells and the nearby pages that fit in the gaps.</summary>
    internal const int SharedThreads = 4;
    /// <summary>Evidence lanes that may run while the processor is waiting on the operator.</summary>
    internal const int SharedLanes = 2;
    /// <summary>Keeps lane memory bounded while staying within the idle shape.</summary>
    internal const int MaximumLanes = 4;
    /// <summary>The clamp on threads one walker may hold when the document is worked by you on the
    /// machine allows: the threads TableFormer can use given cores one process can hold,
    /// so total demand stays near the machine's own cores instead of many times over.</summary>
    internal const int MaximumThreads = 16;
    internal static readonly TimeSpan HeavyRetry = TimeSpan.FromMilliseconds(200);
    private readonly SemaphoreSlim _heavyLeases;
    private readonly int _heavyShareLanes;
    private readonly int _heavyMaxLanes;
    private int _heavyHeld;
    private readonly Func<int> _idleCores;
    private readonly string _profile;
    private readonly StageGate? _admission;
    private readonly int _idleThreads;
    private readonly int _heavyIdleThreads;
    private readonly object _idleSync = new();
    private ParallelismController.CpuMeter? _idleMeter;
    private long _idleReadAt;
    private int _idleCoresLast;
    private int _requiredWaiting;
    private readonly ConcurrentDictionary<SpeculativeTableRead, byte> _discarded = new();
    private int _active;
    private int _loggedShared = -1;
    private bool _disposed;

    /// <summary>One file per graphics card when the operator placed down several.</summary>
    private TableCardLaneState[]? _cardLanes;
    private readonly object _cardPlanGate = new();
    private SemaphoreSlim? _cardSlots;
    private int _cardAdmitted;
    private long _cardPlanAgainAt;
    private int _cardPlanNoneLogged;
    private long _roomStopLoggedAt = long.MinValue / 2;

    internal SupplementalEvidencePool(
        Func<int>? idleCores = null,
        Func<int?>? tablesShareCores = null)
    {
        _idleCores = idleCores ?? ProcessorIdleCores;
        ResourceBudget budget = ResourceBudget.Detect();
        // The cascade leaves few readers too. Its ceiling is high because a shard is replaceable: when a
        // machine would admit only one or two, each reader leases half the processor and a card across
        // the floor's eleven tables needs a quarter of its wall time; the readers all
        // scrape the bands, which runs in streaming-set cores, and the cascade's own estimate takes what
        // is left. The settings the operator once gave do not bind on this path, so a number written for
        // the old one still cannot clamp what it is looking for.
        bool fast = FastTableCascade.IsEnabled;
        // No explicit lane count wins over measurement on this path. The number the
        // machine admitted is a ceiling, not the count; how many readers this document pays for
        // is what the table stage measures while it runs and carries into the next one, through
        // the controller that sizes every stage's workers. The lane threads are supervised from
        // the same place, each lane's share of the measured thread budget: nothing
        // further here decides either, and until the controller registers the stage that share
        // stays at what is measured to be cheap, so the binding stage of this document can only
        // release the headroom. An explicit count wins, clamped to that ceiling, as everywhere.
        StageTuning? tables = fast && Environment.GetEnvironmentVariable(
            "ZALDAREN_FAST_TABLE_LANES") is null
            ? ParallelismProfileStore.For("tables") : null;
        int admitted = PlanWorkerConcurrency(
            budget.LogicalProcessors,
            budget.AvailableMemoryBytes,
            Environment.GetEnvironmentVariable("ZALDAREN_EVIDENCE_CONCURRENCY"));
        // The measured stage maximum, when a profile exists, replaces both the cascade plan and
        // the admission count as the ceiling. Every semaphore and client count below derives from
        // this value.
        int ceiling = tables is not null ? Math.Max(1, tables.MaxWorkers)
            : fast
            ? FastTableCascade.Plan.Lanes(
                budget.LogicalProcessors,
                budget.AvailableMemoryBytes,
                Environment.GetEnvironmentVariable("ZALDAREN_FAST_TABLE_LANES"))
            : admitted;
        // Admission never exceeds the ceiling, so the heavy share lanes computed next can never
        // outnumber the clients.
        admitted = Math.Min(admitted, ceiling);
        _profile = budget.Profile;
        int admittedLanes = admitted;
        // Machine idle: this process may hold every processor. Without a sample (thirty seconds) the
        // shape stays split four threads deep and the operator announces the idle promotion later.
        // What the stage measured about the document's tables outranks the thread count that shape
        // admits: FormRaster proposes the cores that stop beating the thread count this machine was
        // measured with, and every worker that wins, in line or in parallel, runs on
        // exactly that. Each worker keeps a quarter of the share, with a floor of
        // four, the smallest team the measured machines answer with, and no more than the share
        // whatever the cost table admitted. What this stage measured about itself sizes it in
        // turn: it started with the lane count the admission above reads, and the
        // pool it measures while the lanes run outranks it, the way the cascade's own reader
        // estimate already lets every reader up until its dispatch. What the fast path cannot
        // afford is not departed from through the source ceiling, which the operator's count no
        // longer binds on this path: the cascade estimates its readers up from what
        // it is offered, and the pool only retires above that, once it has measured one.
        (admitted, _heavyIdleThreads) = PlanHeavy(admitted, budget.LogicalProcessors,
            tablesShareCores is not null
                ? tablesShareCores()
                : ParallelismProfileStore.For("tables")?.Start.Cores);
        _heavyShareLanes = admitted;
        // The idle maximum is never below the share lanes, so the heavy semaphore always has room
        // for every share lane. Past that, it is bounded by how many heavy thread teams fit in the
        // processors.
        _heavyMaxLanes = Math.Max(admitted, Math.Min(
            admittedLanes, budget.LogicalProcessors / Math.Max(1, _heavyIdleThreads)));
        _idleThreads = tables is not null ? Math.Clamp(tables.Best.Threads, 1, MaximumThreads)
            : fast ? 1 : _heavyIdleThreads;
        // One client per ceiling lane. The lease semaphore below has the same count, which is the
        // rule that keeps the client stack from running dry.
        _clients = Enumerable.Range(0, ceiling)
            .Select(_ => new SupplementalEvidenceClient(ThreadsFor))
            .ToArray();
        foreach (SupplementalEvidenceClient client in _clients)
        {
            _available.Push(client);
        }

        _leases = new SemaphoreSlim(ceiling, ceiling);
        // The heavy semaphore holds the idle maximum, not the share count; TryTakeHeavy enforces
        // the share limit itself.
        _heavyLeases = new SemaphoreSlim(_heavyMaxLanes, _heavyMaxLanes);
        if (tables is not null)
        {
            // The concurrency-impact probe measures this count, down to working alone,
            // against the table documents reference runs model on this machine. It reads the same
            // cost table the lane count and the threads behind it come from, so the best thread
            // count it charges is the one the next document starts on. It can raise
            // the lane count that admission admitted from the measured scale, never past the
            // ceiling, and the operator's count stays above every measured ceiling.
            _admission = ParallelismController.Instance.Register(
                "tables",
                tables.MinWorkers,
                Math.Min(tables.Start.Workers, ceiling), ceiling);
        }

        if (IsAvailable)
        {
            EngineLog.Write(
                $"Optional evidence reader planned {ceiling} independent CPU lane(s): " +
                $"{_idleThreads} thread(s) each while the operator waits or the machine is idle, " +
                $"TableFormer on {admitted} of them x {_heavyIdleThreads} threads " +
                $"(up to {_heavyMaxLanes} while the processor has idle cores), at most " +
                $"{Math.Min(SharedLanes, ceiling)} lane(s) x {SharedThreads} threads while it is shared.");
        }
    }

    /// <summary>The TableFormer caps the test saw on this machine, for the fault lines.</summary>
    internal (int Share, int Ceiling, int IdleThreads) HeavyPlan =>
        (_heavyShareLanes, _heavyMaxLanes, _heavyIdleThreads);

    /// <summary>Whether one more held TableFormer lane is allowed: always the processors
    /// this process holds; past that, processors once the machine has spare, while a prediction's
    /// OCR is not on them. The policy records that share a lane holds as a whole concurrency that
    /// the one above it would push past: the single-flight the product rests on.</summary>
    internal static bool HeavyAdmits(
        int held, int shareLanes, int maxLanes, int threads, int idleCores, bool shared) =>
        held < shareLanes || (held < maxLanes && !shared && idleCores >= threads);

    private int ProcessorIdleCores()
    {
        lock (_idleSync)
        {
            long now = Environment.TickCount64;
            // One sample per second at most. Each call replaces the meter, so the reading covers
            // the time since the last sample, and callers within that second get the cached core
            // count.
            if (_idleMeter is not null && now - _idleReadAt < 1000)
            {
                return _idleCoresLast;
            }

            double? percent = _idleMeter?.Percent();
            _idleMeter = new ParallelismController.CpuMeter();
            _idleReadAt = now;
            // Count cores, not percent of machine: a percentage carries no thread count, and the
            // cost table's best count says how many cores one TableFormer lane holds, so the idle
            // share of a multicore machine falls short of its cores while one lane still has
            // headroom and the second lane of the pair never runs.
            return _idleCoresLast = percent is null
                ? 0
                : (int)(Environment.ProcessorCount * (100 - percent.Value) / 100);
        }
    }

    private bool TryTakeHeavy()
    {
        if (!_heavyLeases.Wait(0))
        {
            return false;
        }

        // The value is the number held before this take. With one share lane, the first taker sees
        // 0 and is always admitted. The second sees 1 and passes only through HeavyAdmits.
        int held = Interlocked.Increment(ref _heavyHeld) - 1;
        // The share lanes always run; past them what the machine pays for is bounded by the
        // processors this process holds, whether the operator keeps the foreground or walks away:
        // six lanes on twelve processors measured the binding stage's eight held
        // workers to twice their own throughput, more lanes than the processors behind them. An
        // anticipated document's quiet window says nothing about how much the CAD is held, and a
        // ragged extra still waits its turn at the shared reading below. Past one processor's
        // worth of idle work, and only while the machine has spare idle cores, the documents'
        // TableFormer lanes run together again; a real prediction claims its OCR's
        // processors, and the shape parks that work again rather than burn the processor under it.
        if (held < _heavyShareLanes
            || HeavyAdmits(held, _heavyShareLanes, _heavyMaxLanes,
                _heavyIdleThreads, _idleCores(), Shared()))
        {
            return true;
        }
        // Both the counter and the semaphore are undone, so a refusal leaves the pool exactly as
        // it was before the call.
        Interlocked.Decrement(ref _heavyHeld);
        _heavyLeases.Release();
        return false;
    }

    private async Task TakeHeavyAsync(CancellationToken cancellationToken)
    {
        // Polling instead of immediate serialization: this waiter only runs in the shortfall of this
        // same round, a handful of milliseconds between rounds, which is the exact pattern the count
        // above exists to protect (lanes can finish inside one round, so
        // they are not asked to wait for the milestone that cannot arrive while they hold the
        // processors). Frequent documents must not grow this dormant queue until it is the next
        // predicted document's first bill.
        while (!TryTakeHeavy())
        {
            // Polls every 200 ms because admission past the share lanes depends on idle cores and
            // the shared state, which no release signals.
            await Task.Delay(HeavyRetry, cancellationToken);
        }
    }

    /// <summary>Walkers are the spare work: they claim leftover processors while the operator has the
    /// machine and keep them afterwards without asking first. The light lane is what
    /// waits its turn behind a reading of the foreground, and what returns at the operator's move.</summary>
    private void ReleaseHeavy()
    {
        Interlocked.Decrement(ref _heavyHeld);
        // A lease released after Dispose is ignored, so reads that finish during teardown do not
        // throw.
        try { _heavyLeases.Release(); }
        catch (ObjectDisposedException) { }
    }

    private bool Shared()
    {
        bool shared = WorkstationCourtesy.MachineIsShared(_profile);
        int current = shared ? 1 : 0;
        // Log the crossing, not the count of lanes in flight on it.
        if (Interlocked.Exchange(ref _loggedShared, current) != current && _clients.Length > 0)
        {
            EngineLog.Write(shared
                ? new($"Optional evidence reader is sharing the machine: at most {Math.Min(SharedLanes, _clients.Length)} lane(s) x {SharedThreads} threads.")
                : new($"Optional evidence reader is using the machine: {_clients.Length} lane(s) x {_idleThreads} threads."));
        }

        return shared;
    }

    internal int ThreadsFor(bool heavy)
    {
        if (!Shared())
        {
            return heavy ? _heavyIdleThreads : _idleThreads;
        }

        // When shared, a heavy lane runs on no more than SharedThreads and never more than its own
        // idle shape.
        return heavy ? Math.Min(SharedThreads, _heavyIdleThreads) : SharedThreads;
    }

    /// <summary>The fixed worker shape: logical processors divided by the worker count,
    /// never below four nor above 16. What admission admitted for the fast path outrank the source
    /// ceiling: a ceiling written for the Python worker never applied there, and the reader estimate
    /// has to be allowed up that high.</summary>
    internal static int PlanIdleThreads(int logicalProcessors, int lanes) =>
        Math.Clamp(logicalProcessors / Math.Max(1, lanes), 4, MaximumThreads);

    /// <summary>The shape a heavy worker runs on once it neither yields to the operator nor
    /// shares: the cost table's best count for the machine (read when the profile is written),
    /// bounded by the same fixed shape as the light lanes, and one lane when the machine has
    /// fewer logical processors than the workers it would run.</summary>
    internal static (int Lanes, int Threads) PlanHeavy(
        int lanes, int logicalProcessors, int? shareCores)
    {
        // Without a measured core count the lanes keep the fixed shape unchanged, and at least one
        // lane.
        lanes = Math.Max(1, lanes);
        int shape = PlanIdleThreads(logicalProcessors, lanes);
        if (shareCores is not { } best)
        {
            return (lanes, shape);
        }

        // The threads the cost table's measured count consumes, never more than the idle share of
        // the fixed processor shape: TableFormer parallelizes well enough that one lane at its
        // measured threads beats several lanes at a few each, and measured reader/tables runs a
        // pair of lanes at a fixed four threads each without ever running both at one.
        // The measured count is clamped into that same worker floor explicitly, because
        // when the share falls below it - the quick-floor quarter of a four-processor machine -
        // the floor outranks the fixed processor shape.
        best = Math.Max(1, best);
        // The lower bound is at most 4 and the fixed shape is at least 4, so the clamp range is
        // never inverted. Example: 2 lanes, 12 processors, share 8 gives shape 6, threads 4 and 2
        // lanes.
        int threads = Math.Clamp(best / lanes, Math.Min(SharedThreads, best), shape);
        // Lanes are the share divided by threads, never above what was admitted. Example: share 3,
        // 2 lanes, 4 processors gives shape 4, threads 3 and then 1 lane.
        return (Math.Clamp(best / threads, 1, lanes), threads);
    }

    /// <summary>Whether at least one compatible worker exists and permits sustained reading.</summary>
    internal bool IsAvailable => !_disposed && _clients.Length > 0 && _clients[0].IsAvailable;
    internal int Capacity => _clients.Length;

    bool ITableReader.IsAvailable => IsAvailable;

    Task<SupplementalTableResult> ITableReader.AnalyzeTableAsync(
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken) =>
        AnalyzeTableAsync(pages, cancellationToken);

    Task<FastTableProposal> ITableReader.ProposeFullTableAsync(
        IReadOnlyList<PageResult> pages, CancellationToken cancellationToken, FastTableMapper.DesignedColumns? designed) =>
        ProposeFullTableAsync(pages, cancellationToken, designed);

    Task<FastTableProposal> ITableReader.ProposeThoroughTableAsync(
        IReadOnlyList<PageResult> pages, CancellationToken cancellationToken) =>
        ProposeThoroughTableAsync(pages, cancellationToken);

    internal Task PrepareTablesAsync(CancellationToken cancellationToken) =>
        Task.WhenAll(_clients.Select(client => client.PrepareTableAsync(cancellationToken)));

    /// <summary>Runs the whole-document schedule once, on the first lane, while its siblings keep
    /// predicting regions. Usually the pool is idle by then and the model holds the whole
    /// processor; while regions are still running the schedule queues behind them one lane, which
    /// saves a session load at worst, and a worker already on the whole document keeps its lane
    /// busy-preferred ahead of a new region.</summary>
    internal Task<SupplementalTableResult> AnalyzeTableAsync(
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken) =>
        DocumentStageClock.TimeAsync("table-proposal", () =>
            // Shared: it yields to a busy pool, so the predictions keep every processor.
            WithClientAsync(client => client.AnalyzeTableAsync(pages, cancellationToken), heavy: true, cancellationToken));

    /// <summary>Proposes a table the architectural schedule read no cells from.</summary>
    internal async Task<FastTableProposal> ProposeFullTableAsync(
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken,
        FastTableMapper.DesignedColumns? designed = null)
    {
        if (!FastTableCascade.IsEnabled)
        {
            return await WithClientAsync(
                client => client.ProposeFullTableAsync(pages, cancellationToken),
                true, cancellationToken);
        }
        // The cascade re-checked the bands, raised the session budget for the reattempt, opened
        // another lane, or tried another graphics card. Only the best pass answered this.
        return (await FastTableCascade.ProposeAsync(
            pages,
            (input, token) => WithClientAsync(
                client => client.ProposeFastTableAsync(input, token), false, token),
            (input, token) => WithClientAsync(
                client => client.ProposeFullTableAsync(input, token), true, token),
            cancellationToken,
            designed)).Proposal;
    }

    /// <summary>The operator asked for the slower table pass: every TableFormer lane
    /// gets the session budget and the cell match that are asked for. One answer, off the card when a
    /// reading worker holds one.</summary>
    internal Task<FastTableProposal> ProposeThoroughTableAsync(
        IReadOnlyList<PageResult> pages, CancellationToken cancellationToken) =>
        // Throughput is what the operator asked for, yielding to a busy pool like the other heavy work.
        WithClientAsync(
            client => client.ProposeFullTableAsync(pages, cancellationToken),
            heavy: true, cancellationToken);

    private void Discarded(SpeculativeTableRead read)
    {
        // Marked first, then cancelled only if a required read is already waiting. Otherwise the
        // speculative read keeps running until a required read arrives and calls CancelDiscarded.
        _discarded[read] = 0;
        if (Volatile.Read(ref _requiredWaiting) > 0)
        {
            CancelDiscarded();
        }

        // A read that finished between Discard's check and the mark above has already run its
        // finally, so its entry is removed here; otherwise it would stay in the set.
        if (read.Result.IsCompleted)
        {
            _discarded.TryRemove(read, out _);
        }
    }

    private void CancelDiscarded()
    {
        foreach (SpeculativeTableRead read in _discarded.Keys)
        {
            // TryRemove makes each read cancel once, even when several required waiters sweep the
            // set at the same time.
            if (_discarded.TryRemove(read, out _))
            {
                read.CancelForRequiredRead();
            }
        }
    }

    private async Task WaitAsRequiredAsync(Func<bool> tryNow, Func<Task> wait)
    {
        // A required caller that gets its resource straight away cancels nothing. Discarded
        // speculative reads are only pre-empted when a required read actually has to wait.
        if (tryNow())
        {
            return;
        }

        // Raised before the sweep, so a speculative read discarded while this caller waits is
        // cancelled at once by Discarded instead of holding its lane until the wait ends.
        Interlocked.Increment(ref _requiredWaiting);
        try
        {
            CancelDiscarded();
            await wait();
        }
        finally
        {
            Interlocked.Decrement(ref _requiredWaiting);
        }
    }

    /// <summary>
    /// Starts one retained table read without waiting for a lane. Later links in the same prediction
    /// consume it; if none arrives, discarding it returns cancellation to the started read while its
    /// disposed copy frees the CPU budget immediately.
    /// </summary>
    internal SpeculativeTableRead? TryAnalyzeTableAsync(
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken)
    {
        if (_disposed)
        {
            return null;
        }

        // The predicted document's own files, one operation per placed card, before the processor
        // lane: a request that a card cannot take falls through to exactly what this stage did
        // before, and the window returns the lane at the document's first move.
        TableCardLaneState[] lanes = CardLanes();
        // Card first: a card read takes no processor lease, heavy lease or admission. Only when no
        // card lane is free does the speculative read compete for the processor lanes below.
        if (lanes.Length > 0 && TryTakeCardLane(lanes) is (var lane, var claim))
        {
            var cardStop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var cardRead = new SpeculativeTableRead(this, cardStop);
            cardRead.Result = RunCardStartAsync();
            return cardRead;

            async Task<SupplementalTableResult?> RunCardStartAsync()
            {
                try
                {
                    // No hard cancellation check here: a page that cannot be answered is a request
                    // the stage does not make. A check the discarded read's first move
                    // could take before it ever touched the card flips the read to cancelled while
                    // its caller still waits on the cascade below; that caller's own token cancels
                    // it the same way once the document really stops.
                    (bool answered, SupplementalTableResult? result) = await RunOnCardAsync(
                        lane, claim,
                        client => client.AnalyzeTableAsync(pages, cardStop.Token),
                        cardStop.Token);
                    // Unanswered card reads return null rather than falling to the processor. A
                    // speculative read never retries on the processor by itself; its caller does
                    // the required read.
                    return answered ? result : null;
                }
                catch (OperationCanceledException) { return null; }
                catch (ObjectDisposedException) { return null; }
                finally
                {
                    // The read is removed from the discarded set before Finished disposes its
                    // token source, so CancelDiscarded cannot pick it up and cancel a disposed
                    // source through this path.
                    _discarded.TryRemove(cardRead, out _);
                    cardRead.Finished();
                }
            }
        }

        // The resources below are taken in a fixed order: heavy lease, stage admission, processor
        // lease, active count, client. Each failure gives back exactly what was already taken, in
        // reverse, so no counter is left raised when null is returned.
        if (!TryTakeHeavy())
        {
            return null;
        }

        IDisposable? admitted = null;
        StageGate? admission = _admission;
        if (admission is not null && (admitted = admission.TryEnter()) is null)
        {
            ReleaseHeavy();
            return null;
        }

        if (!_leases.Wait(0))
        {
            ReleaseHeavy();
            admitted?.Dispose();
            return null;
        }

        // The increment comes before the shared check, so two racing callers cannot both slip in
        // under SharedLanes. The loser undoes its increment.
        if (Interlocked.Increment(ref _active) > SharedLanes && Shared())
        {
            Interlocked.Decrement(ref _active);
            _leases.Release();
            ReleaseHeavy();
            admitted?.Dispose();
            return null;
        }

        // The lease semaphore starts at the client count, so a held lease should always find a
        // client. Running out means the counts have diverged, and everything taken is released
        // before the throw.
        if (!_available.TryPop(out SupplementalEvidenceClient? leased))
        {
            Interlocked.Decrement(ref _active);
            _leases.Release();
            ReleaseHeavy();
            admitted?.Dispose();
            throw new InvalidOperationException("The optional evidence reader lost a planned lane.");
        }

        var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var read = new SpeculativeTableRead(this, stop);
        read.Result = RunStartAsync();
        return read;

        async Task<SupplementalTableResult?> RunStartAsync()
        {
            try
            {
                return await leased.AnalyzeTableAsync(pages, stop.Token);
            }
            catch (OperationCanceledException) { return null; }
            catch (ObjectDisposedException) { return null; }
            finally
            {
                _discarded.TryRemove(read, out _);
                Interlocked.Decrement(ref _active);
                // After Dispose the clients have been disposed, so one is not pushed back for
                // reuse. The lease release is guarded because Dispose may already have disposed
                // the semaphore.
                if (!_disposed)
                {
                    _available.Push(leased);
                }

                try { _leases.Release(); } catch (ObjectDisposedException) { }
                ReleaseHeavy();
                admitted?.Dispose();
                read.Finished();
            }
        }
    }

    internal sealed class SpeculativeTableRead
    {
        private readonly SupplementalEvidencePool _pool;
        private readonly CancellationTokenSource _stop;
        private int _discarded;
        internal Task<SupplementalTableResult?> Result { get; set; } = Task.FromResult<SupplementalTableResult?>(null);

        internal SpeculativeTableRead(
            SupplementalEvidencePool pool,
            CancellationTokenSource stop)
        {
            _pool = pool;
            _stop = stop;
        }

        internal bool CancelledForRequiredRead { get; private set; }

        internal void Discard()
        {
            // The exchange makes Discard idempotent. A read that has already completed has nothing
            // left to free, so it is not handed to the pool.
            if (Interlocked.Exchange(ref _discarded, 1) != 0 || Result.IsCompleted)
            {
                return;
            }

            _pool.Discarded(this);
        }

        internal void CancelForRequiredRead()
        {
            // Cancelling a completed read would only mark it as cancelled for a required read when
            // it was not. The guard keeps that flag meaning "stopped early".
            if (Result.IsCompleted)
            {
                return;
            }

            CancelledForRequiredRead = true;
            // Finished may have disposed the source already, because completion races with this
            // call.
            try { _stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        internal void Finished()
        {
            _stop.Dispose();
        }
    }

    /// <summary>One session per the operator's worker concurrency setting, when a legacy value is
    /// still given. Otherwise the cost table's measured count, clamped down only in a low-memory
    /// emergency.</summary>
    private const long Gibibyte = 1024L * 1024 * 1024;

    internal static int PlanWorkerConcurrency(
        int logicalProcessors,
        long availableMemoryBytes,
        string? configuredConcurrency = null)
    {
        // Any integer parses, including 0 and negatives, and is clamped to 1..4. Text that does
        // not parse falls through to the measured plan.
        if (int.TryParse(configuredConcurrency, out int configured))
        {
            return Math.Clamp(configured, 1, MaximumLanes);
        }

        // Machines below 16 logical processors or 24 GiB available get one lane.
        if (logicalProcessors < MaximumThreads ||
            availableMemoryBytes < 24 * Gibibyte)
        {
            return 1;
        }

        int cpu = logicalProcessors / 8;
        int memory = (int)((availableMemoryBytes - (18L * Gibibyte)) / (3L * Gibibyte));
        // Each lane past 18 GiB needs 3 GiB and each needs 8 processors. Example: 32 processors
        // and 48 GiB give cpu 4 and memory 10, so 4 lanes. 16 processors and 24 GiB give 2. The
        // floor of 2 applies only to machines that passed the check above.
        return Math.Clamp(Math.Min(cpu, memory), 2, MaximumLanes);
    }

    private async Task<T> WithClientAsync<T>(
        Func<SupplementalEvidenceClient, Task<T>> work,
        bool heavy,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!heavy)
        {
            // Light work takes only stage admission and a processor lease. It never takes a heavy
            // lease or a card.
            return await WithAdmittedLaneAsync(work, cancellationToken);
        }

        TableCardLaneState[] cardLanes = CardLanes();
        if (cardLanes.Length > 0)
        {
            // Full fast-mile reads use the same card as their speculative window. A card leg uses no
            // processor lane; only processor reattempts own one while cards use no more of the pools
            // this stage rationed. A busy card falls through to that reattempt.
            (TableCardLaneState, IDisposable)? card = TryTakeCardLane(cardLanes);
            if (card is null)
            {
                if (TryTakeHeavy())
                {
                    // With no card free, a heavy lease that is free right now goes to the
                    // processor instead of waiting for a card.
                    return await WithHeldHeavyLeaseAsync(work, cancellationToken);
                }
                if (Volatile.Read(ref _cardAdmitted) == 1)
                {
                    // This wait holds a card slot but no lane yet. The rescan below either turns
                    // it into a lane claim or hands the slot back, so the slot count never drifts
                    // from the lanes actually held.
                    await WaitAsRequiredAsync(() => _cardSlots!.Wait(0),
                        () => _cardSlots!.WaitAsync(cancellationToken));
                    // The slot count above already accounted for this caller's take; rescanning for a
                    // lane that has freed by now is what keeps a second caller from parking behind a
                    // first for a whole read while a lane sits idle a scan later.
                    card = TakeAdmittedCardLane(cardLanes);
                    if (card is null)
                    {
                        _cardSlots!.Release();
                    }
                }
            }
            if (card is (var cardLane, var claim))
            {
                (bool answered, T value) = await RunOnCardAsync(
                    cardLane, claim, work, cancellationToken);
                if (answered)
                {
                    return value;
                }
            }
        }

        // Reached when no card was used or the card did not answer. Heavy work then waits, as a
        // required read, for a processor heavy lease.
        await WaitAsRequiredAsync(TryTakeHeavy, () => TakeHeavyAsync(cancellationToken));
        return await WithHeldHeavyLeaseAsync(work, cancellationToken);
    }

    private async Task<T> WithHeldHeavyLeaseAsync<T>(
        Func<SupplementalEvidenceClient, Task<T>> work,
        CancellationToken cancellationToken)
    {
        try
        {
            return await WithAdmittedLaneAsync(work, cancellationToken);
        }
        finally
        {
            ReleaseHeavy();
        }
    }

    /// <summary>Whether the last plan made set ZALDAREN_EVIDENCE_CUDA_SITE and how many lanes it
    /// opened, for the fault lines and the tests. Null until the first plan.</summary>
    internal static (bool Named, int Lanes, DateTimeOffset Planned)? LastCardLanePlan { get; private set; }
    internal static readonly TimeSpan CardLanePlanRetry = TimeSpan.FromMinutes(1);

    /// <summary>The lanes over the cards the placement allows, planned once and reused.</summary>
    internal TableCardLaneState[] CardLanes()
    {
        TableCardLaneState[]? existing = Volatile.Read(ref _cardLanes);
        if (existing is not null)
        {
            return existing;
        }
        // The lock-free fast path. A plan that found no lanes returns empty until the retry time,
        // so callers do not contend on the lock every read.
        if (Environment.TickCount64 < Interlocked.Read(ref _cardPlanAgainAt))
        {
            return [];
        }

        lock (_cardPlanGate)
        {
            // Checked again under the lock because another thread may have finished the plan while
            // this one waited.
            TableCardLaneState[]? again = _cardLanes;
            if (again is not null)
            {
                return again;
            }
            if (Environment.TickCount64 < Interlocked.Read(ref _cardPlanAgainAt))
            {
                return [];
            }

            var lanes = Array.Empty<TableCardLaneState>();
            string? site = TableCardLanes.Site;
            // A removed lane client cannot go back into use: cancelling it closes its worker, so
            // no build that stopped at a move if/when the document reaches the processor runs out
            // on the processor.
            if (!_disposed && IsAvailable && site is null)
            {
                var plan = TableCardLanes.Plan(
                    GraphicsPlacement.Known ?? GraphicsPlacement.Decide(false),
                    Environment.GetEnvironmentVariable("CUDA_VISIBLE_DEVICES"),
                    Environment.GetEnvironmentVariable("CUDA_DEVICE_ORDER"), 1);
                if (plan.Count > 0)
                {
                    // The operator asked for the card route (ZALDAREN_EVIDENCE_CUDA_SITE unset
                    // and no usable pack in the build's tree): the planned lanes still
                    // carry a card's file names, and a '.so' opened off an unmounted -TORCH_CUDA
                    // pack never reads as someone else's file - it fails the whole platform module
                    // load once the processor lanes are the ones asked. Repeated on the same
                    // one-minute cadence, cheap once its register entry exists.
                    if (Interlocked.Exchange(ref _cardPlanNoneLogged, 1) == 0)
                    {
                        EngineLog.Write(
                            $"TableFormer card lanes: none; {plan.Count} card(s) allow one " +
                            $"but the graphics-card table reading pack is not in use " +
                            $"({EngineLogTerm.Word("ZALDAREN_EVIDENCE_CUDA_SITE")} unset " +
                            $"or not a directory). TableFormer reads on the processor.");
                    }
                    FallbackRegister.Take("table-card-processor", "table-reader", cause: "no-card-pack");
                }
            }
            else if (!_disposed && IsAvailable && site is not null)
            {
                lanes = TableCardLanes.Plan(
                        GraphicsPlacement.Known ?? GraphicsPlacement.Decide(false),
                        Environment.GetEnvironmentVariable("CUDA_VISIBLE_DEVICES"),
                        Environment.GetEnvironmentVariable("CUDA_DEVICE_ORDER"), 1)
                    // Two lanes on one card need the card's own measured room: the
                    // planner's worst-case estimate cost every session the half of the idle card the
                    // v0.25 table session does not need. The per-lane
                    // claims below still page off, then yield, per file.
                    .Select(lane => new TableCardLaneState(lane, new SupplementalEvidenceClient(
                        _ => 2,
                        lane, site)))
                    .ToArray();
                if (lanes.Length > 0)
                {
                    // The slot count equals the lane count. The slots are created before the lanes
                    // are published, so a caller that sees lanes also sees the slots.
                    _cardSlots = new SemaphoreSlim(lanes.Length, lanes.Length);
                    EngineLog.Write(
                        $"TableFormer card lanes planned: {lanes.Length} lane(s) on {lanes.Length} " +
                        $"card(s), first {EngineLogTerm.Word(lanes[0].Lane.Uuid ?? "the-one-card")}, " +
                        $"2 processor thread(s) each, priced " +
                        $"1024 MiB cold and " +
                        $"256 MiB warm (ADR-0112).");
                }
                else if (Interlocked.Exchange(ref _cardPlanNoneLogged, 1) == 0)
                {
                    // First problem of a run the cadence repeats later: the operator sees why the
                    // handoffs land in the current-session directory (silent fallback otherwise).
                    EngineLog.Write($"TableFormer card lanes: none (no card the placement allows); " +
                        $"TableFormer reads on the processor, and the lanes are planned again each minute.");
                }
            }

            LastCardLanePlan = (site is not null, lanes.Length, DateTimeOffset.UtcNow);
            if (lanes.Length > 0)
            {
                // Only a non-empty plan is kept. An empty one sets the next attempt one minute
                // ahead, so the lanes can appear later in the same run.
                Volatile.Write(ref _cardLanes, lanes);
            }
            else
            {
                Interlocked.Exchange(ref _cardPlanAgainAt,
                    Environment.TickCount64 + (long)CardLanePlanRetry.TotalMilliseconds);
            }

            return lanes;
        }
    }

    private (TableCardLaneState, IDisposable)? TryTakeCardLane(TableCardLaneState[] lanes)
    {
        SemaphoreSlim? gate = _cardSlots;
        if (gate is null || !gate.Wait(0))
        {
            return null;
        }
        (TableCardLaneState, IDisposable)? taken = TakeAdmittedCardLane(lanes);
        if (taken is null)
        {
            gate.Release();
        }
        return taken;
    }

    private (TableCardLaneState, IDisposable)? TakeAdmittedCardLane(TableCardLaneState[] lanes)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool interactiveRoomDenied = false;
        foreach (TableCardLaneState candidate in ByRoom(lanes))
        {
            if (!candidate.TryTake(now))
            {
                continue;
            }
            // A worker that answered still lives on the card and reloads nothing; only a
            // removed one must be paid again (TableCardLanes.TimingLaneMebibytes covers both).
            bool paysLiveClaim = candidate.Client.HasLiveWorker;
            IDisposable? claim = ResourceBudget.TryAdmitTableLane(
                candidate.Lane.Uuid, paysLiveClaim,
                candidate.Lane.ReadersCard, candidate.Lane.DisplayActive, out int freeMebibytes);
            if (claim is not null)
            {
                // Set once and never cleared. From then on, a heavy caller that finds every card
                // busy and no processor lease free waits for a card slot instead of going straight
                // to the processor wait.
                Interlocked.Exchange(ref _cardAdmitted, 1);
                return (candidate, claim);
            }
            interactiveRoomDenied = true;

            // The card was short at the move above what the plan saw at placement: that lane
            // goes back to the processor, a dead worker is not kept, and one line a window lets
            // this happen more than once.
            if (paysLiveClaim)
            {
                candidate.Client.StopWorker();
                // At most one log line a minute, however many lanes give back their card.
                if (Environment.TickCount64 - Interlocked.Read(ref _roomStopLoggedAt) >= 60_000)
                {
                    Interlocked.Exchange(ref _roomStopLoggedAt, Environment.TickCount64);
                    EngineLog.Write($"A TableFormer card lane gave its card back: " +
                        $"{EngineLogTerm.Word(candidate.Lane.Uuid ?? "the one card")} had " +
                        $"{freeMebibytes} MiB free, short of its growth and floor.");
                }
            }
            // A refused lane is released and the next lane by room is tried in the same pass.
            candidate.Release();
        }
        if (interactiveRoomDenied)
        {
            FallbackRegister.Take("table-card-processor", "table-reader", "busy-card");
        }
        return null;
    }

    private static IEnumerable<TableCardLaneState> ByRoom(TableCardLaneState[] lanes)
    {
        // With room to compare, the card the driver says is emptiest goes first: the speculative
        // window lands on a card that can answer, and a card an instance manager keeps
        // warm for the operator's next document is probed last.
        if (lanes.Length < 2)
        {
            return lanes;
        }
        var free = GraphicsCards.FreeByCard(atStartup: false, out _);
        return free is null
            ? lanes
            : lanes.OrderByDescending(lane =>
                lane.Lane.Uuid is { } uuid && free.TryGetValue(uuid, out int megabytes)
                    ? megabytes
                    : -1);
    }

    /// <summary>
    /// One answer off a card's file. A worker that cannot serve it (timed out, clean stdout failure)
    /// is stopped, its lane pays the usual fault delay before being asked again, and the read falls
    /// to the processor lane; a worker whose stdout died comes back on a fresh process once the delay
    /// has paid. Killed and torn liveness are caller/system terminations - no delay, no processor
    /// widening.
    /// </summary>
    [SuppressMessage("Usage", "VSTHRD003:Avoid awaiting foreign Tasks", Justification = "a table read always runs off-thread")]
    private async Task<(bool Answered, T Value)> RunOnCardAsync<T>(
        TableCardLaneState lane,
        IDisposable claim,
        Func<SupplementalEvidenceClient, Task<T>> work,
        CancellationToken cancellationToken)
    {
        try
        {
            // A stale answer from a previous lease must not read as this run's.
            lane.Client.ForgetOutcome();
            T value;
            try
            {
                // Only an InvalidOperationException whose outcome the judge does not record is
                // swallowed as a dead worker. Any other exception, and a recorded outcome, still
                // passes through the finally below.
                value = await work(lane.Client);
            }
            catch (InvalidOperationException) when (!TableCardLanes.Judge(lane.Client.LastOutcome).ready)
            {
                // The worker died or timed out with nothing learned. Faulted below when the outcome
                // carries an honest failure; a bare dead pipe keeps the stage fallback.
                value = default!;
            }

            // What the read learned bounds only this lane's waiting: a reader that
            // waited on a busy model is a reader that returned with an answer (no delay at all), a
            // malformed request re-admits at the card's settled-lane waiting, a worker that failed
            // in process waits a whole fault delay, and a worker that could not be reached at all
            // keeps the shorter hand-off delay stage selection has always paid - and
            // a broken worker is stopped rather than carried to another request.
            string outcome = lane.Client.LastOutcome;
            (bool answered, bool faulted) = TableCardLanes.Judge(outcome);
            if (answered)
            {
                lane.Answered();
                return (true, value);
            }
            // A faulted worker is stopped before the lane's delay is charged, so the next take
            // after the delay starts a fresh process rather than reusing the broken one.
            if (faulted)
            {
                lane.Client.StopWorker();
                TimeSpan paid = lane.Faulted(DateTimeOffset.UtcNow);
                EngineLog.Write(
                    $"A TableFormer card lane on " +
                    $"{EngineLogTerm.Word(lane.Lane.Uuid ?? "the one card")} could not answer " +
                    $"({EngineLogTerm.Word(outcome ?? "unknown")}); the read goes to the " +
                    $"processor and the lane is tried again in {(int)paid.TotalMinutes} minute(s).");
            }
            // Every path that did not answer reaches this line, faulted or not, so each processor
            // fallback is counted once per card attempt.
            FallbackRegister.Take("table-card-processor", "table-reader", cause: outcome ?? "unknown");
            return (false, default!);
        }
        finally
        {
            // The claim, the lane and the card slot are released here exactly once per successful
            // take, whether the read answered, faulted or threw. Callers must not release any of
            // the three again.
            claim.Dispose();
            // A second window never reuses a worker that has paid a big-table read: its cold
            // tableformer model (364 MiB on the measured pack) bought one answer, not another.
            // Every caller has finished with the worker by the time its claim goes.
            if (lane.Lane.StopAfterRead && !_disposed)
            {
                lane.Client.StopWorker();
            }
            lane.Release();
            try { _cardSlots?.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    internal Task<(int Stopped, int Waiting)> ReleaseCardLanesAsync(TimeSpan limit, CancellationToken cancellationToken) =>
        StopLanesWhenFreeAsync(
            Volatile.Read(ref _cardLanes) ?? [],
            lane =>
            {
                // Only a lane that still holds a worker pays a stop. One already released by a
                // planted switch gets none, and a netns=0 call would load the card's other
                // workers again while they quit.
                bool paid = lane.Client.HasLiveWorker;
                lane.Client.StopWorker();
                return paid;
            },
            limit,
            cancellationToken);

    /// <summary>
    /// Network form drops whole worker files on chosen lanes without engine release while a
    /// speculative window still owns them: a removed lane can no longer reach
    /// its card file and fails on its deadline instead, which this pool degrades to the processor.
    /// Teardown remains one bounded event loop: active lanes wait without pyramiding stops into
    /// their own leases, and a caller's limit still returns whatever could not quit by then.
    /// </summary>
    [SuppressMessage("Usage", "VSTHRD003:Avoid awaiting foreign Tasks", Justification = "a stop request waits its turn at the lane's own reader")]
    internal static async Task<(int Stopped, int Waiting)> StopLanesWhenFreeAsync(
        IReadOnlyList<TableCardLaneState> lanes,
        Func<TableCardLaneState, bool> stop,
        TimeSpan limit,
        CancellationToken cancellationToken)
    {
        var waiting = lanes.ToList();
        int stopped = 0;
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            foreach (TableCardLaneState lane in waiting.ToArray())
            {
                // Only lanes free right now are stopped. Busy lanes are retried every 100 ms until
                // all are stopped or the limit passes. The limit is checked after each sweep, so
                // even a zero limit makes one pass.
                if (lane.TryHold())
                {
                    try
                    {
                        if (stop(lane))
                        {
                            stopped++;
                        }
                    }
                    finally
                    {
                        lane.Release();
                    }
                    // A lane that was held leaves the waiting list even when stop returned false;
                    // the Stopped count reports only lanes that paid a stop.
                    waiting.Remove(lane);
                }
            }
            if (waiting.Count == 0 || clock.Elapsed >= limit)
            {
                return (stopped, waiting.Count);
            }
            await Task.Delay(100, cancellationToken);
        }
    }

    private async Task<T> WithAdmittedLaneAsync<T>(
        Func<SupplementalEvidenceClient, Task<T>> work,
        CancellationToken cancellationToken)
    {
        IDisposable? admitted = null;
        StageGate? admission = _admission;
        if (admission is not null)
        {
            await WaitAsRequiredAsync(
                () => (admitted = admission.TryEnter()) is not null,
                async () => admitted = await admission.EnterAsync(cancellationToken));
        }

        // A null admission works here too, because using disposes nothing when the value is null.
        using (admitted)
        {
            return await WithLaneAsync(work, cancellationToken);
        }
    }

    private async Task<T> WithLaneAsync<T>(
        Func<SupplementalEvidenceClient, Task<T>> work,
        CancellationToken cancellationToken)
    {
        // The Python worker serves one request at a time. When the machine has stopped being ours,
        // cap concurrent workers at the profile current-session shape without retiring the
        // configured queue.
        while (true)
        {
            await WaitAsRequiredAsync(
                () => _leases.Wait(0),
                () => _leases.WaitAsync(cancellationToken));
            // As in the speculative path, the count is raised first, so racing callers cannot
            // exceed SharedLanes while shared. The caller over the limit returns its lease and
            // retries every 250 ms instead of failing.
            if (Interlocked.Increment(ref _active) <= SharedLanes || !Shared())
            {
                break;
            }

            Interlocked.Decrement(ref _active);
            _leases.Release();
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
        }

        if (!_available.TryPop(out SupplementalEvidenceClient? client))
        {
            Interlocked.Decrement(ref _active);
            _leases.Release();
            throw new InvalidOperationException("The optional evidence reader lost a planned lane.");
        }

        try
        {
            return await work(client);
        }
        finally
        {
            // The client is pushed back before the lease is released, so a caller admitted by this
            // release finds a client on the stack.
            Interlocked.Decrement(ref _active);
            _available.Push(client);
            _leases.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before anything is disposed, so a read finishing meanwhile stops
        // returning clients and planning card lanes. The semaphores are disposed last, after every
        // client and card worker.
        _disposed = true;
        foreach (SupplementalEvidenceClient client in _clients)
        {
            client.Dispose();
        }

        // Lane workers run the same child reader as the processor lanes, each with its own claim
        // against the card (TableCardLanes.TimingLaneMebibytes): they must quit with the queue
        // instead of living to the wrapper's garbage collector.
        foreach (TableCardLaneState lane in Volatile.Read(ref _cardLanes) ?? [])
        {
            lane.Client.Dispose();
        }

        _leases.Dispose();
        _heavyLeases.Dispose();
        _cardSlots?.Dispose();
    }
}
