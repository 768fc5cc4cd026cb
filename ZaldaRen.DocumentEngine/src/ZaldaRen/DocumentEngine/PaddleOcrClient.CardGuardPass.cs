namespace ZaldaRen.DocumentEngine;

internal sealed partial class PaddleOcrClient : ILocalPageReader, IPageReader, IPageReaderStatus, IDisposable
{
    /// <summary>
    /// One pass of the card guard: samples each card's free memory, compacts idle lanes on a card
    /// below its floor, and holds or gives back one lane as the guard decides. One pass runs at a
    /// time; unless forced, a pool with no pages in flight samples once per idle interval.
    /// </summary>
    private async Task RunCardGuardPassAsync(bool force)
    {
        // Reentry guard: a pass that finds another running returns at once instead of queueing,
        // and the finally clears the flag even when a step throws.
        if (Interlocked.Exchange(ref _guarding, 1) != 0) return;
        try
        {
            try
            {
                var checkedAt = GuardClock();
                // Idle skip: with nothing in flight or waiting, a sample taken earlier than
                // IdleSample after the last one is dropped; force bypasses this.
                if (!force && !HasPagesInFlight && Volatile.Read(in _pagesWaiting) == 0
                    && checkedAt < _nextGuardSample) return;
                _nextGuardSample = checkedAt + CardLaneGuard.IdleSample;
                var placement = GraphicsPlacement.PinnedPlacement;
                if (placement is null) return;
                string[] cards = _workers
                    .Select(worker => worker.Card)
                    .OfType<string>()
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Once a lane could not be confirmed stopped, the guard no longer samples or moves
                // lanes; the exchange makes the zero-lane publish and log happen only on the first
                // pass that sees it.
                if (Volatile.Read(in _resourceHandoffFailure) is not null)
                {
                    if (Interlocked.Exchange(ref _guardStoppedByPoison, 1) == 0)
                    {
                        // A poisoned pool reads no more: each card is published with no lane in service.
                        foreach (string card in cards)
                        {
                            int held = HeldOn(card);
                            int? observed = CardLaneGuard.ObservedLaneMegabytes(card);
                            var published = CardLaneGuard.On(card);
                            // With nothing published for a card yet, the floor is worked out as if
                            // the reader were not growing, so the published record still carries a
                            // floor.
                            int floorMegabytes = published is null
                                ? CardLaneGuard.FloorMegabytes(false, placement.On(card)?.Card.DisplayActive ?? false)
                                : published.FloorMiB;
                            CardLaneGuard.Publish(card, new CardLaneGuard.CardLanes(0, held, 0, observed, floorMegabytes));
                        }
                        EngineLog.Write($"The OCR card guard stopped: an OCR lane could not be confirmed stopped, so this pool reads no more until the engine restarts.");
                    }
                    return;
                }

                bool settling = false;
                var freeByCard = GraphicsCards.FreeByCard(false, out settling);
                if (freeByCard is null) return;
                GraphicsPlacement.TryMoveReasonerToFreedCard(freeByCard, InServiceOn);

                foreach (string card in cards)
                {
                    if (!freeByCard.TryGetValue(card, out int free)) continue;
                    // A card lent to the reasoner has its timers and last worker count reset, so
                    // when it comes back the counts start fresh instead of comparing against stale
                    // values.
                    if (LentToReasoner(card))
                    {
                        _aboveSince[card] = null;
                        _belowSince[card] = null;
                        _lastWithChild[card] = 0;
                        continue;
                    }

                    var cardPlan = placement.On(card);
                    bool isMeasured = string.Equals(card, placement.MeasuredUuid, StringComparison.OrdinalIgnoreCase);
                    int alive = _workers.Count(worker => OnCard(worker, card) && worker.IsAlive);
                    int lastAlive = _lastWithChild.GetValueOrDefault(card);
                    // A rise in live workers restarts this card's settle clock, so lane sizes
                    // reported while a worker is starting up are not recorded.
                    if (alive > lastAlive) _laneStartedAt[card] = checkedAt;
                    bool growing = isMeasured && CardLaneGuard.ReaderGrowing(
                        _lastFree.TryGetValue(card, out int lastFree) ? (int?)lastFree : null, free, lastAlive, alive);
                    int floorMegabytes = CardLaneGuard.FloorMegabytes(growing, cardPlan?.Card.DisplayActive ?? false);
                    _lastFree[card] = free;
                    _lastWithChild[card] = alive;
                    // freeBefore keeps the reading from before compaction; the above-floor timer
                    // uses it and the decision uses the reading taken after.
                    int freeBefore = free;

                    // Below the floor, idle lanes are compacted first and the card is read again.
                    bool compacted = false;
                    if (free < floorMegabytes && await CompactIdleLanesOnAsync(card) > 0)
                    {
                        compacted = true;
                        var resampled = GraphicsCards.FreeByCard(false, out settling);
                        if (resampled is not null && resampled.TryGetValue(card, out int resampledFree))
                            free = resampledFree;
                    }

                    int[] reportedSizes = _workers
                        .Where(worker => OnCard(worker, card))
                        .Select(worker => worker.TakeReportedSize())
                        .OfType<int>()
                        .ToArray();
                    if (!isMeasured
                        && checkedAt - _laneStartedAt.GetValueOrDefault(card, DateTimeOffset.MinValue) >= CardLaneGuard.LaneSettles
                        && CardLaneGuard.LaneSizeSeen(reportedSizes) is int laneSize)
                        CardLaneGuard.NoteLaneSize(card, laneSize);

                    // The measured card uses a fixed 3600 MiB lane; other cards use the size
                    // recorded for them.
                    int laneMegabytes = isMeasured ? 3600 : CardLaneGuard.LaneMegabytesOn(card);
                    // Lanes counted in service whose process is gone still need room when they
                    // start. The rising timer subtracts that room first: 5000 MiB free with two
                    // such lanes of 1200 MiB counts as 2600.
                    int withoutChild = Math.Max(
                        0,
                        InServiceOn(card) - _workers.Count(worker => OnCard(worker, card) && !worker.ChildIsGone));
                    var aboveSince = _aboveSince[card] = CardLaneGuard.AboveSince(
                        _aboveSince.GetValueOrDefault(card), freeBefore - withoutChild * laneMegabytes,
                        floorMegabytes, laneMegabytes, checkedAt);
                    var belowSince = _belowSince[card] = CardLaneGuard.BelowSince(
                        _belowSince.GetValueOrDefault(card), free, floorMegabytes, checkedAt);
                    int cardIndex = cardPlan?.Card.Index ?? -1;

                    switch (CardLaneGuard.Decide(free, floorMegabytes, laneMegabytes, InServiceOn(card), HeldOn(card),
                        aboveSince, belowSince, checkedAt, PoolInService(), withoutChild))
                    {
                        case CardLaneGuard.Step.RetireOne:
                            // No lane is held while warmup is still running.
                            if (!_warmupTask.IsCompleted) break;
                            var (held, childPresent, compactedFloor) =
                                await HoldOneCardLaneAsync(card, floorMegabytes, laneMegabytes);
                            if (childPresent)
                            {
                                EngineLog.Write($"Graphics card {cardIndex} below its floor ({free} MiB free, floor {floorMegabytes} MiB, sustained or under {512}): OCR lane retired ({InServiceOn(card)} of {InServiceOn(card) + HeldOn(card)} running).");
                                NoteLaneMove(card, cardIndex, true, checkedAt);
                            }
                            else if (held)
                            {
                                EngineLog.Write($"Graphics card {cardIndex} below its floor ({free} MiB free, floor {floorMegabytes} MiB): an OCR lane with no process was held so it starts none there ({InServiceOn(card)} of {InServiceOn(card) + HeldOn(card)} in service).");
                            }
                            else if (compactedFloor is int kept)
                            {
                                NoteKept(card, cardIndex, kept, checkedAt);
                            }
                            // The below-floor timer keeps running only when a lane with no process
                            // was held; otherwise it restarts, so the next hold needs a fresh
                            // sustained stretch.
                            if (!held || childPresent) _belowSince[card] = null;
                            break;
                        case CardLaneGuard.Step.RestoreOne:
                            // A pass that just compacted does not give a lane back, because the
                            // reading after compaction can show room that is only briefly there.
                            if (compacted) break;
                            if (await ReleaseOneHeldLaneAsync(card))
                            {
                                EngineLog.Write($"Graphics card {cardIndex} has room again ({free} MiB free for a {laneMegabytes} MiB lane above its {floorMegabytes} MiB floor): OCR lane given back ({InServiceOn(card)} of {InServiceOn(card) + HeldOn(card)} running).");
                                NoteLaneMove(card, cardIndex, false, checkedAt);
                            }
                            _aboveSince[card] = null;
                            break;
                    }

                    // The count shown as held at start is capped by how many are still held on
                    // this card now.
                    int heldAtStart;
                    lock (_guardHeld)
                        heldAtStart = Math.Min(_heldAtStart, _guardHeld.Count(worker => OnCard(worker, card)));
                    CardLaneGuard.Publish(card, new CardLaneGuard.CardLanes(
                        InServiceOn(card), HeldOn(card), heldAtStart, CardLaneGuard.ObservedLaneMegabytes(card), floorMegabytes));
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Cancellation and disposal are normal shutdown and are not logged. Other errors
                // are logged and the next pass samples again.
                if (ex is not (OperationCanceledException or ObjectDisposedException))
                    EngineLog.Write($"The OCR card guard could not sample the cards ({EngineLogTerm.Word(ex.GetType().Name)}); it asks again.");
            }
        }
        finally
        {
            Volatile.Write(ref _guarding, 0);
        }
    }

    /// <summary>
    /// Takes one idle lane on the card out of service. Returns Held when it was parked,
    /// ChildPresent when its process was running, and CompactedFloor when compacting alone left
    /// enough room, in which case the worker goes back to the pool and nothing is held.
    /// </summary>
    private async Task<(bool Held, bool ChildPresent, int? CompactedFloor)> HoldOneCardLaneAsync(
        string card, int floor, int laneMegabytes)
    {
        BeforeLaneHeldForTesting?.Invoke();
        var guardToken = _guardStop.Token;
        // Holds run one at a time against the semantic handoff, and the finally releases the gate
        // on every return path.
        await _semanticHandoffGate.WaitAsync(guardToken).ConfigureAwait(false);
        PaddleOcrWorker? taken = null;
        try
        {
            ThrowIfResourceHandoffPoisoned();
            // The last lane in service across the pool is never held.
            if (LentToReasoner(card) || PoolInService() <= 1) return (false, false, null);

            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(2);
            // Waits up to two minutes, in one-second permit waits, for an idle worker on this
            // card. The loop stops early if the card has no lane left in service.
            while (taken is null && DateTime.UtcNow < deadline && InServiceOn(card) > 0)
            {
                if (!await _availableWorkers
                    .WaitAsync(TimeSpan.FromSeconds(1), guardToken)
                    .ConfigureAwait(false)) continue;
                // A permit with no queued worker breaks the pool's pairing. The permit is given
                // back before throwing so the count stays right.
                if (!_idleWorkers.TryDequeue(out var worker))
                {
                    _availableWorkers.Release();
                    throw new InvalidOperationException(
                        "The PP-OCRv6 worker pool exposed a permit without its stable worker while the card guard held a lane.");
                }
                // Only a worker on the card being held; any other checked out comes back.
                if (OnCard(worker, card) && worker.CanReturnToPool && !worker.PoolQuarantined) taken = worker;
                else
                {
                    _idleWorkers.Enqueue(worker);
                    _availableWorkers.Release();
                    // The short pause keeps the loop from taking back the same worker it just
                    // returned.
                    await Task.Delay(25, guardToken).ConfigureAwait(false);
                }
            }

            if (taken is null) return (false, false, null);
            bool childPresent = !taken.ChildIsGone;
            int? compactedFloor = null;
            bool compactionFailed = false;
            try
            {
                var lane = await taken.CompactAsync(guardToken).ConfigureAwait(false);
                guardToken.ThrowIfCancellationRequested();

                // running counts in-service lanes on the card other than the taken one whose
                // process is not alive. Compaction only counts as enough if the card has room for
                // the floor plus one lane for each of those: floor 2000, two such lanes of 1200
                // need 4400 MiB free.
                int running = Math.Max(
                    0,
                    InServiceOn(card) - 1 - _workers.Count(worker =>
                        !ReferenceEquals(worker, taken) && OnCard(worker, card) && worker.IsAlive));
                if (lane is not null)
                {
                    bool settling = false;
                    var metered = GraphicsCards.FreeByCard(false, out settling);
                    if (metered is null || !metered.TryGetValue(card, out int meteredFree))
                        // No free sample stops the hold without moving anything.
                        compactionFailed = true;
                    else
                    {
                        int proposed = floor + running * laneMegabytes;
                        if (meteredFree >= proposed) compactedFloor = proposed;
                    }
                }
            }
            catch (Exception ex)
            {
                // The worker is returned or quarantined before the error moves up, so it never
                // stays checked out.
                ReturnWorkerToPoolOrQuarantine(taken, ex as FocusedOcrResourceHandoffException);
                throw;
            }

            if (compactedFloor is int freeAfterMovement)
            {
                ReturnWorkerToPoolOrQuarantine(taken);
                return (false, false, freeAfterMovement);
            }
            // The pool can drop to one lane while compaction runs, so this check is made again
            // before the lane is parked.
            if (compactionFailed || PoolInService() <= 1)
            {
                ReturnWorkerToPoolOrQuarantine(taken);
                return (false, false, null);
            }

            // The worker is counted as held and lent before it retires. If it cannot be confirmed
            // stopped, both counts are undone and the pool is marked poisoned.
            lock (_guardHeld) _guardHeld.Add(taken);
            Interlocked.Increment(ref _lentWorkers);
            if (!taken.RetireForSemanticHandoff(out _))
            {
                var poison = new FocusedOcrResourceHandoffException(
                    "An OCR worker could not be confirmed stopped when the card guard held its lane. Its lane was quarantined.",
                    taken.ProcessId);
                lock (_guardHeld) _guardHeld.Remove(taken);
                _ = Interlocked.Decrement(ref _lentWorkers);
                PublishResourceHandoffPoison(poison);
                ReturnWorkerToPoolOrQuarantine(taken, poison);
                return (false, false, null);
            }
            return (true, childPresent, null);
        }
        finally
        {
            _semanticHandoffGate.Release();
        }
    }
}
