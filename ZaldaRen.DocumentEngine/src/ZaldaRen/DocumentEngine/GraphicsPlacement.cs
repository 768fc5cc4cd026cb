using System.Collections.Concurrent;
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Which graphics card each tenant takes: the document reader, its replicas, the reasoner and a
/// worker card for OCR lanes. Decided once from the card inventory (ranked by the autotuner's
/// measured scores, else by memory) and kept until forgotten. A placement is pinned when the
/// engine must choose among cards: two or more cards, or an allow-list that leaves some out.
/// Also keeps the live tenants of each card, the OCR lanes and replicas lent to the reasoner, and
/// the one reasoner card lease.
/// </summary>
internal sealed class GraphicsPlacement
{
    private static GraphicsPlacement? _known;
    private static int _reasonerWaiting;
    private static readonly SemaphoreSlim ReasonerGate = new(1, 1);
    private static readonly ConcurrentDictionary<string, ReasonerCardLease> Leases = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, bool> ReplicasLent = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, int> LanesLent = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<int, (Process Process, string? Card, string Kind, string? Model)> Tenants = new();

    private GraphicsPlacement(IReadOnlyList<GraphicsCard> inventory, IReadOnlyList<CardPlan> cards, bool pinned,
        string? workerUuid, string rankedBy, string reason)
    {
        Inventory = inventory;
        Cards = cards;
        Pinned = pinned;
        WorkerUuid = workerUuid;
        RankedBy = rankedBy;
        Reason = reason;
        PlannedAt = DateTimeOffset.UtcNow;
    }

    internal IReadOnlyList<GraphicsCard> Inventory { get; }

    /// <summary>The allowed cards in rank order, each with its roles.</summary>
    internal IReadOnlyList<CardPlan> Cards { get; }

    internal bool Pinned { get; }
    internal string? WorkerUuid { get; }
    internal string RankedBy { get; }
    internal string Reason { get; }
    internal DateTimeOffset PlannedAt { get; }

    internal bool NoCardAllowed => Cards.Count == 0;
    internal string? ReaderUuid => Cards.FirstOrDefault(card => card.Reader)?.Card.Uuid;
    internal string? ReasonerUuid => Cards.FirstOrDefault(card => card.Reasoner)?.Card.Uuid;
    internal bool ReasonerExpected => ReasonerUuid is not null;

    /// <summary>The reasoner sits on a card of its own, apart from the reader.</summary>
    internal bool Separate => ReasonerUuid is { } reasoner && !string.Equals(reasoner, ReaderUuid, StringComparison.OrdinalIgnoreCase);

    /// <summary>The card whose free memory the budget plans with: the reader's, else the first in rank.</summary>
    internal string? MeasuredUuid => ReaderUuid ?? Cards.FirstOrDefault()?.Card.Uuid;

    internal CardPlan? On(string uuid) =>
        Cards.FirstOrDefault(card => string.Equals(card.Card.Uuid, uuid, StringComparison.OrdinalIgnoreCase));

    internal bool IsWorker(string uuid) => string.Equals(uuid, WorkerUuid, StringComparison.OrdinalIgnoreCase);

    /// <summary>The placement last decided; null until one is, or after <see cref="Forget"/>.</summary>
    internal static GraphicsPlacement? Known => Volatile.Read(ref _known);

    /// <summary>The known placement when it pins tenants to cards.</summary>
    internal static GraphicsPlacement? PinnedPlacement => Known is { Pinned: true } pinned ? pinned : null;

    internal static void Forget() => Volatile.Write(ref _known, null);

    /// <summary>Several cards answered (or an allow-list is set) and nothing is decided yet.</summary>
    internal static bool ShouldDecide(int readings) => Known is null && (readings >= 2 || GraphicsCards.AllowListSet);

    /// <summary>
    /// Reads the inventory and places the tenants: the reader on the first card in rank, the
    /// reasoner on the next card that holds it (else beside the reader), a reader replica on every
    /// other card with room for one (the reasoner's card lends its replica back), and with three
    /// or more cards the last card in rank without a reader or reasoner as the OCR worker card.
    /// Null when the inventory does not answer.
    /// </summary>
    internal static GraphicsPlacement? Decide(bool atStartup)
    {
        var inventory = GraphicsCards.Read(atStartup, out _);
        if (inventory is null)
            return null;
        var scores = ParallelismProfileStore.GraphicsCardScores();
        double? scoreOf(GraphicsCard card) =>
            scores.FirstOrDefault(score => string.Equals(score.Uuid, card.Uuid, StringComparison.OrdinalIgnoreCase))?.Score;
        var allowed = inventory.Where(card => card.Allowed).ToArray();
        var byScore = allowed.Length > 0 && allowed.All(card => scoreOf(card) is not null);
        var ranked = (byScore
                ? allowed.OrderByDescending(card => scoreOf(card))
                : allowed.OrderByDescending(card => card.TotalMiB))
            .ThenBy(card => card.DisplayActive == true)
            .ThenBy(card => card.Index)
            .ToArray();
        var reader = ranked.FirstOrDefault();
        var reasoner = ranked.Skip(1).FirstOrDefault(card => card.TotalMiB >= FilingAdvisorGpuAdmission.MinimumFreeMib)
            ?? (reader is { TotalMiB: >= FilingAdvisorGpuAdmission.MinimumFreeMib } ? reader : null);
        var worker = ranked.Length >= 3
            ? ranked.LastOrDefault(card => card != reader && card != reasoner)
            : null;
        var cards = ranked.Select((card, index) =>
        {
            var replicaSlots = card == reader || card == worker ? 0 : ResourceBudget.WidestReplicaSlotsThatFit(card.FreeMiB);
            var onReasonerCard = card == reasoner;
            return new CardPlan(card, index + 1, scoreOf(card), card == reader, onReasonerCard,
                onReasonerCard ? FilingAdvisorGpuAdmission.MinimumFreeMib : 0,
                replicaSlots > 0, replicaSlots, replicaSlots > 0 && onReasonerCard, replicaSlots > 0 && onReasonerCard);
        }).ToArray();
        var pinned = inventory.Count >= 2 || allowed.Length < inventory.Count;
        var reason = allowed.Length == 0 ? "no card is allowed"
            : reasoner is null ? "no card holds the reasoner"
            : reasoner == reader ? "one card holds the reader and the reasoner"
            : "the reasoner has a card of its own";
        var placement = new GraphicsPlacement(inventory, cards, pinned, worker?.Uuid, byScore ? "measured-score" : "memory", reason);
        Volatile.Write(ref _known, placement);
        EngineLog.Write($"Graphics placement: {cards.Length} of {inventory.Count} card(s) allowed, ranked by {EngineLogTerm.Word(placement.RankedBy)}; pinned={pinned}, separate={placement.Separate}, worker card={worker is not null}.");
        return placement;
    }

    private GraphicsPlacement WithReasonerOn(string uuid) =>
        new(Inventory, [.. Cards.Select(card =>
            {
                var on = string.Equals(card.Card.Uuid, uuid, StringComparison.OrdinalIgnoreCase);
                return card with
                {
                    Reasoner = on, ReasonerReserveMiB = on ? FilingAdvisorGpuAdmission.MinimumFreeMib : 0,
                    ReplicaBorrowed = on && card.ReaderReplica, ReplicaGivesBack = on && card.ReaderReplica
                };
            })],
            Pinned, string.Equals(WorkerUuid, uuid, StringComparison.OrdinalIgnoreCase) ? null : WorkerUuid, RankedBy, "the reasoner moved to a freed card");

    internal static string? PinnedReaderCard() => PinnedPlacement?.ReaderUuid;

    /// <summary>The allowed cards of a pinned placement; null (no restriction) when none is pinned.</summary>
    internal static IReadOnlyCollection<string>? PinnedAllowedCards() =>
        PinnedPlacement is { } pinned ? [.. pinned.Cards.Select(card => card.Card.Uuid)] : null;

    internal static bool EveryCardDisallowed() => GraphicsCards.NoneAllowed || Known is { NoCardAllowed: true };

    /// <summary>The CUDA_VISIBLE_DEVICES value that hides every card, when no card is allowed.</summary>
    internal static string? NoneAllowedVisibleDevices() => EveryCardDisallowed() ? "-1" : null;

    /// <summary>
    /// The card background work (training) may see: the worker card, else a card with neither
    /// reader nor reasoner, else the measured card; every card hidden when none is allowed.
    /// </summary>
    internal static string? BackgroundWorkVisibleDevices()
    {
        if (NoneAllowedVisibleDevices() is { } none)
            return none;
        if (PinnedPlacement is not { } pinned)
            return null;
        return pinned.WorkerUuid
            ?? pinned.Cards.FirstOrDefault(card => !card.Reader && !card.Reasoner)?.Card.Uuid
            ?? pinned.MeasuredUuid;
    }

    internal static bool ReasonerHasItsOwnCard => PinnedPlacement is { Separate: true };

    /// <summary>A reasoner is waiting for its card.</summary>
    internal static bool ReasonerCardWanted => Volatile.Read(ref _reasonerWaiting) > 0;

    /// <summary>How many readers the processor feeds beside them: each takes its feed threads.</summary>
    internal static int ReadersTheProcessorFeeds(int processors) =>
        Math.Max(1, processors / (ResourceBudget.ReaderFeedThreads + ResourceBudget.CudaLaneFeedThreads));

    /// <summary>
    /// While OCR lanes read on the processor, whether a card free now would hold a lane.
    /// </summary>
    internal static bool StrongerPlanWaits(IReadOnlyDictionary<string, int>? freeNow)
    {
        if (freeNow is null || ResourceBudget.CurrentShare?.OcrPlan is not { UsesGpu: false })
            return false;
        var placement = Known;
        return freeNow.Any(card => (placement is null || placement.On(card.Key) is not null)
            && ResourceBudget.LanesBesideResident(card.Value, 0) > 0);
    }

    internal static void NoteTenant(Process process, string? card, string kind, string? model = null)
    {
        foreach (var gone in Tenants.Where(tenant => HasExited(tenant.Value.Process)).Select(tenant => tenant.Key).ToArray())
            Tenants.TryRemove(gone, out _);
        Tenants[process.Id] = (process, card, kind, model);
    }

    private static bool HasExited(Process process)
    {
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>Live tenants by (upper-case card uuid, kind): processes still running, and the reasoner leases.</summary>
    internal static IReadOnlyDictionary<(string, string), int> LiveTenants()
    {
        var live = new Dictionary<(string, string), int>();
        foreach (var (process, card, kind, _) in Tenants.Values)
        {
            if (card is null || HasExited(process)) continue;
            var key = (card.ToUpperInvariant(), kind);
            live[key] = live.GetValueOrDefault(key) + 1;
        }
        foreach (var card in Leases.Keys)
        {
            var key = (card.ToUpperInvariant(), "reasoner");
            live[key] = live.GetValueOrDefault(key) + 1;
        }
        return live;
    }

    internal static IReadOnlyList<(int Pid, string Kind, string? Model)> LiveProcesses() =>
        [.. Tenants.Values.Where(tenant => !HasExited(tenant.Process))
            .Select(tenant => (tenant.Process.Id, tenant.Kind, tenant.Model))];

    internal static void NoteReplicaLent(string card, bool lent)
    {
        if (lent) ReplicasLent[card] = true;
        else ReplicasLent.TryRemove(card, out _);
    }

    internal static bool ReplicaLentOn(string card) => ReplicasLent.ContainsKey(card);

    internal static int LanesLentOn(string card) => LanesLent.GetValueOrDefault(card);

    /// <summary>A start on a card waits while that card is lent to the reasoner.</summary>
    internal static async Task AdmitOneAsync(string? card)
    {
        while (card is not null && Leases.TryGetValue(card, out var lease))
            await lease.Ended.ConfigureAwait(false);
    }

    /// <summary>
    /// When the reasoner's card is short of room (or is the reader's), moves the reasoner to
    /// another allowed card that now has room for it and runs no OCR lane.
    /// </summary>
    internal static void TryMoveReasonerToFreedCard(IReadOnlyDictionary<string, int> freeByCard, Func<string, int> inServiceOn)
    {
        if (PinnedPlacement is not { NoCardAllowed: false } placement || !Leases.IsEmpty)
            return;
        var current = placement.ReasonerUuid;
        if (current is not null && placement.Separate
            && freeByCard.TryGetValue(current, out var free) && free >= FilingAdvisorGpuAdmission.MinimumFreeMib)
            return;
        var target = placement.Cards
            .Where(card => !card.Reader && !string.Equals(card.Card.Uuid, current, StringComparison.OrdinalIgnoreCase))
            .Where(card => freeByCard.TryGetValue(card.Card.Uuid, out var room) && room >= FilingAdvisorGpuAdmission.MinimumFreeMib)
            .FirstOrDefault(card => inServiceOn(card.Card.Uuid) == 0);
        if (target is null)
            return;
        if (Interlocked.CompareExchange(ref _known, placement.WithReasonerOn(target.Card.Uuid), placement) == placement)
            EngineLog.Write($"Graphics placement: the reasoner moves to card {target.Card.Index}, which has room for it now.");
    }

    /// <summary>
    /// Takes the reasoner's own card for one turn: lends (stops) what of this run reads there,
    /// then grants the card when it has <paramref name="requiredFreeMib"/> free. Null when the
    /// reasoner has no card of its own or the card does not come free; what was lent is given back.
    /// </summary>
    internal static async Task<ReasonerCardLease?> TryTakeReasonerCardAsync(
        int requiredFreeMib,
        Func<string, CancellationToken, Task<LentCardLanes>> lend,
        CancellationToken token)
    {
        if (PinnedPlacement is not { Separate: true, ReasonerUuid: { } card })
            return null;
        Interlocked.Increment(ref _reasonerWaiting);
        try { await ReasonerGate.WaitAsync(token).ConfigureAwait(false); }
        finally { Interlocked.Decrement(ref _reasonerWaiting); }
        LentCardLanes? lanes = null;
        try
        {
            lanes = await lend(card, token).ConfigureAwait(false);
            var (free, answered) = GraphicsCards.FreeOn(card);
            // Stopped lanes give their memory back over a moment.
            for (var settle = 0; answered && free < requiredFreeMib && settle < 10; settle++)
            {
                await Task.Delay(300, token).ConfigureAwait(false);
                (free, answered) = GraphicsCards.FreeOn(card);
            }
            if (!answered || free < requiredFreeMib)
            {
                EngineLog.Write($"The reasoner's card did not come free ({free} MiB free of {requiredFreeMib} MiB needed, answered={answered}); its lanes are given back.");
                lanes?.Dispose();
                ReasonerGate.Release();
                return null;
            }
            lanes?.ReleaseStandIn();
            var lease = new ReasonerCardLease(card, lanes);
            Leases[card] = lease;
            return lease;
        }
        catch
        {
            lanes?.Dispose();
            ReasonerGate.Release();
            throw;
        }
    }

    /// <summary>The reasoner's hold on its card; disposing it gives back what was lent.</summary>
    internal sealed class ReasonerCardLease : IDisposable
    {
        private readonly LentCardLanes? _lanes;
        private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _disposed;

        internal ReasonerCardLease(string uuid, LentCardLanes? lanes)
        {
            Uuid = uuid;
            _lanes = lanes;
        }

        internal string Uuid { get; }
        internal Task Ended => _ended.Task;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Leases.TryRemove(new KeyValuePair<string, ReasonerCardLease>(Uuid, this));
            NoteReplicaLent(Uuid, false);
            try { _lanes?.Dispose(); }
            finally
            {
                ReasonerGate.Release();
                _ended.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Lanes (and child processes) stopped on a card for the reasoner; disposing resumes them.
    /// </summary>
    internal sealed class LentCardLanes : IDisposable
    {
        private readonly Action _resume;
        private readonly Action? _standInRelease;
        private readonly bool _counted;
        private int _disposed;
        private int _standInReleased;

        internal LentCardLanes(string card, int lanes, int childrenStopped, Action resume,
            bool closeBeforeResume = true, Action? standInRelease = null, bool deliberateSetAside = false)
            : this(card, lanes, childrenStopped, resume, closeBeforeResume, standInRelease, deliberateSetAside, counted: true)
        {
        }

        private LentCardLanes(string card, int lanes, int childrenStopped, Action resume,
            bool closeBeforeResume, Action? standInRelease, bool deliberateSetAside, bool counted)
        {
            Card = card;
            Lanes = lanes;
            ChildrenStopped = childrenStopped;
            CloseBeforeResume = closeBeforeResume;
            DeliberateSetAside = deliberateSetAside;
            _resume = resume;
            _standInRelease = standInRelease;
            _counted = counted;
            if (counted && lanes > 0)
                LanesLent.AddOrUpdate(card, lanes, (_, held) => held + lanes);
        }

        internal string Card { get; }
        internal int Lanes { get; }
        internal int ChildrenStopped { get; }
        internal bool CloseBeforeResume { get; }
        internal bool DeliberateSetAside { get; }

        /// <summary>Once the reservation stands, what waited as a stand-in may go.</summary>
        internal void ReleaseStandIn()
        {
            if (Interlocked.Exchange(ref _standInReleased, 1) == 0)
                _standInRelease?.Invoke();
        }

        /// <summary>
        /// One lending of several parts. The parts that need no close before resuming resume first.
        /// </summary>
        internal static LentCardLanes Combine(string card, IReadOnlyList<LentCardLanes> parts) =>
            new(card, parts.Sum(part => part.Lanes), parts.Sum(part => part.ChildrenStopped),
                () =>
                {
                    foreach (var part in parts.OrderBy(part => part.CloseBeforeResume))
                        part.Dispose();
                },
                parts.Any(part => part.CloseBeforeResume),
                () =>
                {
                    foreach (var part in parts)
                        part.ReleaseStandIn();
                },
                parts.Any(part => part.DeliberateSetAside),
                counted: false);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            if (_counted && Lanes > 0)
                LanesLent.AddOrUpdate(Card, 0, (_, held) => Math.Max(0, held - Lanes));
            _resume();
        }
    }
}
