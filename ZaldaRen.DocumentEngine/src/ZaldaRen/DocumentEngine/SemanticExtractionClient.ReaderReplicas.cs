/*
 * Runs a reader's replicas on other graphics cards: it starts or gives back replicas as free card
 * memory allows, starts them under sustained demand or for a large known run, and sends each ask
 * to a reader. TakeReaderAsync calls RouteAsk, which first runs StartReplicaOnDemand, then reuses
 * a reader bound to the same first image or picks one with ChooseReader. Room reviews come through
 * ScheduleReclaimReview, which picks an idle or normal review and passes free memory per card to
 * ReviewReclaimable. Flags such as _heldForRoom, _widening and _replicaWarming are shared between
 * these paths and read or swapped with Volatile and Interlocked calls.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    internal IPageRaster PageRaster
    {
        // Falls back to the host default raster when none was set at init.
        get => _pageRaster ?? EngineHostDefaults.PageRaster;
        init => _pageRaster = value;
    }

    internal IReadOnlyList<SemanticExtractionClient> ReaderReplicas => _replicas;

    internal string ReplicaCard => _replicaCard;

    /// <summary>
    /// A reader serves only when its runtime is loaded, the OCR phase does not hold the cards, it
    /// is neither lent nor held for room, no widening is running, and any pass-over window has
    /// ended.
    /// </summary>
    internal bool ServesNow =>
        _runtimeReady && !FiniteOcrExclusive && !LentToReasoner && !HeldForRoom
            && Volatile.Read(ref _widening) == 0 && DateTime.UtcNow.Ticks >= Volatile.Read(ref _passOverUntilTicks);

    internal bool Reclaimable => _reclaimable;

    internal bool GivesBack => _givesBack;

    /// <summary>
    /// Only replicas marked reclaimable or give-back take part in room reviews; the others count as
    /// serving unless their card is borrowed.
    /// </summary>
    private bool ReviewedForRoom => _reclaimable || _givesBack;

    internal bool HeldForRoom => Volatile.Read(ref _heldForRoom) != 0;

    internal bool StoppedForRoom
    {
        get
        {
            // Read under the same lock that ReviewReclaimable uses to dispose and clear _roomStop
            // on a start.
            lock (_roomStopSync)
            {
                return _roomStop is not null;
            }
        }
    }

    /// <summary>
    /// Reviews this client's own replicas; a card counts as borrowed when its pinned placement
    /// reports the replica borrowed.
    /// </summary>
    internal void ReviewReclaimableReaders(
        IReadOnlyDictionary<string, int> freeNow,
        DateTimeOffset now,
        int readersTheProcessorFeeds,
        Func<string, bool> displayActive,
        Func<int, int> slotsFor) => ReviewReclaimable(_replicas, freeNow, now,
            readersTheProcessorFeeds, displayActive, slotsFor,
            card => GraphicsPlacement.PinnedPlacement?.On(card)?.ReplicaBorrowed is true);

    internal IDisposable AskInHandForTesting()
    {
        // Counts one ask in flight until the returned lease is disposed.
        Interlocked.Increment(ref _asksInFlight);
        return new FiniteOcrLease(() => Interlocked.Decrement(ref _asksInFlight));
    }

    internal static SemanticExtractionClient HeldReaderForTesting(string card) =>
        new(null, null, card, 1) { _reclaimable = true, _heldForRoom = 1 };

    internal static void ReviewReclaimable(
        IReadOnlyList<SemanticExtractionClient> replicas,
        IReadOnlyDictionary<string, int>? freeNow,
        DateTimeOffset now,
        int readersTheProcessorFeeds,
        Func<string, bool> displayActive,
        Func<int, int> slotsFor,
        Func<string, bool> borrowed)
    {
        if (freeNow is null) return;
        // Lanes start at 1 for the primary; a reviewed replica adds one when not held, any other
        // replica adds one when its card is not borrowed.
        var servingLanes = 1 + replicas.Count(replica => replica.ReviewedForRoom
            ? !replica.HeldForRoom
            : !borrowed(replica._replicaCard));
        foreach (var replica in replicas.Where(replica => replica.ReviewedForRoom))
        {
            var card = replica._replicaCard;
            // A card with no free-memory reading is skipped, so its room and short timestamps stay
            // as they were.
            if (!freeNow.TryGetValue(card, out var free)) continue;
            var active = displayActive(card);
            // Give-back replicas use the fixed small-card claim and floor; the others take both
            // from whether a display is active on the card.
            var claim = replica._givesBack
                ? ReaderCardReclaim.SmallCardClaimMegabytes
                : ReaderCardReclaim.ClaimMegabytes(active);
            var floor = replica._givesBack
                ? ReaderCardReclaim.SmallCardFloorMegabytes
                : ReaderCardReclaim.FloorMegabytes(active);
            replica._roomSince = ReaderCardReclaim.RoomSince(replica._roomSince, free, claim, now);
            replica._shortSince = ReaderCardReclaim.ShortSince(replica._shortSince, free, floor, now);
            // The last argument says whether fewer lanes serve than the processor can feed, and is
            // passed on to Decide.
            var step = ReaderCardReclaim.Decide(
                !replica.HeldForRoom, free, claim, floor, replica._roomSince, replica._shortSince, now,
                servingLanes < readersTheProcessorFeeds);
            switch (step)
            {
                case ReaderCardReclaim.Step.Start:
                    replica._plannedInferenceConcurrency = ReaderCardReclaim.SlotsFor(free, floor, slotsFor);
                    lock (replica._roomStopSync)
                    {
                        replica._roomStop?.Dispose();
                        replica._roomStop = null;
                        Volatile.Write(ref replica._heldForRoom, 0);
                    }
                    // Lanes are updated inside the loop, so later replicas in the same review see
                    // the effect of earlier starts and give-backs.
                    servingLanes++;
                    EngineLog.Write($"A document reader starts on {EngineLogTerm.Word(card)}: the card has held {claim} MiB free for {(long)ReaderCardReclaim.SustainedRoom.TotalSeconds} s ({free} MiB now), {replica._plannedInferenceConcurrency} slot(s); it may start once the asks outgrow the serving readers.");
                    break;
                case ReaderCardReclaim.Step.GiveBack:
                    Volatile.Write(ref replica._heldForRoom, 1);
                    replica._roomSince = null;
                    servingLanes--;
                    EngineLog.Write($"The document reader on {EngineLogTerm.Word(card)} is given back: {free} MiB free under its {floor} MiB floor. It takes no new ask; its asks in hand finish, then it stops.");
                    // The stop runs in the background so the review does not wait while asks in
                    // hand finish.
                    _ = Task.Run(() => replica.StopReaderAfterGiveBackAsync());
                    break;
            }
            ReaderCardReclaim.Publish(card, replica.HeldForRoom, replica.HeldForRoom && replica._runtimeReady,
                free, replica._roomSince, now);
        }
    }

    /// <summary>
    /// Returns null when an ask was routed within ReclaimReviewWhileAskedWithin, meaning the normal
    /// review runs. Returns an empty list when the last idle review is newer than IdleSample.
    /// Otherwise it returns loaded, unheld give-back replicas. For example, if the last routing was
    /// long ago but an idle review ran just now, nothing is reviewed.
    /// </summary>
    internal static IReadOnlyList<SemanticExtractionClient>? IdleRoomReview(
        IReadOnlyList<SemanticExtractionClient> replicas, long nowTicks,
        long lastRoutedTicks, long lastIdleReviewTicks) =>
        nowTicks - lastRoutedTicks <= ReclaimReviewWhileAskedWithin.Ticks
            ? null
            : nowTicks - lastIdleReviewTicks < CardLaneGuard.IdleSample.Ticks
                ? Array.Empty<SemanticExtractionClient>()
                : new List<SemanticExtractionClient>(replicas.Where(replica =>
                    replica._givesBack && !replica.HeldForRoom && replica._runtimeReady));

    internal static SemanticExtractionClient SmallCardReplicaForTesting(string card, bool loaded) =>
        new(null, null, card, 1) { _givesBack = true, _runtimeReady = loaded };

    private void ScheduleReclaimReview()
    {
        // The exchange lets only one review run at a time; a call that finds one running returns
        // at once.
        if (_disposing || Interlocked.Exchange(ref _roomReviewing, 1) != 0) return;
        try
        {
            var nowTicks = DateTime.UtcNow.Ticks;
            var idleReview = IdleRoomReview(_replicas, nowTicks, Volatile.Read(ref _lastRoutedTicks),
                Volatile.Read(ref _idleRoomReviewTicks));
            if (idleReview is not null)
            {
                // While idle, held replicas lose their room timestamp, so their sustained room is
                // counted again from the next reading.
                foreach (var replica in _replicas.Where(replica => replica.ReviewedForRoom && replica.HeldForRoom))
                    replica._roomSince = null;
                if (idleReview.Count == 0) return;
                Volatile.Write(ref _idleRoomReviewTicks, nowTicks);
                // The idle review passes only loaded give-back replicas and treats no card as
                // borrowed, so it can only give back or keep them.
                ReviewReclaimable(idleReview,
                    GraphicsCards.FreeByCard(false, out _), DateTimeOffset.UtcNow,
                    GraphicsPlacement.ReadersTheProcessorFeeds(Environment.ProcessorCount),
                    card => GraphicsPlacement.PinnedPlacement?.On(card)?.ReplicaBorrowed is true,
                    free => ResourceBudget.Detect().ReplicaSlotsFor(free),
                    _ => false);
                return;
            }
            ReviewReclaimableReaders(GraphicsCards.FreeByCard(false, out _), DateTimeOffset.UtcNow,
                GraphicsPlacement.ReadersTheProcessorFeeds(Environment.ProcessorCount),
                card => GraphicsPlacement.PinnedPlacement?.On(card)?.ReplicaBorrowed is true,
                free => ResourceBudget.Detect().ReplicaSlotsFor(free));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except running out of memory is logged by its kind; the review is tried
            // again on the next call.
            var log = new EngineLogLine(64, 1);
            log.AppendLiteral("The held document readers' cards were not reviewed this time (");
            log.AppendFormatted(EngineLogTerm.Kind(exception));
            log.AppendLiteral(").");
            EngineLog.Write(log);
        }
        finally { Volatile.Write(ref _roomReviewing, 0); }
    }

    internal bool LentToReasoner => Volatile.Read(ref _lentToReasoner) != 0;

    internal static TimeSpan ReplicaLendWait { get; set; } = TimeSpan.FromSeconds(15);

    internal static int ChooseReader(IReadOnlyList<(int Free, int Slots, bool On)> readers)
        => ChooseReader(new List<(int Free, int Slots, bool On, double Service)>(readers.Select(reader => (reader.Free, reader.Slots, reader.On, 0d))));

    /// <summary>
    /// Prefers the busiest reader that still has an open slot. For example, with 4 slots each, a
    /// reader with 1 free has room 0.75 and beats one with 3 free at 0.25. On equal room, the lower
    /// service time wins.
    /// </summary>
    internal static int ChooseReader(IReadOnlyList<(int Free, int Slots, bool On, double Service)> readers)
    {
        // A fresh reader with no service sample inherits the mean of the sampled readers.
        var sampled = readers.Where(reader => reader.On && reader.Service > 0).Select(reader => reader.Service).ToArray();
        // With no sampled reader, every reader counts as taking 1 second.
        var standIn = sampled.Length > 0 ? sampled.Average() : 1;
        double SecondsOf(int index) => readers[index].Service > 0 ? readers[index].Service : standIn;

        var best = -1;
        var bestRoom = 0.0;
        for (var index = 0; index < readers.Count; index++)
        {
            var (free, slots, on, _) = readers[index];
            var width = Math.Max(1, slots);
            // Free counts open slots; a reader is skipped when off or full (no open slot), since
            // the loop prefers the busiest reader that still has room.
            if (!on || free <= 0) continue;
            var room = (double)(width - free) / width;
            if (best < 0 || room > bestRoom || (room == bestRoom && SecondsOf(index) < SecondsOf(best)))
            {
                best = index;
                bestRoom = room;
            }
        }
        // Reaches the drain loop only when no reader that is on has a free slot.
        if (best >= 0) return best;
        // Every reader is full: the least deep line answers when its slot opens.
        var bestDrain = double.MaxValue;
        for (var index = 0; index < readers.Count; index++)
        {
            if (!readers[index].On) continue;
            // For example, 4 slots, 0 free and 2 s gives 0.5, while 2 slots, 0 free and 1.5 s
            // gives 0.75, so the first reader is chosen.
            var drain = (readers[index].Free + 1) / (double)Math.Max(1, readers[index].Slots) * SecondsOf(index);
            if (drain < bestDrain) { best = index; bestDrain = drain; }
        }
        // When no reader is on, index 0 is returned.
        return best >= 0 ? best : 0;
    }

    internal static SemanticExtractionClient.ReaderLoad? LoadOf(string card)
        => Readers.TryGetValue(card, out var client) ? client.Load(DateTime.UtcNow.Ticks) : null;

    internal SemanticExtractionClient.ReaderLoad Load(long nowTicks)
    {
        // Trims first so the recent count covers only RecentAsksWindow; an unloaded runtime
        // reports a width of 0.
        TrimRecentAsks(nowTicks);
        return new ReaderLoad(_runtimeReady ? MaxConcurrencyHere : 0, Volatile.Read(ref _asksInFlight),
            _recentAsks.Count, Math.Round(ServiceSeconds, 1));
    }

    internal double ServiceSeconds => Volatile.Read(ref _serviceSeconds);

    private void NoteAskAnswered()
    {
        var now = DateTime.UtcNow.Ticks;
        _recentAsks.Enqueue(now);
        TrimRecentAsks(now);
    }

    /// <summary>
    /// Timestamps are queued as asks are answered, so trimming pops from the oldest end until one
    /// falls inside the window.
    /// </summary>
    private void TrimRecentAsks(long nowTicks)
    {
        while (_recentAsks.TryPeek(out var at) && nowTicks - at > RecentAsksWindow.Ticks)
            _recentAsks.TryDequeue(out _);
    }

    private void ObserveServiceSeconds(double seconds)
    {
        // The answer count before this one is passed on, starting at 0 after a load.
        var answered = Interlocked.Increment(ref _answeredSinceLoad) - 1;
        var before = Volatile.Read(ref _serviceSeconds);
        Volatile.Write(ref _serviceSeconds,
            NextServiceSeconds(before, seconds, answered, MaxConcurrencyHere));
    }

    /// <summary>
    /// Skips non-finite or non-positive times, and skips the first slots answers after a load. The
    /// first counted sample seeds the value; later ones blend 0.8 old with 0.2 new. For example,
    /// with 4 slots, answers 0 to 3 are ignored, and then before 2 with 4 s gives 2.4.
    /// </summary>
    internal static double NextServiceSeconds(double before, double seconds,
        int answeredSinceLoad, int slots)
    {
        if (!double.IsFinite(seconds) || seconds <= 0) return before;
        if (answeredSinceLoad < Math.Max(1, slots)) return before; // the cold baseline is no statement of speed
        return before <= 0 ? seconds : 0.8 * before + 0.2 * seconds;
    }

    /// <summary>
    /// Demand starts when the asks in hand exceed the serving slots, and the earliest start is
    /// kept. Any drop to or below the slot count resets it to 0. For example, 6 asks against 4
    /// slots with since 0 returns nowTicks.
    /// </summary>
    internal static long ReplicaDemandSince(long since, int asksInHand, int servingSlots, long nowTicks) =>
        asksInHand <= Math.Max(0, servingSlots) ? 0 : since == 0 ? nowTicks : since;

    internal static bool ReplicaStartDue(long since, long nowTicks) =>
        since != 0 && nowTicks - since >= ReplicaDemandSustained.Ticks;

    /// <summary>
    /// A loaded reader counts its width; one still warming counts its planned slots. Both count at
    /// least 1, and a reader that neither serves nor warms counts 0.
    /// </summary>
    internal static int ReplicaDemandSlots(bool serves, bool warming, bool runtimeReady, int width, int planned) =>
        serves || warming ? (runtimeReady ? Math.Max(1, width) : Math.Max(1, planned)) : 0;

    private bool ReplicaMayBeStartedNow(SemanticExtractionClient replica) =>
        !replica._runtimeReady && replica.IsAvailable && !replica.LentToReasoner && !replica.HeldForRoom
            && Volatile.Read(ref replica._widening) == 0
            && DateTime.UtcNow.Ticks >= Volatile.Read(ref replica._passOverUntilTicks)
            && Volatile.Read(ref replica._replicaWarming) == 0;

    private void StartReplicaOnDemand()
    {
        var nowTicks = DateTime.UtcNow.Ticks;
        // Counts at least 1 waiting ask, so the ask being routed is included.
        var asks = Math.Max(1, Volatile.Read(ref _asksWaiting));
        var servingSlots = 0;
        foreach (var reader in new[] { this }.Concat(_replicas))
        {
            // The primary counts as serving unless the OCR phase holds the cards; each replica is
            // checked with ServesNow.
            var serves = reader == this ? !FiniteOcrExclusive : reader.ServesNow;
            var warming = reader != this && Volatile.Read(ref reader._replicaWarming) != 0;
            if (serves) asks += Volatile.Read(ref reader._asksInFlight);
            servingSlots += ReplicaDemandSlots(serves, warming, reader._runtimeReady,
                reader.MaxConcurrencyHere, reader._plannedInferenceConcurrency);
        }

        var previous = Volatile.Read(ref _replicaDemandSinceTicks);
        var since = ReplicaDemandSince(previous, asks, servingSlots, nowTicks);
        if (!ReplicaStartDue(since, nowTicks))
        {
            // When the start is not due, the new demand start is stored only if no other caller
            // has changed it, so concurrent routes do not overwrite each other.
            Interlocked.CompareExchange(ref _replicaDemandSinceTicks, since, previous);
            return;
        }
        var replica = _replicas.FirstOrDefault(ReplicaMayBeStartedNow);
        if (replica is null)
        {
            Interlocked.CompareExchange(ref _replicaDemandSinceTicks, since, previous);
            return;
        }
        // Only the caller whose compare-exchange succeeds goes on to start the replica; the
        // warming exchange then keeps a second start from happening.
        if (Interlocked.CompareExchange(ref _replicaDemandSinceTicks, nowTicks, previous) != previous)
            return;
        if (Interlocked.Exchange(ref replica._replicaWarming, 1) != 0) return;

        EngineLog.Write($"A document reader replica starts on {EngineLogTerm.Word(replica._replicaCard)}: {asks} ask(s) in hand against {servingSlots} serving slot(s) for {(long)ReplicaDemandSustained.TotalSeconds} s or more.");
        _ = Task.Run(async () =>
        {
            // The widening flag keeps this warm-up from overlapping another widening of the same
            // replica.
            if (Interlocked.CompareExchange(ref replica._widening, 1, 0) != 0)
            {
                Interlocked.Exchange(ref replica._replicaWarming, 0);
                return;
            }
            try
            {
                await GraphicsPlacement.AdmitOneAsync(replica._replicaCard);
                await replica.EnsureRuntimeAsync(CancellationToken.None);
                replica.NoteLastUse();
                EngineLog.Write($"A document reader replica is serving on {EngineLogTerm.Word(replica._replicaCard)}: {replica._sharedContextTokens} context tokens, {replica.MaxConcurrencyHere} slots in {replica._plannedInferenceConcurrency} groups.");
            }
            catch (Exception exception)
            {
                EngineLog.Write($"The document reader replica on {EngineLogTerm.Word(replica._replicaCard)} could not start ({EngineLogTerm.Kind(exception)}).");
            }
            finally
            {
                // Resetting the demand start makes a further replica wait for a new sustained
                // period; SlotFreed wakes waiting asks so they can route to the new reader.
                Interlocked.Exchange(ref _replicaDemandSinceTicks, 0);
                Interlocked.Exchange(ref replica._widening, 0);
                Interlocked.Exchange(ref replica._replicaWarming, 0);
                _slotWait.SlotFreed();
            }
        });
    }

    /// <summary>
    /// Caps how long StartReplicasForKnownRunAsync waits for replicas it has started.
    /// </summary>
    internal static TimeSpan KnownRunReplicaWait { get; set; } = TimeSpan.FromSeconds(90);

    internal async Task<int> StartReplicasForKnownRunAsync(int documents, CancellationToken cancellationToken)
    {
        if (_replicas.Length == 0) return 0;
        if (FiniteOcrExclusive)
        {
            EngineLog.Write($"Document reader replicas: none started for a known run of {documents} document(s); the OCR phase holds the cards.");
            return 0;
        }

        var slots = _plannedInferenceConcurrency > 0
            ? _plannedInferenceConcurrency
            : ResourceBudget.CardReaderMaxSlots;
        // A run of up to twice the primary's slots gets no replicas; for example, with 4 slots, 8
        // documents start none and 9 start replicas.
        if (documents <= slots * 2) return 0;

        var started = new List<(SemanticExtractionClient Replica, Task Start)>();
        foreach (var replica in _replicas.Where(ReplicaMayBeStartedNow))
        {
            if (Interlocked.Exchange(ref replica._replicaWarming, 1) != 0) continue;
            started.Add((replica, Task.Run(async () =>
            {
                await GraphicsPlacement.AdmitOneAsync(replica._replicaCard);
                // A start that fails is logged by the warm-up; the run reads on the readers that serve.
                await replica.WarmUpAsync(null, CancellationToken.None);
                replica.NoteLastUse();
            })));
        }
        if (started.Count == 0)
        {
            EngineLog.Write($"Document reader replicas: none of {_replicas.Length} may start now for a known run of {documents} document(s) (serving, lent, held for room, passed over or already starting).");
            return 0;
        }

        var clock = Stopwatch.StartNew();
        EngineLog.Write($"Document reader replicas: {started.Count} start together for a known run of {documents} document(s) (more than {KnownRunDocumentsPerPrimarySlot} per slot of the primary's {slots}).");
        // Waits for every start or the timeout, whichever is first. A cancelled delay also
        // completes the wait without throwing.
        await Task.WhenAny(Task.WhenAll(started.Select(item => item.Start)),
            Task.Delay(KnownRunReplicaWait, cancellationToken));
        var serving = started.Count(item => item.Replica._runtimeReady);
        EngineLog.Write($"Document reader replicas for the known run: {serving} of {started.Count} serving after {clock.ElapsedMilliseconds} ms.");
        // Returns how many replicas were started, not how many are serving.
        return started.Count;
    }

    private async Task<SemanticExtractionClient> TakeReaderAsync(HeavySemanticRequest request, CancellationToken cancellationToken)
    {
        // Waiting asks are counted here so StartReplicaOnDemand sees demand that has not yet
        // reached a reader.
        Interlocked.Increment(ref _asksWaiting);
        try
        {
            var need = ReaderSharedContext.Need(request, PageImageTokenCeiling);
            // Returning null from the callback makes the slot wait hold the ask until a slot is
            // freed; a reader is reserved before it is returned.
            return await _slotWait.TakeAsync(() =>
            {
                var replica = RouteAsk(request, need, out var bindNow);
                if (!bindNow && replica.FullFor(need)) return null;
                replica.Reserve(need);
                return replica;
            }, cancellationToken);
        }
        finally { Interlocked.Decrement(ref _asksWaiting); }
    }

    private bool FullFor(int need)
    {
        var inFlight = Volatile.Read(ref _asksInFlight);
        // Full when the asks in flight reach the width, or when the shared context cannot admit
        // this ask's tokens.
        return inFlight >= MaxConcurrencyHere
            || !ReaderSharedContext.Admits(Volatile.Read(ref _sharedContextTokens),
                Interlocked.Read(ref _contextInFlight), inFlight, need);
    }

    private void Reserve(int need)
    {
        Interlocked.Increment(ref _asksInFlight);
        // The ask and its context tokens are counted at once, so the next FullFor check sees this
        // reservation.
        Interlocked.Add(ref _contextInFlight, need);
    }

    private SemanticExtractionClient RouteAsk(HeavySemanticRequest request, int need, out bool bindNow)
    {
        StartReplicaOnDemand();
        bindNow = true;
        // The key is set only when the prompt cache is on and the ask has an image; it hashes the
        // first image.
        var key = request.Images.Count > 0 && LocalPromptCacheOn ? ImageKey(request.Images[0].Base64Data) : null;
        // Reuses the reader bound to the same image within two minutes while it still serves (the
        // primary always qualifies). bindNow stays true, so the caller reserves it even when full.
        if (key is not null && _imageReaders.TryGetValue(key, out var bound)
            && DateTime.UtcNow.Ticks - bound.Since < TimeSpan.FromMinutes(2).Ticks
            && (ReferenceEquals(bound.Client, this) || bound.Client.ServesNow))
            return bound.Client;
        SemanticExtractionClient[] all = [this, .. _replicas];
        // bindNow is true only when every reader serves; then the caller reserves on the pick even
        // if it is full instead of waiting.
        bindNow = !all.Any(replica => !replica.ServesNow);
        // Readers that do not serve are passed as off with -1 free, so ChooseReader skips them.
        var pick = all[ChooseReader(all.Select(replica => (
            replica.ServesNow ? replica.MaxConcurrencyHere - replica._asksInFlight : -1,
            replica.MaxConcurrencyHere, replica.ServesNow)).ToList())];
        // A full pick while some reader is not serving is returned unbound, so the caller waits
        // for a slot and routes again.
        if (!bindNow && pick.FullFor(need)) return pick;
        if (key is not null)
        {
            // The whole map is cleared once it exceeds 512 entries, which bounds its size.
            if (_imageReaders.Count > 512) _imageReaders.Clear();
            _imageReaders[key] = (pick, DateTime.UtcNow.Ticks);
        }
        return pick;
    }

    private static string ImageKey(string base64)
        => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(base64)));

    /// <summary>
    /// For five minutes the reader neither serves nor may be started as a replica.
    /// </summary>
    private void PassOver() => Volatile.Write(ref _passOverUntilTicks, DateTime.UtcNow.AddMinutes(5).Ticks);
}
