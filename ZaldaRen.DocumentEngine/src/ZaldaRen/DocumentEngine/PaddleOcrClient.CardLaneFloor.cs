using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// LaneGuard — the check that keeps a card's lanes off its memory ceiling. While pages wait or
/// run, it asks one question: for a card the lanes stand on, does the card's free megabytes sit
/// at or above that card's floor? The floor is higher while the card's reader is growing and while
/// the card drives a display. A card under its floor has its idle lanes compacted.
/// </summary>
internal sealed partial class PaddleOcrClient
{
    /// <summary>
    /// Runs one card check: the pinned reader card, or else the single card picked from the visible
    /// devices, and compacts all idle lanes when that card is under its floor.
    /// </summary>
    private async Task EnforceCardLaneFloorAsync(bool force)
    {
        // Both checks share _guarding, so only one check runs at a time; a trip that finds it
        // taken returns at once instead of waiting.
        if (Interlocked.Exchange(ref _guarding, 1) != 0)
        {
            return;
        }
        try
        {
            DateTimeOffset now = GuardClock();
            // With no page in flight or waiting, checks are throttled to one per IdleSample; force
            // skips the throttle.
            if (!force && !HasPagesInFlight && Volatile.Read(in _pagesWaiting) == 0 && now < _nextGuardSample)
            {
                return;
            }
            // The next sample is booked before the early returns below, so a trip that bails out
            // still spends its turn.
            _nextGuardSample = now + CardLaneGuard.IdleSample;
            if (Volatile.Read(in _resourceHandoffFailure) is not null || !_warmupTask.IsCompleted
                || !_workers.Any(worker => worker.HasChild))
            {
                return;
            }
            // The pin may change at any fence, so every trip re-reads it rather than trusting an
            // earlier one. When the pin names no card, one card is asked for instead (no more
            // often than the ask interval allows); that card is cached.
            string? pinned = GraphicsPlacement.PinnedReaderCard();
            GraphicsCard card;
            bool readFlag = false;
            if (pinned is not null)
            {
                GraphicsCard? reader = GraphicsPlacement.PinnedPlacement?.On(pinned)?.Card;
                if (reader is null)
                {
                    return;
                }
                card = reader;
            }
            else
            {
                // Once the unpinned pick found no card, the result stays cached and no later trip
                // asks again.
                if (_oneCardUnnamed)
                {
                    return;
                }
                if (_oneCard is null)
                {
                    // A failed device read leaves _oneCard null; the ask interval keeps the retry
                    // from running every trip.
                    if (now < _oneCardAskAfter)
                    {
                        return;
                    }
                    _oneCardAskAfter = now + OneCardAskEvery;
                    var devices = GraphicsCards.Read(false, out readFlag);
                    if (devices is null)
                    {
                        return;
                    }
                    _oneCard = ResourceBudget.UnpinnedOcrCard(devices,
                        Environment.GetEnvironmentVariable("CUDA_VISIBLE_DEVICES"),
                        Environment.GetEnvironmentVariable("CUDA_DEVICE_ORDER"));
                    _oneCardUnnamed = _oneCard is null;
                }
                if (_oneCard is null)
                {
                    return;
                }
                card = _oneCard;
            }
            if (GraphicsCards.FreeByCard(false, out readFlag) is not { } freeByCard
                || !freeByCard.TryGetValue(card.Uuid, out int free))
            {
                return;
            }
            // Counts the children still alive across all workers, since this check treats the one
            // card as the home of every lane.
            int children = _workers.Count(worker => !worker.ChildIsGone);
            bool growing = CardLaneGuard.ReaderGrowing(
                _lastFree.TryGetValue(card.Uuid, out int lastFree) ? lastFree : null,
                free, _lastWithChild.GetValueOrDefault(card.Uuid), children);
            // Stored after the growth test, so the next trip compares against this sample, not an
            // older one.
            _lastFree[card.Uuid] = free;
            _lastWithChild[card.Uuid] = children;
            if (free < CardLaneGuard.FloorMegabytes(growing, card.DisplayActive == true))
            {
                // A null card compacts idle lanes without naming a card.
                await CompactIdleLanesOnAsync(null).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failed check is not fatal; it is logged unless the run is being cancelled or
            // torn down, and the next trip asks again.
            if (error is not (OperationCanceledException or ObjectDisposedException))
            {
                EngineLog.Write(
                    $"The OCR card check could not compact the card's idle lanes " +
                    $"({EngineLogTerm.Word(error.GetType().Name)}); it asks again.");
            }
        }
        finally
        {
            // Released in finally, so a thrown or cancelled check never leaves the guard held.
            Volatile.Write(ref _guarding, 0);
        }
    }

    /// <summary>
    /// Measures every card the workers stand on against that card's floor and compacts the
    /// card's idle lanes when it sits below it. Cards lent to the reasoner are skipped; only the
    /// card the pin measured can count its reader as growing.
    /// </summary>
    private async Task WitnessReaderGrowth(bool force)
    {
        // Shares _guarding with EnforceCardLaneFloorAsync, so the two checks never overlap.
        if (Interlocked.Exchange(ref _guarding, 1) != 0)
        {
            return;
        }
        try
        {
            DateTimeOffset now = GuardClock();
            if (!force && !HasPagesInFlight && Volatile.Read(in _pagesWaiting) == 0 && now < _nextGuardSample)
            {
                return;
            }
            _nextGuardSample = now + CardLaneGuard.IdleSample;
            if (Volatile.Read(in _resourceHandoffFailure) is not null || !_warmupTask.IsCompleted)
            {
                return;
            }
            GraphicsPlacement? placement = GraphicsPlacement.PinnedPlacement;
            bool readFlag = false;
            // With no pin there is no placement to measure against, so this check does nothing.
            if (placement is null || !_workers.Any(worker => worker.HasChild)
                || GraphicsCards.FreeByCard(false, out readFlag) is not { } freeByCard)
            {
                return;
            }
            // Workers with no card are dropped, and card names are matched without regard to case,
            // so each card is checked once.
            foreach (string card in _workers.Select(worker => worker.Card).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!freeByCard.TryGetValue(card, out int free) || LentToReasoner(card))
                {
                    continue;
                }
                // Counts only this card's live children; growth is judged per card against that
                // card's last sample.
                int children = _workers.Count(worker => OnCard(worker, card) && !worker.ChildIsGone);
                // A card other than the measured one always uses the non-growing floor. Its free
                // and child samples are still recorded.
                bool growing = string.Equals(card, placement.MeasuredUuid, StringComparison.OrdinalIgnoreCase)
                    && CardLaneGuard.ReaderGrowing(
                        _lastFree.TryGetValue(card, out int lastFree) ? lastFree : null,
                        free, _lastWithChild.GetValueOrDefault(card), children);
                _lastFree[card] = free;
                _lastWithChild[card] = children;
                // A card the placement does not cover counts as driving no display.
                if (free < CardLaneGuard.FloorMegabytes(growing, placement.On(card)?.Card.DisplayActive == true))
                {
                    await CompactIdleLanesOnAsync(card).ConfigureAwait(false);
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (error is not (OperationCanceledException or ObjectDisposedException))
            {
                EngineLog.Write(
                    $"The OCR card check could not compact the card's idle lanes " +
                    $"({EngineLogTerm.Word(error.GetType().Name)}); it asks again.");
            }
        }
        finally
        {
            Volatile.Write(ref _guarding, 0);
        }
    }
}
