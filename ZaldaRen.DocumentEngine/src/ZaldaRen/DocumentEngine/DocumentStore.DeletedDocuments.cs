/*
 * Restores soft-deleted documents to their batch, lists the current deletions page by page, and
 * stores and reads learned line-item description maps per layout. It also reads the installation
 * identity and moves old filesystem export settings onto destination bindings. RestoreDocuments
 * asks DeletedExceptionsSends first, while documents are still 'deleted', then runs one
 * conditional update per id. Documents that rejoin the active set are moved back to their
 * scan-order place through SourceScanOrder before the batch is saved.
 * RebuildLayoutLineItemDescriptionMaps writes what LearnLayoutLineItemDescriptionMaps (or a
 * supplied plan) produces at format_version 1. ReadLayoutLineItemDescriptionMaps reads back only
 * rows of that version that pass its checks.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Each distinct id ends up either in the restored list or in the refusals list, with reason
    /// "not-found" or "not-deleted". All writes share one transaction, so a throw part way through
    /// leaves no document half-restored.
    /// </summary>
    internal DocumentDeletionResult RestoreDocuments(
        string jobId, string batchId, IReadOnlyList<string> documentIds)
    {
        // Both the guard and the transaction are using declarations, disposed in reverse order, so
        // the transaction ends before the guard is released.
        using var guard = EnterWarmed(jobId, [batchId],
            () => Enter("RestoreDocuments"));
        using var transaction = _connection.BeginTransaction();
        // A missing job throws before any write. The transaction is disposed uncommitted, so
        // nothing is kept.
        _ = ReadJob(transaction, jobId) ?? throw new InvalidOperationException(
            "That job no longer exists, so nothing was restored.");
        var restored = new List<string>();
        var refused = new List<DocumentDeletionRefusal>();
        // One timestamp serves every deletion record closed by this call. The round-trip "O" form
        // is the one ListDeletedDocuments parses back with RoundtripKind.
        string at = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // Filed before the state changes, so the set still names the order it should return to.
        var sentBack = DeletedExceptionsSends(transaction, jobId, batchId, documentIds);
        // Distinct matters: a repeated id would reach a second update after the first had moved it
        // out of 'deleted', and would be refused as "not-deleted" although it was restored.
        foreach (string documentId in documentIds.Distinct(StringComparer.Ordinal))
        {
            using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = transaction;
                // Back to the queue it was deleted from — unless it was already sent to the Exceptions folder, which put it there: back to "exported", not into another send.
                clear.CommandText =
                    sentBack.Contains(documentId)
                        ? """
                        UPDATE batch_documents SET workflow_state = 'exported'
                        WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'deleted';
                        """
                        : """
                        UPDATE batch_documents SET workflow_state = 'active',
                            position = COALESCE((SELECT MAX(position) + 1 FROM batch_documents AS active
                                WHERE active.batch_id = $batchId AND active.workflow_state = 'active'), 0)
                        WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'deleted';
                        """;
                clear.Parameters.AddWithValue("$jobId", jobId);
                clear.Parameters.AddWithValue("$batchId", batchId);
                clear.Parameters.AddWithValue("$documentId", documentId);
                // Conditional to the deleted candidate: an absent, exported, or already-active document changes nothing, and is never counted returned.
                if (clear.ExecuteNonQuery() != 1)
                {
                    // The row is read again only to tell the refusal apart: no row at all gives
                    // "not-found", and a row in any other state gives "not-deleted".
                    refused.Add(new DocumentDeletionRefusal(documentId,
                        ReadDocumentRow(transaction, jobId, batchId, documentId) is null ? "not-found" : "not-deleted"));
                    continue;
                }
            }
            using (var mark = _connection.CreateCommand())
            {
                mark.Transaction = transaction;
                // Only deletion records not yet restored are stamped, so earlier
                // delete-and-restore rounds keep their own restored_at. The affected count is
                // ignored, so the document counts as restored even if no record matched.
                mark.CommandText = """
                    UPDATE document_deletions SET restored_at = $at
                    WHERE batch_id = $batchId AND document_id = $documentId AND restored_at IS NULL;
                    """;
                mark.Parameters.AddWithValue("$at", at);
                mark.Parameters.AddWithValue("$batchId", batchId);
                mark.Parameters.AddWithValue("$documentId", documentId);
                _ = mark.ExecuteNonQuery();
            }
            restored.Add(documentId);
        }
        if (restored.Count == 0)
        {
            // Every id was refused and no update changed a row. The rollback only ends the
            // transaction, and the refusals are still returned.
            transaction.Rollback();
            return new DocumentDeletionResult(restored, refused);
        }
        // Batch counts are refreshed whether documents went back to 'active' or to 'exported'.
        UpdateActiveBatchCounts(transaction, batchId);
        // Only a document that re-entered the active set changed what the job computes: one the operator had already sent away changed nothing that reaches the export.
        var reentered = restored.Where(id => !sentBack.Contains(id))
            .ToHashSet(StringComparer.Ordinal);
        if (reentered.Count == 0)
        {
            // Every restored document went back to 'exported', so the batch order stays as it is.
            // The evidence revision is still bumped.
            BumpSuggestionEvidenceRevision(transaction, jobId);
            transaction.Commit();
            return new DocumentDeletionResult(restored, refused);
        }
        // The document returns at its original position: among its batch's active documents it sits where the pre-deletion batch had it (its scan order intact).
        var beforeFull = ReadBatch(transaction, jobId, batchId) ?? throw new InvalidDataException("The batch of a restored document could not be read.");
        var activeOrder = beforeFull.Documents.Where(d => !reentered.Contains(d.Id)).ToList();
        // Re-entered documents go in by ascending first page, each before the first kept document
        // whose first page is higher. With kept first pages 1, 3 and 9, a restored document
        // starting at page 5 goes in at index 2, giving 1, 3, 5, 9. A tie goes after the existing
        // document. A document with no pages gets int.MaxValue and is appended.
        foreach (var document in beforeFull.Documents.Where(d => reentered.Contains(d.Id)).OrderBy(SourceScanOrder))
        {
            int first = SourceScanOrder(document);
            int insertAt = activeOrder.FindIndex(d => SourceScanOrder(d) > first);
            activeOrder.Insert(insertAt < 0 ? activeOrder.Count : insertAt, document);
        }
        // The with-expression keeps every other batch field and replaces only the document list
        // with the rebuilt order.
        SaveBatch(transaction, jobId, beforeFull with { Documents = activeOrder });
        BumpSuggestionEvidenceRevision(transaction, jobId);
        transaction.Commit();
        return new DocumentDeletionResult(restored, refused);
    }
    // Where a document came in the scan: the batch page number its first page was read as.
    private static int SourceScanOrder(DocumentResult document) =>
        document.Pages.Count == 0 ? int.MaxValue : document.Pages.Min(page => page.Number);

    /// <summary>
    /// deletedBy is checked before any database work. The only values allowed are null (both
    /// kinds), "person" and "learned-junk".
    /// </summary>
    internal DeletedDocumentList ListDeletedDocuments(string jobId, int offset = 0, int limit = 50, string? deletedBy = null)
    {
        if (deletedBy is not (null or "person" or "learned-junk"))
        {
            throw new InvalidDataException("deletedBy must be \"person\" or \"learned-junk\", or left out for both.");
        }
        return ReadSnapshot(
        (connection, transaction) =>
        {
            // Paging values are bounded, and the clamped values are returned to the caller. For
            // example, a limit of 0 becomes 1, 500 becomes 200, and an offset of -3 becomes 0.
            int take = Math.Clamp(limit, 1, 200);
            int skip = Math.Max(0, offset);
            using (var count = connection.CreateCommand())
            {
                count.Transaction = transaction;
                // A document counts only when its newest deletion record is still open and the
                // document is still 'deleted'. A document deleted twice appears once, and one
                // whose latest deletion was restored does not appear. The total ignores paging.
                count.CommandText = """
                    SELECT COUNT(*) FROM batch_documents AS d
                    JOIN document_deletions AS x ON x.batch_id = d.batch_id AND x.document_id = d.document_id
                        AND x.restored_at IS NULL
                        AND x.deleted_at = (SELECT MAX(n.deleted_at) FROM document_deletions AS n
                            WHERE n.batch_id = d.batch_id AND n.document_id = d.document_id)
                    WHERE d.job_id = $jobId AND d.workflow_state = 'deleted' AND ($by IS NULL OR x.deleted_by = $by);
                    """;
                count.Parameters.AddWithValue("$jobId", jobId);
                // DBNull makes "$by IS NULL" true, so the filter accepts both kinds of deletion.
                count.Parameters.AddWithValue("$by", (object?)deletedBy ?? DBNull.Value);
                // COUNT(*) comes back as a 64-bit integer, so it is converted rather than cast.
                int total = Convert.ToInt32(count.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The filter is the same as in the count query, so the total and the pages agree.
                // Newest deletions come first, and batch_id and document_id break ties so that
                // pages never overlap as the offset moves.
                command.CommandText = """
                    SELECT d.batch_id, d.document_id, d.source_name, d.document_type, d.page_count,
                           x.deleted_at, x.deleted_by, x.teaches, x.kind_name, x.shape_id
                    FROM batch_documents AS d
                    JOIN document_deletions AS x ON x.batch_id = d.batch_id AND x.document_id = d.document_id
                        AND x.restored_at IS NULL
                        AND x.deleted_at = (SELECT MAX(n.deleted_at) FROM document_deletions AS n
                            WHERE n.batch_id = d.batch_id AND n.document_id = d.document_id)
                    WHERE d.job_id = $jobId AND d.workflow_state = 'deleted' AND ($by IS NULL OR x.deleted_by = $by)
                    ORDER BY x.deleted_at DESC, d.batch_id, d.document_id
                    LIMIT $limit OFFSET $offset;
                    """;
                command.Parameters.AddWithValue("$jobId", jobId);
                command.Parameters.AddWithValue("$by", (object?)deletedBy ?? DBNull.Value);
                command.Parameters.AddWithValue("$limit", take);
                command.Parameters.AddWithValue("$offset", skip);
                var rows = new List<DeletedDocument>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Pages start empty and are filled in by the second query. Only automatic
                        // "learned-junk" deletions get an explanatory text.
                        string by = reader.GetString(6);
                        rows.Add(new DeletedDocument(jobId, reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                            reader.GetInt32(4), [], DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                            by, reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8), reader.IsDBNull(9) ? null : reader.GetString(9),
                            ReasonText: by == "learned-junk" ? "Deleted automatically: looks like earlier pages that weren't documents." : null));
                    }
                }
                // An offset past the end returns an empty page but still the full total, and the
                // page query is skipped.
                if (rows.Count == 0)
                {
                    return new DeletedDocumentList(rows, skip, take, total);
                }
                // A second set-oriented query for the pages of the page rather than a mapping per row: pages presented without their source paths are not quite documents.
                var pagesByDocument = new Dictionary<(string, string), List<DeletedDocumentPage>>();
                using (var page = connection.CreateCommand())
                {
                    page.Transaction = transaction;
                    // $keys is a JSON array of [batchId, documentId] pairs, for example
                    // [["b1","d1"],["b1","d2"]]. json_each yields one pair per row, and
                    // json_extract picks out its halves. One query thus fetches pages for the
                    // whole page of results, in page_position order.
                    page.CommandText = """
                    SELECT p.batch_id, p.document_id, p.page_number, p.preview_path, p.source_page_number
                    FROM json_each($keys) AS k
                    CROSS JOIN batch_pages AS p
                        ON p.batch_id = json_extract(k.value, '$[0]') AND p.document_id = json_extract(k.value, '$[1]')
                    ORDER BY p.batch_id, p.document_id, p.page_position;
                    """;
                    page.Parameters.AddWithValue("$keys", JsonSerializer.Serialize(rows.Select(row => new[] { row.BatchId, row.DocumentId })));
                    using var reader = page.ExecuteReader();
                    while (reader.Read())
                    {
                        var key = (reader.GetString(0), reader.GetString(1));
                        if (!pagesByDocument.TryGetValue(key, out var pages))
                        {
                            pagesByDocument[key] = pages = [];
                        }
                        pages.Add(new DeletedDocumentPage(reader.GetInt32(2), reader.GetString(3), reader.GetInt32(4)));
                    }
                }
                // A document with no page rows gets an empty list, never null.
                for (int k = 0; k < rows.Count; k++)
                {
                    rows[k] = rows[k] with { Pages = pagesByDocument.TryGetValue((rows[k].BatchId, rows[k].DocumentId), out var pages) ? pages : [] };
                }
                return new DeletedDocumentList(rows, skip, take, total);
            }
        });
    }

    /// <summary>
    /// Which documents of a delete were filed to the Exceptions folder — their last recorded send went to the exceptions route and is verified. A restore of those returns them to the state just left ("exported", which is where exceptions are held) rather than sending the folder's file away a second time. Ordinals that are not documents of the batch are simply absent from the set.
    /// </summary>
    private HashSet<string> DeletedExceptionsSends(
        SqliteTransaction transaction, string jobId, string batchId, IReadOnlyList<string> documentIds)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // The filter on workflow_state = 'deleted' is why RestoreDocuments must call this before
        // its updates; afterwards nothing would match. Only a verified send on the exceptions
        // route, in state exported or purged, counts.
        command.CommandText = """
            SELECT d.document_id FROM batch_documents AS d
            JOIN document_exports AS e ON e.export_id = d.export_id AND e.job_id = d.job_id
            WHERE d.job_id = $jobId AND d.batch_id = $batchId AND d.workflow_state = 'deleted'
              AND d.document_id IN (SELECT value FROM json_each($ids))
              AND e.route = $route AND e.state IN ('exported','purged') AND e.verified_at IS NOT NULL;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        // The ids go in as one JSON array that json_each expands for the IN clause. Duplicate ids
        // collapse in the returned set.
        command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(documentIds));
        command.Parameters.AddWithValue("$route", ExceptionsExportRoute);
        using var reader = command.ExecuteReader();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }
        return ids;
    }

    /// <summary>
    /// Gives every deleted document id of a batch as an ordinal set, with no job filter.
    /// </summary>
    private HashSet<string> DeletedDocumentIds(SqliteTransaction transaction, string batchId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id FROM batch_documents WHERE batch_id = $batchId AND workflow_state = 'deleted';";
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }
        return ids;
    }
    /// <summary>
    /// Stored maps are cleared first, for all layouts of the job or only those in onlyLayouts, and
    /// then rewritten. A supplied plan's maps are used as they are; otherwise maps are learned from
    /// confirmed table truth read now. With a null transaction the commands run outside any
    /// transaction.
    /// </summary>
    private void RebuildLayoutLineItemDescriptionMaps(
        string jobId,
        IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        IReadOnlySet<string>? onlyLayouts = null,
        SqliteTransaction? transaction = null,
        LayoutMapPlan? plan = null)
    {
        ClearLayoutMaps("layout_line_item_description_maps", jobId, onlyLayouts, transaction);
        int rebuilt = 0;
        // documents is the number of documents the map learned from. It is stored as
        // built_from_documents, which the reader requires to be at least 2.
        foreach (var (layoutId, map, documents) in plan?.DescriptionMaps ?? LearnLayoutLineItemDescriptionMaps(jobId, layouts, ReadConfirmedTableTruth(jobId, transaction), _connection, transaction))
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO layout_line_item_description_maps
                    (job_id, layout_id, format_version, map_json,
                     built_from_documents, built_at)
                VALUES ($jobId, $layout, 1, $map, $from, $at);
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$layout", layoutId);
            command.Parameters.AddWithValue("$map", JsonSerializer.Serialize(map, _json));
            command.Parameters.AddWithValue("$from", documents);
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
            rebuilt += 1;
        }
        // A line goes to standard error only when at least one map was written.
        if (rebuilt > 0)
        {
            Console.Error.WriteLine($"[layout-index] {jobId}: {rebuilt} description maps built from operator-confirmed table rows");
        }
    }

    /// <summary>
    /// A layout qualifies only when at least two of its member documents were verified by a taught
    /// line-items-verified event, and each of those has confirmed rows. For example, members A, B
    /// and C with A and B verified and both present in the rows learn from A and B. If B lacked
    /// rows, the whole layout would be skipped. When Learn returns null, no map is kept.
    /// </summary>
    private static List<LearnedDescriptionMap> LearnLayoutLineItemDescriptionMaps(
        string jobId,
        IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        ConfirmedTableTruthReplay tableTruth,
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        var maps = new List<LearnedDescriptionMap>();
        var confirmedRows = tableTruth.RowsByDocument;
        // Without any confirmed rows no layout can qualify, so the event query is skipped.
        if (confirmedRows.Count == 0)
        {
            return maps;
        }
        var confirmedDocumentIds = new HashSet<string>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The text ends in AND, and the condition built by TeachesEvent is appended after a
            // space, so the two pieces must stay joined.
            command.CommandText = """
                SELECT DISTINCT target_id
                FROM learning_correction_events
                WHERE job_id = $jobId AND kind = 'line-items-verified' AND
                """ + " " + TeachesEvent("learning_correction_events", "$jobId") + ";";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                confirmedDocumentIds.Add(reader.GetString(0));
            }
        }
        foreach (var layout in layouts)
        {
            var documentIds = layout.Members
                .Where(member => confirmedDocumentIds.Contains(member.DocumentId))
                .Select(member => member.DocumentId)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (documentIds.Count < 2)
            {
                continue;
            }
            if (documentIds.Any(documentId => !confirmedRows.ContainsKey(documentId)))
            {
                continue;
            }
            // Rows with blank descriptions give no evidence. Each evidence item keeps its document
            // id, so support can be counted per document.
            var evidence = documentIds
                .SelectMany(documentId => confirmedRows[documentId]
                    .Where(row => !string.IsNullOrWhiteSpace(row.Description))
                    .Select(row => new LayoutLineItemDescriptionMapper.ConfirmedDescriptionEvidence(documentId, row.Description)))
                .ToList();
            var map = LayoutLineItemDescriptionMapper.Learn(layout.Id, evidence);
            if (map is not null)
            {
                maps.Add(new LearnedDescriptionMap(layout.Id, map, documentIds.Count));
            }
        }
        return maps;
    }

    /// <summary>
    /// Rows whose JSON does not parse, or that fail any check, are dropped silently. A map is kept
    /// only when its layout id matches the row and it was built from two or more documents. It also
    /// needs at least one core, every core non-blank and supported by two or more documents, and no
    /// two cores equal. A separator, if present, needs support from two or more documents. A later
    /// row with the same layout id replaces an earlier one.
    /// </summary>
    public IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> ReadLayoutLineItemDescriptionMaps(string jobId)
    {
        using var guard = Enter("ReadLayoutLineItemDescriptionMaps");
        var maps = new Dictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap>(StringComparer.Ordinal);
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT layout_id, map_json, built_from_documents
            FROM layout_line_item_description_maps
            WHERE job_id = $jobId AND format_version = 1;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string layoutId = reader.GetString(0);
            LayoutLineItemDescriptionMapper.DescriptionMap? parsed;
            try
            {
                parsed = JsonSerializer.Deserialize<LayoutLineItemDescriptionMapper.DescriptionMap>(
                    reader.GetString(1), _json);
            }
            catch (JsonException)
            {
                continue;
            }
            if (parsed is not null &&
                parsed.LayoutId.Equals(layoutId, StringComparison.Ordinal) &&
                reader.GetInt32(2) >= 2 &&
                parsed.Cores.Count > 0 &&
                !parsed.Cores.Any(core =>
                    string.IsNullOrWhiteSpace(core.CanonicalCore) || core.SupportingDocuments < 2) &&
                parsed.Cores.Select(core => core.CanonicalCore).Distinct(StringComparer.Ordinal).Count() == parsed.Cores.Count &&
                (!parsed.CanonicalSeparator.HasValue || parsed.SeparatorSupportingDocuments >= 2))
            {
                maps[layoutId] = parsed;
            }
        }
        return maps;
    }
    /// <summary>Installation identity, read under the store guard; throws when it is missing.</summary>
    public string GetInstallationId()
    {
        using var guard = Enter(nameof(GetInstallationId));
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT installation_id FROM zaldaren_identity WHERE singleton_id=1;";
        // No row gives null, and so does a value that is not text. Either way the call throws
        // instead of returning an empty identity.
        return command.ExecuteScalar() as string ?? throw new InvalidDataException("The ZaldaRen installation identity is missing.");
    }

    /// <summary>
    /// Jobs whose export settings have no binding yet get a new filesystem binding, and their
    /// settings are pointed at it. Everything is committed once, so either all such jobs move or
    /// none do. Once bindings exist, running it again finds no rows.
    /// </summary>
    private void MigrateFileSystemDestinationBindings()
    {
        using var savepoint = _connection.BeginTransaction();
        using var command = _connection.CreateCommand();
        command.Transaction = savepoint;
        command.CommandText = """
            SELECT s.job_id, s.destination_root, s.updated_at
            FROM job_export_settings s
            LEFT JOIN job_destination_bindings b ON b.job_id = s.job_id
            WHERE b.binding_id IS NULL;
            """;
        var legacyJobs = new List<(string JobId, string Root, string UpdatedAt)>();
        // All rows are read and the reader closed before any insert, so the query never runs while
        // the tables it joins are being written.
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read()) legacyJobs.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }
        foreach (var item in legacyJobs)
        {
            // The id is "bind_" followed by 32 hex digits of a new Guid. The binding's created_at
            // and updated_at both take the settings' updated_at.
            string bindingId = $"bind_{Guid.NewGuid():N}";
            using var insert = _connection.CreateCommand();
            insert.Transaction = savepoint;
            // The insert and the settings update travel as one command text sharing parameters, so
            // each job's binding and its pointer are written together.
            insert.CommandText = """
                INSERT INTO job_destination_bindings(
                    binding_id,job_id,destination_kind,connection_id,remote_catalog_id,
                    remote_catalog_name_snapshot,server_instance_id,schema_authority,filing_authority,
                    remote_delivery_schema_revision,remote_filing_revision_observed,binding_revision,
                    status,created_at,updated_at)
                VALUES($bindingId,$jobId,'filesystem',NULL,NULL,NULL,NULL,'zaldaRen','zaldaRen',
                    NULL,NULL,1,'connected',$updated,$updated);
                UPDATE job_export_settings
                SET destination_kind='filesystem',destination_binding_id=$bindingId
                WHERE job_id=$jobId;
                """;
            insert.Parameters.AddWithValue("$bindingId", bindingId);
            insert.Parameters.AddWithValue("$jobId", item.JobId);
            insert.Parameters.AddWithValue("$updated", item.UpdatedAt);
            insert.ExecuteNonQuery();
        }
        savepoint.Commit();
    }
}
