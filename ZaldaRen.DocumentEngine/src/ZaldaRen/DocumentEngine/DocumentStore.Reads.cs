/*
 * Reads batch documents, correction history and observation tables from the SQLite store, and
 * turns them into document lists, a re-run impact summary, a memoised table-truth view and
 * JSON-lines support exports. Document lists for a batch come from its settled result_json,
 * hydrated against the open connection. Each export runs its queries inside ReadSnapshot and hands
 * one object per row to WriteLines, which creates a new file and deletes it if writing fails.
 * KeptReadTableTruth shares the _readTableTruths cache across threads; it takes the lock only to
 * look up and to store, and does the meeting work outside it.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Reads the active sidecar rows for the given ids in the caller's transaction, in batch
    /// position order; an id with no active row is simply absent, so the result can be shorter than
    /// the input.
    /// </summary>
    private IReadOnlyList<DocumentResult> ReadSettledDocuments(
        SqliteTransaction transaction, string jobId, string batchId,
        IReadOnlyCollection<string> documentIds)
    {
        // An empty id set returns at once without touching the database.
        if (documentIds.Count == 0) return Array.Empty<DocumentResult>();

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Each id gets its own numbered parameter, e.g. three ids give "$d0, $d1, $d2", so the
        // values are bound rather than spliced into the SQL text.
        var names = documentIds.Select((_, index) => $"$d{index}").ToArray();
        command.CommandText =
            $"SELECT document_json FROM batch_documents WHERE job_id = $jobId AND batch_id = $batchId AND workflow_state = 'active' AND document_id IN ({string.Join(", ", names)}) ORDER BY position;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        // Binds each id to the name built at the same index above, keeping names and values
        // aligned.
        foreach (var item in documentIds.Select((id, index) => (id, index)))
            command.Parameters.AddWithValue(names[item.index], item.id);
        var documents = new List<DocumentResult>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var document = JsonSerializer.Deserialize<DocumentResult>(
                reader.GetString(0), _json);
            // A row whose JSON deserializes to null is skipped rather than failing the whole read.
            if (document is not null) documents.Add(document);
        }
        return documents;
    }

    // Sidecar rows are an index, not an immutable snapshot; the batch's
    // settled result is the source of its documents.
    private IReadOnlyList<DocumentResult> ReadSettledDocuments(
        SqliteTransaction transaction, string jobId, string batchId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        // A missing batch row, or a settled result whose hydration yields null, gives an empty
        // list rather than an error; the transaction is passed on so hydration reads the same
        // state as the caller.
        return command.ExecuteScalar() is not string json ? Array.Empty<DocumentResult>()
            : HydrateBatch(JsonSerializer.Deserialize<ProcessResult>(json, _json),
                _connection, transaction)?.Documents ?? Array.Empty<DocumentResult>();
    }

    /// <summary>
    /// True when rootName is either a recorded work root of this job or the id of one of its
    /// batches; the two lookups are unioned, so a match in either table is enough.
    /// </summary>
    public bool JobOwnsWorkRoot(string jobId, string rootName)
    {
        using var __guard = Enter(nameof(JobOwnsWorkRoot));
        // A v1 root survives only while its batch does, and a v0 root is the
        // batch-less drain of a legacy checkout. A retained trailing-document
        // state can outlive its batch row (returned to inbox without deleting
        // its source), so such a family is plain input, not an orphan job root.
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT EXISTS(\n    SELECT 1 FROM job_work_roots WHERE root_name = $root AND job_id = $jobId\n    UNION ALL\n    SELECT 1 FROM batches WHERE batch_id = $root AND job_id = $jobId);";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$root", rootName);
        // SQLite returns EXISTS as an integer, so the scalar is converted and compared with zero
        // rather than cast to bool.
        return Convert.ToInt32(command.ExecuteScalar(),
            System.Globalization.CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// True when at least one correction event of any kind is recorded for the batch.
    /// </summary>
    public bool BatchHasCorrections(string jobId, string batchId)
    {
        using var __guard = Enter(nameof(BatchHasCorrections));
        // Change is tombstoned once a tracking id leaves its batch, so this
        // witness survives exactly as long as a recovery could ever be asked
        // for. The history dialog filters the same way, so the count and every
        // reason it can hand back agree.
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT EXISTS(\n    SELECT 1 FROM correction_events\n    WHERE job_id = $jobId AND batch_id = $batchId\n    LIMIT 1);";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        return Convert.ToInt32(command.ExecuteScalar(),
            System.Globalization.CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Starts from the stored protection basis, removes type protection for settled documents whose
    /// type history does not protect them, then adds everything the settled result currently marks
    /// as verified, and pairs the kept set with correction event counts.
    /// </summary>
    public BatchReprocessImpact GetBatchReprocessImpact(string jobId, string batchId)
    {
        using var __guard = Enter(nameof(GetBatchReprocessImpact));
        // A candidate's type confirmation is the workflow's protected-edit
        // basis here too, exactly as in the full write index: Re-run cannot
        // declassify a confirmation made by the previous run.
        var protection = ReadBatchCorrectionProtection(jobId, batchId, null);
        // Describe what Re-run would KEEP, not merely all verified answers but
        // the persisted protection basis (candidate confirmation and answer
        // verification) recomputed the same way the real re-read does, so the
        // dialog and the re-read cannot disagree.
        ProcessResult? settled;
        using (var command = _connection.CreateCommand())
        {
            command.CommandText =
                "SELECT result_json\nFROM batches\nWHERE job_id = $jobId AND batch_id = $batchId\nLIMIT 1;";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$batchId", batchId);
            // A missing batch row leaves settled null, so the impact reports zero documents and
            // only the stored basis and events count.
            settled = command.ExecuteScalar() is string json
                ? HydrateBatch(JsonSerializer.Deserialize<ProcessResult>(json, _json),
                    _connection, null)
                : null;
        }
        var documents = settled?.Documents ?? Array.Empty<DocumentResult>();
        // Only documents present in the settled result can lose stored type protection; stored ids
        // for documents the result does not contain stay in the set.
        var typeIds = protection.TypeDocumentIds
            .ToHashSet(StringComparer.Ordinal);
        foreach (var document in documents.Where(document =>
            !TypeHistoryProtects(document, protection)))
            typeIds.Remove(document.Id);
        var fieldKeys = protection.FieldKeys.ToHashSet();
        var tableIds = protection.LineItemDocumentIds.ToHashSet(StringComparer.Ordinal);
        foreach (var document in documents)
        {
            // A verified type adds the document id, any verified line-item row adds it to the
            // table set, and each verified field adds a key; the "Document type" field, compared
            // case-insensitively, never adds a field key.
            if (document.DocumentTypeVerified)
                typeIds.Add(document.Id);
            if (document.LineItems.Any(row => row.Verified))
                tableIds.Add(document.Id);
            foreach (var field in document.Fields.Where(item =>
                         item.Verified && !item.Name.Equals("Document type",
                             StringComparison.OrdinalIgnoreCase)))
                fieldKeys.Add(new ProtectedFieldKey(document.Id, field.Name));
        }

        // One document can carry several basis kinds; count a document once,
        // and never keep more than the batch holds.
        var verifiedDocuments = new HashSet<string>(
            typeIds.Concat(fieldKeys.Select(item => item.DocumentId))
                .Concat(tableIds),
            StringComparer.Ordinal);
        // total counts every correction event; boundaries counts kinds starting with "boundary-"
        // except "boundary-verified", case-insensitively. Example: rows boundary-split 2,
        // boundary-verified 3 and field 1 give total 6 and boundaries 2.
        int total = 0, boundaries = 0;
        using (var command = _connection.CreateCommand())
        {
            command.CommandText =
                "SELECT kind, COUNT(*)\nFROM correction_events\nWHERE job_id = $jobId AND batch_id = $batchId\nGROUP BY kind;";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$batchId", batchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var kind = reader.GetString(0);
                var count = reader.GetInt32(1);
                total += count;
                if (kind.StartsWith("boundary-", StringComparison.OrdinalIgnoreCase)
                    && !kind.Equals("boundary-verified",
                        StringComparison.OrdinalIgnoreCase))
                    boundaries += count;
            }
        }
        var documentCount = documents.Count;
        // The stored basis can name documents the settled result lacks, so the unkept count is
        // clamped: 3 documents with 5 kept ids gives 0. The last three flags are: any event or
        // kept document; any document; and neither events nor kept documents.
        return new BatchReprocessImpact(
            batchId, documentCount,
            Math.Max(0, documentCount - verifiedDocuments.Count),
            verifiedDocuments.Count, typeIds.Count, fieldKeys.Count, tableIds.Count,
            boundaries, total, total > 0 || verifiedDocuments.Count > 0,
            documentCount > 0, total == 0 && verifiedDocuments.Count == 0);
    }

    /// <summary>
    /// Serializes only description, quantity, unit price and amount of each row, so other row
    /// properties never change the text.
    /// </summary>
    private string TableTruthJson(IEnumerable<LineItemRow> truth)
        => JsonSerializer.Serialize(
            truth.Select(row => new { row.Description, row.Quantity, row.UnitPrice,
                row.Amount }), _json);

    /// <summary>
    /// Returns the cached view when incremental derivations are on and its revision matches;
    /// otherwise meets the parts afresh, carries forward unchanged per-document records from the
    /// earlier view, and caches the result only if DerivationKeptAt accepts the revision.
    /// </summary>
    private TableTruthRead KeptReadTableTruth(string jobId,
        DocumentParts<TableTruthPart> truthParts)
    {
        // prior is looked up only when incremental derivations are on, and it keeps a view of an
        // older revision, which the carry-forward below relies on; with them off nothing is
        // carried forward.
        TableTruthRead? prior = null;
        lock (_readTableTruths!)
            if (IncrementalDerivations
                && _readTableTruths.TryGetValue(jobId, out prior)
                && prior.Revision == truthParts.Revision)
                return prior;

        // Built outside the lock: it does real meeting work.
        var computed = new TableTruthRead(truthParts.Revision,
            MeetTableTruth(truthParts));
        // Carry forward the stored record of every document whose part is
        // unchanged since the prior revision and whose rows read the same.
        if (prior is not null)
        {
            // A null change set carries nothing forward, so every record comes from the fresh
            // computation.
            var changed = truthParts.ChangedSince(prior.Revision);
            if (changed is not null)
                foreach (var kept in prior.Json)
                {
                    var documentId = kept.Key;
                    var record = kept.Value;
                    // A record is kept only if the document is not in the change set, has rows in
                    // both replays, and SameTableText finds those rows equal.
                    if (!changed.Contains(documentId)
                        && prior.Replay.RowsByDocument.TryGetValue(
                            documentId, out var priorRows)
                        && computed.Replay.RowsByDocument.TryGetValue(
                            documentId, out var currentRows)
                        && SameTableText(priorRows, currentRows))
                        computed.Json[documentId] = record;
                }
        }

        // The lock is taken again because another thread may have finished the same revision while
        // this one was computing outside it.
        lock (_readTableTruths)
        {
            // Prefer a record another thread stored meanwhile: both are for
            // the same revision.
            if (IncrementalDerivations
                && _readTableTruths.TryGetValue(jobId, out var existing)
                && existing.Revision == truthParts.Revision)
                return existing;
            // Cache only a view this snapshot still describes. The caller's
            // own view is unchanged.
            if (IncrementalDerivations
                && DerivationKeptAt(false, jobId,
                    "read:table-truth", truthParts.Revision))
                _readTableTruths[jobId] = computed;
        }

        return computed;
    }

    /// <summary>
    /// The kept memoisation slot's revision, for tests.
    /// </summary>
    internal long? KeptReadTableTruthRevisionForTests(string jobId)
    {
        // Null when the job has no kept slot.
        lock (_readTableTruths!)
            return _readTableTruths.TryGetValue(jobId, out var kept)
                ? kept.Revision : null;
    }

    /// <summary>
    /// Offers an empty view at the given revision through the production
    /// caching guard (test-only).
    /// </summary>
    internal void OfferReadTableTruthForTests(string jobId, long revision)
    {
        // Goes through the same checks as production, so whether the slot is replaced depends on
        // the revision and on DerivationKeptAt.
        KeptReadTableTruth(jobId,
            new DocumentParts<TableTruthPart>(
                new Dictionary<string, TableTruthPart>(StringComparer.Ordinal),
                revision, null));
    }

    /// <summary>
    /// Writes one JSON line per stored document with its page numbers and text; a null batchId
    /// exports every batch of the job, ordered by batch then position.
    /// </summary>
    internal SupportExportReceipt ExportPageText(string jobId, string? batchId, string path)
    {
        var documents = 0; var pages = 0;
        WriteLines(path, writer => ReadSnapshot(
            (conn, tx) =>
            {
                using var command = conn.CreateCommand(); command.Transaction = tx;
                command.CommandText = @"SELECT batch_id, document_id, source_name, document_type, document_json FROM batch_documents
WHERE job_id = $j AND ($b IS NULL OR batch_id = $b) ORDER BY batch_id, position;";
                command.Parameters.AddWithValue("$j", jobId);
                // A null batch is bound as DBNull so that "$b IS NULL" is true and the batch
                // filter matches every row.
                command.Parameters.AddWithValue("$b", (object?)batchId ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    DocumentResult? document;
                    // Rows with malformed or null JSON are skipped and not counted in the receipt.
                    try { document = System.Text.Json.JsonSerializer.Deserialize<DocumentResult>(reader.GetString(4), _json); }
                    catch (System.Text.Json.JsonException) { continue; }
                    if (document is null) continue;
                    documents++; pages += document.Pages.Count;
                    writer(new
                    {
                        batchId = reader.GetString(0), documentId = reader.GetString(1),
                        source = reader.IsDBNull(2) ? null : reader.GetString(2),
                        documentType = reader.IsDBNull(3) ? null : reader.GetString(3),
                        pages = document.Pages.Select(page => new { page.Number, page.SourcePageNumber, page.Text })
                    });
                }
                return 0;
            }));
        // The documents and pages counted are only those actually written.
        return new(path, documents, pages, documents);
    }

    /// <summary>
    /// Writes three kinds of line: field answers that differ from the prediction, document types
    /// that differ, and page breaks whose verified start differs; documents are counted once across
    /// the field and type lines.
    /// </summary>
    internal SupportExportReceipt ExportTruthDisagreements(string jobId, string path)
    {
        var devinedDocuments = new HashSet<string>(StringComparer.Ordinal);
        var devinedLines = 0;
        WriteLines(path, writer => ReadSnapshot((conn, tx) =>
        {
            // Field kinds are keyed by upper-cased type and field names, the first declaration
            // winning on duplicates; a missing job throws, and WriteLines then deletes the partial
            // file.
            var columnKinds = (ReadJob(tx, jobId)
                ?? throw new InvalidDataException("The job no longer exists."))
                .DocumentTypes.SelectMany(type => type.Fields.Select(field =>
                    (Type: type.Name, Field: field.Name, field.Kind)))
                .GroupBy(item => (Type: item.Type.ToUpperInvariant(),
                    Field: item.Field.ToUpperInvariant()))
                .ToDictionary(group => group.Key, group => group.First().Kind);
            // Page numbers keyed by document id, so each written line can list its document's
            // pages.
            var pagesBySource = DocumentPages(conn, tx, jobId);
            using (var command = conn.CreateCommand())
            {
                command.Transaction = tx;
                // The join keeps only observations that have both a verified value and a verified
                // document type.
                command.CommandText =
@"SELECT o.batch_id, o.document_id, t.verified_type, o.field_name, o.predicted_value, o.verified_value, o.features_json
FROM field_value_observations o JOIN document_type_observations t INDEXED BY ix_document_type_observations_job_document ON t.job_id = o.job_id AND t.document_id = o.document_id
WHERE o.job_id = $j AND o.verified_value IS NOT NULL AND t.verified_type IS NOT NULL
ORDER BY o.batch_id, o.document_id, o.field_name;";
                command.Parameters.AddWithValue("$j", jobId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var type = reader.GetString(2);
                    var field = reader.GetString(3);
                    var predicted = reader.IsDBNull(4) ? null : reader.GetString(4);
                    var verified = reader.GetString(5).Trim();
                    // A faithful origin prediction and the verified answer are
                    // the same put away differently, not a disagreement.
                    var kind = columnKinds.GetValueOrDefault(
                        (type.ToUpperInvariant(), field.ToUpperInvariant()), "text");
                    // A null prediction is always written. An empty verified answer matches only a
                    // blank prediction; otherwise AnswerComparison.SameValue decides by the field
                    // kind.
                    if (predicted is not null && (verified.Length == 0
                        ? predicted.Trim().Length == 0
                        : AnswerComparison.SameValue(predicted, verified, kind, false)))
                        continue;
                    // targetedPage is set only when the features JSON is an object with an integer
                    // evidencePageNumber; null features parse as "{}" and malformed JSON leaves it
                    // null.
                    int? targetedPage = null;
                    try
                    {
                        using var features = System.Text.Json.JsonDocument.Parse(
                            reader.IsDBNull(6) ? "{}" : reader.GetString(6));
                        if (features.RootElement.ValueKind
                            == System.Text.Json.JsonValueKind.Object
                            && features.RootElement.TryGetProperty(
                                "evidencePageNumber", out var mark)
                            && mark.TryGetInt32(out var markedPage))
                            targetedPage = markedPage;
                    }
                    catch (System.Text.Json.JsonException) { /* free-text context only */ }
                    var document = reader.GetString(1);
                    devinedDocuments.Add(document);
                    devinedLines += 1;
                    writer(new
                    {
                        kind = "field", batchId = reader.GetString(0), documentId = document,
                        documentType = type, field, fieldKind = kind,
                        predicted, verified, targetedPage,
                        pages = pagesBySource.GetValueOrDefault(document)
                    });
                }
            }
            using (var command = conn.CreateCommand())
            {
                command.Transaction = tx;
                // Type names are compared with NOCASE, so "Invoice" against "INVOICE" is not
                // written, while a null predicted type always is.
                command.CommandText =
@"SELECT batch_id, document_id, predicted_type, verified_type FROM document_type_observations
WHERE job_id = $j AND verified_type IS NOT NULL AND (predicted_type IS NULL OR predicted_type <> verified_type COLLATE NOCASE)
ORDER BY batch_id, document_id;";
                command.Parameters.AddWithValue("$j", jobId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var document = reader.GetString(1);
                    devinedDocuments.Add(document);
                    devinedLines += 1;
                    writer(new
                    {
                        // A disagreement over WHICH schema applies, distinct from one over
                        // a field value.
                        kind = "type",
                        batchId = reader.GetString(0), documentId = document,
                        predicted = reader.IsDBNull(2) ? null : reader.GetString(2),
                        verified = reader.GetString(3),
                        pages = pagesBySource.GetValueOrDefault(document)
                    });
                }
            }
            using (var command = conn.CreateCommand())
            {
                command.Transaction = tx;
                // A null prediction counts as 0, so it disagrees with any nonzero verified start
                // but matches a verified 0.
                command.CommandText =
@"SELECT batch_id, left_page_number, right_page_number, predicted_start, verified_start FROM boundary_observations
WHERE job_id = $j AND verified_start IS NOT NULL AND COALESCE(predicted_start, 0) <> verified_start
ORDER BY batch_id, right_page_number;";
                command.Parameters.AddWithValue("$j", jobId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    devinedLines += 1;
                    // Only differing rows reach here, so the predicted label is written as the
                    // opposite of the verified one: a nonzero verified start reads "starts a
                    // document" with predicted "continues". These lines add to the line count but
                    // not to the document count.
                    var continues = reader.GetInt64(4) != 0;
                    writer(new
                    {
                        kind = "page-break", batchId = reader.GetString(0),
                        leftSourcePageNumber = reader.GetInt64(1),
                        rightSourcePageNumber = reader.GetInt64(2),
                        predicted = continues ? "continues" : "starts a document",
                        verified = continues ? "starts a document" : "continues"
                    });
                }
            }
            return 0;
        }));
        // Pages are not counted for this export, so the receipt reports zero pages.
        return new(path, devinedDocuments.Count, 0, devinedLines);
    }

    /// <summary>
    /// Ordered by completion time, with batch_id breaking ties so the order is stable.
    /// </summary>
    internal IReadOnlyList<string> JobBatchIds(string jobId) => ReadSnapshot((conn, tx) =>
    {
        using var command = conn.CreateCommand(); command.Transaction = tx;
        command.CommandText = "SELECT batch_id FROM batches WHERE job_id = $j ORDER BY completed_at, batch_id;";
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        var list = new List<string>(); while (reader.Read()) list.Add(reader.GetString(0));
        return (IReadOnlyList<string>)list;
    });

    /// <summary>
    /// Expands each stored document's pages array with json_each and collects every page's number
    /// by document id; pages without a number are skipped.
    /// </summary>
    private static Dictionary<string, long[]> DocumentPages(SqliteConnection connection,
        SqliteTransaction transaction, string jobId)
    {
        var pages = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = @"SELECT b.document_id, json_extract(p.value, '$.number')
FROM batch_documents b, json_each(b.document_json, '$.pages') p WHERE b.job_id = $j;";
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (!reader.IsDBNull(1))
            {
                if (!pages.TryGetValue(reader.GetString(0), out var list))
                    pages[reader.GetString(0)] = list = new List<long>();
                list.Add(reader.GetInt64(1));
            }
        return pages.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Requires a fully qualified path; CreateNew throws if the file already exists, so an export
    /// never overwrites a file.
    /// </summary>
    private static void WriteLines(string path, Action<Action<object>> write)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("The path must be a full path.");
        var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var complete = false;
        try
        {
            // UTF-8 without a byte-order mark, one LineJson-serialized object per line.
            using (var text = new StreamWriter(output, new System.Text.UTF8Encoding(false)))
                write(item => text.WriteLine(JsonSerializer.Serialize(item, LineJson)));
            // Set only after the writer is disposed and flushed, so a failure while writing or
            // flushing leaves it false and the finally block deletes the partial file while the
            // exception still propagates.
            complete = true;
        }
        finally { output.Dispose(); if (!complete) TryDelete(path); }
    }

    // Best effort: a leftover partial export must never outrank the failure
    // that caused it, and a leftover file is a visible outcome of its own.
    private static bool TryDelete(string path)
    {
        // Only IO and access errors are swallowed; any other exception type still escapes.
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return true;
    }
}
