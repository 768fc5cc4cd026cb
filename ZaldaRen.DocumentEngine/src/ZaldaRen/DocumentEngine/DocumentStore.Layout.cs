using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// A member stands in its layout's match index unless the layout corralled it as a copy of
    /// another member, as the stored index reads it back.
    /// </summary>
    private static bool ConfirmedIn(LayoutFingerprint.LearnedLayout layout, string documentId) =>
        layout.Copies?.Contains(documentId) != true;

    /// <summary>
    /// Rebuilds the job's layout index from its verdicted first pages and stores it in one
    /// transaction. Returns the number of learned layouts, 0 when the job may no longer be written
    /// or an empty index was published, and -1 when the snapshot bound holds the rebuild back.
    /// </summary>
    private int BuildLayoutIndexNow(string jobId, string confirmationsKey, int documentCount,
        int? exactSnapshotDocumentBound = null, CancellationToken stop = default)
    {
        // The job's cancellation flag and the engine's process-lifetime token stop a rebuild that has
        // become work nobody needed.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(CloseToken, stop);
        var stopwatch = Stopwatch.StartNew();
        var confirmed = ConfirmedTypesUnlocked(jobId);
        // The cache key is derived from the confirmations read here, not from the caller's
        // confirmationsKey, so the stamp matches the set the rebuild actually learned from.
        var confirmationsKeyForCache = LayoutConfirmationsKeyOf(confirmed);
        // The stored index is stamped with the job's membership watermark, so a later change in
        // membership marks it stale.
        var membershipWatermark = MembershipWatermarkUnlocked(jobId);

        // Run the whole learn over the job's verdicted first pages.
        var keyedPages = FirstPagesWithVerdictKeyedOfUnlocked(jobId);
        var pageRows = keyedPages.Rows;

        if (pageRows.Count == 0)
            return PublishEmptyLayoutIndex(jobId, "the current corpus has no first pages");

        // The caller's expected confirmation count came from the same committed snapshot, but the
        // rebuild queued behind a writer. Learning after that writer would leave the index truthfully
        // stamped for the old confirmation set while query filtering applies the newer one. Hold the
        // rebuild for a fresh caller request instead of creating a valid-looking stale cache.
        if (exactSnapshotDocumentBound is { } exactSnapshotBound
            && (pageRows.Count > exactSnapshotBound || confirmed.Count > exactSnapshotBound))
        {
            Console.Error.WriteLine(
                $"[layout-index] {jobId}: bounded full reconciliation held — exact snapshot has {pageRows.Count} documents and {confirmed.Count} confirmations (limit {exactSnapshotBound})");
            // -1 tells the caller nothing was written, so a stale cache is never stamped as
            // current.
            return -1;
        }

        var confirmedType = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (documentId, typeName, _, confirmedAccepted, _) in pageRows)
            if (confirmedAccepted && !string.IsNullOrWhiteSpace(typeName))
                confirmedType[documentId] = typeName!;
        // A corpus with first pages but no accepted, non-blank confirmed type has nothing to learn
        // from, so an empty index is published instead.
        if (confirmedType.Count == 0)
            return PublishEmptyLayoutIndex(jobId, "the current corpus has no confirmed document type");

        var tuning = LayoutTuningFor(jobId);
        var heldCorpus = keyedPages.Slim();
        var learnedLayouts = LearnWholeJob(jobId, nameof(BuildLayoutIndexNow),
                heldCorpus,
                () => heldCorpus,
                () => keyedPages,
                corpus => [.. corpus.Rows
                    .Where(row => row.Accepted && !string.IsNullOrWhiteSpace(row.Cr))
                    .Select(row => row.DocumentId)],
                tuning, cancellation.Token, true)
            .Result;
        var learned = learnedLayouts.Layouts;
        var linkWeights = learnedLayouts.LinkWeights;
        var testWeights = learnedLayouts.TestWeights;

        // With nothing learned, inherited layouts are only checked against the current pages. This
        // branch never writes a layout index of its own.
        if (learned.Count == 0)
        {
            // Learning proved nothing about this build; inherited layouts are checked against the
            // current confirmed first pages, and those the local truth refutes are forgotten.
            var firstPageOf = pageRows.ToDictionary(p => p.DocumentId, p => p.Page, StringComparer.Ordinal);
            InheritedLayouts? inherited;
            using (Enter(nameof(BuildLayoutIndexNow)))
                inherited = InheritedLayoutsOf(jobId);
            if (inherited is not null)
            {
                // The confirmed first pages' ink is the proof witness for the inherited layouts.
                var inkAdded = new List<(string DocumentId, double FeatureVersion, byte[] Cells)>();
                var inkOfConfirmed = ConfirmedFirstPageInk(
                    confirmedType, firstPageOf, new Dictionary<string, float[]>(), inkAdded);
                var inheritedConfiguration = ConfiguredTypes(jobId);
                var inkLookup = confirmedType
                    .Where(item => firstPageOf.ContainsKey(item.Key))
                    .Select(item => (item.Key, item.Value, firstPageOf[item.Key]))
                    .ToList();
                var retired = InheritedLayoutsLocalTruthRefutes(
                    null, inherited, inkLookup, page => inkOfConfirmed.GetValueOrDefault(page), inheritedConfiguration);
                using var guard = Enter(nameof(BuildLayoutIndexNow));
                using var inheritTransaction = _connection.BeginTransaction();
                // The lock was released during the refutation check, so the job's writability is
                // checked again inside the transaction before anything is written.
                if (!JobMayBeWritten(inheritTransaction, jobId))
                    return 0;
                // Record the inheritance proof's ink grids before forgetting the layouts they refute.
                PersistInkGrids(inkAdded, inheritTransaction);
                ForgetInheritedLayouts(jobId, retired, inheritTransaction);
                inheritTransaction.Commit();
            }

            return PublishEmptyLayoutIndex(jobId, "the current corpus has no proven recurring layout");
        }

        var splits = learned.Where(l => l.Split is not null)
            .ToDictionary(l => l.Id, l => l.Split!, StringComparer.Ordinal);
        var namings = learned.Where(l => l.Naming is not null)
            .ToDictionary(l => l.Id, l => l.Naming!, StringComparer.Ordinal);

        // The match index scores each layout by its confirmed members.
        var layouts = learned.Select(layout => (
            layout.Id,
            layout.DocumentType,
            (IReadOnlyList<string>)layout.Members
                .Where(m => ConfirmedIn(layout, m.DocumentId))
                .Select(m => confirmedType.GetValueOrDefault(m.DocumentId))
                .OfType<string>()
                .ToList(),
            (IReadOnlyList<HashSet<string>>)layout.Members
                .Where(m => ConfirmedIn(layout, m.DocumentId))
                .Select(m => m.Marks)
                .ToList())).ToList();
        var index = new LayoutIndex(layouts, splits, namings);

        // These counters are shared fields, so they are reset here to make the final log report
        // only this rebuild's cache hits and misses.
        _inkCacheHits = 0;
        _inkCacheMisses = 0;
        var pageOf = pageRows.ToDictionary(p => p.DocumentId, p => p.Page, StringComparer.Ordinal);

        // Each layout's confirmed first pages as ink grids. A layout whose confirmed members cannot
        // be rasterized is not scored at all.
        var fitsOf = new Dictionary<string, IReadOnlyList<float[]>>(StringComparer.Ordinal);
        var inkGridsAdded = new List<(string DocumentId, double FeatureVersion, byte[] Cells)>();
        var covered = new Dictionary<string, float[]>(StringComparer.Ordinal);
        foreach (var layout in learned)
        {
            var confirmedFits = new List<float[]>();
            var confirmedMembers = 0;
            foreach (var member in layout.Members)
            {
                var memberConfirmed = ConfirmedIn(layout, member.DocumentId);
                if (memberConfirmed) confirmedMembers++;
                // Members without a first page in this corpus are skipped. They still count toward
                // confirmedMembers, which lowers the usable ratio.
                if (!pageOf.TryGetValue(member.DocumentId, out var page)) continue;
                var grid = InkGridUnlocked(page, inkGridsAdded);
                // A page that cannot be rasterized adds no fit, but its member still counts as
                // confirmed.
                if (grid is null) continue;
                if (memberConfirmed) confirmedFits.Add(grid);
                // Covered firsts are recorded under every member document.
                covered[member.DocumentId] = grid;
            }

            // A layout without enough rasterized confirmed members gets no fitsOf entry, so it is
            // never scored on ink.
            if (InkIsUsable(confirmedFits.Count, confirmedMembers))
                fitsOf[layout.Id] = confirmedFits;
        }

        index.LearnInk(fitsOf);
        InheritedLayouts? inheritedForCredit;
        using (Enter(nameof(BuildLayoutIndexNow)))
            inheritedForCredit = InheritedLayoutsOf(jobId);
        // Credits are worked out before the snapshot is built because each entry carries its
        // layout's credit.
        var credits = CreditsToInherited(learned, confirmedType, pageOf, covered, inheritedForCredit, tuning);

        // The grids in covered are passed in as a cache, so confirmed pages already rasterized
        // above are not rasterized a second time.
        var confirmedInk = ConfirmedFirstPageInk(confirmedType, pageOf, covered, inkGridsAdded);
        var confirmedLookup = confirmedType.Where(item => pageOf.ContainsKey(item.Key))
            .Select(item => (item.Key, item.Value, pageOf[item.Key])).ToList();
        var plan = PlanLayoutMaps(jobId, learned, confirmedType, pageOf);

        var matchMembers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var layout in learned)
            foreach (var member in layout.Members)
                matchMembers.UnionWith(member.Marks);
        // Weights are trimmed to the fields that appear in some layout member. The returned scale
        // is persisted with them.
        var (linkWeightFrequency, matchLinkScale) = TrimWeights(linkWeights, matchMembers);
        var (testWeightFrequency, matchTestScale) = TrimWeights(testWeights, matchMembers);
        var computedAt = DateTimeOffset.UtcNow.ToString("O");
        var snapshot = WithLayoutTruth(jobId, new LayoutIndexSnapshot([..learned.Select(layout => new LayoutSnapshotEntry(
            layout.Id,
            layout.DocumentType,
            // Each member's confirmed type, empty for members without one.
            [..layout.Members.Select(member => confirmedType.GetValueOrDefault(member.DocumentId, ""))],
            [..layout.Members.Select(member => member.Marks.ToList())],
            [..layout.Members.Select(member => member.DocumentId)],
            layout.Split?.Family,
            layout.Split?.Marks.ToList(),
            layout.Naming?.Marks.ToList(),
            layout.Naming?.HasContrast,
            credits.GetValueOrDefault(layout.Id),
            // Copies are persisted only when the layout actually corrals any, and sorted so the
            // stored set is stable across runs.
            layout.Copies is { Count: > 0 } copies
                ? [.. copies.Order(StringComparer.Ordinal)]
                : null))],
            fitsOf.ToDictionary(entry => entry.Key, entry => entry.Value.ToList()),
            linkWeightFrequency, testWeightFrequency, matchLinkScale, matchTestScale, tuning),
            inheritedForCredit, confirmedLookup, page => confirmedInk.GetValueOrDefault(page));
        var preparedIndex = PrepareStoredLayoutIndex(snapshot);
        var matchConfiguration = ConfiguredTypes(jobId);
        // Evaluate the inherited layouts against the final local maps before opening the write
        // transaction, and retire the refuted ones inside it.
        var conflictDropWatch = Stopwatch.StartNew();
        // This runs before the write lock is taken, so the lock is held only for the writes. The
        // refuted set depends on the final snapshot, so it is computed after the snapshot is
        // built.
        var dropped = InheritedLayoutsLocalTruthRefutes(
            snapshot, inheritedForCredit, confirmedLookup, page => confirmedInk.GetValueOrDefault(page), matchConfiguration);
        long conflictDropMs = conflictDropWatch.ElapsedMilliseconds;

        using var writeGuard = Enter(nameof(BuildLayoutIndexNow));
        var publishTimer = Stopwatch.StartNew();
        using var transaction = _connection.BeginTransaction();
        // The job can become unwritable while learning ran outside the lock; in that case nothing
        // from this rebuild is stored and 0 is returned.
        if (!JobMayBeWritten(transaction, jobId)) return 0;
        // Each slot holds the elapsed milliseconds of one write step, in the order of the log
        // fields below.
        var timings = new long[6];
        var timer = Stopwatch.StartNew();
        PersistInkGrids(inkGridsAdded, transaction);
        timings[0] = timer.ElapsedMilliseconds;
        timer.Restart();
        RebuildLayoutFieldMaps(jobId, learned, confirmedType, pageOf,
            null, transaction, plan);
        timings[1] = timer.ElapsedMilliseconds;
        timer.Restart();
        RebuildLayoutTableMaps(jobId, learned, pageOf, null, transaction, plan);
        timings[2] = timer.ElapsedMilliseconds;
        timer.Restart();
        RebuildLayoutNumericTableMaps(jobId, learned, pageOf, null, transaction, plan);
        timings[3] = timer.ElapsedMilliseconds;
        timer.Restart();
        RebuildLayoutLineItemDescriptionMaps(jobId, learned, null, transaction, plan);
        timings[4] = timer.ElapsedMilliseconds;
        timer.Restart();
        RetireInheritedNumericMapsAfterLocalTruth(jobId, pageOf, transaction);
        timings[5] = timer.ElapsedMilliseconds;
        // Inherited layouts are forgotten only after the local maps in this transaction are
        // rebuilt, so the commit replaces them in a single step.
        ForgetInheritedLayouts(jobId, dropped, transaction);
        // The stamp records the confirmation key and the confirmed set read at the start, together
        // with the membership watermark. A later change to either marks this index stale, and it
        // is not silently trusted.
        WriteStoredLayoutIndex(transaction, jobId, confirmationsKeyForCache, documentCount,
            preparedIndex,
            new LayoutCacheStamp(
                "full",
                confirmationsKeyForCache,
                computedAt,
                JsonSerializer.Serialize(confirmed),
                "[]",
                membershipWatermark,
                confirmed.Count));
        transaction.Commit();
        // search_ms is the total time minus the time spent in the write phase, which also includes
        // waiting for the lock.
        EngineLog.Write($"Layout index published kind=full layouts={learned.Count}" +
            $" search_ms={stopwatch.ElapsedMilliseconds - publishTimer.ElapsedMilliseconds}" +
            $" gate_ms={publishTimer.ElapsedMilliseconds}" +
            $" ink_ms={timings[0]}" +
            $" field_maps_ms={timings[1]}" +
            $" table_maps_ms={timings[2]}" +
            $" numeric_maps_ms={timings[3]}" +
            $" description_maps_ms={timings[4]}" +
            $" retire_ms={timings[5]}" +
            $" refute_ms={conflictDropMs}");
        Console.Error.WriteLine($"[layout-index] {jobId}: background rebuild done in {stopwatch.ElapsedMilliseconds}ms — " +
            $"{learned.Count} layouts, ink cache {_inkCacheHits} hits / {_inkCacheMisses} misses");
        return learned.Count;
    }
}
