using System.Collections.Concurrent;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Test tripwire: cumulative batch_documents rows, and full-table loads, a panel derivation has read. The incremental contract is that one document producing one part moves the first by exactly one and the second by none.</summary>
    internal (long Documents, long FullTableLoads) PanelPartsLoadedForTests(string derivation)
        => (_panelDocumentsLoaded.GetValueOrDefault(derivation), _panelFullLoads.GetValueOrDefault(derivation));

    /// <summary>Counts what a panel load actually read. A restricted load charges its own documents once each; the all-documents load charges one.</summary>
    private void CountPanelPartsLoaded(string derivation, IReadOnlyCollection<string>? documents)
    {
        // A null collection means the derivation read the whole table.
        if (documents == null)
            _panelFullLoads.AddOrUpdate(derivation, 1, (_, count) => count + 1);
        else
            _panelDocumentsLoaded.AddOrUpdate(derivation, documents.Count, (_, count) => count + documents.Count);
    }

    /// <summary>
    /// The table panel's numbers, per contributing document. The job's reviewed table lines carry the experiment that was in force when they were reviewed; a line counts only while that experiment is validated and the line's source still names the experiment's current layout.
    /// </summary>
    private (int Experiments, int Documents, int Lines) TableImprovementUse(string jobId)
    {
        // Parts are cached per document and hold raw rows only; validation against the experiments
        // table happens after the derivation, so a change in experiment outcome needs no
        // re-derivation of the parts.
        var parts = DeriveOnReadSide<TableUsePart>(jobId, "read:table-improvement-use", "", (connection, transaction, documents) =>
        {
            CountPanelPartsLoaded("read:table-improvement-use", documents);
            var rawByDocument = new Dictionary<string, List<(string Experiment, string Source, int N)>>(StringComparer.Ordinal);
            using (var commandTables = connection.CreateCommand())
            {
                commandTables.Transaction = transaction;
                // typeof guards keep non-scalar ids and non-text sources out; numeric experiment
                // ids are cast to text so they still match the string keys of the experiments
                // table.
                commandTables.CommandText = $"""
                    SELECT d.document_id,
                           CASE WHEN typeof(json_extract(row.value, '$.learningExperimentId')) IN ('text','integer','real')
                                THEN CAST(json_extract(row.value, '$.learningExperimentId') AS TEXT) END AS experiment,
                           CASE WHEN typeof(json_extract(row.value, '$.source')) = 'text'
                                THEN json_extract(row.value, '$.source') END AS source,
                           COUNT(*)
                    FROM {DrivenBy(documents)} batch_documents AS d {IndexedBy(documents, "ix_batch_documents_document_key")},
                         json_each(d.document_json, '$.lineItems') AS row
                    WHERE d.job_id = $job AND {DrivenMatch(documents, "d.document_id")}
                      AND experiment IS NOT NULL AND source IS NOT NULL
                    GROUP BY d.document_id, experiment, source;
                    """;
                commandTables.Parameters.AddWithValue("$job", jobId);
                commandTables.Parameters.AddWithValue("$documents", DocumentFilter(documents) ?? (object)DBNull.Value);
                using var readerTables = commandTables.ExecuteReader();
                while (readerTables.Read())
                {
                    if (!rawByDocument.TryGetValue(readerTables.GetString(0), out var part))
                        rawByDocument[readerTables.GetString(0)] = part = [];
                    part.Add((readerTables.GetString(1), readerTables.GetString(2), readerTables.GetInt32(3)));
                }
                return rawByDocument.ToDictionary(
                    pair => pair.Key,
                    pair => new TableUsePart(pair.Value),
                    StringComparer.Ordinal);
            }
        }, ["batch_documents"], false);
        var currentExperiments = new Dictionary<string, string>(StringComparer.Ordinal);
        using (Guard lock_ = EnterRead())
        using (var command = _readConnection.CreateCommand())
        {
            command.CommandText = """
                SELECT experiment_id, layout_id FROM learning_table_experiments
                WHERE job_id=$job AND outcome='validated' AND completed_at IS NOT NULL;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) currentExperiments[reader.GetString(0)] = reader.GetString(1);
        }
        var counted = new HashSet<string>(StringComparer.Ordinal);
        int experiments = 0, lines = 0;
        foreach (var part in parts.Parts.Values)
        {
            var appliedHere = false;
            foreach (var (experimentId, source, n) in part.Rows)
            {
                // A line counts only if its experiment is still validated and its source names
                // that experiment's current layout; an experiment moved to another layout drops
                // its older lines.
                if (!currentExperiments.TryGetValue(experimentId, out var layoutId)
                    || source != "layout-table:" + layoutId) continue;
                counted.Add(experimentId);
                lines += n;
                appliedHere = true;
            }
            // A document counts once even when several experiments applied in it.
            if (appliedHere) experiments += 1;
        }
        // The tuple fields are swapped on return: distinct experiments come from the set, while
        // the per-document counter fills the Documents slot.
        return (counted.Count, experiments, lines);
    }

    /// <summary>Test helper: the same table totals as the full whole-job join rather than the incremental derivation, for parity tests that state the old full-evaluation answer independently.</summary>
    internal (int Experiments, int Documents, int Lines) TableImprovementUseInFullForTests(string jobId)
    {
        using Guard _ = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = """
        SELECT COUNT(DISTINCT e.experiment_id), COUNT(DISTINCT d.document_id), COUNT(*)
        FROM batch_documents d, json_each(d.document_json, '$.lineItems') row
        JOIN learning_table_experiments e
          ON e.experiment_id=json_extract(row.value, '$.learningExperimentId') AND e.job_id=d.job_id
        WHERE d.job_id=$job AND e.outcome='validated' AND e.completed_at IS NOT NULL
          AND json_extract(row.value, '$.source')='layout-table:' || e.layout_id;
        """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2));
    }

    /// <summary>
    /// How many times each of the layout's fields has a posted value in the job's
    /// verified evidence.
    /// </summary>
    private IReadOnlyList<(string PageLayout, string FieldName, int Evidence)> LayoutFieldEvidenceCounts(
        string jobId, IReadOnlyList<LayoutSnapshotEntry> entries)
    {
        var learned = LearnedTypeNamesOf(jobId, _readConnection, null,
            () => EnterRead());
        var parts = LayoutEvidenceDerivation(jobId);
        // One part without backing (confirmed rows whose model could not be read, or a read that
        // resolved another document) makes the whole answer come from the full evaluation, never
        // a mix of the two.
        if (parts.Parts.Values.Any(part => part.OtherIdentity || part.Confirmed.Count > 0 && !part.Read))
        {
            if (IncrementalDerivations) CountPanelPartsLoaded("fallback:layout-field-evidence", null);
            // A part without backing falls back to the full evaluation.
            return LayoutFieldEvidenceCountsInFull(jobId, entries);
        }
        var pageNumberOf = new Dictionary<string, int>(StringComparer.Ordinal);
        var evidenceDocuments = new HashSet<string>(StringComparer.Ordinal);
        // Rows are folded in rowid order so that, when a document id repeats, the page number from
        // the highest rowid wins.
        foreach (var row in parts.Parts.Values.SelectMany(part => part.Confirmed).OrderBy(row => row.RowId))
        {
            pageNumberOf[row.DocumentId] = row.FirstPageNumber;
            if (row.Verified && !string.IsNullOrWhiteSpace(learned.For(row.DocumentType, row.DocumentTypeId)))
                evidenceDocuments.Add(row.DocumentId);
        }
        // A field the user has retired is not evidence of anything: its column is gone, so it must not
        // be folded back into a layout update as though the field still belonged there.
        var retiredFields = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Retired names compare case-insensitively here, although they are collected with ordinal
        // comparison when loaded.
        foreach (var (documentId, part) in parts.Parts)
            if (part.Untaught.Count > 0)
                retiredFields[documentId] = new HashSet<string>(part.Untaught, StringComparer.OrdinalIgnoreCase);
        HashSet<(string TypeId, string FieldId)> removedFields;
        using (Guard _ = EnterRead()) removedFields = RemovedFieldIds(jobId, _readConnection, null);
        var result = new List<(string PageLayout, string FieldName, int Evidence)>();
        foreach (var entry in entries)
        {
            // Entries whose member and mark lists differ in length are skipped entirely.
            if (entry.Members == null || entry.Members.Count != entry.Marks.Count) continue;
            // Only documents that verified with a learned type name count, and only when their
            // derived type id resolves to the layout entry's type name.
            var members = entry.Members.Where(evidenceDocuments.Contains)
                .Select(id => (Id: id, First: parts.Parts[id]))
                .Where(member => learned.TypeOf(entry.DocumentType, member.First.DocumentTypeId ?? "") is not null)
                .ToList();
            if (members.Count == 0) continue;
            var firstPageNumbers = members.ToDictionary(member => member.Id, member => pageNumberOf[member.Id]);
            // Field names group case-insensitively, so "Total" and "total" from two documents give
            // one field with a count of 2; the first spelling seen becomes the key.
            foreach (var field in members.SelectMany(member => member.First.Fields ?? [])
                         .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase))
                result.Add((entry.Id, field.Key, field.Count()));
        }
        return result;
    }

    /// <summary>
    /// A layout document's verified type and posted fields, derived per document, for
    /// <see cref="LayoutFieldEvidenceCounts"/>.
    /// </summary>
    private DocumentParts<LayoutEvidencePart> LayoutEvidenceDerivation(string jobId)
    {
        // With strict ordering on, entering this derivation while already holding the read gate
        // fails fast instead of nesting the gate.
        if (StrictGateOrder && Monitor.IsEntered(_readGate))
            throw new InvalidOperationException(
                "Store gate order: the layout evidence is read with the read gate held.");
        return DeriveByDocument(_readConnection, null, jobId,
            "read:layout-field-evidence", AiReviewTeachingContext(jobId),
            documents => LoadLayoutEvidenceParts(jobId, documents),
            ["batch_documents", "learning_retired_observations",
                "field_value_observations", "correction_events"], false);
    }

    /// <summary>
    /// Whether the job's user answers teach right now, as one bit.
    /// </summary>
    private string AiReviewTeachingContext(string jobId)
    {
        using Guard _ = EnterRead();
        using var command = _readConnection.CreateCommand();
        // The expression is evaluated once; its single bit becomes part of the cache context, so
        // flipping whether answers teach invalidates every cached part.
        command.CommandText = $"SELECT {AiReviewAnswersTeach("$jobId")};";
        command.Parameters.AddWithValue("$jobId", jobId);
        return Convert.ToInt64(command.ExecuteScalar()) == 1
            ? "ai-review-teaches"
            : "ai-review-stopped";
    }

    /// <summary>
    /// One part per contributing document, anchored at the document itself: the
    /// posted fields go in only when the document's own type verified.
    /// </summary>
    private Dictionary<string, LayoutEvidencePart> LoadLayoutEvidenceParts(
        string jobId, IReadOnlyCollection<string> documents)
    {
        CountPanelPartsLoaded("read:layout-field-evidence", documents);
        var candidates = new List<(string Document, long Rowid, bool Evidence)>();
        using (Guard _ = EnterRead())
        using (var command = _readConnection.CreateCommand())
        {
            command.CommandText = $"""
                SELECT d.document_id, d.rowid,
                       (d.batch_id IN (SELECT batch_id FROM batches WHERE job_id = $jobId)
                        AND d.document_type_verified = 1 AND d.document_type <> ''
                        AND {TeachesType("d", "$jobId")}
                        AND NOT EXISTS (SELECT 1 FROM learning_retired_observations r
                            WHERE r.job_id=d.job_id AND r.document_id=d.document_id AND r.scope='document-type'))
                FROM {DrivenBy(documents)} batch_documents AS d {IndexedBy(documents, "ix_batch_documents_document_key")}
                WHERE d.job_id = $jobId AND {DrivenMatch(documents, "d.document_id")}
                ORDER BY d.document_id, d.document_type_id, d.rowid;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$documents", DocumentFilter(documents) ?? (object)DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                candidates.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2) == 1));
        }
        // Documents with no evidence row at all produce no part and are never decoded.
        var candidateGroups = candidates.GroupBy(row => row.Document, StringComparer.Ordinal)
            .Where(group => group.Any(row => row.Evidence)).ToList();
        var parts = new Dictionary<string, LayoutEvidencePart>(StringComparer.Ordinal);
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // The documents' artifact JSON is read in chunks, not one query per document. One ordered statement
        // per chunk keeps the decode order exactly as it was.
        for (var position = 0; position < candidateGroups.Count;)
        {
            var chunk = new List<IGrouping<string, (string Document, long Rowid, bool Evidence)>>();
            var chunkRowids = new List<long>();
            while (position < candidateGroups.Count
                && (chunk.Count == 0
                    || chunkRowids.Count + candidateGroups[position].Count() <= 400))
            {
                chunk.Add(candidateGroups[position]);
                chunkRowids.AddRange(candidateGroups[position].Select(row => row.Rowid));
                position += 1;
            }
            var stored = new Dictionary<long, string>();
            // The inner loop splits an oversized single-group chunk into 400-rowid statements.
            for (var offset = 0; offset < chunkRowids.Count; offset += 400)
                using (Guard _ = EnterRead())
                using (var command = _readConnection.CreateCommand())
                {
                    command.CommandText = "SELECT rowid, document_json FROM batch_documents WHERE rowid IN (SELECT value FROM json_each($rows));";
                    command.Parameters.AddWithValue(
                        "$rows", JsonSerializer.Serialize(chunkRowids.Skip(offset).Take(400)));
                    using var reader = command.ExecuteReader();
                    while (reader.Read()) stored[reader.GetInt64(0)] = reader.GetString(1);
                }
            foreach (var group in chunk)
                parts[group.Key] = ReadLayoutEvidencePart(group.Key, group, stored, names);
        }
        // With no parts there is nothing to mark untaught, so the last query is skipped.
        if (parts.Count == 0) return parts;
        var untaught = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        using (Guard _ = EnterRead())
        using (var command = _readConnection.CreateCommand())
        {
            // Retired fields, and verified values that do not teach, joined in the same statement.
            command.CommandText = $"""
                SELECT document_id, field_name FROM learning_retired_observations
                WHERE job_id = $jobId AND scope = 'field' AND {OnlyDocuments(documents, "document_id", false)}
                UNION ALL
                SELECT o.document_id, o.field_name
                FROM {DrivenBy(documents)} field_value_observations o {IndexedBy(documents, "ix_field_value_observations_document_key")}
                WHERE o.job_id = $jobId AND {DrivenMatch(documents, "o.document_id")}
                  AND NOT {AiReviewAnswersTeach("$jobId")} AND o.verified_value IS NOT NULL AND NOT {TeachesField("o", "$jobId")};
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$documents", DocumentFilter(documents) ?? (object)DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Retired or untaught rows for documents that produced no part are dropped.
                if (!parts.ContainsKey(reader.GetString(0))) continue;
                if (!untaught.TryGetValue(reader.GetString(0), out var ignored))
                    untaught[reader.GetString(0)] = ignored = new HashSet<string>(StringComparer.Ordinal);
                ignored.Add(reader.GetString(1));
            }
        }
        foreach (var (id, ignored) in untaught)
            parts[id] = parts[id] with { Untaught = [.. ignored] };
        return parts;
    }

    /// <summary>
    /// One document's part. The rows are handed over in load order, which the
    /// decode below follows, so that the last stored row with a readable model
    /// is the one the model is taken from.
    /// </summary>
    private LayoutEvidencePart ReadLayoutEvidencePart(
        string documentId, IEnumerable<(string Document, long Rowid, bool Evidence)> groupRows,
        Dictionary<long, string> stored, Dictionary<string, string> names)
    {
        var rows = groupRows.ToList();
        var built = new List<LayoutEvidenceRow>();
        // A stored id that differs from the requested one means this read
        // resolved some other document; the part records that in its flag.
        var foreign = false;
        // Only evidence rows feed the built rows, in rowid order; rowids absent from the stored
        // map throw here.
        foreach (var row in rows.Where(row => row.Evidence).OrderBy(row => row.Rowid))
        {
            var document = JsonSerializer.Deserialize<DocumentResult>(stored[row.Rowid], _json);
            // A null deserialization (the JSON literal "null") or a document without pages is skipped.
            if (document is not { Pages.Count: > 0 }) continue;
            // The part is still built when the stored id differs; the flag lets the caller treat
            // it as foreign.
            if (document.Id != documentId) foreign = true;
            built.Add(new LayoutEvidenceRow(row.Rowid, document.Id, document.DocumentType ?? "",
                document.DocumentTypeId, document.DocumentTypeVerified, document.Pages[0].Number));
        }
        // No decodable row means an empty part with no model.
        if (built.Count == 0) return new LayoutEvidencePart([], false, null, null, foreign);
        // The last stored row whose model reads stands for the document.
        LayoutEvidenceDocument? model = null;
        // The model scan covers all rows, evidence or not, newest first; undecodable JSON is
        // treated as no model and the scan moves to the previous row.
        foreach (var (_, rowid, _) in rows.AsEnumerable().Reverse())
        {
            if (!stored.ContainsKey(rowid)) continue;
            try { model = ReadLayoutEvidenceDocument(stored[rowid]); } catch (JsonException) { model = null; }
            if (model != null) break;
        }
        // The second argument records whether a model was found; a part built without one has null
        // type id and fields.
        return new LayoutEvidencePart(built, model != null, model?.DocumentTypeId,
            model != null ? model.Fields.Select(field => new LayoutEvidenceField(field.Name, field.FieldId ?? "",
                field.FieldKind ?? "", !string.IsNullOrWhiteSpace(field.Value), field.Verified, field.EvidencePageNumber)).ToList() : null,
            foreign);
    }
}
