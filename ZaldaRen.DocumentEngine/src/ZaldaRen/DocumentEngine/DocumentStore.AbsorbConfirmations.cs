/*
 * Folds document-type confirmations made since the cached layout index was built into that index,
 * so the full layout search need not run again. It refuses, through AbsorbRefused with a reason,
 * unless all of the following hold: the index comes from the same algorithm, every confirmation it
 * rests on still holds unchanged, between 1 and 200 confirmations were added, and document
 * membership and count have not moved too far. It then loads the full snapshot at the revision
 * whose header it read first. Each new confirmation either fills a slot that already holds its
 * document or joins the layout the saved index matches it to, when the fingerprint allows. It then
 * adjusts contrast, distinguishing marks, ink grids and printed titles, rebuilds the index and
 * requires that it joins no first page to a layout that does not hold it. Publication happens in
 * one transaction that first checks the index was not republished meanwhile.
 */
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
using ZaldaRen.SemanticReader;
using SkiaSharp;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Test hook called with the job id and the stage "publish" after all planning is done and
    /// before the write transaction opens, so a test can change the store in that gap.
    /// </summary>
    internal Action<string, string>? BeforeAbsorbPublishForTests { get; set; }

    // Reads the cached index, decides whether what was confirmed since can be
    // absorbed into it, and confirms the re-read revision still matches
    private AbsorbOutcome TryAbsorbConfirmations(string jobId)
    {
        var stopwatch = Stopwatch.StartNew();
        StoredLayoutIndex? stored;
        // Only the header is read here. The full snapshot is loaded later and compared by
        // revision, so a rewrite between the two reads is caught rather than mixed.
        using (EnterRead()) stored = ReadStoredLayoutHeader(_readConnection, null, jobId);
        if (stored == null) return AbsorbRefused(jobId, "there is no cached index to absorb into");
        var cached = stored.Header;

        if (!string.Equals(cached.Algorithm, LayoutAlgorithmVersion, StringComparison.Ordinal))
            return AbsorbRefused(jobId, "the cached index was built by a different algorithm");
        // The recorded confirmation list and membership mark are what the checks below compare
        // against; without them nothing can be proven unchanged.
        if (cached.ConfirmedJson == null || cached.MembershipMark == null)
            return AbsorbRefused(jobId, "the cached index does not record what it accounted for");

        List<ConfirmedDocument>? recorded;
        try { recorded = JsonSerializer.Deserialize<List<ConfirmedDocument>>(cached.ConfirmedJson); }
        catch (JsonException) { return AbsorbRefused(jobId, "the cached confirmation list cannot be read"); }
        // A JSON text of null deserializes to null and lands here rather than in the catch.
        if (recorded == null) return AbsorbRefused(jobId, "the cached confirmation list is empty");

        var stamped = new Dictionary<string, string>(StringComparer.Ordinal);
        // If a document id appears twice, the later entry overwrites the earlier one; the loop
        // over held confirmations does the same.
        foreach (var entry in recorded) stamped[entry.DocumentId] = entry.DocumentType;

        // A confirmation the index rests on must still exist, unchanged; one that
        // was withdrawn or re-answered leaves the layouts without their weight
        var held = ConfirmedTypesUnlocked(jobId);
        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in held) current[entry.DocumentId] = entry.DocumentType;
        // Example: recorded {A: invoice} with A now held as receipt, or no longer held at all,
        // refuses. The ordinal comparison means a change of letter case also counts as
        // re-answered.
        foreach (var (documentId, type) in stamped)
            if (!current.TryGetValue(documentId, out var now) || !string.Equals(now, type, StringComparison.Ordinal))
                return AbsorbRefused(jobId, "a confirmation the cached index rests on was withdrawn or re-answered");

        // What has been confirmed since
        var added = held.Where(entry => !stamped.ContainsKey(entry.DocumentId))
            .OrderBy(entry => entry.DocumentId, StringComparer.Ordinal).ToList();
        // The additions are sorted ordinally by id, so joins run in a fixed order; this matters
        // because each join changes the marks and weights that later ones are tested against.
        if (added.Count == 0) return AbsorbRefused(jobId, "nothing was confirmed that the cached index has not already accounted for");

        if (added.Count > 200)
            return AbsorbRefused(jobId, $"{added.Count} new confirmations is past what absorbing is for");
        // FullConfirmedCount is carried forward unchanged by every incremental stamp, so this
        // limit is cumulative. Example: a full search at 5000 confirmations and 6001 held now
        // refuses.
        if (current.Count - cached.FullConfirmedCount > 1000)
            return AbsorbRefused(jobId, "too much has been absorbed since the last full search");

        // Absorbing only adds confirmations; documents that were split, merged,
        // removed or arrived in numbers since the index was built call for the
        // full search
        if (!string.Equals(MembershipWatermarkUnlocked(jobId), cached.MembershipMark, StringComparison.Ordinal))
            return AbsorbRefused(jobId, "documents were split, merged or had pages removed since the index was built");
        var documentCount = DocumentCountUnlocked(jobId);
        if (documentCount < cached.DocumentCount)
            return AbsorbRefused(jobId, "documents have been removed since the index was built");
        // Example: a cached count of 300 passes with up to 699 documents now and refuses at 700.
        if (documentCount - cached.DocumentCount >= 400)
            return AbsorbRefused(jobId, "too many documents have arrived since the index was built");

        // Test hook between the header read and the full load, where a concurrent rewrite would
        // bump the revision.
        BeforeAbsorbIndexReadForTests?.Invoke();

        var copy = LoadLayoutIndexCacheUnlocked(jobId, LayoutIndexParts.Full);
        if (copy == null || copy.Revision != stored.Revision) return AbsorbRefused(jobId, "the cached index changed while it was being read");
        var snapshot = copy.Snapshot;
        if (snapshot == null) return AbsorbRefused(jobId, "the cached index cannot be read");
        // Joins extend both weight maps and MayJoin reads them, so an index saved without them
        // cannot be absorbed into.
        if (snapshot.LinkWeights == null || snapshot.TestWeights == null)
            return AbsorbRefused(jobId, "the cached index does not carry the weights its search used");
        // Members, Marks and Confirmed are parallel lists indexed by slot; every slot lookup below
        // depends on their counts being equal.
        foreach (var entry in snapshot.Layouts)
            if (entry.Members == null || entry.Members.Count != entry.Marks.Count || entry.Confirmed.Count != entry.Marks.Count)
                return AbsorbRefused(jobId, "the cached index does not say which documents its layouts hold");
        var index = IndexFrom(snapshot);
        if (index == null) return AbsorbRefused(jobId, "the cached index cannot be rebuilt");

        var currentFirstPages = ConfirmedFirstPagesUnlocked(jobId);
        var firstPages = new Dictionary<string, PageResult>(StringComparer.Ordinal);
        var areaDPIs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var page in currentFirstPages)
        {
            firstPages[page.DocumentId] = page.FirstPage;
            // Only verified first pages with a non-blank TypeGuid give a type to check against; an
            // addition without one is deferred.
            if (page.Verified && !string.IsNullOrWhiteSpace(page.TypeGuid)) areaDPIs[page.DocumentId] = page.TypeGuid!;
        }
        InheritedLayouts inherited;
        // Inherited layouts are read under the write lock and fed to both rebuilds.
        using (Enter("TryAbsorbConfirmations")) inherited = InheritedLayoutsOf(jobId, null);
        List<(string, string, PageResult, bool, string)> localPages;
        using (EnterRead()) localPages = LegacyLayoutPages(_readConnection, null, jobId, false);
        // The pages every rebuilt index is checked against: verified current first pages plus
        // legacy pages flagged by Item4 that carry a non-blank Item2.
        var membershipPages = currentFirstPages
            .Where(page => page.Verified && !string.IsNullOrWhiteSpace(page.TypeGuid))
            .Select(page => (DocumentId: page.DocumentId, DPI: page.TypeGuid!, FirstPage: page.FirstPage))
            .Concat(localPages
                .Where(page => page.Item4 && !string.IsNullOrWhiteSpace(page.Item2))
                .Select(page => (DocumentId: page.Item1, DPI: page.Item2!, FirstPage: page.Item3)))
            .ToList();
        // The weight maps are copied so labels added for a join, and removed again when it fails,
        // never touch the snapshot's own maps.
        var links = new Dictionary<string, double>(snapshot.LinkWeights, StringComparer.Ordinal);
        var tests = new Dictionary<string, double>(snapshot.TestWeights, StringComparer.Ordinal);
        // A label minted after the index was built is not in the saved range;
        // its weight is the range's own answer, not a confirmation count, so
        // the additions join at it — and leave with it if the marks do not fit
        var linkDefault = snapshot.UnknownLinkWeight > 0 ? snapshot.UnknownLinkWeight : LayoutFingerprint.DefaultMarkWeight;
        var testDefault = snapshot.UnknownTestWeight > 0 ? snapshot.UnknownTestWeight : LayoutFingerprint.DefaultMarkWeight;

        // The marks of each layout, indexed by position, and the layout and
        // slot holding each document
        var storedMarks = new List<List<HashSet<string>>>(snapshot.Layouts.Count);
        // TryAdd keeps the first layout and slot seen when a document is listed more than once.
        var layoutByDoc = new Dictionary<string, (int Layout, int Slot)>(StringComparer.Ordinal);
        var layoutById = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < snapshot.Layouts.Count; i++)
        {
            var entry = snapshot.Layouts[i];
            storedMarks.Add(entry.Marks.Select(marks => new HashSet<string>(marks, StringComparer.Ordinal)).ToList());
            layoutById[entry.Id] = i;
            for (var g = 0; g < entry.Members.Count; g++)
                layoutByDoc.TryAdd(entry.Members[g], (i, g));
        }
        // Each layout's grids are copied into a list so joined ink can be appended without
        // changing snapshot.Ink.
        var inkByLayout = snapshot.Ink.ToDictionary(entry => entry.Key, entry => entry.Value.ToList(), StringComparer.Ordinal);
        // Grids read fresh during matching gather here and are written inside the publishing
        // transaction.
        var pendingGrids = new List<(string Run, double Target, byte[] Values)>();
        // A page's ink grid, read from the cache or the preview; grids read fresh are stored with the index.
        float[]? InkOf(PageResult page) => InkGridUnlocked(page, pendingGrids);
        // The first page an index joins to a layout that does not hold its document, described; null
        // when every join agrees with the layouts' members.
        string? JoinAgreesWithRebuild(LayoutIndex built, IEnumerable<(string DocumentId, string DPI, PageResult FirstPage)> pages)
        {
            foreach (var page in pages)
            {
                // Pages the index joins to no layout are skipped, not counted as disagreement.
                if (built.Match(page.FirstPage, InkOf!).LayoutId is not { } joined) continue;
                // Checked against snapshot.Layouts, which by then includes the members joined
                // during this absorb.
                if (!snapshot.Layouts.Any(entry => entry.Id == joined && entry.Members?.Contains(page.DocumentId) == true))
                    return $"{page.DocumentId} belongs with {joined}";
            }
            return null;
        }
        var updated = new List<string>();
        var absorbed = 0;
        var deferred = new List<string>();
        var changedLayouts = new HashSet<int>();
        var membershipByLayout = new Dictionary<int, List<string>>();
        var membershipChanges = new List<(string DocumentType, HashSet<string> Marks)>();
        foreach (var (documentId, type) in added)
        {
            // Example: confirmed "Invoice" with verified "invoice" proceeds; an unverified page,
            // or a verified "receipt", defers the document.
            if (!areaDPIs.TryGetValue(documentId, out var dpi)
                || !string.Equals(dpi, type, StringComparison.OrdinalIgnoreCase))
            {
                deferred.Add(documentId);
                continue;
            }
            // A document the index already holds reuses its stored marks; any other gets marks
            // computed from its first page under the snapshot's tuning, or the tuning in force
            // when none was saved.
            var known = layoutByDoc.TryGetValue(documentId, out var located);
            var freshMarks = known
                ? storedMarks[located.Layout][located.Slot]
                : LayoutFingerprint.Marks(firstPages[documentId], (snapshot.Tuning ?? LayoutTuning.InForce).Marks);
            // Every addition that passes the type check counts toward contrast below, whether or
            // not it later joins.
            membershipChanges.Add((type, freshMarks));
            if (known)
            {
                // Fills the slot in place and counts it as absorbed only when the slot had no
                // confirmation; a slot that already has one leaves the document neither absorbed
                // nor deferred.
                if (string.IsNullOrEmpty(snapshot.Layouts[located.Layout].Confirmed[located.Slot]))
                {
                    snapshot.Layouts[located.Layout].Confirmed[located.Slot] = type;
                    changedLayouts.Add(located.Layout);
                    absorbed++;
                }
                continue;
            }
            var match = index.Match(firstPages[documentId], InkOf);
            // A page the saved index matches to nothing, or to an id no layout in the snapshot
            // has, is deferred.
            if (match.LayoutId == null || !layoutById.TryGetValue(match.LayoutId, out var target)) { deferred.Add(documentId); continue; }
            var inkAdded = new List<string>();
            var markAdded = new List<string>();
            // Example: marks {a, b} with only a weighted yet; b is added at the default weights
            // and recorded, so a refused join removes exactly b.
            foreach (var label in freshMarks)
            {
                if (links.TryAdd(label, linkDefault)) inkAdded.Add(label);
                if (tests.TryAdd(label, testDefault)) markAdded.Add(label);
            }
            // The join is tested against the layout's copies when it records
            // any, and against all of its members otherwise
            var copies = snapshot.Layouts[target].Copies;
            // When the layout records copies, only slots whose member is a copy are tested;
            // otherwise all of its slots are.
            IReadOnlyList<HashSet<string>> neighbours = copies is { Count: > 0 }
                ? storedMarks[target].Where((_, slot) => snapshot.Layouts[target].Copies!.Contains(snapshot.Layouts[target].Members[slot])).ToList()
                : storedMarks[target];
            if (!LayoutFingerprint.MayJoin(freshMarks, neighbours, links, tests, snapshot.Tuning))
            {
                foreach (var label in inkAdded) links.Remove(label);
                foreach (var label in markAdded) tests.Remove(label);
                deferred.Add(documentId);
                continue;
            }
            var joined = snapshot.Layouts[target];
            // All three parallel lists, storedMarks and layoutByDoc are extended together, so
            // later additions in this loop see the new member at slot Count - 1.
            joined.Members.Add(documentId);
            joined.Marks.Add([.. freshMarks]);
            joined.Confirmed.Add(type);
            storedMarks[target].Add(freshMarks);
            layoutByDoc[documentId] = (target, storedMarks[target].Count - 1);
            changedLayouts.Add(target);
            if (!membershipByLayout.TryGetValue(target, out var joinedMembers))
                membershipByLayout[target] = joinedMembers = [];
            joinedMembers.Add(documentId);
            updated.Add(documentId);
        }

        // An answer of a kind other than the one a layout claims is contrast
        // for that layout, and its marks no longer distinguish it
        var labelsRemoved = false;
        // Claimed kinds are computed once, before any entry is replaced. For each layout with a
        // distinguishing list, any change whose type differs from that kind, ignoring case, marks
        // contrast and strips that change's marks from the list in place.
        if (membershipChanges.Count > 0)
        {
            var structures = snapshot.Layouts.Select(entry => ClaimedKindOf(entry)).ToList();
            for (var layoutId = 0; layoutId < snapshot.Layouts.Count; layoutId++)
            {
                var layout = snapshot.Layouts[layoutId];
                if (layout.Distinguishing == null) continue;
                var contrast = layout.HasContrast == true;
                foreach (var change in membershipChanges)
                {
                    if (string.Equals(change.DocumentType, structures[layoutId], StringComparison.OrdinalIgnoreCase))
                        continue;
                    contrast = true;
                    if (layout.Distinguishing.RemoveAll(change.Marks.Contains) > 0)
                        labelsRemoved = true;
                }
                if (contrast != (layout.HasContrast == true))
                {
                    // Entries are replaced by a copy via with, so the snapshot list holds the new
                    // contrast flag; a flip counts as a label change and forces republication.
                    snapshot.Layouts[layoutId] = layout with { HasContrast = contrast };
                    labelsRemoved = true;
                }
            }
        }

        // The ink of each joined document joins its layout's grids; grids that
        // no longer cover enough members are dropped
        foreach (var (layoutId, members) in membershipByLayout)
        {
            var layout = snapshot.Layouts[layoutId];
            if (!inkByLayout.TryGetValue(layout.Id, out var grids) || grids.Count == 0) continue;
            foreach (var documentId in members)
            {
                var inkAdded = InkOf(firstPages[documentId]);
                // Pages with no grid, or a grid whose length differs from the layout's first grid,
                // are left out.
                if (inkAdded == null || inkAdded.Length != grids[0].Length) continue;
                grids.Add(inkAdded);
            }
            // When the grid count no longer fits the member count by InkIsUsable, the layout keeps
            // no ink at all.
            if (!InkIsUsable(grids.Count, snapshot.Layouts[layoutId].Members.Count))
                inkByLayout.Remove(snapshot.Layouts[layoutId].Id);
        }
        var types = ConfiguredTypes(jobId);
        var printedTitles = PrintedTitlesOf(types, membershipPages);
        // Titles are compared sorted by key, so order does not matter; any difference forces
        // republication like a removed label.
        labelsRemoved |= !printedTitles.OrderBy(title => title.Key, StringComparer.OrdinalIgnoreCase)
            .SequenceEqual((snapshot.PrintedTitles ?? new Dictionary<string, LayoutPrintedTitle>()).OrderBy(title => title.Key, StringComparer.OrdinalIgnoreCase));
        // True only when no document joined, no slot was filled, every addition was deferred and
        // no label, contrast flag or title changed.
        var nothingAbsorbed = updated.Count == 0 && absorbed == 0 && deferred.Count == added.Count && !labelsRemoved;
        if (nothingAbsorbed)
        {
            // Even with nothing to write, the unchanged index must not already join a deferred
            // page to a layout lacking it; only then are the held confirmations and deferrals
            // stamped.
            var unchanged = RebuildLayoutIndex(snapshot, inherited);
            if (unchanged == null) return AbsorbRefused(jobId, "the cached index cannot be rebuilt");
            var deferredSet = new HashSet<string>(deferred, StringComparer.Ordinal);
            var run = JoinAgreesWithRebuild(unchanged,
                membershipPages.Where(page => deferredSet.Contains(page.DocumentId)));
            if (run != null) return AbsorbRefused(jobId, "the index already says " + run);
            if (!StampAbsorbedIndex(jobId, stored, held, deferred, documentCount, stopwatch.ElapsedMilliseconds))
                return AbsorbRefused(jobId, "the cached index changed while it was being absorbed");
            return new AbsorbOutcome(0, 0, deferred.Count, snapshot.Layouts.Count, held.Count, documentCount,
                stopwatch.ElapsedMilliseconds, 0);
        }

        // Built from the mutated layouts, the copied ink and the extended weight maps with their
        // defaults.
        var absorbedSnapshot = new LayoutIndexSnapshot(snapshot.Layouts, inkByLayout, links, tests,
            linkDefault, testDefault, snapshot.Tuning, null, printedTitles);
        var rebuildTimer = Stopwatch.StartNew();
        var rebuilt = RebuildLayoutIndex(absorbedSnapshot, inherited);
        rebuildTimer.Stop();
        if (rebuilt == null) return AbsorbRefused(jobId, "the absorbed index cannot be rebuilt");
        var indexMs = stopwatch.ElapsedMilliseconds;
        var proofTimer = Stopwatch.StartNew();
        // Read the post-absorb graph against the documents as they now stand
        // and require that it joins no layout it was not built into
        var disagreement = JoinAgreesWithRebuild(rebuilt, membershipPages);
        if (disagreement != null) return AbsorbRefused(jobId, "absorbing would have made the index say " + disagreement);
        proofTimer.Stop();
        var prepared = PrepareStoredLayoutIndex(absorbedSnapshot);
        // Only changed layouts have their maps replanned and rewritten below.
        var changedLayoutIds = new HashSet<string>(changedLayouts.Select(layout => snapshot.Layouts[layout].Id), StringComparer.Ordinal);
        var changedLayoutEntries = changedLayouts.Select(id => snapshot.Layouts[id]).ToList();
        // Pages returned for the changed layouts are added to firstPages by key, overwriting any
        // entry with the same key.
        foreach (var (sha256, page) in RowConfirmedPagesForUnlocked(jobId, changedLayoutEntries, firstPages))
            firstPages[sha256] = page;
        var planningLayouts = changedLayoutEntries.Select(entry =>
        {
            var marks = new List<(string DocumentId, HashSet<string> Marks)>(entry.Members.Count);
            marks.AddRange(entry.Members.Select((documentId, slot) =>
                (documentId, new HashSet<string>(entry.Marks[slot], StringComparer.Ordinal))));
            return new LayoutFingerprint.LearnedLayout(entry.Id, entry.DocumentType, marks, [], null, null, null);
        }).ToList();
        // Maps each confirmed member of a changed layout to its confirmed type; unconfirmed slots
        // are omitted.
        var layoutByDocument = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in changedLayoutEntries)
            for (var slot = 0; slot < entry.Members.Count; slot++)
                if (!string.IsNullOrEmpty(entry.Confirmed[slot]))
                    layoutByDocument[entry.Members[slot]] = entry.Confirmed[slot];
        // Planning runs outside the lock and transaction; each rebuild call below receives the
        // same maps.
        var maps = PlanLayoutMaps(jobId, planningLayouts, layoutByDocument, firstPages);

        BeforeAbsorbPublishForTests?.Invoke(jobId, "publish");
        using (Enter("TryAbsorbConfirmations"))
        using (var transaction = _connection.BeginTransaction())
        {
            if (!JobMayBeWritten(transaction, jobId)) return null!;
            // Rechecks, inside the transaction, against the header read at the start, so a
            // concurrent republication refuses instead of being overwritten.
            if (LayoutPublicationMoved(transaction, jobId, stored))
                return AbsorbRefused(jobId, "the cached index changed while it was being absorbed");
            PersistInkGrids(pendingGrids, transaction);
            RebuildLayoutFieldMaps(jobId, planningLayouts, layoutByDocument, firstPages, changedLayoutIds, transaction, maps);
            RebuildLayoutTableMaps(jobId, planningLayouts, firstPages, changedLayoutIds, transaction, maps);
            RebuildLayoutNumericTableMaps(jobId, planningLayouts, firstPages, changedLayoutIds, transaction, maps);
            RebuildLayoutLineItemDescriptionMaps(jobId, planningLayouts, changedLayoutIds, transaction, maps);
            RetireInheritedNumericMapsAfterLocalTruth(jobId, firstPages, transaction);
            // Stamps the row as incremental and keeps the base key and full build time from the
            // first full build. The held confirmations become the next recorded list, and
            // deferrals are merged with earlier ones. The membership mark and full confirmed count
            // are carried forward so the limits above stay measured from the last full search.
            WriteStoredLayoutIndex(transaction, jobId, LayoutConfirmationsKeyOf(held), documentCount, prepared,
                new LayoutCacheStamp("incremental",
                    cached.BaseKey ?? cached.ConfirmationsKey, cached.FullBuiltAt ?? DateTimeOffset.UtcNow.ToString("O"),
                    JsonSerializer.Serialize(held), JsonSerializer.Serialize(MergedDeferrals(cached.DeferredJson, deferred)),
                    cached.MembershipMark, cached.FullConfirmedCount));
            // Nothing above is visible until this commit; any exception before it leaves the
            // earlier row in place.
            transaction.Commit();
        }
        Console.Error.WriteLine($"[layout-index] {jobId}: absorbed {updated.Count} joined / {absorbed} already held / " +
            $"{deferred.Count} deferred in {indexMs}ms, checked the published row itself " +
            $"({prepared.Length} bytes, {rebuildTimer.ElapsedMilliseconds}ms to rebuild) against {held.Count} confirmations " +
            $"in {proofTimer.ElapsedMilliseconds}ms");
        // The outcome reports documents joined, slots filled, deferrals, layout count, held
        // confirmations, document count and the two timings.
        return new AbsorbOutcome(updated.Count, absorbed, deferred.Count, snapshot.Layouts.Count, held.Count, documentCount, indexMs,
            proofTimer.ElapsedMilliseconds);

        // The kind a layout's confirmations agree on, when at least two agree
        // and none differ; otherwise the layout's own type
        static string ClaimedKindOf(LayoutSnapshotEntry entry)
        {
            // Example: Confirmed ["invoice", "Invoice", ""] gives "invoice"; ["invoice"] alone or
            // ["invoice", "receipt"] gives the entry's own DocumentType.
            var kinds = entry.Confirmed.Where(kind => !string.IsNullOrEmpty(kind)).ToList();
            if (kinds.Count < 2 || kinds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
                return entry.DocumentType;
            return kinds[0];
        }
    }
}
