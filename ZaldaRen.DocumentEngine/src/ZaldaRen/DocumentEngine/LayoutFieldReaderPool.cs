/*
 * Answers layout field questions for a document by splitting large requests into page parts,
 * reading the parts in parallel and merging their best answers. Each part first tries a
 * graphics-card lane. The lanes are planned lazily, and an empty plan is retried later. A lane is
 * used only when the resource budget grants it VRAM. A part goes to a bounded set of reusable
 * processor clients when it is too large, when every lane is resting after faults, or when VRAM
 * stays short. Processor reads pass an optional admission gate, then a slot semaphore of Width,
 * before borrowing an idle client. Dispose stops that reuse and disposes the processor and
 * card-lane clients the pool created.
 */
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>Bounded pool of layout field reader clients on the processor, with
/// optional graphics-card lanes that are tried first.</summary>
internal sealed class LayoutFieldReaderPool : IDisposable
{
    /// <summary>
    /// Upper clamp for IdleWidth.
    /// </summary>
    internal const int MaximumWidth = 12;

    internal const int WorkerTopSpans = 3;

    /// <summary>
    /// Builds a new processor client when no idle one is left; it is called only while a slot is
    /// held, so at most Width clients are in use at once.
    /// </summary>
    readonly Func<LayoutFieldReaderClient> _create;
    /// <summary>
    /// Idle processor clients, reused last-in first-out, so the most recently used client is taken
    /// next.
    /// </summary>
    readonly Stack<LayoutFieldReaderClient> _idle = new();
    /// <summary>
    /// Every processor client ever created, kept so that Dispose can dispose them.
    /// </summary>
    readonly List<LayoutFieldReaderClient> _all = new();
    /// <summary>
    /// Guards _idle, _all and _disposed.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Holds Width permits; each processor read holds one from before it borrows a client until
    /// after it returns that client.
    /// </summary>
    readonly SemaphoreSlim _slots;
    /// <summary>
    /// Set only when tuning applies; it is entered before _slots so the shared parallelism
    /// controller can lower the live concurrency below Width.
    /// </summary>
    readonly StageGate? _admission;
    bool _disposed;

    /// <summary>
    /// Without tuning this is the width passed in. With tuning it is the profile's MaxWorkers,
    /// raised to idleWidth only when the profile is not measured and the controller is enabled. In
    /// every case it is at least 1.
    /// </summary>
    internal int Width { get; }

    /// <summary>How long a card-first read waits for free VRAM before it goes
    /// to the processor.</summary>
    internal static TimeSpan CardRoomWait { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How often a waiting card-first read looks for a card lane.</summary>
    internal static readonly TimeSpan CardLanePoll = TimeSpan.FromMilliseconds(50);

    /// <summary>How long a card lane stands down after it was refused VRAM.</summary>
    internal static TimeSpan RoomRest { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Since when card lanes have been refused VRAM; zero while they are not.
    /// Interlocked.</summary>
    long _cardsShortSince;
    /// <summary>
    /// Caps the pages in a card read; ReadAsync also uses it as the page size of the parts it
    /// splits for card lanes.
    /// </summary>
    internal const int CardReadMaxPages = 64;
    internal const int CardReadMaxFields = 128;
    /// <summary>
    /// Fallback causes recorded when a read is too large for a card or when every lane is resting
    /// after faults.
    /// </summary>
    internal const string CardTooLarge = "card-too-large";
    internal const string CardResting = "card-resting";

    /// <summary>
    /// Builds a card lane's client from the lane and the reading pack site; when it is null, no
    /// card lanes are ever planned.
    /// </summary>
    readonly Func<TableCardLane, string, LayoutFieldReaderClient>? _createCard;
    /// <summary>
    /// Null until a non-empty plan is stored; after that it never changes.
    /// </summary>
    SelmetecCardLaneState[]? _cardLanes;
    /// <summary>An empty card-lane plan is retried after this tick count.
    /// Interlocked; zero until the plan has retry time.</summary>
    long _cardPlanAgainAt;
    /// <summary>
    /// Shared by both "none" log messages, so at most one of them is ever written.
    /// </summary>
    int _cardPlanNoneLogged;
    /// <summary>One at a time: a handful of reads racing into an unplanned pool must not each build it.</summary>
    readonly object _cardPlanGate = new();
    /// <summary>
    /// Starts far in the past, but only at half of long.MinValue, so that TickCount64 minus it
    /// cannot overflow and the first room log is written at once.
    /// </summary>
    long _roomStopLoggedAt = long.MinValue / 2;

    internal LayoutFieldReaderPool(Func<LayoutFieldReaderClient> create, int width,
        bool tuned = true, int idleWidth = 1,
        Func<TableCardLane, string, LayoutFieldReaderClient>? createCard = null)
    {
        _create = create;
        _createCard = createCard;
        // A valid lab width in the environment, or tuned set to false, skips the stored profile,
        // and the width argument is then used unchanged.
        var tuning = tuned && !LabWidth(out _)
            ? ParallelismProfileStore.For("layout-fields") : null;
        Width = Math.Max(1, tuning is null
            ? width
            : tuning.Source == "measured" || !ParallelismController.Enabled
                ? tuning.MaxWorkers
                : Math.Max(tuning.MaxWorkers, idleWidth));
        // Starts with all Width permits free.
        _slots = new SemaphoreSlim(Width, Width);
        if (tuning is not null)
            _admission = ParallelismController.Instance.Register("layout-fields",
                tuning.MinWorkers, Math.Min(tuning.Start.Workers, Width), Width, null, Width, false);
    }

    internal static int PlannedWidth(int readLanes, int workerThreads)
    {
        // A valid lab override wins. Otherwise the result is half the worker threads, capped by
        // the read lanes and clamped to 1..8. For example, 6 lanes and 10 threads give min(6, 5) =
        // 5, and a single thread gives 0, which is clamped to 1.
        if (LabWidth(out var width)) return width;
        return Math.Clamp(Math.Min(readLanes, workerThreads / 2), 1, 8);
    }

    /// <summary>
    /// Each reader may use half the CPU budget and half the free memory divided by the per-worker
    /// memory cost, and the smaller share wins, clamped to 1..MaximumWidth. For example, a budget
    /// of 16 gives 8 unless memory allows fewer. The cast saturates at int.MaxValue so a very large
    /// amount of memory cannot overflow.
    /// </summary>
    internal static int IdleWidth(int cpuBudget, long freeMemoryBytes) =>
        Math.Clamp(Math.Min(cpuBudget / 2,
            (int)Math.Min(int.MaxValue,
                freeMemoryBytes / 2 / ParallelismProfile.WorkerMemoryBytes("layout-fields"))),
            1, MaximumWidth);

    static bool LabWidth(out int width)
    {
        // A missing or unparsable variable returns false. A parsed value outside 1..32 also
        // returns false, and callers then ignore width.
        if (!int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_LAB_LAYOUT_READERS"), out width))
            return false;
        return width is >= 1 and <= 32;
    }

    internal async Task<LayoutQaResult> ReadAsync(LayoutQaRequest request,
        CancellationToken cancellationToken)
    {
        var cardLanes = CardLanes().Length;
        // With card lanes, a request is split into at least one part per lane, and into more when
        // it has over CardReadMaxPages word pages. Without lanes, it is split into up to Width
        // parts.
        var parts = cardLanes > 0
            ? SplitByPages(request, cardLanes, CardReadMaxPages)
            : SplitByPages(request, Width);
        if (parts.Count == 1)
            return await ReadWholeAsync(request, cancellationToken);
        // Linked so that the first failing part cancels its sibling parts while the caller's token
        // still cancels them all.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var reads = parts.Select(async part =>
        {
            try
            {
                return await ReadWholeAsync(part, stop.Token);
            }
            catch
            {
                stop.Cancel();
                throw;
            }
        }).ToArray();
        try
        {
            return Merge(await Task.WhenAll(reads));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw reads.Select(read => read.Exception?.InnerException)
                    .FirstOrDefault(error => error != null && error is not OperationCanceledException)
                ?? new InvalidOperationException("The layout field reader could not read this document.");
        }
    }

    /// <summary>Splits a request's pages that hold words into parts of about
    /// equal word count, at most maxPages pages each.</summary>
    internal static IReadOnlyList<LayoutQaRequest> SplitByPages(LayoutQaRequest request,
        int workers, int maxPages = int.MaxValue)
    {
        // Pages without words are dropped. When a split happens, such pages are missing from every
        // part.
        var pages = request.Pages.Where(page => page.Words.Count > 0).ToArray();
        // Part count is the larger of workers and ceil(pages / maxPages), capped by the page
        // count. For example, 130 pages with maxPages 64 and 2 workers give max(2, 3) = 3 parts.
        // With no word pages the count is 0, and the request comes back unsplit.
        var count = Math.Min(Math.Max(workers, pages.Length == 0 ? 0 : (pages.Length - 1) / maxPages + 1),
            pages.Length);
        if (count <= 1 && pages.Length <= maxPages)
            return [request];
        long total = pages.Sum(page => (long)page.Words.Count);
        var parts = new List<LayoutQaRequest>(count);
        var current = new List<LayoutQaPage>();
        long words = 0;
        foreach (var page in pages)
        {
            current.Add(page);
            words += page.Words.Count;
            // A part is cut when it reaches maxPages. It is also cut when its running word total
            // reaches the next equal share, as long as enough pages remain to give every later
            // part one page. For example, four pages of 10 words and count 2 give total 40; after
            // page 2 the total is 20 >= 40 * 1 / 2, and 2 pages remain, so the parts are pages 1-2
            // and 3-4. Page-cap cuts can produce more than count parts.
            if (current.Count >= maxPages
                || parts.Count < count - 1
                   && words >= total * (parts.Count + 1) / count
                   && pages.Length - Array.IndexOf(pages, page) - 1 >= count - parts.Count - 1)
            {
                parts.Add(request with { Pages = [.. current] });
                current = new List<LayoutQaPage>();
            }
        }
        // The remaining pages form the last part, which takes whatever the equal-share cuts left
        // over.
        if (current.Count > 0)
            parts.Add(request with { Pages = [.. current] });
        return parts;
    }

    internal async Task<int> WarmCardLanesAsync(CancellationToken cancellationToken)
    {
        var lanes = CardLanes();
        if (lanes.Length == 0) return 0;
        // A tiny two-word page with one question, so that each lane's worker gets loaded without a
        // real document.
        var page = new LayoutQaPage(1,
        [
            new LayoutQaWord("Invoice", [100, 100, 180, 120]),
            new LayoutQaWord("1001", [200, 100, 260, 120]),
        ]);
        var warm = new LayoutQaRequest([page],
            [new LayoutQaField("warm", "What is the invoice number?")], null);
        // Starts one read per lane, all at once, so concurrent reads claim different lanes. A read
        // that falls back to the processor still counts as 1, so the sum counts the warm reads
        // that finished, not the lanes. Out-of-memory errors are not caught; they propagate.
        var warmed = await Task.WhenAll(Enumerable.Range(0, lanes.Length).Select(async _ =>
        {
            try
            {
                await ReadWholeAsync(warm, cancellationToken);
                return 1;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                return 0;
            }
        }));
        return warmed.Sum();
    }

    /// <summary>
    /// Needs at least one part; the first part supplies every field apart from timings and answers.
    /// Load time takes the maximum because the parts load in parallel, while extraction time is
    /// summed. Only fields present in the first part are kept. Each field keeps the three spans
    /// with the highest probability across all parts, and ties are broken by page, first word and
    /// last word, so the order is deterministic.
    /// </summary>
    internal static LayoutQaResult Merge(IReadOnlyList<LayoutQaResult> parts) =>
        parts[0] with
        {
            LoadMilliseconds = parts.Max(part => part.LoadMilliseconds),
            ExtractionMilliseconds = parts.Sum(part => part.ExtractionMilliseconds),
            Answers = parts[0].Answers.Keys.ToDictionary(
                field => field,
                field => parts
                    .SelectMany(part => part.Answers.TryGetValue(field, out var spans)
                        ? spans : new List<LayoutQaSpan>())
                    .OrderByDescending(span => span.Probability)
                    .ThenBy(span => span.Page)
                    .ThenBy(span => span.FirstWord)
                    .ThenBy(span => span.LastWord)
                    .Take(3)
                    .ToList(),
                StringComparer.Ordinal),
        };

    async Task<LayoutQaResult> ReadWholeAsync(LayoutQaRequest request,
        CancellationToken cancellationToken)
    {
        var lanes = CardLanes();
        if (lanes.Length == 0)
            return await ReadOnProcessorAsync(request, cancellationToken);
        // Requests with no pages or fields, more than 64 pages, or more than 128 fields never wait
        // for a card.
        if (request.Pages.Count is < 1 or > CardReadMaxPages
            || request.Fields.Count is < 1 or > CardReadMaxFields)
        {
            FallbackRegister.Take("selmetec-card-processor", "layout-field-reader", CardTooLarge);
            return await ReadOnProcessorAsync(request, cancellationToken);
        }
        (SelmetecCardLaneState Lane, IDisposable Claim)? taken;
        string? cause = null;
        using (DocumentStageClock.Start("selmetec-extract-wait"))
        {
            // Polls every CardLanePoll until a lane is admitted. The loop leaves for the processor
            // only when every lane is resting after faults, or when VRAM refusals have lasted
            // CardRoomWait. When every lane is busy and none refused, the loop keeps waiting until
            // the caller cancels.
            while (true)
            {
                var refused = false;
                taken = TakeAdmittedCardLane(lanes, ref refused);
                if (taken != null)
                {
                    // An admitted lane ends any VRAM shortage, for every read in this pool.
                    Interlocked.Exchange(ref _cardsShortSince, 0);
                    break;
                }
                var now = DateTimeOffset.UtcNow;
                // CompareExchange keeps the time of the first refusal, so concurrent readers
                // measure the same shortage instead of restarting it.
                if (refused)
                    Interlocked.CompareExchange(ref _cardsShortSince, Environment.TickCount64, 0);
                else if (lanes.All(lane => lane.Busy || lane.FaultResting(now)))
                    Interlocked.Exchange(ref _cardsShortSince, 0);
                if (lanes.All(lane => lane.FaultResting(now)))
                {
                    cause = CardResting;
                    break;
                }
                var shortSince = Interlocked.Read(ref _cardsShortSince);
                if (shortSince != 0
                    && Environment.TickCount64 - shortSince >= (long)CardRoomWait.TotalMilliseconds)
                {
                    cause = "busy-card";
                    break;
                }
                await Task.Delay(CardLanePoll, cancellationToken);
            }
        }
        if (taken is { } card)
        {
            var (answered, result) = await RunOnCardAsync(card.Lane, card.Claim, request, cancellationToken);
            // A failed card read has already recorded its fallback cause in RunOnCardAsync and is
            // read again on the processor.
            return answered ? result! : await ReadOnProcessorAsync(request, cancellationToken);
        }
        FallbackRegister.Take("selmetec-card-processor", "layout-field-reader", cause!);
        return await ReadOnProcessorAsync(request, cancellationToken);
    }

    async Task<LayoutQaResult> ReadOnProcessorAsync(LayoutQaRequest request,
        CancellationToken cancellationToken)
    {
        IDisposable? admitted;
        using (DocumentStageClock.Start("selmetec-extract-wait"))
        {
            // Admission is entered before the slot, and a slot wait that throws, such as on
            // cancellation, gives the admission back so it is not held.
            admitted = _admission == null ? null : await _admission.EnterAsync(cancellationToken);
            try
            {
                await _slots.WaitAsync(cancellationToken);
            }
            catch
            {
                admitted?.Dispose();
                throw;
            }
        }
        return await ReadOnHeldProcessorAsync(admitted, request, cancellationToken);
    }

    async Task<LayoutQaResult> ReadOnHeldProcessorAsync(IDisposable? admitted,
        LayoutQaRequest request, CancellationToken cancellationToken)
    {
        // Takes ownership of the admission and releases it after the read, whether or not the read
        // succeeds.
        using var admittedUntilRead = admitted;
        LayoutFieldReaderClient? client = null;
        try
        {
            // Checks for disposal and pops a client under the same lock, so a client is never
            // borrowed after Dispose has taken its snapshot.
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_idle.Count > 0) client = _idle.Pop();
            }
            if (client == null)
            {
                client = _create();
                // Recorded only after a successful create, so a factory that throws leaves nothing
                // to dispose.
                lock (_gate) _all.Add(client);
            }
            return await client.ReadAsync(request, cancellationToken);
        }
        finally
        {
            // The client goes back to the idle stack even after its read failed, unless the pool
            // is disposed. The slot is released in every case, because it was acquired before this
            // method ran.
            if (client != null)
                lock (_gate)
                    if (!_disposed) _idle.Push(client);
            _slots.Release();
        }
    }

    internal static (bool CardPackPresent, int Lanes, DateTimeOffset PlannedAt)?
        LastCardLanePlan { get; private set; }

    internal static TimeSpan CardLanePlanRetry =>
        SupplementalEvidencePool.CardLanePlanRetry;

    /// <summary>The card lanes, planned once; an empty plan is retried after
    /// CardLanePlanRetry.</summary>
    internal SelmetecCardLaneState[] CardLanes()
    {
        // This check runs on every call, so lanes the placement does not allow are not used even
        // after a plan has been stored.
        if (_createCard == null
            || !SelmetecCardLanes.AnyLanes(GraphicsPlacement.Known))
            return Array.Empty<SelmetecCardLaneState>();
        // Fast path without the lock, once a non-empty plan is stored.
        var planned = Volatile.Read(ref _cardLanes);
        if (planned != null) return planned;
        if (Environment.TickCount64 < Interlocked.Read(ref _cardPlanAgainAt))
            return Array.Empty<SelmetecCardLaneState>();
        // The retry time and the plan are checked again under the lock, so only one caller plans,
        // and callers that waited reuse its result.
        lock (_cardPlanGate)
        {
            planned = _cardLanes;
            if (planned != null) return planned;
            if (Environment.TickCount64 < Interlocked.Read(ref _cardPlanAgainAt))
                return Array.Empty<SelmetecCardLaneState>();
            planned = Array.Empty<SelmetecCardLaneState>();
            var site = TableCardLanes.Site;
            // A disposed pool plans no lanes, and none of the other steps creates card clients.
            var lanes = _disposed
                ? Array.Empty<TableCardLane>() : SelmetecCardLanes.Plan(
                GraphicsPlacement.Known ?? GraphicsPlacement.Decide(false),
                Environment.GetEnvironmentVariable("CUDA_VISIBLE_DEVICES"),
                Environment.GetEnvironmentVariable("CUDA_DEVICE_ORDER"));
            // Cards allow a lane but no reading pack site is set: the message is written once, but
            // the fallback is recorded on each planning attempt.
            if (site == null && lanes.Count > 0)
            {
                if (Interlocked.Exchange(ref _cardPlanNoneLogged, 1) == 0)
                    EngineLog.Write(
                        $"Selmetec Extract card lanes: none; " +
                        $"{lanes.Count} card(s) allow one but the graphics-card " +
                        $"reading pack is not in use ({EngineLogTerm.Word("ZALDAREN_EVIDENCE_CUDA_SITE")} unset or not a directory). " +
                        $"Selmetec Extract reads on the processor.");
                FallbackRegister.Take("selmetec-card-processor", "layout-field-reader",
                    "no-card-pack");
            }
            else if (site != null)
            {
                // One lane state, with its own client, for each planned card lane.
                planned = lanes.Select(lane => new SelmetecCardLaneState(
                    lane, _createCard(lane, site))).ToArray();
                if (planned.Length > 0)
                    EngineLog.Write(
                        $"Selmetec Extract card lanes planned: {planned.Length} lane(s), first "
                        + $"{EngineLogTerm.Word(planned[0].Lane.Uuid ?? "the-one-card")}, "
                        + $"{2} processor thread(s) each, priced "
                        + $"{2560} MiB cold and "
                        + $"{256} MiB warm (ADR-0116).");
                else if (Interlocked.Exchange(ref _cardPlanNoneLogged, 1) == 0)
                    EngineLog.Write(
                        $"Selmetec Extract card lanes: none (no card the placement allows); "
                        + $"it reads on the processor, and the lanes are planned again each minute.");
            }
            // Recorded for every planning attempt, including empty ones.
            LastCardLanePlan = (site != null, planned.Length, DateTimeOffset.UtcNow);
            // A non-empty plan is published for good. An empty one sets the tick time after which
            // planning runs again, and until then the method returns empty without taking the
            // lock.
            if (planned.Length > 0) Volatile.Write(ref _cardLanes, planned);
            else Interlocked.Exchange(ref _cardPlanAgainAt,
                Environment.TickCount64 + (long)CardLanePlanRetry.TotalMilliseconds);
            return planned;
        }
    }

    /// <summary>Takes the first free card lane, most VRAM first, that the
    /// resource budget admits; a refused lane gives its card back and rests.</summary>
    (SelmetecCardLaneState Lane, IDisposable Claim)? TakeAdmittedCardLane(
        SelmetecCardLaneState[] lanes, ref bool refused)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var lane in ByRoom(lanes, now))
        {
            // TryTake marks the lane busy; every path that does not return the lane releases it
            // again.
            if (!lane.TryTake(now)) continue;
            var live = lane.Client.HasLiveWorker;
            // The budget is told whether the worker is already live, so a loaded lane and a cold
            // one can be priced differently.
            var claim = ResourceBudget.TryAdmitSelmetecLane(lane.Lane.Uuid, live,
                lane.Lane.ReadersCard, lane.Lane.DisplayActive, out var freeMiB);
            if (claim != null) return (lane, claim);
            refused = true;
            // A refused lane with a live worker stops it so its VRAM goes back to the card, and
            // such stops are logged at most once every 60 seconds across the pool.
            if (live)
            {
                lane.Client.StopWorker();
                if (Environment.TickCount64 - Interlocked.Read(ref _roomStopLoggedAt) >= 60_000)
                {
                    Interlocked.Exchange(ref _roomStopLoggedAt, Environment.TickCount64);
                    EngineLog.Write(
                        $"A Selmetec Extract card lane gave its card back: "
                        + $"{EngineLogTerm.Word(lane.Lane.Uuid ?? "the one card")} had {freeMiB} MiB free, "
                        + $"short of its growth and floor.");
                }
            }
            // The lane rests for RoomRest before it is tried again.
            lane.Rest(now + RoomRest);
            lane.Release();
        }
        return null;
    }

    static IEnumerable<SelmetecCardLaneState> ByRoom(SelmetecCardLaneState[] lanes, DateTimeOffset now)
    {
        var free = lanes.Where(lane => lane.CanTake(now)).ToArray();
        // With fewer than two free lanes, no ordering is needed, so free VRAM is not queried.
        if (free.Length < 2) return free;
        var room = GraphicsCards.FreeByCard(false, out _);
        if (room == null) return free;
        // Lanes on the card with the most free MiB come first. Lanes with no identifier, or
        // missing from the map, sort last as -1. The sort is stable, so ties keep plan order.
        return free.OrderByDescending(lane =>
            lane.Lane.Uuid is { } uuid && room.TryGetValue(uuid, out var mib) ? mib : -1);
    }

    async Task<(bool Answered, LayoutQaResult? Result)> RunOnCardAsync(SelmetecCardLaneState lane,
        IDisposable claim, LayoutQaRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Clears the previous outcome, so LastOutcome reflects only this read's failure.
            lane.Client.ForgetOutcome();
            try
            {
                LayoutQaResult result;
                using (DocumentStageClock.Start("selmetec-extract-card"))
                    result = await lane.Client.ReadAsync(request, cancellationToken);
                lane.Answered();
                return (true, result);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                var outcome = lane.Client.LastOutcome ?? "worker-error";
                // Only outcomes the judge marks as lane faults stop the worker and rest the lane
                // for the time Faulted returns. Other failures just fall back for this read.
                if (SelmetecCardLanes.Judge(outcome).Item2)
                {
                    lane.Client.StopWorker();
                    var rest = lane.Faulted(DateTimeOffset.UtcNow);
                    EngineLog.Write(
                        $"A Selmetec Extract card lane on {EngineLogTerm.Word(lane.Lane.Uuid ?? "the one card")} "
                        + $"could not answer ({EngineLogTerm.Word(outcome)}); the read goes to the processor "
                        + $"and the lane is tried again in {(int)rest.TotalMinutes} minute(s).");
                }
                FallbackRegister.Take("selmetec-card-processor", "layout-field-reader", outcome);
                return (false, null);
            }
        }
        finally
        {
            // The VRAM claim is returned before the lane is released, so the next taker's
            // admission sees the freed room. Lanes marked StopAfterRead unload their worker after
            // every read.
            claim.Dispose();
            if (lane.Lane.StopAfterRead && !_disposed)
                lane.Client.StopWorker();
            lane.Release();
        }
    }

    /// <summary>Stops the card lanes' workers as each lane comes free, for at
    /// most the given time; returns the workers stopped and the lanes still busy.</summary>
    internal async Task<(int, int)> ReleaseCardLanesAsync(TimeSpan limit,
        CancellationToken cancellationToken)
    {
        // A snapshot taken once: a pool with no stored plan has nothing to release and returns (0,
        // 0).
        var waiting = (Volatile.Read(ref _cardLanes) ?? Array.Empty<SelmetecCardLaneState>()).ToList();
        var stopped = 0;
        var clock = Stopwatch.StartNew();
        while (true)
        {
            foreach (var lane in waiting.ToArray())
            {
                // Only lanes that are not busy can be held, and busy lanes are tried again on the
                // next pass.
                if (!lane.TryHold()) continue;
                try
                {
                    // Only lanes that had a live worker are counted, although StopWorker is called
                    // on each held lane.
                    if (lane.Client.HasLiveWorker) stopped++;
                    lane.Client.StopWorker();
                }
                finally
                {
                    lane.Release();
                }
                waiting.Remove(lane);
            }
            // A zero limit still makes one pass. Cancellation ends the wait by throwing from the
            // delay.
            if (waiting.Count == 0 || clock.Elapsed >= limit)
                return (stopped, waiting.Count);
            await Task.Delay(100, cancellationToken);
        }
    }

    public void Dispose()
    {
        LayoutFieldReaderClient[] clients;
        lock (_gate)
        {
            // A second Dispose does nothing. Clients are disposed outside the lock, from a
            // snapshot taken under it.
            if (_disposed) return;
            _disposed = true;
            clients = _all.ToArray();
        }
        foreach (var client in clients) client.Dispose();
        // Card lanes are planned only once, so this disposes the lane clients from the stored
        // plan, if one exists.
        foreach (var lane in Volatile.Read(ref _cardLanes) ?? [])
            lane.Client.Dispose();
    }
}
