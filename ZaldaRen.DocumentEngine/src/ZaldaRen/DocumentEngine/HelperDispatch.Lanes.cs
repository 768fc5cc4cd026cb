namespace ZaldaRen.DocumentEngine;

using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

/// <summary>
/// Keep every machine that has agreed to help as busy as the work allows: the local
/// CPU runs through the same gate as every other batch, and each lane owns exactly as
/// many units as that machine asked for in its own words. A failed helper gives its
/// unit back to the local computer before the same batch finishes.
/// </summary>
internal sealed partial class HelperDispatch : IDisposable, IBoundaryWindowDispatcher
{
    static readonly TimeSpan DefaultHealthTimeout = TimeSpan.FromSeconds(5);
    static readonly TimeSpan DefaultHealthRefreshInterval = TimeSpan.FromSeconds(5);

    readonly HelperPool? _pool;
    readonly IHelperTransport _transport;
    readonly HelperWorkKind _kind;
    readonly CancellationTokenSource _lifetime = new();
    readonly SemaphoreSlim _localGate;
    readonly TimeSpan _unitTimeout;
    readonly TimeSpan _healthRefreshInterval;
    readonly TimeSpan _healthTimeout;
    readonly object _laneChangeSync = new();
    TaskCompletionSource<long> _laneChanged = NewLaneChangeSource();
    long _laneRevision;
    long _observedPoolRevision;
    int _unitsAwaitingClaim;
    int _claimsChoosingRoute;
    readonly ConcurrentDictionary<string, Tally> _tallies =
        new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, Lane> _reportedLanes =
        new(StringComparer.Ordinal);
    Lane[] _lanes = Array.Empty<Lane>();
    int _unitsOnHelpers;
    int _unitsLocally;
    int _requeuedLocally;
    int _lateDiscarded;

    internal static TimeSpan UnitTimeoutFor(TimeSpan localExtractionTimeout,
        string? environmentVariable = null)
    {
        // A missing, unparsable, zero or negative setting falls back to twice the local extraction
        // timeout, so a local timeout of 30 seconds gives 60.
        if (!int.TryParse(Environment.GetEnvironmentVariable(
                environmentVariable ?? "ZALDAREN_HELPER_UNIT_TIMEOUT_SECONDS"), out int seconds)
            || seconds <= 0)
            return localExtractionTimeout * 2;
        return TimeSpan.FromSeconds(seconds);
    }

    internal HelperDispatch(HelperPool? pool, IHelperTransport transport,
        int localConcurrency, TimeSpan unitTimeout,
        HelperWorkKind kind = HelperWorkKind.Extract,
        TimeSpan? healthRefreshInterval = null,
        TimeSpan? healthTimeout = null,
        int unitsInFlight = 0)
    {
        _pool = pool;
        _transport = transport;
        _kind = kind;
        // Local concurrency is at least 1, and local in-flight work is never below it, so the gate
        // always admits one local unit.
        LocalConcurrency = Math.Max(1, localConcurrency);
        LocalUnitsInFlight = Math.Max(LocalConcurrency, unitsInFlight);
        _localGate = new SemaphoreSlim(LocalConcurrency, LocalConcurrency);
        _unitTimeout = unitTimeout;
        _healthRefreshInterval = healthRefreshInterval is { } interval && interval > TimeSpan.Zero
            ? interval
            : DefaultHealthRefreshInterval;
        _healthTimeout = healthTimeout is { } admissionTimeout && admissionTimeout > TimeSpan.Zero
            ? admissionTimeout
            : DefaultHealthTimeout;
    }

    internal HelperWorkKind Kind => _kind;

    internal string StageName => _kind switch
    {
        HelperWorkKind.Ocr => "ocr",
        HelperWorkKind.Boundary => "boundary",
        _ => "extract",
    };

    internal int LocalConcurrency { get; }
    internal int LocalUnitsInFlight { get; }
    internal int HelperCapacity =>
        Volatile.Read(ref _lanes).Sum(lane => lane.Capacity);
    internal int TotalConcurrency => LocalConcurrency + HelperCapacity;
    internal int LateAnswersDiscarded => Volatile.Read(ref _lateDiscarded);

    /// <summary>
    /// One batch's answer to every accepted machine. This runs when the batch begins,
    /// so a helper finishing an unrelated batch still sets the next batch's capacity.
    /// All of a configured helper's executable applications are asked together: choosing
    /// one lane before the other's answered would leave that lane idle and make
    /// configuration order part of throughput.
    /// </summary>
    internal async Task PrepareAsync(CancellationToken cancellationToken)
    {
        if (_pool is null) return;
        var snapshot = _pool.SnapshotFor(_kind);
        // The observed revision is what the pool-change wait compares against; it is stored before
        // probing so a change during the probe still wakes the batch.
        _observedPoolRevision = snapshot.Revision;
        if (snapshot.Endpoints.Count == 0)
        {
            PublishLanes(Array.Empty<Lane>());
            return;
        }
        // All endpoints are probed together so one slow helper does not hold back the others'
        // lanes.
        PublishLanes(await Task.WhenAll(
            snapshot.Endpoints.Select(endpoint => ProbeAsync(endpoint, cancellationToken))));
    }

    /// <summary>
    /// Re-ask only helpers that are not trusted. A healthy helper retains its existing
    /// slots while its concurrent work is leased out; a previously unavailable or empty
    /// helper becomes usable for the next unclaimed unit without losing its settings.
    /// </summary>
    async Task RefreshUnavailableLanesAsync(CancellationToken cancellationToken)
    {
        if (_pool is null) return;
        var snapshot = _pool.SnapshotFor(_kind);
        _observedPoolRevision = snapshot.Revision;
        Lane[] lanes = Volatile.Read(ref _lanes);
        // Only lanes that can take more slots, or endpoints with no lane yet, are probed again;
        // full lanes keep their leases untouched.
        var probedCandidates = await Task.WhenAll(snapshot.Endpoints
            .Select(endpoint =>
            {
                Lane? existing = FindExactLane(lanes, endpoint);
                return new
                {
                    Endpoint = endpoint,
                    Existing = existing,
                    LeaseRevision = existing?.LeaseRevision ?? 0,
                };
            })
            .Where(candidate => candidate.Existing?.CanRefresh ?? true)
            .ToArray()
            .Select(async candidate => new
            {
                candidate.Endpoint,
                candidate.Existing,
                candidate.LeaseRevision,
                Refreshed = await ProbeAsync(candidate.Endpoint, cancellationToken),
            }));
        IReadOnlyList<HelperEndpoint> acceptedEndpoints = _pool.EndpointsFor(_kind);
        var next = new List<Lane>(snapshot.Endpoints.Count);
        foreach (HelperEndpoint endpoint in snapshot.Endpoints)
        {
            // A capacity change or reconfiguration during the probe wins. The replacement
            // batch has already captured its own immutable lane array.
            if (!StillAccepted(acceptedEndpoints, endpoint)) continue;
            Lane? existing = FindExactLane(lanes, endpoint);
            var probed = probedCandidates.FirstOrDefault(candidate => candidate.Endpoint == endpoint);
            Lane? refreshed = probed?.Refreshed;
            // An existing lane is kept as the same object so leases already taken still give back
            // their slots to it.
            if (existing is not null && refreshed is not null && probed is not null)
            {
                existing.TryRefreshFrom(refreshed, probed.LeaseRevision);
                next.Add(existing);
            }
            else if (refreshed is not null) next.Add(refreshed);
            else if (existing is not null) next.Add(existing);
        }
        PublishLanes(next.ToArray());
    }

    private async Task<Lane> ProbeAsync(HelperEndpoint endpoint, CancellationToken cancellationToken)
    {
        try
        {
            using var admission = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            admission.CancelAfter(_healthTimeout);
            HelperHealth health = await _transport.HealthAsync(endpoint, admission.Token);
            // A helper running a different application version gets a zero-capacity lane with an
            // explanation, never work.
            if (!string.Equals(health.AppVersion?.Trim(), _pool!.AppVersion,
                StringComparison.OrdinalIgnoreCase))
            {
                return new Lane(endpoint, 0, 0, SignalLaneChange)
                {
                    Unavailable = $"{endpoint.Name} now reports ZaldaRen " +
                        $"{health.AppVersion}, which is not what this workstation " +
                        $"runs, so this batch sent it nothing."
                };
            }
            HelperWorkCapability capability = health.For(_kind);
            string? reported = capability.Identity?.Trim();
            string? wanted = _kind == HelperWorkKind.Ocr
                ? _pool!.RecognizerIdentity
                : _pool!.ReaderIdentity;
            // An empty wanted identity on this side also refuses the helper, so an unset local
            // reader never matches anything.
            if (!capability.Eligible || string.IsNullOrWhiteSpace(wanted)
                || !string.Equals(reported, wanted, StringComparison.OrdinalIgnoreCase))
            {
                return new Lane(endpoint, 0, 0, SignalLaneChange)
                {
                    Unavailable = _kind == HelperWorkKind.Ocr
                        ? $"{endpoint.Name} now recognises pages with {Say(reported)}, " +
                          $"and this workstation recognises with {Say(wanted)}, so this " +
                          $"batch sent it no pages."
                        : $"{endpoint.Name} now reads documents with {Say(reported)}, " +
                          $"and this workstation reads with {Say(wanted)}, so this batch " +
                          $"sent it no {Units()}."
                };
            }
            // The core can prove a configured host's identity only for OCR. A semantic
            // generation is scoped by that running reader, so an older or incomplete
            // readiness answer is useful to OCR but is not permission to run this batch.
            if (_kind != HelperWorkKind.Ocr && health.TransportGeneration is not > 0)
            {
                return new Lane(endpoint, 0, 0, SignalLaneChange)
                {
                    Unavailable = $"{endpoint.Name} did not prove which running document reader " +
                        $"would own its answers, so this batch sent it no {Units()}."
                };
            }
            // The ceiling is the smaller of the configured limit and the helper's reported
            // capacity, never negative. Free slots subtract the helper's busy count: with a limit
            // of 4, capacity 6 and 3 busy, the ceiling is 4 and the lane opens 3 slots.
            int ceiling = Math.Max(0, Math.Min(endpoint.CeilingFor(_kind), capability.Capacity));
            int withoutAnswerReserve = Math.Max(0,
                Math.Min(ceiling, capability.Capacity - capability.Busy));
            // For OCR the configured endpoint is kept as is; for other work the lane records the
            // reader identity and generation the helper just reported, so answers are tied to that
            // running reader.
            HelperEndpoint adopted = _kind == HelperWorkKind.Ocr
                ? endpoint
                : endpoint with
                {
                    ReaderIdentity = reported,
                    TransportGeneration = health.TransportGeneration!.Value,
                };
            return new Lane(adopted, withoutAnswerReserve, ceiling, SignalLaneChange)
            {
                Unavailable = withoutAnswerReserve > 0
                    ? null
                    : $"{endpoint.Name} is busy with {capability.Busy} of its " +
                      $"{capability.Capacity} {Units()}, so this batch sent it nothing."
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested)
        {
            return new Lane(endpoint, 0, 0, SignalLaneChange)
            {
                Unavailable = $"{endpoint.Name} did not answer when this batch asked " +
                    $"whether it was free: {exception.Message}"
            };
        }
    }
    private static string Say(string? identity) =>
        string.IsNullOrWhiteSpace(identity) ? "nothing it will name" : identity.Trim();

    private string Units() => _kind switch
    {
        HelperWorkKind.Ocr => "pages",
        HelperWorkKind.Boundary => "page windows",
        _ => "documents",
    };

    private void PublishLanes(Lane[] updated)
    {
        // Lanes missing from the new set are closed so no new lease goes to them; leases already
        // held still give back their slots.
        foreach (Lane previous in Volatile.Read(ref _lanes))
            if (!updated.Contains(previous, ReferenceEqualityComparer.Instance)) previous.Close();
        // Reported lanes are kept by authority and fingerprint so the report still lists a helper
        // after its lane is replaced.
        foreach (Lane lane in updated) _reportedLanes[LaneKey(lane.Endpoint)] = lane;
        Volatile.Write(ref _lanes, updated);
        SignalLaneChange();
    }

    private void SignalLaneChange()
    {
        TaskCompletionSource<long> changed;
        long revision;
        lock (_laneChangeSync)
        {
            // The revision increases under the lock and the old source is completed outside it, so
            // a waiter sees either the old revision or the new completed task.
            revision = ++_laneRevision;
            changed = _laneChanged;
            _laneChanged = NewLaneChangeSource();
        }
        changed.TrySetResult(revision);
    }

    private async Task WaitForLaneChangeAsync(long observedRevision, CancellationToken cancellationToken)
    {
        Task<long> changed;
        lock (_laneChangeSync)
        {
            // A completion can free the only capacity for the next unit before this loop
            // registers; consume that missed edge immediately rather than sleeping on
            // a later refresh or the unrelated work-progress signal.
            if (_laneRevision != observedRevision) return;
            changed = _laneChanged.Task;
        }
        await changed.WaitAsync(cancellationToken);
    }

    private long LaneRevision { get { lock (_laneChangeSync) return _laneRevision; } }

    /// <summary>
    /// Continuations run asynchronously so completing the source never runs a waiter's code on the
    /// signalling thread.
    /// </summary>
    private static TaskCompletionSource<long> NewLaneChangeSource() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// One ordered loop claims the next unit before waiting, so several concurrent
    /// network sends cannot choose the same final slot or transport identity. A claimed
    /// unit whose machine disappears still waits for capacity from the remaining machines,
    /// then replaces itself with a local question before the batch can finish.
    /// </summary>
    internal async Task RunUnitsAsync(int unitCount,
        Func<int, CancellationToken, Task> runUnit,
        Func<int, bool> unitHasResult,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(unitCount);
        if (unitCount == 0) return;
        // The claim counters are reset per batch; the tail hedge reads them to let waiting claims
        // take accelerated slots before any hedge does.
        Volatile.Write(ref _unitsAwaitingClaim, unitCount);
        Volatile.Write(ref _claimsChoosingRoute, 0);
        using var resourceFailureCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken workCancellationToken = resourceFailureCancellation.Token;
        int nextUnit = -1;
        Exception? firstFailure = null;
        FocusedOcrResourceHandoffException? resourceHandoffFailure = null;
        var workers = new List<Task>();
        int activeWorkers = 0;
        var workersDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Workers are only added, never removed: the target is the number of units, capped at
        // local in-flight room plus current helper capacity. No workers are added once the batch
        // has drained or failed.
        void AddWorkersToCapacity()
        {
            if (workersDrained.Task.IsCompleted || Volatile.Read(ref firstFailure) is not null) return;
            int maximumWorkers = Math.Min(unitCount, LocalUnitsInFlight + HelperCapacity);
            while (workers.Count < maximumWorkers)
            {
                Interlocked.Increment(ref activeWorkers);
                workers.Add(RunWorkerAsync());
            }
        }
        async Task RunWorkerAsync()
        {
            // Yielding first makes each worker start outside AddWorkersToCapacity, so the list
            // keeps growing without running a unit inline.
            await Task.Yield();
            try
            {
                while (Volatile.Read(ref firstFailure) is null)
                {
                    workCancellationToken.ThrowIfCancellationRequested();
                    int unitIndex = Interlocked.Increment(ref nextUnit);
                    if (unitIndex >= unitCount) break;
                    Interlocked.Increment(ref _claimsChoosingRoute);
                    Interlocked.Decrement(ref _unitsAwaitingClaim);
                    Task unit;
                    try
                    {
                        unit = runUnit(unitIndex, workCancellationToken);
                    }
                    finally
                    {
                        // When the last claimer has chosen a route and no unit is left to claim, a
                        // lane change is signalled so a waiting tail hedge can check again.
                        if (Interlocked.Decrement(ref _claimsChoosingRoute) == 0
                            && Volatile.Read(ref _unitsAwaitingClaim) == 0)
                            SignalLaneChange();
                    }
                    try { await unit; }
                    catch (Exception failure)
                    {
                        // Only the first failure is kept; later ones still end their own worker
                        // but are not rethrown.
                        Interlocked.CompareExchange(ref firstFailure, failure, null);
                        if (failure is FocusedOcrResourceHandoffException resourceFailure)
                        {
                            Interlocked.CompareExchange(ref resourceHandoffFailure, resourceFailure, null);
                            // A resource handoff failure cancels the other units in the batch and
                            // is rethrown in preference to any other failure.
                            resourceFailureCancellation.Cancel();
                        }
                        throw;
                    }
                    if (Volatile.Read(ref firstFailure) is not null) break;
                }
            }
            finally
            {
                if (Interlocked.Decrement(ref activeWorkers) == 0)
                    workersDrained.TrySetResult();
            }
        }
        using var wakeLifetime = new CancellationTokenSource();
        AddWorkersToCapacity();
        Task refreshDelay = NextHealthRefreshAsync(wakeLifetime.Token);
        Task poolChanged = NextPoolChangeAsync(wakeLifetime.Token);
        try
        {
            while (true)
            {
                // The loop wakes when all workers finish, on the periodic health refresh, or when
                // the pool changes; the last two only refresh lanes and add workers.
                Task wake = await Task.WhenAny(
                    [workersDrained.Task, refreshDelay, poolChanged]);
                if (wake == workersDrained.Task)
                {
                    // Worker failures are already recorded, so the combined exception here is
                    // ignored and the recorded one is rethrown with its stack.
                    try { await Task.WhenAll(workers); } catch { }
                    if (Volatile.Read(ref resourceHandoffFailure) is { } exclusiveContinuationFailure)
                        ExceptionDispatchInfo.Capture(exclusiveContinuationFailure).Throw();
                    if (Volatile.Read(ref firstFailure) is { } failure)
                        ExceptionDispatchInfo.Capture(failure).Throw();
                    break;
                }
                // Awaiting the woken task rethrows a cancellation from the refresh or pool-change
                // wait.
                await wake;
                // A busy answer may have resulted from disposable work rejected at the
                // helper's source. Re-ask helpers whose lanes are unavailable and route
                // replacement claims through every capacity refresh and replacement edge.
                await RefreshUnavailableLanesAsync(workCancellationToken);
                AddWorkersToCapacity();
                if (refreshDelay.IsCompleted) refreshDelay = NextHealthRefreshAsync(wakeLifetime.Token);
                if (poolChanged.IsCompleted) poolChanged = NextPoolChangeAsync(wakeLifetime.Token);
            }
        }
        catch
        {
            // Let the already-claimed units finish before the failure leaves this batch.
            try { await Task.WhenAll(workers.ToArray()); } catch { }
            if (Volatile.Read(ref resourceHandoffFailure) is { } exclusiveContinuationFailure)
                ExceptionDispatchInfo.Capture(exclusiveContinuationFailure).Throw();
            throw;
        }
        finally { wakeLifetime.Cancel(); }
        // A cancelled batch throws here rather than reporting units as having no result.
        cancellationToken.ThrowIfCancellationRequested();
        var unresolved = Enumerable.Range(0, unitCount)
            .Where(index => !unitHasResult(index)).ToList();
        // Every unit must have a result; positions in the message count from 1.
        if (unresolved.Count == 0) return;
        string units = _kind switch
        {
            HelperWorkKind.Ocr => "pages",
            HelperWorkKind.Boundary => "page windows",
            _ => "documents",
        };
        throw new InvalidOperationException(
            $"{unresolved.Count} of {unitCount} {units} finished with no result at all " +
            $"(position{(unresolved.Count == 1 ? "" : "s")} " +
            $"{string.Join(", ", unresolved.Select(index => index + 1))}). " +
            $"A batch is not allowed to finish quietly missing a {units[..^1]}.");
    }

    private Task NextHealthRefreshAsync(CancellationToken cancellationToken) => _pool is null
        ? Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken)
        : Task.Delay(_healthRefreshInterval, cancellationToken);

    private Task NextPoolChangeAsync(CancellationToken cancellationToken) => _pool is null
        ? Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken)
        : _pool.WaitForChangeAsync(_observedPoolRevision, cancellationToken);

    internal Task<SemanticExtractionResult> ExtractAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        Func<CancellationToken, Task<SemanticExtractionResult>> runLocally,
        CancellationToken cancellationToken)
        => RunUnitAsync(
            (endpoint, unitId, token) => _transport.ExtractAsync(
                endpoint, unitId, pages, documentTypes, token),
            runLocally, pages.Count, cancellationToken);

    internal Task<SemanticDiscoveryResult> DiscoverAsync(
        IReadOnlyList<PageResult> pages,
        Func<CancellationToken, Task<SemanticDiscoveryResult>> runLocally,
        CancellationToken cancellationToken)
        => RunUnitAsync(
            (endpoint, unitId, token) => _transport.DiscoverAsync(
                endpoint, unitId, pages, token),
            runLocally, pages.Count, cancellationToken);

    /// <summary>
    /// A correction-scoped discovery must travel to its owning helper with the
    /// reviewer's truthful focus and the page-order digest. Work-unit validation
    /// then proves those inherited bytes match the identity on this side instead
    /// of accepting an ordinary discovery result or authoring a second identity.
    /// </summary>
    internal Task<SemanticDiscoveryResult> DiscoverResidualAsync(
        IReadOnlyList<PageResult> pages,
        ResidualDiscoveryFocus focus,
        Func<CancellationToken, Task<SemanticDiscoveryResult>> runLocally,
        CancellationToken cancellationToken)
    {
        ResidualDiscovery.Validate(focus);
        string identityDigest = ResidualDiscovery.IdentityDigest(focus);
        return RunUnitAsync(
            (endpoint, unitId, token) => _transport.DiscoverResidualAsync(
                endpoint, unitId, pages, focus, token),
            runLocally, pages.Count, cancellationToken, identityDigest);
    }

    internal Task<PageResult> RecognizePageAsync(
        int pageNumber,
        string previewPath,
        bool wantBarcodes,
        Func<CancellationToken, Task<PageResult>> runLocally,
        CancellationToken cancellationToken)
        => RunUnitAsync(
            (endpoint, unitId, token) => _transport.RecognizeAsync(
                endpoint, unitId, pageNumber, previewPath, wantBarcodes, token),
            runLocally, 1, cancellationToken);

    Task IBoundaryWindowDispatcher.RunWindowsAsync(
        int windowCount,
        Func<int, CancellationToken, Task> runWindow,
        Func<int, bool> windowHasResult,
        CancellationToken cancellationToken)
        => RunUnitsAsync(windowCount, runWindow, windowHasResult, cancellationToken);

    /// <summary>
    /// Each boundary window is the unit of work for this network edge. Its runner owns
    /// exactly one model question and tries the shared dispatch once.
    /// </summary>
    public Task<IReadOnlyList<SemanticBoundaryDecision>?> RunWindowAsync(
        IReadOnlyList<PageResult> windowPages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        Func<CancellationToken, Task<IReadOnlyList<SemanticBoundaryDecision>?>> runLocally,
        CancellationToken cancellationToken)
        => RunUnitAsync(
            (endpoint, unitId, token) => _transport.BoundaryAsync(
                endpoint, unitId, windowPages, documentTypes, token),
            runLocally, windowPages.Count, cancellationToken);

    private async Task<T> RunUnitAsync<T>(
        Func<HelperEndpoint, string, CancellationToken, Task<T>> send,
        Func<CancellationToken, Task<T>> runLocally,
        int pages,
        CancellationToken cancellationToken,
        string? questionIdentity = null)
    {
        // With no free slot on any helper, the unit goes straight to local execution.
        Lease? lease = TryLease();
        if (lease is not null)
        {
            HelperEndpoint endpoint = lease.Lane.Endpoint;
            // Give each helper question a compact nonce of its own.
            string unitId = WorkUnitId(Guid.NewGuid().ToString("N"), questionIdentity);
            // The send runs on the dispatcher's lifetime token rather than the caller's token, so
            // a timeout or cancellation only stops the wait; the call keeps its slot until it
            // really ends.
            Task<T> call = Task.Run(
                () => send(endpoint, unitId, _lifetime.Token), CancellationToken.None);
            try
            {
                // On success the slot is released before counting, so the next claim can use it at
                // once.
                T answer = await call.WaitAsync(_unitTimeout, cancellationToken);
                lease.Release();
                CountHelperAnswer(endpoint, pages);
                return answer;
            }
            catch (Exception exception)
            {
                // Give the lane back and let the local execution below decide the unit.
                Requeue(lease, call, exception, counted: !cancellationToken.IsCancellationRequested);
                if (cancellationToken.IsCancellationRequested) throw;
            }
        }
        // No helper is willing, or the unit failed after being sent.
        return await RunLocallyWithTailHedgeAsync(
            send, runLocally, pages, cancellationToken, questionIdentity);
    }

    private static async Task LocalStoppedAsync(Task local)
    {
        try { await local; }
        catch (Exception exception) { _ = exception; }
    }

    /// <summary>
    /// Runs the unit here; while it runs, an accelerated helper slot that comes free races it (the
    /// tail hedge). The first answer is used: a helper answer that loses is discarded when it
    /// lands, and a local run that loses is stopped.
    /// </summary>
    private async Task<T> RunLocallyWithTailHedgeAsync<T>(
        Func<HelperEndpoint, string, CancellationToken, Task<T>> send,
        Func<CancellationToken, Task<T>> runLocally,
        int pages,
        CancellationToken cancellationToken,
        string? questionIdentity)
    {
        var localLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task<T> local = RunLocallyAsync(runLocally, localLifetime.Token);
        Lease? hedge;
        try
        {
            hedge = await WaitForTailHedgeLeaseAsync(local, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            localLifetime.Cancel();
            await LocalStoppedAsync(local);
            localLifetime.Dispose();
            throw;
        }
        if (hedge is null)
        {
            try { return CountLocalAnswer(await local); }
            finally { localLifetime.Dispose(); }
        }

        HelperEndpoint endpoint = hedge.Lane.Endpoint;
        string unitId = WorkUnitId(Guid.NewGuid().ToString("N"), questionIdentity);
        Task<T> call = Task.Run(() => send(endpoint, unitId, _lifetime.Token), CancellationToken.None);
        Task<T> hedged = call.WaitAsync(_unitTimeout, cancellationToken);
        if (await Task.WhenAny(local, hedged) == local && local.IsCompletedSuccessfully)
        {
            _ = hedged.ContinueWith(finished => finished.Exception, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            DiscardHedgedAnswer(hedge, call);
            localLifetime.Dispose();
            return CountLocalAnswer(local.Result);
        }
        try
        {
            T answer = await hedged;
            hedge.Release();
            CountHelperAnswer(endpoint, pages);
            localLifetime.Cancel();
            ObserveLocalLoser(local, localLifetime);
            return answer;
        }
        catch (Exception exception)
        {
            // The helper failed or timed out: the local run, still going, decides the unit.
            Requeue(hedge, call, exception, counted: !cancellationToken.IsCancellationRequested);
            if (cancellationToken.IsCancellationRequested)
            {
                localLifetime.Cancel();
                await LocalStoppedAsync(local);
                localLifetime.Dispose();
                throw;
            }
            try { return CountLocalAnswer(await local); }
            finally { localLifetime.Dispose(); }
        }
    }

    internal static string WorkUnitId(string nonce, string? questionIdentity)
        => nonce + (questionIdentity is null ? string.Empty : "-" + questionIdentity);

    private async Task<Lease?> WaitForTailHedgeLeaseAsync(
        Task local,
        CancellationToken cancellationToken)
    {
        if (_kind == HelperWorkKind.Ocr || _pool?.OwnSemanticReaderIsCpu != true) return null;
        while (!local.IsCompleted)
        {
            // Give every already-blocked sender a chance to use free accelerated capacity
            // first; this is deliberately checked only while no claim path is executing.
            if (Volatile.Read(ref _unitsAwaitingClaim) == 0
                && Volatile.Read(ref _claimsChoosingRoute) == 0
                && TryLease(acceleratedOnly: true) is { } accelerated)
                return accelerated;
            long observedLaneRevision = LaneRevision;
            if (local.IsCompleted) return null;
            if (Volatile.Read(ref _unitsAwaitingClaim) == 0
                && Volatile.Read(ref _claimsChoosingRoute) == 0
                && TryLease(acceleratedOnly: true) is { } queuedAccelerated)
                return queuedAccelerated;
            // A capacity change is an event: wait for it or for the local run to finish
            // rather than polling.
            Task changed = WaitForLaneChangeAsync(observedLaneRevision, cancellationToken);
            // If the local run wins the race, the hedge is abandoned; if a lane change wins, the
            // loop re-checks for an accelerated slot.
            if (await Task.WhenAny(local, changed) == local) return null;
            await changed;
        }
        return null;
    }

    private T CountLocalAnswer<T>(T answer)
    {
        Interlocked.Increment(ref _unitsLocally);
        return answer;
    }

    private void CountHelperAnswer(HelperEndpoint endpoint, int pages)
    {
        Interlocked.Increment(ref _unitsOnHelpers);
        Tally tally = TallyFor(endpoint);
        Interlocked.Increment(ref tally.UnitsCompleted);
        Interlocked.Add(ref tally.PagesCompleted, pages);
    }

    private void DiscardHedgedAnswer<T>(Lease lease, Task<T> call)
    {
        HelperEndpoint endpoint = lease.Lane.Endpoint;
        // The lease is held until the hedged call really ends; a successful answer arriving after
        // the local one was used is counted as discarded.
        _ = call.ContinueWith(finished =>
        {
            lease.Release();
            if (finished.IsCompletedSuccessfully)
            {
                Interlocked.Increment(ref _lateDiscarded);
                Interlocked.Increment(ref TallyFor(endpoint).LateAnswersDiscarded);
            }
            else _ = finished.Exception;
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
           TaskScheduler.Default);
    }

    /// <summary>
    /// The linked token source for the losing local run is disposed only once that run has stopped.
    /// </summary>
    private static void ObserveLocalLoser(Task local, CancellationTokenSource lifetime)
        => _ = local.ContinueWith(finished =>
        {
            _ = finished.Exception;
            lifetime.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
           TaskScheduler.Default);

    private Lease? TryLease(bool acceleratedOnly = false)
    {
        Lane[] lanes = Volatile.Read(ref _lanes);
        // No lanes, or no accepted endpoints for this kind, means nothing can be leased.
        if (lanes.Length == 0) return null;
        IReadOnlyList<HelperEndpoint>? acceptedEndpoints = _pool?.EndpointsFor(_kind);
        if (acceptedEndpoints is not { Count: > 0 }) return null;
        // Fewest units in flight first spreads work across every accepted machine.
        foreach (Lane lane in lanes
            .Where(lane => lane.Capacity > 0 && lane.IsOpen
                && (!acceleratedOnly || lane.Endpoint.Gpu is true)
                && StillAccepted(acceptedEndpoints, lane.Endpoint))
            .OrderBy(lane => lane.InFlight))
            if (lane.TryTake()) return new Lease(lane);
        return null;
    }

    private static Lane? FindExactLane(IEnumerable<Lane> lanes, HelperEndpoint endpoint)
        => lanes.FirstOrDefault(lane => SameConfiguredEndpoint(lane.Endpoint, endpoint));

    /// <summary>
    /// Equality here covers only fingerprint and base address, ignoring everything else on the
    /// endpoint.
    /// </summary>
    private static bool SameEndpoint(HelperEndpoint left, HelperEndpoint right) =>
        string.Equals(left.Fingerprint, right.Fingerprint, StringComparison.OrdinalIgnoreCase)
        && left.BaseUri == right.BaseUri;

    /// <summary>
    /// Two endpoints are the same configured helper when they differ only in the reader
    /// identity and serving generation a probe adopted.
    /// </summary>
    private static bool SameConfiguredEndpoint(HelperEndpoint left, HelperEndpoint right)
        => left with { ReaderIdentity = null, TransportGeneration = 0 }
           == right with { ReaderIdentity = null, TransportGeneration = 0 };

    private static bool StillAccepted(IReadOnlyList<HelperEndpoint> accepted,
        HelperEndpoint endpoint)
    {
        foreach (HelperEndpoint configured in accepted)
            if (SameConfiguredEndpoint(configured, endpoint)) return true;
        return false;
    }

    /// <summary>
    /// The tally and report key ignores path, so two endpoints on one authority with the same
    /// fingerprint share a tally.
    /// </summary>
    private static string LaneKey(HelperEndpoint endpoint) =>
        endpoint.BaseUri.Authority + "|" + endpoint.Fingerprint;

    private void Requeue<T>(
        Lease lease, Task<T> call, Exception exception, bool counted)
    {
        HelperEndpoint endpoint = lease.Lane.Endpoint;
        Tally tally = TallyFor(endpoint);
        if (counted)
        {
            Interlocked.Increment(ref _requeuedLocally);
            Interlocked.Increment(ref tally.UnitsRequeuedLocally);
            // A timeout already tells the reviewer exactly how long the helper was asked
            // to respond.
            tally.LastRefusal = exception is TimeoutException
                ? $"{endpoint.Name} did not answer within {_unitTimeout.TotalSeconds:0} " +
                  $"seconds."
                : Unwrap(exception).Message;
        }
        // A helper that invalidates its lane is closed immediately so no further unit
        // is sent to it.
        if (Unwrap(exception) is HelperUnitException executionFailure
            && executionFailure.InvalidateLane)
        {
            lease.Lane.Close();
            lease.Lane.Unavailable = executionFailure.Message;
        }
        // A helper that is doing its own work declined; it leaves this batch rather than
        // being offered the next unit.
        else if (Unwrap(exception) is HelperUnitException busyHost
            && busyHost.Declined)
        {
            lease.Lane.Close();
            // A decline keeps an explanation already set and only fills an empty one.
            lease.Lane.Unavailable ??= $"{endpoint.Name} is doing its own work, so " +
                "nothing more was sent to it.";
        }
        // A call that already ended gives its slot back now; one still running keeps it until it
        // finishes, so the helper is never offered more than it can hold.
        if (call.IsCompleted)
        {
            _ = call.Exception;
            lease.Release();
            return;
        }
        _ = call.ContinueWith(finished =>
        {
            lease.Release();
            if (finished.IsCompletedSuccessfully)
            {
                Interlocked.Increment(ref _lateDiscarded);
                Interlocked.Increment(ref TallyFor(endpoint).LateAnswersDiscarded);
            }
            else _ = finished.Exception;
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
           TaskScheduler.Default);
    }

    private async Task<T> RunLocallyAsync<T>(
        Func<CancellationToken, Task<T>> runLocally,
        CancellationToken cancellationToken,
        TaskCompletionSource? started = null)
    {
        // Local units share a gate sized to the local concurrency.
        await _localGate.WaitAsync(cancellationToken);
        try
        {
            // Holding the gate is a true local start.
            started?.TrySetResult();
            return await runLocally(cancellationToken);
        }
        finally { _localGate.Release(); }
    }

    internal HelperDispatchReport Report(
        int unitCount, int pageCount, TimeSpan wall)
        => new(
            StageName,
            _pool?.EndpointsFor(_kind).Count ?? 0,
            _lanes.Count(lane => lane.Capacity > 0),
            HelperCapacity,
            LocalConcurrency,
            unitCount,
            Volatile.Read(ref _unitsOnHelpers),
            Volatile.Read(ref _unitsLocally),
            Volatile.Read(ref _requeuedLocally),
            Volatile.Read(ref _lateDiscarded),
            pageCount,
            wall.TotalMilliseconds,
            // A run below the clock's resolution would otherwise print an
            // infinite rate, and an infinite number is not a quantity.
            wall.TotalMinutes is > 0 ? pageCount / wall.TotalMinutes : 0,
            _reportedLanes.Values
                .OrderBy(lane => lane.Endpoint.BaseUri.ToString(), StringComparer.Ordinal)
                .Select(lane =>
                {
                    Tally tally = TallyFor(lane.Endpoint);
                    return new HelperContribution(lane.Endpoint.Name, lane.Endpoint.BaseUri.ToString(),
                        lane.Endpoint.Capacity, lane.Capacity, Volatile.Read(ref tally.UnitsCompleted),
                        Volatile.Read(ref tally.PagesCompleted), Volatile.Read(ref tally.UnitsRequeuedLocally),
                        Volatile.Read(ref tally.LateAnswersDiscarded), tally.LastRefusal,
                        lane.Unavailable);
                }).ToList());

    private Tally TallyFor(HelperEndpoint endpoint)
        => _tallies.GetOrAdd(LaneKey(endpoint), _ => new());

    private static Exception Unwrap(Exception exception)
        => exception is AggregateException { InnerException: { } inner } ? inner : exception;

    /// <summary>
    /// One helper allocation. <see cref="Capacity"/> is the number of units this batch
    /// may lease from it, <see cref="MaximumCapacity"/> its ceiling, and
    /// <see cref="Unavailable"/> explains a lane that offers nothing.
    /// </summary>
    private sealed class Lane
    {
        internal int Capacity => Volatile.Read(ref _capacity);
        internal int MaximumCapacity => Volatile.Read(ref _maximumCapacity);
        internal string? Unavailable { get; set; }
        internal int InFlight => Volatile.Read(ref _inFlight);
        internal long LeaseRevision => Volatile.Read(ref _leaseRevision);

        /// <summary>
        /// An open lane with no slots, or fewer than its ceiling, may be re-asked
        /// without disturbing its already leased capacity.
        /// </summary>
        internal bool CanRefresh => Volatile.Read(ref _closed) == 0
            && (Capacity is 0 || Capacity < MaximumCapacity);

        /// <summary>
        /// False once this lane has been superseded by another configured identity. A lease
        /// already taken can keep returning its slot before its helper answer completes.
        /// </summary>
        internal bool IsOpen => Volatile.Read(ref _closed) == 0;

        /// <summary>
        /// Accept a truthful health refresh without disturbing leases. A smaller busy count
        /// cannot raise beyond the pre-batch ceiling; a larger one keeps capacity non-negative.
        /// </summary>
        /// <param name="refreshed">Fresh endpoint identity and same pre-batch ceiling.</param>
        /// <returns>True after the lane capacity was updated.</returns>
        internal bool TryRefreshFrom(Lane refreshed, long expectedLeaseRevision)
        {
            lock (_leaseSync)
            {
                // A closed lane or one whose leases changed since the probe began is not revived.
                if (_closed == 1 || _leaseRevision != expectedLeaseRevision) return false;
                int refreshedCeiling = refreshed.MaximumCapacity;
                // Capacity counts units already in flight plus the free slots just reported,
                // capped at the ceiling. With a ceiling of 4, 3 in flight and 2 reported free,
                // capacity becomes min(4, 5) = 4, so existing leases stay within capacity.
                int refreshedCapacity = Math.Min(refreshedCeiling, _inFlight + refreshed.Capacity);
                _maximumCapacity = refreshedCeiling;
                _capacity = refreshedCapacity;
                // Adopt the just-verified generation with the capacity: the two were taken
                // together.
                Volatile.Write(ref _endpoint, refreshed.Endpoint);
                // A clean zero can contain a prior "doing its own work" explanation; only a
                // currently busy zero explains why no slot was published now.
                Unavailable = refreshedCapacity is 0 ? refreshed.Unavailable : null;
            }
            // Listeners are signalled outside the lock so a continuation cannot run while the
            // lease lock is held.
            _changed.Invoke();
            return true;
        }

        private readonly object _leaseSync = new();
        private HelperEndpoint _endpoint;
        private int _inFlight;
        private int _capacity;
        private int _maximumCapacity;
        private long _leaseRevision;
        private readonly Action _changed;
        private int _closed;

        internal Lane(
            HelperEndpoint endpoint,
            int capacity,
            int maximumCapacity,
            Action changed)
        {
            _endpoint = endpoint;
            _capacity = capacity;
            _maximumCapacity = maximumCapacity;
            _changed = changed;
        }

        internal HelperEndpoint Endpoint => Volatile.Read(ref _endpoint);

        internal void Close()
        {
            bool changed = false;
            lock (_leaseSync)
            {
                if (_closed == 0)
                {
                    _closed = 1;
                    changed = true;
                }
            }
            if (changed) _changed.Invoke();
        }

        internal bool TryTake()
        {
            lock (_leaseSync)
            {
                // A closed lane never hands out a lease, and in-flight work never exceeds the
                // current capacity.
                if (_closed == 1 || _inFlight >= _capacity) return false;
                _inFlight++;
                // Every take or give bumps the revision, so a refresh probe started before it will
                // not overwrite the lane.
                _leaseRevision++;
                return true;
            }
        }

        internal void Give()
        {
            lock (_leaseSync)
            {
                _inFlight--;
                _leaseRevision++;
            }
            // A returned slot is a lane change: a waiting hedge or claim can use it at once.
            _changed.Invoke();
        }
    }

    private sealed class Lease(Lane lane)
    {
        private int _released;
        internal Lane Lane { get; } = lane;
        internal void Release()
        {
            // Release may be reached from both the normal path and a continuation; the exchange
            // makes sure the slot is given back only once.
            if (Interlocked.Exchange(ref _released, 1) == 0) Lane.Give();
        }
    }

    private sealed class Tally
    {
        internal int UnitsCompleted;
        internal int PagesCompleted;
        internal int UnitsRequeuedLocally;
        internal int LateAnswersDiscarded;
        /// <summary>
        /// The refusal text is volatile because requeue continuations write it on other threads
        /// while the report reads it.
        /// </summary>
        internal volatile string? LastRefusal;
    }

    public void Dispose()
    {
        // Cancelling the lifetime stops helper calls that are still running after their units were
        // timed out or requeued.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _localGate.Dispose();
    }
}
