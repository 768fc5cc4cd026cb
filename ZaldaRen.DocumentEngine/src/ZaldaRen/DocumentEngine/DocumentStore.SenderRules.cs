/*
 * Records and recovers from failed layout rebuilds, rebuilds a job's stored layout maps, and reads
 * a job's layout routes either on the caller's own turn or shared with concurrent readers of the
 * same job. It also derives per-sender table column models from page grids and scores them against
 * line-item corrections, and summarizes or lists the table grids found across a job's batches.
 * Store state is reached through _connection under the lock returned by Enter. Rebuild slots live
 * in _layoutRebuilds, per-job signals in _layoutPublicationSignals, and shared route reads in
 * _routesReadings. Each public reader takes the lock itself and walks batches through
 * BatchIdsOfCore and ReadBatchCore.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Static, so it applies to every store in the process; when false, ReadLayoutRuntimeRoutes
    /// always takes the unshared path.
    /// </summary>
    internal static bool ShareLayoutRoutes { get; set; } = true;

    internal Action<string>? LayoutRoutesReadForTests { get; set; }

    /// <summary>
    /// Handed to _routesReadings.Read with every shared route read; it stays null unless a test
    /// sets it.
    /// </summary>
    internal Action<string>? LayoutRoutesReaderForTests { get; set; }

    /// <summary>
    /// Writes errorKind into the job's learning state, then hands the job's rebuild slot back
    /// through _layoutRebuilds.ReleaseFailed. Only when that call returns true and the store is not
    /// closing does it queue a rebuild from the job's cached batch route.
    /// </summary>
    private void CompleteFailedLayoutRebuild(string jobId, string errorKind, bool retryFullRebuild)
    {
        // A failed rebuild must give up its slot and may queue a full rebuild as
        // a fallback.
        var signal = _layoutPublicationSignals.GetOrAdd(
            jobId,
            static _ => new LayoutPublicationSignal());
        // guard stays null if Enter throws, so the finally disposes only a lock actually taken.
        IDisposable? guard = null;
        // publish stays false unless ReleaseFailed returns true, so no fallback is queued without
        // a released slot.
        var publish = false;
        try
        {
            guard = Enter("CompleteFailedLayoutRebuild");
            using var command = _connection.CreateCommand();
            command.CommandText = """
            UPDATE layout_learning_state
            SET last_error = $error, updated_at = $at
            WHERE job_id = $jobId;
            """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$error", errorKind);
            // The round-trip "O" format keeps full precision and the UTC offset in the stored
            // text.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            // A job with no layout_learning_state row updates nothing and raises no error.
            command.ExecuteNonQuery();
        }
        catch (Exception cleanup) when (_closing || cleanup is not OutOfMemoryException)
        {
            // A failure while the store is closing is expected; report only others.
            if (!_closing) EngineFailureLog.Handled(EngineFailureSite.LayoutRebuildFailureRecord, cleanup);
        }
        finally
        {
            // Running in finally releases the slot even when the UPDATE or Enter failed, and does
            // so while the guard is still held. The Failed pulse is passed as a callback, so
            // ReleaseFailed decides whether it runs.
            publish = _layoutRebuilds.ReleaseFailed(
                jobId,
                retryFullRebuild,
                () => signal.Pulse(LayoutPublicationOutcome.Failed));
            guard?.Dispose();
        }

        // The earlier guard has been disposed by this point, so the fallback below runs outside
        // the first lock.
        if (publish && !_closing)
        {
            try
            {
                // Queue the fallback only after this worker's guard is released.
                (string? BatchId, int Count) route;
                // The lock is re-entered only long enough to read the cache key and is released
                // before QueueLayoutIndexRebuild is called.
                using (Enter("CompleteFailedLayoutRebuild"))
                    route = LayoutCacheKey(jobId);
                QueueLayoutIndexRebuild(
                    jobId,
                    route.BatchId ?? string.Empty,
                    route.Count,
                    false,
                    false);
            }
            catch (Exception fallback) when (_closing || fallback is not OutOfMemoryException)
            {
                // A fallback cannot be queued after shutdown starts; report only
                // an unexpected failure.
                if (!_closing) EngineFailureLog.Handled(EngineFailureSite.LayoutRebuildFailureRecord, fallback);
            }
        }
    }

    /// <summary>
    /// Planning runs before Enter, from the cached layout list and confirmed pages. The four map
    /// tables and the inherited numeric maps are then rewritten under the lock in one transaction.
    /// </summary>
    private void RefreshLayoutMapsNow(string jobId)
    {
        // A missing cache or snapshot yields an empty layout list, which leads to every map table
        // being cleared below.
        var snapshot = LoadLayoutIndexCacheUnlocked(jobId, LayoutIndexParts.List)?.Snapshot;
        var layouts = snapshot?.Layouts ?? new List<LayoutSnapshotEntry>();
        // Layout entries without a Members list are dropped. Each member is paired with an empty
        // ordinal set, and each layout gets an empty default-comparer set.
        var current = layouts
            .Where(entry => entry.Members is not null)
            .Select(entry => new LayoutFingerprint.LearnedLayout(
                entry.Id, entry.DocumentType,
                entry.Members!.Select(documentId =>
                    (documentId, new HashSet<string>(StringComparer.Ordinal))).ToList(),
                new HashSet<string>()))
            .ToList();

        var confirmedPages = ConfirmedFirstPagesUnlocked(jobId);
        var confirmedLayouts = new Dictionary<string, string>(StringComparer.Ordinal);
        var modelConfirmedPages = new Dictionary<string, PageResult>(StringComparer.Ordinal);
        // Every confirmed first page feeds modelConfirmedPages, but only verified ones with a
        // non-blank TypeGuid feed confirmedLayouts. A later entry for the same document id
        // overwrites an earlier one.
        foreach (var confirmed in confirmedPages)
        {
            modelConfirmedPages[confirmed.DocumentId] = confirmed.FirstPage;
            if (confirmed.Verified && !string.IsNullOrWhiteSpace(confirmed.TypeGuid))
                confirmedLayouts[confirmed.DocumentId] = confirmed.TypeGuid;
        }
        // Row-confirmed pages are looked up against the current dictionary and then overwrite its
        // entries for the same documents.
        if (layouts.Count > 0)
        {
            foreach (var rowConfirmed in RowConfirmedPagesForUnlocked(
                         jobId, layouts, modelConfirmedPages))
                modelConfirmedPages[rowConfirmed.DocumentId] = rowConfirmed.FirstPage;
        }

        // No plan is built when no layout has members; plan! is used only in the branch where
        // current is non-empty.
        var plan = current.Count == 0
            ? null
            : PlanLayoutMaps(jobId, current, confirmedLayouts, modelConfirmedPages);

        using var guard = Enter("RefreshLayoutMapsNow");
        using var transaction = _connection.BeginTransaction();
        // Returning here skips Commit; disposing an uncommitted SqliteTransaction rolls it back,
        // so nothing is written.
        if (!JobMayBeWritten(transaction, jobId)) return;

        if (current.Count == 0)
        {
            ClearLayoutMaps("layout_field_maps", jobId, transaction: transaction);
            ClearLayoutMaps("layout_table_maps", jobId, transaction: transaction);
            ClearLayoutMaps("layout_numeric_table_maps", jobId, transaction: transaction);
            ClearLayoutMaps("layout_line_item_description_maps", jobId, transaction: transaction);
        }
        else
        {
            RebuildLayoutFieldMaps(
                jobId,
                current,
                confirmedLayouts,
                modelConfirmedPages,
                transaction: transaction,
                plan: plan!);
            RebuildLayoutTableMaps(
                jobId,
                current,
                modelConfirmedPages,
                transaction: transaction,
                plan: plan!);
            RebuildLayoutNumericTableMaps(
                jobId,
                current,
                modelConfirmedPages,
                transaction: transaction,
                plan: plan!);
            RebuildLayoutLineItemDescriptionMaps(
                jobId, current, transaction: transaction, plan: plan!);
        }

        // Runs on both branches, before the single commit that makes all map changes visible
        // together.
        RetireInheritedNumericMapsAfterLocalTruth(
            jobId, modelConfirmedPages, transaction);
        transaction.Commit();
    }

    /// <summary>The layout routes learned from a job's documents.</summary>
    public (LayoutIndex Index,
            IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>> Fields,
            IReadOnlyDictionary<string, LayoutTableMapper.TableMap> Tables,
            IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap> NumericTables,
            IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> Descriptions)
        ReadLayoutRuntimeRoutes(string jobId)
    {
        // A caller that already holds a store lock reads unshared, so it never
        // waits on a shared read that is behind it.
        if (!ShareLayoutRoutes
            || Monitor.IsEntered(_gate)
            || Monitor.IsEntered(_readGate))
            return ReadLayoutRuntimeRoutesUnshared(jobId);
        // Concurrent readers of the same job share one unshared read, taken under the writer gate
        // that its reads take (never after the read gate), rather than each reading on its own.
        return _routesReadings.Read(jobId, () => Enter(),
            () => ReadLayoutRuntimeRoutesUnshared(jobId), LayoutRoutesReaderForTests);
    }

    /// <summary>The layout routes read on the caller's own turn: the runtime index and its maps.</summary>
    private (LayoutIndex Index,
            IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>> Fields,
            IReadOnlyDictionary<string, LayoutTableMapper.TableMap> Tables,
            IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap> NumericTables,
            IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> Descriptions)
        ReadLayoutRuntimeRoutesUnshared(string jobId) =>
        (ReadLayoutIndex(jobId)!, ReadLayoutFieldMaps(jobId), ReadLayoutTableMaps(jobId),
            ReadLayoutNumericTableMaps(jobId), ReadLayoutLineItemDescriptionMaps(jobId));

    /// <summary>Learn rows proving this sender's column model from printed totals and corrections.</summary>
    public IReadOnlyList<SenderRuleReport> LearnSenderRules(string jobId)
    {
        // A value the correction leaves out counts as printed; otherwise some parsed cell must lie
        // within 0.02 of it. For example, a 12.50 amount matches a printed 12.49 or 12.52 but not
        // 12.53.
        bool Printed(decimal? value, List<decimal> printed)
            => !value.HasValue || printed.Any(candidate => Math.Abs(candidate - value.Value) <= 0.02m);

        // A read value matches a correction's value within the same 0.02; a value the correction
        // leaves out matches anything.
        bool InTolerance(decimal? read, decimal? proof)
            => !proof.HasValue || (read.HasValue && Math.Abs(read.Value - proof.Value) <= 0.02m);

        // Reads a grid cell as a number, or null for a blank or non-numeric cell. For example,
        // "($1,234.50)" loses its parentheses and then "$", becoming "1234.50", and is returned as
        // -1234.50.
        decimal? ParseCell(string cell)
        {
            var text = cell.Trim();
            if (text.Length == 0) return null;
            // Accounting-style parentheses mark a negative value; they must wrap the whole trimmed
            // cell.
            bool negative = text.StartsWith('(') && text.EndsWith(')');
            if (negative) text = text[1..^1];
            text = text.Trim().TrimStart('$', '€', '£', '¥').Replace(",", string.Empty).Trim();
            // Commas are already removed, and the invariant culture reads "." as the decimal point
            // regardless of the machine's culture.
            return decimal.TryParse(text, NumberStyles.Number,
                                     CultureInfo.InvariantCulture, out var value)
                ? (negative ? -value : value) : null;
        }

        // The lock is held for the whole method, including every batch read below.
        using var guard = Enter("LearnSenderRules");
        // Keyed by the correction's target_id, in the "{documentId}:{rowNumber}" form looked up
        // later. Rows are read in occurred_at order, so the latest correction for a target wins.
        var truth = new Dictionary<string,
            (decimal? Quantity, decimal? UnitPrice, decimal? Amount)>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.CommandText =
                "SELECT target_id, after_json FROM learning_correction_events\n" +
                "WHERE job_id = $jobId AND kind LIKE 'line-item-%' AND after_json IS NOT NULL\n" +
                $"  AND {TeachesEvent("learning_correction_events", "$jobId")}\n" +
                "ORDER BY occurred_at;";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    var envelope = JsonSerializer.Deserialize<CorrectedLineItemEnvelope>(
                        reader.GetString(1), _json);
                    if (envelope?.Row is { } row)
                        truth[reader.GetString(0)] = (row.Quantity, row.UnitPrice, row.Amount);
                }
                catch (JsonException) { /* skip an unreadable correction */ }
            }
        }

        // Each group holds every (document, grid) pair sharing a vendor, document type and grid
        // layout; a multi-page document can add several pairs.
        var batches = new Dictionary<(string Cue, string Type, string Layout), List<(DocumentResult Document, TableGrid Grid)>>();
        foreach (var batchId in BatchIdsOfCore(jobId))
        {
            var batch = ReadBatchCore(jobId, batchId);
            if (batch is null) continue;
            foreach (var document in batch.Documents)
            {
                // The sender is the first field named "Vendor" or "Vendor Name", compared without
                // case; documents with a blank or missing vendor are left out of every group.
                var vendor = document.Fields.FirstOrDefault(field =>
                    field.Name.Equals("Vendor", StringComparison.OrdinalIgnoreCase)
                    || field.Name.Equals("Vendor Name", StringComparison.OrdinalIgnoreCase))?.Value?.Trim();
                if (string.IsNullOrWhiteSpace(vendor)) continue;
                foreach (var page in document.Pages)
                {
                    var grid = TableStructure.Read(page);
                    if (grid is null) continue;
                    // A null document type becomes "", so untyped documents group together.
                    var key = (Cue: vendor, Type: document.DocumentType ?? string.Empty, grid.Layout);
                    if (!batches.TryGetValue(key, out var group))
                        batches[key] = group = new();
                    group.Add((document, grid));
                }
            }
        }

        // Also pool every sender's tables of one (type, layout) into a
        // sender-independent group once it holds three or more tables.
        foreach (var group in batches.Keys
                     .Select(key => (key.Type, key.Layout))
                     .Distinct()
                     .ToList())
        {
            var pooled = batches.Where(item =>
                    string.Equals(item.Key.Type, group.Type, StringComparison.Ordinal)
                    && string.Equals(item.Key.Layout, group.Layout, StringComparison.Ordinal))
                .SelectMany(item => item.Value)
                .ToList();
            // Counts tables, not documents. For example, one sender with two pages and another
            // with one page of the same type and layout give three, so a pooled group is added
            // alongside the two sender groups.
            if (pooled.Count >= 3)
                batches[("(every sender)", group.Type, group.Layout)] = pooled;
        }

        var reports = new List<SenderRuleReport>();
        // The layout part of the key is only used for grouping; the report carries the cue and
        // type.
        foreach (var ((cue, documentType, _), group) in batches)
        {
            // A group for which SenderRules.Learn returns null produces no report.
            var map = SenderRules.Learn(
                cue, documentType, group.Select(member => (member.Document.Id, member.Grid)).ToList());
            if (map is null) continue;

            // checkedRows counts usable corrections, corrected counts stored line items already
            // matching them, auto counts corrections reproduced by the learned map, and withheld
            // counts corrections with a value not found on the page.
            int checkedRows = 0, corrected = 0, auto = 0, withheld = 0;
            // A document with several pages in the group is checked once, with its grids combined.
            foreach (var document in group.Select(member => member.Document).DistinctBy(item => item.Id))
            {
                var grids = group.Where(member => member.Document.Id == document.Id)
                    .Select(member => member.Grid).ToList();
                var rows = grids.SelectMany(grid => SenderRules.Apply(grid, map)).ToList();
                // Every numeric cell across the document's grids in this group, used to test
                // whether a correction's values were actually printed.
                var printed = grids.SelectMany(grid => grid.Rows)
                    .SelectMany(row => row)
                    .Select(ParseCell)
                    .Where(value => value.HasValue)
                    .Select(value => value!.Value)
                    .ToList();

                foreach (var line in document.LineItems)
                {
                    // Line items without a correction are not counted in any tally.
                    if (!truth.TryGetValue($"{document.Id}:{line.RowNumber}", out var proof))
                        continue;
                    // Only a correction whose values are all printed on the page
                    // can check the map; the rest are withheld.
                    if (!Printed(proof.Quantity, printed)
                        || !Printed(proof.UnitPrice, printed)
                        || !Printed(proof.Amount, printed))
                    {
                        withheld++;
                        continue;
                    }
                    checkedRows++;
                    bool exact = SameAmount(line.Quantity, proof.Quantity)
                                 && SameAmount(line.UnitPrice, proof.UnitPrice)
                                 && SameAmount(line.Amount, proof.Amount);
                    if (exact) corrected++;
                    // auto is counted when any row the map produces from this document's grids
                    // matches the correction on all three values.
                    if (rows.Any(row => SameAmount(row.Quantity, proof.Quantity)
                                        && SameAmount(row.UnitPrice, proof.UnitPrice)
                                        && SameAmount(row.Amount, proof.Amount)))
                        auto++;
                }
            }

            reports.Add(new SenderRuleReport(map, checkedRows, corrected, auto, withheld));
        }

        var learned = new List<SenderRuleReport>();
        // Reports whose maps cover more documents come first.
        learned.AddRange(reports.OrderByDescending(report => report.Map.Documents));
        return learned;
    }

    /// <summary>Tables seen across a job's batches, grouped by document type and table layout.</summary>
    public IReadOnlyList<TableLayoutSummary> ReadJobTableLayouts(string jobId)
    {
        using var guard = Enter("ReadJobTableLayouts");
        // The value holds a page count and the column headings of the first grid seen for that
        // type and layout.
        var layouts = new Dictionary<(string Type, string Layout), (int Pages, IReadOnlyList<string> Headings)>();
        foreach (var batchId in BatchIdsOfCore(jobId))
        {
            var batch = ReadBatchCore(jobId, batchId);
            if (batch is null) continue;
            foreach (var document in batch.Documents)
            foreach (var page in document.Pages)
            {
                var grid = TableStructure.Read(page);
                if (grid is null) continue;
                var key = (document.DocumentType ?? string.Empty, grid.Layout);
                var headings = grid.Columns.Select(column => column.Heading).ToList();
                // Later pages only raise the count. For example, three pages sharing a key give
                // Pages 3 with the first page's headings.
                layouts[key] = layouts.TryGetValue(key, out var seen)
                    ? (seen.Pages + 1, seen.Headings) : (1, headings);
            }
        }
        var summaries = new List<TableLayoutSummary>();
        // Layouts seen on more pages come first.
        summaries.AddRange(layouts
            .Select(entry => new TableLayoutSummary(entry.Key.Type, entry.Key.Layout, entry.Value.Pages, entry.Value.Headings))
            .OrderByDescending(entry => entry.Pages));
        return summaries;
    }

    /// <summary>
    /// The table grids read from a job's pages, optionally limited to one
    /// document type and to documents whose id starts with
    /// <paramref name="documentId"/>, capped at <paramref name="limit"/>.
    /// </summary>
    public IReadOnlyList<TableGrid> ReadJobTables(
        string jobId, string? documentType = null, int limit = 6, string? documentId = null)
    {
        // Batches are walked in BatchIdsOfCore order, and the lock is held until the list is
        // returned.
        using var guard = Enter("ReadJobTables");
        var tables = new List<TableGrid>();
        foreach (var batchId in BatchIdsOfCore(jobId))
        {
            var batch = ReadBatchCore(jobId, batchId);
            if (batch is null) continue;
            foreach (var document in batch.Documents)
            {
                // documentId is matched as an ordinal prefix, so "INV-1" also selects "INV-10".
                if (documentId is not null
                    && !document.Id.StartsWith(documentId, StringComparison.Ordinal)) continue;
                // The type filter ignores case, and a document with no type never matches a
                // non-null filter.
                if (documentType is not null
                    && !string.Equals(document.DocumentType, documentType, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var page in document.Pages)
                {
                    var grid = TableStructure.Read(page);
                    if (grid is null) continue;
                    tables.Add(grid);
                    // The method returns as soon as the cap is reached, so later batches are never
                    // read.
                    if (tables.Count >= limit) return tables;
                }
            }
        }
        return tables;
    }
}
