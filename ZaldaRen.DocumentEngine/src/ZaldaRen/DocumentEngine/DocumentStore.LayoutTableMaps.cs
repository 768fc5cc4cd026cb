/*
 * Learns and stores per-job layout maps from confirmed line-item rows: text-anchored table maps in
 * layout_table_maps and numeric column maps in layout_numeric_table_maps. Each rebuild takes
 * confirmed table truth from a supplied plan or reads it, clears the existing rows for the job (or
 * for the given layouts), then inserts one row per learned map, inside the caller's transaction
 * when one is passed. Both learners skip a layout with any held member, and refuse a layout when a
 * member's confirmed rows do not all sit on that member's recorded page. Inherited numeric maps
 * are deleted when a newer local line-items-verified event hits a page that matches their layout.
 * Layout evidence documents are read back keeping only verified fields, and a test hook can
 * replace that reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Order matters: truth is obtained first, dedicated table routes are revalidated against it,
    /// and only then are old maps cleared and new ones inserted. When the plan carries TableMaps,
    /// learning is skipped and those maps are written as given.
    /// </summary>
    void RebuildLayoutTableMaps(
        string jobId,
        IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        Dictionary<string, PageResult> pageOf,
        IReadOnlySet<string>? onlyLayouts = null,
        SqliteTransaction? transaction = null,
        LayoutMapPlan? plan = null)
    {
        // A plan's truth is used as is; otherwise it is read from the store under the same
        // transaction.
        var tableTruth = plan?.TableTruth ?? ReadConfirmedTableTruth(jobId, transaction);
        RevalidateDedicatedTableRoutes(
            jobId, layouts, pageOf, tableTruth, onlyLayouts, transaction);
        // Clearing before inserting replaces the job's maps instead of adding duplicates; an empty
        // onlyLayouts set clears nothing, because ClearLayoutMaps returns early.
        ClearLayoutMaps("layout_table_maps", jobId, onlyLayouts, transaction);
        var built = 0;
        foreach (var map in plan?.TableMaps ?? LearnLayoutTableMaps(
            layouts, pageOf, tableTruth))
        {
            using var drop = _connection.CreateCommand();
            drop.Transaction = transaction;
            drop.CommandText =
                """
                INSERT INTO layout_table_maps
                    (job_id, layout_id, header_anchor, footer_anchor,
                     built_from, built_at, renderer_version, description_separator,
                     header_variants)
                VALUES ($jobId, $layout, $header, $footer, $from, $at, $renderer,
                    $separator, $headers);
                """;
            drop.Parameters.AddWithValue("$jobId", jobId);
            drop.Parameters.AddWithValue("$layout", map.LayoutId);
            drop.Parameters.AddWithValue("$header", map.HeaderAnchor);
            // Header variants are stored as JSON, or NULL when absent; their presence also changes
            // the renderer version written below.
            drop.Parameters.AddWithValue(
                "$headers",
                map.HeaderVariants is null
                    ? DBNull.Value
                    : (object)JsonSerializer.Serialize(map.HeaderVariants, _json));
            drop.Parameters.AddWithValue("$footer", map.FooterAnchor);
            drop.Parameters.AddWithValue("$from", map.BuiltFromExamples);
            // Build time is written as a UTC round-trip ("O") string.
            drop.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            drop.Parameters.AddWithValue(
                "$renderer",
                LayoutTableMapper.RendererVersionFor(
                    map.DescriptionSeparator, map.HeaderVariants is not null));
            drop.Parameters.AddWithValue(
                "$separator",
                (object?)map.DescriptionSeparator?.ToString() ?? DBNull.Value);
            drop.ExecuteNonQuery();
            built++;
        }

        // The document count in the log covers all row-confirmed documents in the truth, not only
        // those used by the maps built.
        if (built > 0)
            Console.Error.WriteLine(
                $"[layout-index] {jobId}: {built} table maps built from " +
                $"{tableTruth.RowsByDocument.Count} row-confirmed documents");
    }

    /// <summary>
    /// Converts each confirmed document's rows to MappedRow values, then, per layout, pairs each
    /// confirmed member's spatial page text with its rows and hands the pairs to
    /// LayoutTableMapper.Learn. Returns an empty list when no document has confirmed rows.
    /// </summary>
    static List<LayoutTableMapper.TableMap> LearnLayoutTableMaps(
        IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        IReadOnlyDictionary<string, PageResult> pageOf,
        ConfirmedTableTruthReplay tableTruth)
    {
        var maps = new List<LayoutTableMapper.TableMap>();
        var rowsByDocument = tableTruth.RowsByDocument;
        var rowsByDocumentMapped = new Dictionary<string, IReadOnlyList<LayoutTableMapper.MappedRow>>(
            StringComparer.Ordinal);
        foreach (var (documentId, rows) in rowsByDocument)
        {
            rowsByDocumentMapped[documentId] =
                [.. rows.Select(row => new LayoutTableMapper.MappedRow(
                    row.Description, row.Quantity, row.UnitPrice, row.Amount))];
        }
        if (rowsByDocumentMapped.Count == 0) return maps;
        foreach (var layout in layouts)
        {
            // One held member is enough to exclude the whole layout from learning.
            if (layout.Members.Any(member => tableTruth.HeldDocumentIds.Contains(member.DocumentId)))
                continue;
            var examples = new List<(string Text, IReadOnlyList<LayoutTableMapper.MappedRow> Rows)>();
            var members = layout.Members
                .Where(member => rowsByDocumentMapped.ContainsKey(member.DocumentId))
                .ToList();
            var complete = true;
            foreach (var member in members)
            {
                var rows = rowsByDocumentMapped[member.DocumentId];
                // The page check reads the original rows, since MappedRow carries no page number;
                // a member missing from pageOf refuses the layout the same way.
                if (!pageOf.TryGetValue(member.DocumentId, out var page) ||
                    rowsByDocument[member.DocumentId].Any(row => row.PageNumber != page.Number))
                {
                    // A confirmed row off its recorded page cannot attribute
                    // the whole document: refuse the layout rather than build
                    // a map from an incoherent row set.
                    complete = false;
                    break;
                }
                // The example text is the spatial rendering of the member's recorded page.
                examples.Add((DocumentPipeline.BuildSpatialText(page), rows));
            }
            // At least two confirmed members are needed: a layout with three members of which only
            // one has confirmed rows yields one example and is skipped.
            if (!complete || examples.Count < 2) continue;
            // Learn can return null, in which case the layout simply gets no map.
            if (LayoutTableMapper.Learn(layout.Id, examples) is { } numeric)
                maps.Add(numeric);
        }
        return maps;
    }

    /// <summary>
    /// Same clear-then-insert flow as the table-map rebuild, but without revalidating dedicated
    /// table routes first.
    /// </summary>
    void RebuildLayoutNumericTableMaps(
        string jobId,
        IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        IReadOnlyDictionary<string, PageResult> pageOf,
        IReadOnlySet<string>? onlyLayouts = null,
        SqliteTransaction? transaction = null,
        LayoutMapPlan? plan = null)
    {
        var tableTruth = plan?.TableTruth ?? ReadConfirmedTableTruth(jobId, transaction);
        ClearLayoutMaps(
            "layout_numeric_table_maps", jobId, onlyLayouts, transaction);
        var built = 0;
        foreach (var map in plan?.NumericMaps ?? LearnLayoutNumericTableMaps(
            layouts, pageOf, tableTruth))
        {
            using var drop = _connection.CreateCommand();
            drop.Transaction = transaction;
            drop.CommandText =
                """
                INSERT INTO layout_numeric_table_maps
                    (job_id, layout_id, quantity_from_right, unit_price_from_right,
                     amount_from_right, footer_anchor, built_from_documents,
                     supporting_rows, refused_rows, evidence_json,
                     renderer_version, built_at)
                VALUES
                    ($jobId, $layout, $quantity, $unitPrice, $amount, $footer,
                     $documents, $supporting, $refused, $evidence, $renderer, $at);
                """;
            drop.Parameters.AddWithValue("$jobId", jobId);
            drop.Parameters.AddWithValue("$layout", map.LayoutId);
            drop.Parameters.AddWithValue("$quantity", map.QuantityFromRight);
            drop.Parameters.AddWithValue("$unitPrice", map.UnitPriceFromRight);
            drop.Parameters.AddWithValue("$amount", map.AmountFromRight);
            drop.Parameters.AddWithValue("$footer", map.FooterAnchor);
            drop.Parameters.AddWithValue("$documents", map.BuiltFromDocuments);
            drop.Parameters.AddWithValue("$supporting", map.SupportingRows);
            drop.Parameters.AddWithValue("$refused", map.RefusedRows);
            // A null Evidence list is stored as an empty JSON array rather than NULL.
            drop.Parameters.AddWithValue("$evidence", JsonSerializer.Serialize(
                map.Evidence ?? [], _json));
            drop.Parameters.AddWithValue("$renderer", map.GridRendererVersion);
            drop.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            drop.ExecuteNonQuery();
            built++;
        }

        if (built > 0)
            Console.Error.WriteLine(
                $"[layout-index] {jobId}: {built} post-model numeric table maps built " +
                $"from {tableTruth.RowsByDocument.Count} row-confirmed documents");
    }

    /// <summary>
    /// Gates layouts like LearnLayoutTableMaps, but passes pages, mapped rows and hashed evidence
    /// keys to LayoutNumericTableMapper.LearnPages and sets no minimum example count here. A layout
    /// with no confirmed members still reaches LearnPages with an empty list, since complete stays
    /// true.
    /// </summary>
    static List<LayoutNumericTableMapper.NumericMap> LearnLayoutNumericTableMaps(
        IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        IReadOnlyDictionary<string, PageResult> pageOf,
        ConfirmedTableTruthReplay tableTruth)
    {
        var maps = new List<LayoutNumericTableMapper.NumericMap>();
        var confirmedByDocument = new Dictionary<string, IReadOnlyList<LineItemRow>>(
            StringComparer.Ordinal);
        // Copies the confirmed rows into an ordinal-keyed dictionary for lookup by member document
        // id.
        foreach (var (documentId, rows) in tableTruth.RowsByDocument)
            confirmedByDocument[documentId] = rows;
        if (confirmedByDocument.Count == 0) return maps;
        foreach (var layout in layouts)
        {
            if (layout.Members.Any(
                    member => tableTruth.HeldDocumentIds.Contains(member.DocumentId)))
                continue;
            var examples = new List<(PageResult Page, IReadOnlyList<LayoutTableMapper.MappedRow> Rows, string EvidenceKey)>();
            var members = layout.Members
                .Where(member => confirmedByDocument.ContainsKey(member.DocumentId))
                .ToList();
            var complete = true;
            foreach (var member in members)
            {
                var rows = confirmedByDocument[member.DocumentId];
                if (!pageOf.TryGetValue(member.DocumentId, out var page) ||
                    rows.Any(row => row.PageNumber != page.Number))
                {
                    complete = false;
                    break;
                }
                examples.Add((
                    page,
                    [.. rows.Select(row => new LayoutTableMapper.MappedRow(
                        row.Description,
                        row.Quantity,
                        row.UnitPrice,
                        row.Amount))],
                    NumericEvidenceKey(member.DocumentId)));
            }
            if (!complete) continue;
            if (LayoutNumericTableMapper.LearnPages(layout.Id, examples)
                is { } numeric)
                maps.Add(numeric);
        }
        return maps;
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 document id, always 64 characters, so stored evidence
    /// names a document by hash instead of its raw id.
    /// </summary>
    static string NumericEvidenceKey(string documentId) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(documentId))).ToLowerInvariant();

    /// <summary>
    /// Deletes inherited numeric maps for layouts that a locally verified document matches, when
    /// the latest local line-items-verified event is later than the map's import time. Returns
    /// early, deleting nothing, when there are no inherited layouts, no dated inherited maps or no
    /// dated local events.
    /// </summary>
    void RetireInheritedNumericMapsAfterLocalTruth(
        string jobId,
        IReadOnlyDictionary<string, PageResult> knownPages,
        SqliteTransaction transaction)
    {
        var inherited = InheritedLayoutsOf(jobId, transaction);
        if (inherited is null) return;
        // The match index is built only from inherited entries and ink; the other snapshot fields
        // are null or zero.
        var inheritedLayouts = IndexFrom(new LayoutIndexSnapshot(
            inherited.Entries, inherited.Ink,
            null, null, 0.0, 0.0, null, null, null));
        if (inheritedLayouts is null) return;
        var inheritedMapCreatedAt =
            new Dictionary<string, double>(StringComparer.Ordinal);
        using (var existing = _connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText =
                """
                SELECT layout_id, julianday(imported_at)
                FROM inherited_layout_numeric_table_maps
                WHERE job_id = $jobId;
                """;
            existing.Parameters.AddWithValue("$jobId", jobId);
            using var reader = existing.ExecuteReader();
            // Maps with a NULL import time are left out, so they are never retired here.
            while (reader.Read())
                if (!reader.IsDBNull(1))
                    inheritedMapCreatedAt[reader.GetString(0)] =
                        reader.GetDouble(1);
        }
        if (inheritedMapCreatedAt.Count == 0) return;
        var localCorrectedAt = new Dictionary<string, double>(StringComparer.Ordinal);
        using (var localEvents = _connection.CreateCommand())
        {
            localEvents.Transaction = transaction;
            // MAX per target keeps only the latest verification time for each document.
            localEvents.CommandText =
                "SELECT target_id, MAX(julianday(occurred_at))\n" +
                "FROM learning_correction_events\n" +
                "WHERE job_id = $jobId AND kind = 'line-items-verified' AND " +
                TeachesEvent("learning_correction_events", "$jobId") +
                "\nGROUP BY target_id;";
            localEvents.Parameters.AddWithValue("$jobId", jobId);
            using var reader = localEvents.ExecuteReader();
            while (reader.Read())
                if (!reader.IsDBNull(1))
                    localCorrectedAt[reader.GetString(0)] = reader.GetDouble(1);
        }
        if (localCorrectedAt.Count == 0) return;

        // Pages passed by the caller are used first; only the remaining ids are looked up in
        // batch_documents.
        var pages = new Dictionary<string, PageResult>(StringComparer.Ordinal);
        foreach (var documentId in localCorrectedAt.Keys)
        {
            if (knownPages.TryGetValue(documentId, out var page)) pages[documentId] = page;
        }
        var relevantIds = localCorrectedAt.Keys
            .Where(documentId => !pages.ContainsKey(documentId))
            .ToList();
        // Ids are queried 200 at a time to bound the number of bound parameters: 450 ids give
        // queries of 200, 200 and 50.
        for (var index = 0; index < relevantIds.Count; index += 200)
        {
            var chunk = relevantIds.Skip(index).Take(200).ToList();
            using var read = _connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText =
                "SELECT document_id, document_json FROM batch_documents " +
                "WHERE job_id = $jobId AND document_id IN (" +
                string.Join(",", chunk.Select((_, i) => "$d" + i)) +
                ") ORDER BY rowid DESC;";
            read.Parameters.AddWithValue("$jobId", jobId);
            for (var i = 0; i < chunk.Count; i++)
                read.Parameters.AddWithValue("$d" + i, chunk[i]);
            using var reader = read.ExecuteReader();
            // Rows arrive newest first (rowid DESC), so the ContainsKey check keeps the newest
            // stored version of each document and skips older ones; only its first page is used.
            while (reader.Read())
            {
                var documentId = reader.GetString(0);
                if (pages.ContainsKey(documentId)) continue;
                try
                {
                    var document = JsonSerializer.Deserialize<DocumentResult>(
                        reader.GetString(1), _json);
                    if (document?.Pages is { Count: > 0 })
                        pages[documentId] = document.Pages[0];
                }
                catch (JsonException)
                {
                    // A damaged historical row cannot prove the stored page
                    // changed; retaining the map is still the safe answer for
                    // that document.
                }
            }
        }

        // Ink grids computed during matching are collected here and written once after the loop.
        var pendingGrids = new List<(string LayoutId, double At, byte[] Grid)>();
        var layoutsToRetire = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (documentId, localAt) in localCorrectedAt)
        {
            if (!pages.TryGetValue(documentId, out var page)) continue;
            // A page that matches no inherited layout gives a null id and retires nothing.
            var layoutId = inheritedLayouts.Match(page, candidate => InkGridUnlocked(candidate, pendingGrids)!).LayoutId;
            if (layoutId is not null &&
                inheritedMapCreatedAt.TryGetValue(layoutId, out var mapCreatedAt) &&
                localAt > mapCreatedAt)
                layoutsToRetire.Add(layoutId);
        }

        // Collected grids are persisted even when no map ends up retired.
        PersistInkGrids(pendingGrids, transaction);
        if (layoutsToRetire.Count == 0) return;
        using var drop = _connection.CreateCommand();
        drop.Transaction = transaction;
        drop.CommandText =
            """
            DELETE FROM inherited_layout_numeric_table_maps
            WHERE job_id = $jobId
              AND layout_id IN (
        """ + string.Join(",", layoutsToRetire.Select((_, i) => "$l" + i)) +
        ");";
        drop.Parameters.AddWithValue("$jobId", jobId);
        // Placeholders were built from the set's own enumeration, but IN ignores order and the
        // count equals the set size, so binding the sorted ids to $l0, $l1 and so on covers the
        // same set.
        var retireOrdinals = layoutsToRetire.OrderBy(
            value => value, StringComparer.Ordinal).ToList();
        for (var index = 0; index < retireOrdinals.Count; index++)
            drop.Parameters.AddWithValue("$l" + index, retireOrdinals[index]);
        var removed = drop.ExecuteNonQuery();
        if (removed > 0)
            Console.Error.WriteLine(
                $"[layout-index] {jobId}: retired {removed} inherited numeric table maps " +
                "for layouts affected by newer local row truth; origin pages are unavailable for re-proof");
    }

    /// <summary>
    /// Null onlyLayouts deletes every row for the job; an empty set deletes nothing; otherwise only
    /// the listed layouts are deleted. The table name is spliced into the SQL as text, while job
    /// and layout ids are bound as parameters.
    /// </summary>
    void ClearLayoutMaps(
        string table,
        string jobId,
        IReadOnlySet<string>? onlyLayouts = null,
        SqliteTransaction? transaction = null)
    {
        if (onlyLayouts is not null && onlyLayouts.Count == 0) return;
        using var drop = _connection.CreateCommand();
        drop.Transaction = transaction;
        drop.Parameters.AddWithValue("$jobId", jobId);
        if (onlyLayouts is null)
            drop.CommandText =
                $"DELETE FROM {table} WHERE job_id = $jobId;";
        else
        {
            var layoutIds = onlyLayouts.ToList();
            drop.CommandText =
                $"DELETE FROM {table} WHERE job_id = $jobId AND layout_id IN (" +
                string.Join(",", layoutIds.Select((_, index) => "$l" + index)) +
                ");";
            for (var index = 0; index < layoutIds.Count; index++)
                drop.Parameters.AddWithValue($"$l{index}", layoutIds[index]);
        }
        drop.ExecuteNonQuery();
    }

    /// <summary>
    /// When set, this delegate replaces the JSON read in ReadLayoutEvidenceDocument and receives
    /// the store's serializer options.
    /// </summary>
    internal Func<string, JsonSerializerOptions, LayoutEvidenceDocument?>? LayoutEvidenceReferenceReaderForTests
    {
        get;
        set;
    }

    /// <summary>
    /// Returns null when the JSON deserializes to null; a missing Fields list is treated as empty.
    /// Only verified fields are kept, and each is rebuilt as a FieldResult with fixed values for
    /// the unread parts: zero, an empty string, false, "unparsed", and true.
    /// </summary>
    internal LayoutEvidenceDocument? ReadLayoutEvidenceDocument(string documentJson)
    {
        if (LayoutEvidenceReferenceReaderForTests is { } reader)
            return reader(documentJson, _json);
        var document = JsonSerializer.Deserialize<LayoutEvidenceDocumentRead>(
            documentJson, _json);
        if (document is null) return null;
        var documentType = document.DocumentTypeId;
        var fields = new List<FieldResult>();
        foreach (var field in (document.Fields ?? Array.Empty<LayoutEvidenceFieldRead>())
            .Where(field => field.Verified))
            fields.Add(new FieldResult(
                field.Name,
                field.Value,
                0,
                "",
                false,
                field.EvidencePageNumber,
                field.EvidenceLineIndexes,
                field.CanonicalValue,
                "unparsed",
                null,
                true,
                null,
                field.FieldId,
                field.FieldKind));
        // The third constructor argument is always null here.
        return new LayoutEvidenceDocument(documentType, fields, null);
    }
}
