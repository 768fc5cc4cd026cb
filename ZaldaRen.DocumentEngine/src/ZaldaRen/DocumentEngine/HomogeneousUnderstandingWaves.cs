/*
 * Takes a fixed set of distinct item indexes through three phases: classify, discover fields, then
 * either read a table or complete without one. Each phase is separated by a countdown barrier
 * sized to the whole set. An item must be claimed once, by RunItemAsync, SkipItemAsync or
 * SkipItemIfUnstartedAsync, and every path signals all three barriers in order. Phase failures are
 * held until the last barrier and thrown only after it. A shared semaphore limits how many
 * classify, field and table-read calls run at once.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Runs one finite homogeneous cohort as three barrier-separated phases: classify,
/// discover fields, and complete its table. An item that fails or is skipped still signals
/// every barrier, so the other items never wait on it.
/// </summary>
internal sealed class HomogeneousUnderstandingWaves<TClassification, TDiscovery> : IDisposable
    where TClassification : class
    where TDiscovery : class
{
    private readonly HashSet<int> _participants;
    /// <summary>
    /// Lanes bound the concurrently running classify, field and read-table calls; the
    /// complete-without-table call does not take a lane.
    /// </summary>
    private readonly SemaphoreSlim _phaseLanes;
    private readonly PhaseBarrier _classificationBarrier;
    private readonly PhaseBarrier _fieldBarrier;
    private readonly PhaseBarrier _tableBarrier;
    private readonly ClassifyPhase _classify;
    private readonly FieldPhase _discoverFields;
    private readonly Func<TDiscovery, bool> _hasTable;
    private readonly TablePhase _completeWithoutTable;
    private readonly TablePhase _readTable;
    /// <summary>
    /// One slot per participant position: 0 means unclaimed and 1 means claimed, switched
    /// atomically in TryClaim.
    /// </summary>
    private readonly int[] _started;
    private readonly IReadOnlyDictionary<int, int> _participantPositions;

    internal delegate Task<TClassification> ClassifyPhase(int itemIndex, CancellationToken cancellationToken);
    internal delegate Task<TDiscovery> FieldPhase(int itemIndex, TClassification classification, CancellationToken cancellationToken);
    internal delegate Task<TDiscovery> TablePhase(int itemIndex, TClassification classification, TDiscovery discovery, CancellationToken cancellationToken);

    internal HomogeneousUnderstandingWaves(
        IReadOnlyList<int> participantIndexes,
        int maximumConcurrency,
        ClassifyPhase classify,
        FieldPhase discoverFields,
        Func<TDiscovery, bool> hasTable,
        TablePhase completeWithoutTable,
        TablePhase readTable)
    {
        ArgumentNullException.ThrowIfNull(participantIndexes);
        ArgumentNullException.ThrowIfNull(classify);
        ArgumentNullException.ThrowIfNull(discoverFields);
        ArgumentNullException.ThrowIfNull(hasTable);
        ArgumentNullException.ThrowIfNull(completeWithoutTable);
        ArgumentNullException.ThrowIfNull(readTable);
        if (participantIndexes.Count == 0)
        {
            throw new ArgumentException("At least one phase-wave participant is required.", nameof(participantIndexes));
        }
        if (maximumConcurrency < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumConcurrency));
        }

        // Maps each index to its slot in _started; TryAdd failing on a repeated index is what
        // rejects duplicates.
        var participantPositions = new Dictionary<int, int>();
        for (int position = 0; position < participantIndexes.Count; position++)
        {
            if (!participantPositions.TryAdd(participantIndexes[position], position))
            {
                throw new ArgumentException("Phase-wave participant indexes must be distinct.", nameof(participantIndexes));
            }
        }

        var participants = new HashSet<int>();
        foreach (int participantIndex in participantIndexes)
        {
            participants.Add(participantIndex);
        }
        _participants = participants;
        _participantPositions = participantPositions;
        _started = new int[participantIndexes.Count];
        // Example: a concurrency of 8 with 3 participants gives 3 lanes, because more lanes than
        // items would never be used.
        _phaseLanes = new SemaphoreSlim(Math.Min(maximumConcurrency, participantIndexes.Count));
        _classificationBarrier = new PhaseBarrier(participantIndexes.Count);
        _fieldBarrier = new PhaseBarrier(participantIndexes.Count);
        _tableBarrier = new PhaseBarrier(participantIndexes.Count);
        _classify = classify;
        _discoverFields = discoverFields;
        _hasTable = hasTable;
        _completeWithoutTable = completeWithoutTable;
        _readTable = readTable;
    }

    /// <summary>
    /// Claims the item, runs each phase it is still eligible for, and signals every barrier whether
    /// a phase succeeded, failed or was skipped. Only then does it surface the first captured
    /// failure or return the final discovery.
    /// </summary>
    internal async Task<TDiscovery> RunItemAsync(int itemIndex, CancellationToken cancellationToken)
    {
        Claim(itemIndex);

        TClassification? classification = null;
        TDiscovery? discovery = null;
        PhaseResult<TClassification> classified = await CapturePhaseAsync(
            token => _classify(itemIndex, token),
            cancellationToken);
        classification = classified.Value;
        Exception? failure = classified.Failure;
        // The item waits here until every participant has classified or been skipped, so no item
        // starts field discovery before the whole cohort has classified.
        await _classificationBarrier.SignalAndWaitAsync(cancellationToken);

        // After a failure or a null classification, later phases are skipped, but the item still
        // signals the field and table barriers below.
        if (failure is null && classification is not null)
        {
            PhaseResult<TDiscovery> fields = await CapturePhaseAsync(
                token => _discoverFields(itemIndex, classification, token),
                cancellationToken);
            discovery = fields.Value;
            failure = fields.Failure;
        }
        await _fieldBarrier.SignalAndWaitAsync(cancellationToken);

        if (failure is null && classification is not null && discovery is not null)
        {
            bool hasTable;
            try
            {
                // A throwing predicate is captured like a phase failure rather than thrown, so the
                // table barrier is still signalled.
                hasTable = _hasTable(discovery);
            }
            catch (Exception exception)
            {
                hasTable = false;
                failure = exception;
            }
            if (failure is null && hasTable)
            {
                PhaseResult<TDiscovery> table = await CapturePhaseAsync(
                    token => _readTable(itemIndex, classification, discovery, token),
                    cancellationToken);
                discovery = table.Value;
                failure = table.Failure;
            }
            else if (failure is null)
            {
                // The no-table completion runs outside the lane semaphore, so it never waits for a
                // lane.
                PhaseResult<TDiscovery> table = await CaptureUnboundedPhaseAsync(
                    token => _completeWithoutTable(itemIndex, classification, discovery, token),
                    cancellationToken);
                discovery = table.Value;
                failure = table.Failure;
            }
        }
        await _tableBarrier.SignalAndWaitAsync(cancellationToken);

        // Cancellation takes precedence over a captured failure. Capture keeps the original
        // exception's stack trace when it is rethrown.
        cancellationToken.ThrowIfCancellationRequested();
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // This is reached when a phase returned null without throwing, such as a null
        // classification.
        return discovery ?? throw new InvalidOperationException(
            "A phase-wave participant completed without a discovery result.");
    }

    /// <summary>
    /// Strict form: throws InvalidOperationException if the item was already run or skipped.
    /// </summary>
    internal async Task SkipItemAsync(int itemIndex, CancellationToken cancellationToken)
    {
        Claim(itemIndex);
        await SettleSkippedItemAsync(cancellationToken);
    }

    /// <summary>
    /// Lenient form used in the cohort runner's finally block; it does nothing for an item already
    /// claimed.
    /// </summary>
    internal async Task SkipItemIfUnstartedAsync(int itemIndex, CancellationToken cancellationToken)
    {
        if (!TryClaim(itemIndex))
        {
            return;
        }
        await SettleSkippedItemAsync(cancellationToken);
    }

    /// <summary>
    /// All three barriers are signalled in phase order, the same order RunItemAsync uses, so a
    /// skipped item counts toward each phase's countdown.
    /// </summary>
    private async Task SettleSkippedItemAsync(CancellationToken cancellationToken)
    {
        await _classificationBarrier.SignalAndWaitAsync(cancellationToken);
        await _fieldBarrier.SignalAndWaitAsync(cancellationToken);
        await _tableBarrier.SignalAndWaitAsync(cancellationToken);
    }

    private void Claim(int itemIndex)
    {
        if (!TryClaim(itemIndex))
        {
            throw new InvalidOperationException("A phase-wave participant can run only once.");
        }
    }

    /// <summary>
    /// An index outside this cohort throws even through the lenient skip path. Otherwise Exchange
    /// returns the old flag, so only the first caller sees 0 and gets true.
    /// </summary>
    private bool TryClaim(int itemIndex)
    {
        if (!_participants.Contains(itemIndex) ||
            !_participantPositions.TryGetValue(itemIndex, out int position))
        {
            throw new ArgumentOutOfRangeException(nameof(itemIndex));
        }
        return Interlocked.Exchange(ref _started[position], 1) == 0;
    }

    /// <summary>
    /// The result carries either a value or the exception, never a throw. A cancelled lane wait is
    /// therefore captured as a failure too.
    /// </summary>
    private async Task<PhaseResult<T>> CapturePhaseAsync<T>(
        Func<CancellationToken, Task<T>> phase,
        CancellationToken cancellationToken)
        where T : class
    {
        bool ownsLane = false;
        try
        {
            await _phaseLanes.WaitAsync(cancellationToken);
            ownsLane = true;
            return new PhaseResult<T>(await phase(cancellationToken), null);
        }
        catch (Exception exception)
        {
            return new PhaseResult<T>(null, exception);
        }
        finally
        {
            // The lane is released only if WaitAsync succeeded, so a wait cancelled before
            // acquiring a lane cannot over-release the semaphore.
            if (ownsLane)
            {
                _phaseLanes.Release();
            }
        }
    }

    private static async Task<PhaseResult<T>> CaptureUnboundedPhaseAsync<T>(
        Func<CancellationToken, Task<T>> phase,
        CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            return new PhaseResult<T>(await phase(cancellationToken), null);
        }
        catch (Exception exception)
        {
            return new PhaseResult<T>(null, exception);
        }
    }

    public void Dispose() => _phaseLanes.Dispose();

    private sealed record PhaseResult<T>(T? Value, Exception? Failure) where T : class;

    /// <summary>
    /// A one-shot countdown: each signal decrements the count, and the caller that reaches zero
    /// completes the shared task for everyone. Example: with 3 participants the first two drop the
    /// count to 2 and 1 and wait, and the third drops it to 0 and releases all three.
    /// </summary>
    private sealed class PhaseBarrier
    {
        private int _remaining;
        private readonly TaskCompletionSource _settled;

        public PhaseBarrier(int participants)
        {
            _remaining = participants;
            // Asynchronous continuations stop the final signaller from running every waiter's
            // continuation inline on its own thread.
            _settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal async Task SignalAndWaitAsync(CancellationToken cancellationToken)
        {
            if (Interlocked.Decrement(ref _remaining) == 0)
            {
                _settled.TrySetResult();
            }
            // The decrement happens before the wait, so a caller whose wait is cancelled has still
            // been counted as arrived.
            await _settled.Task.WaitAsync(cancellationToken);
        }
    }
}
