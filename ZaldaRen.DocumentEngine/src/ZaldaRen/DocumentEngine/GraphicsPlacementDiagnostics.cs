/*
 * Builds a diagnostic snapshot, as nested anonymous objects, of how graphics cards are shared
 * among the reader, its replicas, the reasoner, OCR lanes, table and extraction work. A "replan"
 * query first clears the known placement, but only when there is no current share, no live tenant
 * and no reader on a card; otherwise it reports "cards-in-use". It then reads the placement,
 * share, live tenant counts, free memory and busy meters once and projects each inventory card
 * into an entry with its tenants. Live counts are also grouped per card into a topology that feeds
 * the reader offload explanation, and plan-wide flags and table and layout lane plans close the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

internal static class GraphicsPlacementDiagnostics
{
    internal static object Describe(string query)
    {
        // Both values are echoed in the result so the caller can see whether a replan happened or
        // why it was refused.
        bool replanned = false; string? blocked = null;
        // Matching ignores surrounding spaces and case; a null or any other query skips straight
        // to reporting.
        if (string.Equals(query?.Trim(), "replan", StringComparison.OrdinalIgnoreCase))
        {
            // Re-plan only when nothing is in flight.
            if (ResourceBudget.CurrentShare == null && GraphicsPlacement.LiveTenants().Count == 0 && !ResourceBudget.ReaderOnCard)
            { GraphicsPlacement.Forget(); replanned = true; }
            else blocked = "cards-in-use";
        }
        // When no placement is known, Decide(false) is asked for one; a null placement is still
        // allowed, and the later fallbacks report it, for example reason "no NVIDIA card
        // answered".
        var placement = GraphicsPlacement.Known ?? GraphicsPlacement.Decide(false);
        var share = ResourceBudget.CurrentShare;
        var live = GraphicsPlacement.LiveTenants();
        var freeNow = GraphicsCards.FreeByCard(false, out _);
        var busy = CardBusyMeter.Snapshot();
        // A null placement gives an empty inventory, so this lambda never runs with placement null
        // and the placement! inside it is only reached with a placement.
        var cards = (placement?.Inventory ?? Array.Empty<GraphicsCard>()).Select(card =>
        {
            var plan = placement!.On(card.Uuid);
            string key = card.Uuid.ToUpperInvariant();
            // Looks up the live count for this card's upper-cased uuid and the given kind, giving
            // 0 when there is no entry.
            int tenant(string kind) => live.TryGetValue((key, kind), out var held) ? held : 0;
            bool measured = string.Equals(card.Uuid, placement.MeasuredUuid, StringComparison.OrdinalIgnoreCase);
            // Lanes count only when the card has a plan and the share's OCR plan uses the GPU.
            // Without per-card lane cards, all lanes go to the measured card: with Lanes 4, the
            // measured card shows 4 and every other card 0.
            int ocrLanes = plan is { } p && share?.OcrPlan is { UsesGpu: true } lp
                ? (lp.LaneCards is null ? (measured ? lp.Lanes : 0) : lp.LanesOn(card.Uuid)) : 0;
            var tenants = new List<object>();
            bool reading = tenant("reader") > 0 || (measured && ResourceBudget.ReaderOnCard);
            if (plan?.Reader == true || (measured && ResourceBudget.ReaderOnCard))
                tenants.Add(new { kind = "reader", placed = plan?.Reader ?? false, pinned = false, slots = plan?.Reader == true ? share?.ReaderSlots : null, claimed = reading, serving = reading, load = SemanticExtractionClient.LoadOf("primary") });
            // A held reader on this card.
            var heldReader = ReaderCardReclaim.HeldReaders().FirstOrDefault(held => string.Equals(held.Card, card.Uuid, StringComparison.OrdinalIgnoreCase));
            // The replica is stopping for the reasoner when it gives back its card and a held
            // reader here has left the "reading" state.
            bool replicaStoppingForReasoner = plan is { ReaderReplica: true, ReplicaGivesBack: true } && heldReader is not null && heldReader.State != "reading";
            // A held reader on a card with no planned replica is listed as its own pinned,
            // unplaced reader; with a replica, its state feeds the replica entry instead.
            if (heldReader is not null && (plan is null || !plan.ReaderReplica))
                tenants.Add(new { kind = "reader", placed = false, pinned = true, serving = true, state = heldReader.State, claimed = heldReader.State == "reading" && tenant("reader") > 0 });
            if (plan is { ReaderReplica: true })
            {
                // The replica is claimed only when live readers exist and it is neither lent to
                // the reasoner nor stopping for it.
                tenants.Add(new
                {
                    kind = "reader", placed = true, pinned = true, slots = plan.ReplicaSlots,
                    borrowed = plan.ReplicaBorrowed, stoppingForReasoner = replicaStoppingForReasoner,
                    state = replicaStoppingForReasoner ? heldReader!.State
                        : (GraphicsPlacement.ReplicaLentOn(card.Uuid) ? "stopped-for-reasoner" : "serving"),
                    serving = tenant("reader") > 0,
                    claimed = tenant("reader") > 0 && !GraphicsPlacement.ReplicaLentOn(card.Uuid) && !replicaStoppingForReasoner,
                    load = SemanticExtractionClient.LoadOf(card.Uuid)
                });
            }
            // A reasoner with live admissions is listed even on a card whose plan does not place
            // it.
            if (plan?.Reasoner == true || tenant("reasoner") > 0)
                tenants.Add(new { kind = "reasoner", placed = plan?.Reasoner ?? false, reservedMiB = plan?.ReasonerReserveMiB ?? 0, sharedWithReader = plan?.Reasoner == true && plan.Reader, admitted = tenant("reasoner"), claimed = tenant("reasoner") > 0 });
            // OCR lanes can be live without a reader or reasoner on the card,
            // so surface them either way.
            int heldNow = GraphicsPlacement.LanesLentOn(card.Uuid) > 0 ? 0
                : CardLaneGuard.On(card.Uuid) is { } admitted
                    ? admitted.Running
                    : placement.Pinned ? tenant("ocr") : ocrLanes;   // pins are not lanes, so count the live ones directly
            // heldNow is 0 while lanes are lent, else the guard's running count, else the live OCR
            // count under a pin or the planned lanes. Under a pin, claimed also needs live OCR
            // work.
            if (ocrLanes > 0 || tenant("ocr") > 0)
                tenants.Add(new
                {
                    kind = "ocr", planned = ocrLanes, admitted = ocrLanes,
                    displaced = plan is { Reasoner: true, Reader: false } && placement.Separate,
                    state = GraphicsPlacement.LanesLentOn(card.Uuid) > 0 ? "retired-for-reasoner" : "running",
                    retiredMiB = GraphicsPlacement.LanesLentOn(card.Uuid),
                    heldMiB = CardLaneGuard.On(card.Uuid)?.Running,
                    retiredByGuardMiB = CardLaneGuard.On(card.Uuid)?.HeldByGuard ?? 0,
                    heldAtStartMiB = CardLaneGuard.On(card.Uuid) is { } guard ? guard.HeldAtStart
                        : (share?.OcrPlan.HeldAtStart?.GetValueOrDefault(card.Uuid) ?? 0),
                    observedLaneMiB = CardLaneGuard.ObservedLaneMegabytes(card.Uuid),
                    floorMiB = CardLaneGuard.On(card.Uuid)?.FloorMiB,
                    // A pin reserves the card: show what it holds now, not the planned lanes.
                    heldNowMiB = placement.Pinned ? tenant("ocr") : (int?)null,
                    claimed = heldNow > 0 && (!placement.Pinned || tenant("ocr") > 0)
                });
            // Table and extraction entries appear only while completions are in flight, and
            // heldMiB repeats that in-flight count.
            if (tenant("table") > 0)
                tenants.Add(new { kind = "table", completionsInFlight = tenant("table"), maxTokens = 1024, surfaceTokens = 256, heldMiB = tenant("table"), replicaEquivalent = true });
            if (tenant("selmetec-extract") > 0)
                tenants.Add(new { kind = "selmetec-extract", completionsInFlight = tenant("selmetec-extract"), maxTokens = 2560, surfaceTokens = 256, heldMiB = tenant("selmetec-extract"), replicaEquivalent = true });
            // smActiveMean is the busy meter's milliseconds averaged per round to one decimal, and
            // null with no rounds, so nothing is divided by zero.
            return new
            {
                index = card.Index, uuid = card.Uuid, name = card.Name,
                totalMiB = card.TotalMiB, freeNowMiB = freeNow != null && freeNow.TryGetValue(card.Uuid, out var freeNvml) ? freeNvml : (int?)null, freeAtStartMiB = card.FreeMiB,
                pciBusId = card.PciBusId, linkWidth = card.LinkWidth, allowed = card.Allowed,
                rank = plan?.Rank, score = plan?.Score,
                smActiveMean = busy.TryGetValue(card.Uuid, out var meter) && meter.Rounds > 0
                    ? Math.Round(meter.Milliseconds / meter.Rounds, 1) : (double?)null,
                tenants
            };
        }).ToArray();
        // Keeps positive counts and groups them by card uuid, ignoring case, into sorted distinct
        // kinds: {("gpu-a","ocr"):2, ("GPU-A","reader"):1, ("gpu-b","table"):0} becomes {"GPU-A":
        // ["ocr","reader"]}, and gpu-b drops out.
        var topology = live
            .Where(pair => pair.Value > 0)
            .GroupBy(pair => pair.Key.Item1, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key.ToUpperInvariant(),
                group => (IReadOnlyList<string>)new List<string>(group
                    .Select(pair => pair.Key.Item2).Distinct().Order(StringComparer.Ordinal)),
                StringComparer.OrdinalIgnoreCase);
        // Why the reader does not hold a card, and what is blocking its return.
        var readerSince = ReaderCardReclaim.ReaderOnProcessorSince;
        // A recorded processor start time wins even when the budget also reports a reader on a
        // card.
        string readerPlace = readerSince is not null ? "processor"
            : ResourceBudget.ReaderOnCard ? "card" : "not-started";
        var readerWhen = readerSince;
        var readerMoment = readerSince;
        var readerDeviceGpus = new List<GraphicsCard>();
        // Every card in the plan is passed as a candidate for the reader's return.
        readerDeviceGpus.AddRange((placement?.Cards ?? Array.Empty<CardPlan>()).Select(plan => plan.Card));
        var readerOffloadReadings = new
        {
            place = readerPlace,
            heldSince = readerWhen,
            why = ReaderCardReclaim.ReaderSentence(
                readerMoment, readerDeviceGpus, freeNow, topology, null),
            heldReaders = ReaderCardReclaim.HeldReaders().Select(held => new
            {
                card = held.Card, state = held.State, freeMiB = held.FreeMiB
            }).ToArray()
        };
        // ocrLanes here is the plan-wide lane count, and is 0 whenever the OCR plan does not use
        // the GPU.
        return new
        {
            readerOffload = readerOffloadReadings,
            ranked = placement is not null,
            pinned = placement?.Pinned ?? false,
            separate = placement?.Separate ?? false,
            rankedBy = placement?.RankedBy,
            reason = placement?.Reason ?? "no NVIDIA card answered",
            plannedAt = placement?.PlannedAt,
            allowListPresent = GraphicsCards.AllowListSet,
            readerUuid = placement?.ReaderUuid,
            reasonerUuid = placement?.ReasonerUuid,
            ocrLanes = share?.OcrPlan is { UsesGpu: true } op ? op.Lanes : 0,
            replanned,
            blocked,
            ocrCpuWhileStrongerPlanWaits = GraphicsPlacement.StrongerPlanWaits(freeNow),
            cards,
            peakLaneLoops = GraphicsPlacement.LiveProcesses()
                .Select(process => new { pid = process.Item1, kind = process.Item2, model = process.Item3 })
                .ToArray(),
            table = new
            {
                siteDevices = TableCardLanes.Site is not null,
                farSlots = SupplementalEvidencePool.LastCardLanePlan?.Item2,
                farFitAt = SupplementalEvidencePool.LastCardLanePlan?.Item3
            },
            layout = new
            {
                farSlots = LayoutFieldReaderPool.LastCardLanePlan?.Item2,
                farFitAt = LayoutFieldReaderPool.LastCardLanePlan?.Item3
            }
        };
    }
}
