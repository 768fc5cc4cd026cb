namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How a batch reading went, reported when it ends: output and wall time, per page asks by kind
/// with the shape of each ask and its mean time, page-drawing lane occupancy, and busy share per
/// card. Counters are process-wide and every figure is a delta between the start snapshot and
/// the end, so the report describes only the batch; on a shared rig the delta carries any other
/// document work that ran meanwhile, and the line says nothing more than that.
/// </summary>
internal static class BatchReadingReport
{
    /// <summary>The kinds of page ask, in the order the report shows them.</summary>
    internal enum AskKind
    {
        Fields,
        LineItems,
        CloserLook,
        Setup,
    }

    /// <summary>
    /// The stages a staged ask's wall time is billed to in the ask stage rollup, in the order the
    /// line shows them.
    /// </summary>
    internal enum AskStage
    {
        Start,
        Wait,
        Build,
        Request,
        Server,
        Prompt,
        Decode,
        Parse,
        Wall,
    }

    private static readonly object Sync = new();
    /// <summary>
    /// Asks, AskMilliseconds and OutOfRoom are indexed by (int)AskKind, so their length of 4 must
    /// grow with any kind added to the enum, or RecordAsk throws for the new kind.
    /// </summary>
    private static readonly long[] Asks = new long[4];
    private static readonly double[] AskMilliseconds = new double[4];
    private static readonly long[] OutOfRoom = new long[4];
    private static readonly double[] Stages = new double[Enum.GetValues<AskStage>().Length];
    private static readonly Dictionary<string, ReaderTally> Readers = new(StringComparer.OrdinalIgnoreCase);
    private static double _decodeBusyMilliseconds;
    private static long _stagedAsks;

    /// <summary>A reader's running sums over every page ask routed to it: the ask count, the sessions in flight and the slots at each ask, the milliseconds, and the slot-held milliseconds.</summary>
    internal readonly record struct ReaderTally(
        long Asks,
        long InFlight,
        long Slots,
        double Milliseconds,
        double SlotMilliseconds = 0);

    /// <summary>One snapshot of the batch counters.</summary>
    internal sealed record Counters(
        long[] Asks,
        double[] AskMilliseconds,
        long[] OutOfRoom,
        double DecodeBusyMilliseconds,
        IReadOnlyDictionary<string, (double BusyMilliseconds, int Samples)> CardBusy,
        double[]? Stages = null,
        long StagedAsks = 0,
        IReadOnlyDictionary<string, ReaderTally>? Readers = null,
        IReadOnlyDictionary<string, (double Milliseconds, long Stages, double LongestMilliseconds)>? DocumentStages = null);

    /// <summary>Derived report figures: output, the kind table with means, lane occupancy, and busy share per card.</summary>
    internal sealed record KindFigures(AskKind Kind, long Asks, double AsksPerPage, double MeanSeconds, long OutOfRoom);

    internal sealed record CardFigures(int Index, string Uuid, string Role, int? BusyPercent, int Samples);

    internal sealed record Figures(
        double PagesPerMinute,
        IReadOnlyList<KindFigures> Kinds,
        int DecodeBusyPercent,
        IReadOnlyList<CardFigures> Cards);

    internal static AskKind KindOf(HeavySemanticOperation operation, SemanticExecutionOrigin origin, bool enhanced)
    {
        // Setup is checked first, so a folder bootstrap ask is Setup even when it is also
        // enhanced. A retry or an enhanced ask is CloserLook whatever its operation.
        if (origin == SemanticExecutionOrigin.FolderBootstrap)
        {
            return AskKind.Setup;
        }
        if (origin == SemanticExecutionOrigin.Retry || enhanced)
        {
            return AskKind.CloserLook;
        }
        return operation == HeavySemanticOperation.ExtractLineItems
            || operation == HeavySemanticOperation.RetryFocusedLineItems
            || operation == HeavySemanticOperation.ExtractLineItemDescriptions
                ? AskKind.LineItems
                : AskKind.Fields;
    }

    /// <summary>Add one reader's slot-held milliseconds to its tally.</summary>
    internal static void RecordReaderSlotTime(string reader, double milliseconds)
    {
        lock (Sync)
        {
            var tally = Readers.GetValueOrDefault(reader);
            // An unseen reader gets a default tally of all zeros, so the first record starts its
            // sums from nothing.
            Readers[reader] = tally with { SlotMilliseconds = tally.SlotMilliseconds + milliseconds };
        }
    }

    /// <summary>
    /// The mean slots each reader held over a window: the difference of the readers' slot-time
    /// between the snapshots over the window's wall time. Empty when the window has no wall time.
    /// </summary>
    internal static IReadOnlyDictionary<string, double> SlotsHeld(Counters start, Counters end, double wallMilliseconds)
    {
        if (wallMilliseconds <= 0)
        {
            return new Dictionary<string, double>();
        }
        // Only readers present at the end are listed. A reader absent from the start snapshot
        // counts from zero.
        return (end.Readers ?? new Dictionary<string, ReaderTally>()).ToDictionary(
            pair => pair.Key,
            pair => Math.Round((pair.Value.SlotMilliseconds
                - (start.Readers?.GetValueOrDefault(pair.Key).SlotMilliseconds ?? 0)) / wallMilliseconds, 2),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Record one page ask's wall milliseconds, by kind; out-of-room is the ask that ran out of context window rather than returning an answer.</summary>
    internal static void RecordAsk(AskKind kind, double milliseconds, bool ranOutOfRoom, HeavySemanticPhaseTotals? phases = null, double buildMilliseconds = 0)
    {
        lock (Sync)
        {
            Asks[(int)kind]++;
            AskMilliseconds[(int)kind] += milliseconds;
            if (ranOutOfRoom)
            {
                OutOfRoom[(int)kind]++;
            }
            // An ask without phases still counts toward its kind but not toward the stage rollup.
            // _stagedAsks counts only the asks that were billed to stages, so the stage means
            // divide by the right number.
            if (phases is null)
            {
                return;
            }
            _stagedAsks++;
            Stages[(int)AskStage.Start] += phases.RuntimeWarmupMilliseconds;
            Stages[(int)AskStage.Wait] += phases.QueueWaitMilliseconds;
            // Build time comes from the caller rather than from the phases, and adds 0 when the
            // caller passes none.
            Stages[(int)AskStage.Build] += buildMilliseconds;
            Stages[(int)AskStage.Request] += phases.RequestSerializationMilliseconds;
            Stages[(int)AskStage.Server] += phases.RequestProviderMilliseconds;
            Stages[(int)AskStage.Prompt] += phases.LlamaPromptMilliseconds;
            Stages[(int)AskStage.Decode] += phases.LlamaDecodeMilliseconds;
            // Parse bills the envelope parse and the answer decode together.
            Stages[(int)AskStage.Parse] += phases.EnvelopeParseMilliseconds + phases.AnswerDecodeMilliseconds;
            Stages[(int)AskStage.Wall] += milliseconds;
        }
    }

    /// <summary>Record one ask routed to a reader: its leased shape at the ask, the seconds it held, for the per-reader report.</summary>
    internal static void RecordReaderAsk(string reader, int inFlight, int slots, double milliseconds)
    {
        lock (Sync)
        {
            var tally = Readers.GetValueOrDefault(reader);
            Readers[reader] = tally with
            {
                Asks = tally.Asks + 1,
                InFlight = tally.InFlight + inFlight,
                Slots = tally.Slots + slots,
                Milliseconds = tally.Milliseconds + milliseconds,
            };
        }
    }

    /// <summary>Record one page's host image decode milliseconds, to their lane-milliseconds against the batch's lane width.</summary>
    internal static void RecordDecode(double milliseconds)
    {
        lock (Sync)
        {
            _decodeBusyMilliseconds += milliseconds;
        }
    }

    internal static Counters Snapshot()
    {
        // The arrays and the reader map are copied under the lock, so later records never change a
        // snapshot that has been taken.
        lock (Sync)
        {
            return new Counters(
                Asks.ToArray(),
                AskMilliseconds.ToArray(),
                OutOfRoom.ToArray(),
                _decodeBusyMilliseconds,
                CardBusyMeter.Snapshot(),
                Stages.ToArray(),
                _stagedAsks,
                new Dictionary<string, ReaderTally>(Readers, StringComparer.OrdinalIgnoreCase),
                DocumentStageClock.Snapshot());
        }
    }

    /// <summary>
    /// The batch's staged asks, billed to their stages as a mean per ask: the newest counters minus
    /// the batch's start. Null when nothing was staged, so no stage line is written.
    /// </summary>
    internal static (long Asks, double[] MeanMilliseconds)? AskStages(Counters start, Counters end)
    {
        // This returns null when no asks were staged in the window or the end snapshot has no
        // stages, and no stage line is then written.
        var asks = end.StagedAsks - start.StagedAsks;
        if (asks <= 0 || end.Stages is null)
        {
            return null;
        }
        return (asks, end.Stages
            .Select((sum, index) => Math.Round((sum - (start.Stages?[index] ?? 0)) / asks))
            .ToArray());
    }

    /// <summary>
    /// Each reader's mean sessions held per slot and mean seconds per ask over the window, for the
    /// readers with asks, the primary first, the rest by name.
    /// </summary>
    internal static IReadOnlyList<(string Reader, long Asks, double InFlightPerSlot, double MeanSeconds)> ReaderFigures(Counters start, Counters end) =>
        (end.Readers ?? new Dictionary<string, ReaderTally>())
            .Select(pair =>
            {
                // A reader missing from the start snapshot takes a default tally, so its whole end
                // tally is the delta.
                var before = start.Readers?.GetValueOrDefault(pair.Key) ?? default;
                var asks = pair.Value.Asks - before.Asks;
                var slots = pair.Value.Slots - before.Slots;
                return (
                    Reader: pair.Key,
                    Asks: asks,
                    InFlightPerSlot: slots <= 0 ? 0 : Math.Round((double)(pair.Value.InFlight - before.InFlight) / slots, 2),
                    MeanSeconds: asks <= 0 ? 0 : Math.Round((pair.Value.Milliseconds - before.Milliseconds) / asks / 1000.0, 1));
            })
            .Where(reader => reader.Asks > 0)
            .OrderBy(reader => reader.Reader != "primary")
            .ThenBy(reader => reader.Reader, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Begin a batch reading's metering: snapshot the counters and open the GPU observation, so
    /// the samples hold the batch's own window.
    /// </summary>
    internal static Open Begin() => new(Snapshot(), CardBusyMeter.Hold());

    /// <summary>
    /// Derive the report's figures from two counter snapshots and the batch's shape. The decode
    /// lane width is divided out of the decode busy time, and a card's busy share averages its own
    /// samples only (Samples 0 reads as not measured). Busy shares are whole percentages.
    /// </summary>
    internal static Figures Compute(
        int pages,
        double wallMilliseconds,
        double decodeWallMilliseconds,
        int decodeLanes,
        Counters start,
        Counters end,
        IReadOnlyList<(string Uuid, int Index, string Role)> cards)
    {
        var kinds = Enum.GetValues<AskKind>().Select(kind =>
        {
            // The start and end arrays are the same fixed length, so indexing both by kind is in
            // range.
            var askCount = end.Asks[(int)kind] - start.Asks[(int)kind];
            var milliseconds = end.AskMilliseconds[(int)kind] - start.AskMilliseconds[(int)kind];
            return new KindFigures(
                kind,
                askCount,
                pages > 0 ? Math.Round(askCount / (double)pages, 2) : 0,
                askCount > 0 ? Math.Round(milliseconds / 1000.0 / askCount, 1) : 0,
                end.OutOfRoom[(int)kind] - start.OutOfRoom[(int)kind]);
        }).ToArray();
        // Zero or negative lanes count as one so the divisor stays positive. For example, 60,000
        // ms of wall time over 4 lanes gives 240,000 lane-ms, and 120,000 ms of decode busy time
        // reads as 50%.
        var laneMilliseconds = decodeWallMilliseconds * Math.Max(1, decodeLanes);
        // Min(1) caps the share at 100% when the recorded decode time exceeds the lane time.
        var decodeBusyPercent = laneMilliseconds > 0
            ? (int)Math.Round(100.0 * Math.Min(1, (end.DecodeBusyMilliseconds - start.DecodeBusyMilliseconds) / laneMilliseconds))
            : 0;
        var cardFigures = cards.Select(card =>
        {
            var (endBusy, endSamples) = Busy(end, card.Uuid);
            var (startBusy, startSamples) = Busy(start, card.Uuid);
            var samples = endSamples - startSamples;
            // The share is the busy sum's change over the sample count's change, rounded to a
            // whole number; for example, 3,600 over 40 samples gives 90. With no new samples it
            // stays null, and the line reports the share as unmeasured rather than 0%.
            return new CardFigures(card.Index, card.Uuid, card.Role, samples > 0
                ? (int)Math.Round((endBusy - startBusy) / samples)
                : null, samples);
        }).ToArray();
        return new Figures(
            wallMilliseconds > 0 ? Math.Round(pages / (wallMilliseconds / 60000.0), 1) : 0,
            kinds,
            decodeBusyPercent,
            cardFigures);

        static (double BusyMilliseconds, int Samples) Busy(Counters counters, string uuid) =>
            counters.CardBusy.TryGetValue(uuid, out var found) ? found : (0, 0);
    }

    /// <summary>
    /// The cards the batch ran on with their report roles, in placement order: a placed batch
    /// names each card's split and replica shape; an unplaced single-graphics batch measures its
    /// one card without shape. Empty when neither is known.
    /// </summary>
    internal static IReadOnlyList<(string Uuid, int Index, string Role)> Roles(
        GraphicsPlacement? placement,
        IReadOnlyList<GraphicsCard>? inventory)
    {
        if (placement is not null && placement.Cards.Count > 0)
        {
            return placement.Cards
                .OrderBy(card => card.Card.Index)
                .Select(card => (
                    card.Card.Uuid,
                    card.Card.Index,
                    string.Join('+', new[]
                    {
                        card.Reader ? "reader" : null,
                        card.ReaderReplica ? card.ReplicaBorrowed ? "borrowed-replica" : "replica" : null,
                        card.Reasoner ? "reasoner" : null,
                        placement.Pinned && CardLaneGuard.On(card.Card.Uuid)?.Running > 0 ? "ocr" : null,
                    }.OfType<string>().DefaultIfEmpty("idle"))))
                .ToArray();
        }
        // An unplaced setup with exactly one card reports it as "all". Several unplaced cards, or
        // none, give no card lines.
        return inventory?.Count == 1
            ? new[] { (inventory[0].Uuid, inventory[0].Index, "all") }
            : Array.Empty<(string Uuid, int Index, string Role)>();
    }

    /// <summary>Write a batch reading's report lines to the engine log from the counters' change since the metering window opened.</summary>
    internal static void Write(Open open, string batchId, int pages, int documents, double wallMilliseconds,
        double decodeWallMilliseconds, int decodeLanes, int notReachedDocuments = 0, int notReachedPages = 0)
    {
        try
        {
            var end = Snapshot();
            // The placement is read once, so the roles and the inventory come from the same
            // placement.
            var placement = GraphicsPlacement.Known;
            var figures = Compute(pages, wallMilliseconds, decodeWallMilliseconds, decodeLanes,
                open.Start, end, Roles(placement, placement?.Inventory ?? CardBusyMeter.LastInventory));
            // Kinds is built in AskKind order, so indexes 0 to 3 are Fields, LineItems, CloserLook
            // and Setup; reordering the enum silently relabels these lines.
            var (fields, lineItems, closerLook, setup) = (figures.Kinds[0], figures.Kinds[1], figures.Kinds[2], figures.Kinds[3]);
            if (notReachedDocuments > 0)
            {
                EngineLog.Write($"Batch reading {EngineLogTerm.Word(batchId)}: " +
                    $"stopped; {pages} page(s), {documents} document(s) read in this run, {figures.PagesPerMinute} pages/min " +
                    $"over {Math.Round(wallMilliseconds / 1000.0)} s; {notReachedDocuments} document(s) ({notReachedPages} page(s)) not reached, left as they were; " +
                    $"reader asks per page: fields {fields.AsksPerPage} ({fields.Asks} asks, {fields.MeanSeconds} s each, {fields.OutOfRoom} out of room), " +
                    $"line-items {lineItems.AsksPerPage} ({lineItems.Asks}, {lineItems.MeanSeconds} s, {lineItems.OutOfRoom} out of room), " +
                    $"closer-look {closerLook.AsksPerPage} ({closerLook.Asks}, {closerLook.MeanSeconds} s, {closerLook.OutOfRoom} out of room), " +
                    $"setup {setup.AsksPerPage} ({setup.Asks}, {setup.MeanSeconds} s, {setup.OutOfRoom} out of room); " +
                    $"page drawing {decodeLanes} lane(s) {figures.DecodeBusyPercent}% busy; {figures.Cards.Count} card(s) below.");
            }
            else
            {
                EngineLog.Write($"Batch reading {EngineLogTerm.Word(batchId)}: " +
                    $"{pages} page(s), {documents} document(s), {figures.PagesPerMinute} pages/min " +
                    $"over {Math.Round(wallMilliseconds / 1000.0)} s; " +
                    $"reader asks per page: fields {fields.AsksPerPage} ({fields.Asks} asks, {fields.MeanSeconds} s each, {fields.OutOfRoom} out of room), " +
                    $"line-items {lineItems.AsksPerPage} ({lineItems.Asks}, {lineItems.MeanSeconds} s, {lineItems.OutOfRoom} out of room), " +
                    $"closer-look {closerLook.AsksPerPage} ({closerLook.Asks}, {closerLook.MeanSeconds} s, {closerLook.OutOfRoom} out of room), " +
                    $"setup {setup.AsksPerPage} ({setup.Asks}, {setup.MeanSeconds} s, {setup.OutOfRoom} out of room); " +
                    $"page drawing {decodeLanes} lane(s) {figures.DecodeBusyPercent}% busy; {figures.Cards.Count} card(s) below.");
            }
            // The staged asks' stages, after the summary: where each ask's time went, each a mean in milliseconds.
            if (AskStages(open.Start, end) is (var stagedCount, var stages))
            {
                static double M(double[] mean, AskStage stage) => mean[(int)stage];
                var accounted = M(stages, AskStage.Start) + M(stages, AskStage.Wait) + M(stages, AskStage.Build)
                    + M(stages, AskStage.Request) + M(stages, AskStage.Server) + M(stages, AskStage.Parse);
                EngineLog.Write($"Batch reading {EngineLogTerm.Word(batchId)} ask stages, mean ms over {stagedCount} ask(s): "
                    + $"reader start {M(stages, AskStage.Start)}, slot wait {M(stages, AskStage.Wait)}, prompt build {M(stages, AskStage.Build)}, "
                    + $"request body {M(stages, AskStage.Request)}, server {M(stages, AskStage.Server)} (prompt and images {M(stages, AskStage.Prompt)}, "
                    + $"answer {M(stages, AskStage.Decode)}, server outside its timings {Math.Max(0, M(stages, AskStage.Server) - M(stages, AskStage.Prompt) - M(stages, AskStage.Decode))}), answer parse {M(stages, AskStage.Parse)}, "
                    + $"route and admission {Math.Max(0, M(stages, AskStage.Wall) - accounted)}; whole ask {M(stages, AskStage.Wall)}.");
            }
            // Every document stage that ran over the batch, with its longest run.
            if (open.Start.DocumentStages is { } stagesAtStart
                && end.DocumentStages is { } stagesAtEnd
                && DocumentStageClock.Over(stagesAtStart, stagesAtEnd) is { Count: > 0 } stageFigures)
            {
                foreach (var (name, seconds, runs, longestSeconds) in stageFigures)
                {
                    EngineLog.Write($"Batch reading {EngineLogTerm.Word(batchId)} document stage {EngineLogTerm.Word(name)}: "
                        + $"{seconds} s in all over {runs} run(s), longest run this engine run {longestSeconds} s.");
                }
            }
            var slotsHeld = SlotsHeld(open.Start, end, wallMilliseconds);
            // Each reader's own share of the batch: its asks, how many it held per slot on average, the seconds each cost, and the slots it held over the window.
            foreach (var (reader, count, inFlightPerSlot, meanSeconds) in ReaderFigures(open.Start, end))
            {
                EngineLog.Write($"Batch reading {EngineLogTerm.Word(batchId)} reader {EngineLogTerm.Word(reader)}: {count} ask(s), {inFlightPerSlot} asks held per slot as each came, {meanSeconds} s each, " +
                    $"{slotsHeld.GetValueOrDefault(reader)} slot(s) held on average over the batch.");
            }
            foreach (var card in figures.Cards)
            {
                if (card.BusyPercent is { } busy)
                {
                    EngineLog.Write($"Batch reading {EngineLogTerm.Word(batchId)} card {card.Index} {EngineLogTerm.Word(card.Uuid)}: {EngineLogTerm.Word(card.Role)}, {busy}% busy over {card.Samples} sample(s).");
                }
                else
                {
                    EngineLog.Write($"Batch reading {EngineLogTerm.Word(batchId)} card {card.Index} {EngineLogTerm.Word(card.Uuid)}: {EngineLogTerm.Word(card.Role)}, busy share unmeasured (no reading taken).");
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The report is observational: a failure here never fails a reading.
        }
    }

    /// <summary>An open batch metering window: start counters whose delta the end figures come from, disposed at the batch's end.</summary>
    internal sealed class Open : IDisposable
    {
        private readonly IDisposable sampling;

        public Open(Counters start, IDisposable sampling)
        {
            Start = start;
            this.sampling = sampling;
        }

        internal Counters Start { get; }

        /// <summary>
        /// Disposing ends the card sampling that Begin opened. Write does not dispose, so the
        /// caller owns the window's lifetime.
        /// </summary>
        public void Dispose() => sampling.Dispose();
    }
}
