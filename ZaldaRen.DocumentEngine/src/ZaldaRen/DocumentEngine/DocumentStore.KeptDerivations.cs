/*
 * Derives two per-job views from stored corrections and verifications by computing each document's
 * part separately and then combining the parts. Confirmed line-item tables come from replaying
 * each document's correction events in time order. The replay yields per-table states and batch
 * invalidations, which MeetTableTruth merges into confirmed and ambiguous sets. Dedicated answers
 * are read per document from verified field observations whose document type is agreed. They are
 * held in an index ordered by DedicatedOrder and partitioned by type and field key. Both views are
 * cached per job under a lock and tied to the parts' revision, and the answer index is patched in
 * place for documents reported as changed since the cached revision.
 */
namespace ZaldaRen.DocumentEngine;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Text.Json;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns one TableTruthPart per document key. The key is the part of an event's target_id
    /// before the first ':', or the whole id, and events with a blank target are grouped under the
    /// empty key.
    /// </summary>
    private Dictionary<string, TableTruthPart> LoadTableTruthParts(SqliteConnection connection, SqliteTransaction transaction, string jobId, IReadOnlyCollection<string>? documents)
    {
        CountTablePartsLoaded(connection, documents);
        // Events are grouped by document key, and each list keeps the query's order by occurred_at
        // then rowid, which the replay below depends on.
        var correctionEvents = new Dictionary<string, List<(string Batch, string Kind, string Dataset, string? Before, string? After, EventOrder Order)>>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // With documents null, every matching event of the job is read from
            // learning_correction_events. Otherwise correction_events is read through
            // ix_corrections_document_key, keeping only listed keys and skipping events found in
            // learning_retired_events.
            command.CommandText =
                documents is null
                ? $"""
                  SELECT e.batch_id, e.kind, e.target_id, e.before_json, e.after_json, e.occurred_at, e.rowid, IFNULL(CASE WHEN TRIM(e.target_id)='' THEN NULL WHEN instr(e.target_id,':')>0 THEN substr(e.target_id,1,instr(e.target_id,':')-1) ELSE e.target_id END, '')
                  FROM learning_correction_events e WHERE e.job_id = $jobId AND e.kind IN ('line-items-verified', 'line-item-correction', 'line-item-added', 'line-item-deleted') AND {TeachesEvent("e", "$jobId")}
                  ORDER BY e.occurred_at, e.rowid;
                  """
                : $"""
                  SELECT e.batch_id, e.kind, e.target_id, e.before_json, e.after_json, e.occurred_at, e.rowid, IFNULL(CASE WHEN TRIM(e.target_id)='' THEN NULL WHEN instr(e.target_id,':')>0 THEN substr(e.target_id,1,instr(e.target_id,':')-1) ELSE e.target_id END, '')
                  FROM correction_events e INDEXED BY ix_corrections_document_key
                  WHERE (CASE WHEN TRIM(e.target_id)='' THEN NULL WHEN instr(e.target_id,':')>0 THEN substr(e.target_id,1,instr(e.target_id,':')-1) ELSE e.target_id END) IN (SELECT value FROM json_each($documents)) AND e.kind IN ('line-items-verified', 'line-item-correction', 'line-item-added', 'line-item-deleted') AND {TeachesEvent("e", "$jobId")}
                    AND e.job_id = $jobId AND NOT EXISTS (SELECT 1 FROM learning_retired_events r WHERE r.event_id=e.event_id)
                  ORDER BY e.occurred_at, e.rowid;
                  """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Column 7 is the SQL-derived document key, which IFNULL turns from NULL into an
                // empty string, so GetString never reads a NULL here.
                var document = reader.GetString(7);
                if (!correctionEvents.TryGetValue(document, out var events))
                    correctionEvents[document] = events = [];
                events.Add((
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                    new EventOrder(reader.GetString(5), reader.GetInt64(6))));
            }
        }
        var result = new Dictionary<string, TableTruthPart>(StringComparer.Ordinal);
        foreach (var (documentId, events) in correctionEvents)
        {
            // For each (batch, dataset), First is the order of the first verification and Reset
            // the order of the latest one. State holds the rows as replayed since that latest
            // verification.
            var tables = new Dictionary<(string Batch, string Dataset), (EventOrder First, EventOrder Reset, ConfirmedTableReplayState State)>();
            var invalidations = new List<(string Batch, EventOrder Order)>();
            foreach (var (batchId, kind, target, before, after, order) in events)
            {
                if (kind.Equals("line-items-verified", StringComparison.Ordinal))
                {
                    // A verification with a blank target invalidates the whole batch rather than a
                    // single table.
                    if (string.IsNullOrWhiteSpace(target))
                        invalidations.Add((batchId, order));
                    else
                    {
                        // Each verification replaces the table's state. Rows that cannot be read
                        // leave it invalid with no rows, and later mutations are not applied to an
                        // invalid table.
                        var state = TryReadVerifiedRows(target, after, KeptJson, out var verifiedRows)
                            ? new ConfirmedTableReplayState(true, verifiedRows)
                            : new ConfirmedTableReplayState(false, []);
                        // Re-verifying keeps the original First but moves Reset forward. For
                        // example, verifications at orders 3 and 8 give First 3 and Reset 8.
                        tables[(batchId, target)] = (tables.TryGetValue((batchId, target), out var existing) ? existing.First : order, order, state);
                    }
                    continue;
                }
                // A target that reads neither as a line-item target nor as an added-row target is
                // recorded as an invalidation of its batch.
                if (!TryReadLineItemTarget(target, out var dataset, out var rowNumber) && !TryReadAddedRowTarget(kind, target, after, _json, out dataset, out rowNumber))
                {
                    invalidations.Add((batchId, order));
                    continue;
                }
                // Mutations apply only to a table already verified in the same batch for that
                // dataset; edits before any verification are dropped. A mutation that cannot be
                // applied marks the table invalid.
                if (tables.TryGetValue((batchId, dataset), out var table) && table.State.Valid && !TryApplyConfirmedTableMutation(table.State.Rows, kind, dataset, rowNumber, before, after, KeptJson))
                    table.State.Valid = false;
            }
            // Each key copies the rows into a new array, with the dataset in the second position.
            result[documentId] = new TableTruthPart(
                [.. tables.Select(item => new TableTruthKey(item.Key.Batch, item.Key.Dataset, item.Value.First, item.Value.Reset, item.Value.State.Valid, [.. item.Value.State.Rows]))],
                invalidations);
        }
        return result;
    }

    /// <summary>
    /// Returns the merged table truth with the revision of the parts it came from, loading the
    /// parts when none are supplied. A connection other than the writer connection goes through
    /// KeptReadTableTruth and bypasses this cache.
    /// </summary>
    private (ConfirmedTableTruthReplay Value, long Revision) ConfirmedTableTruthWithRevision(string jobId, SqliteTransaction transaction, DocumentParts<TableTruthPart>? parts = null, SqliteConnection? connection = null)
    {
        parts ??= ConfirmedTableTruthParts(jobId, transaction, connection);
        if (connection is not null && !ReferenceEquals(connection, _writerConnection))
        {
            var keptRead = KeptReadTableTruth(jobId, parts);
            return (keptRead.Replay, keptRead.Revision);
        }
        // A cached value is reused only when incremental derivations are on and its revision
        // equals the parts' revision.
        lock (_tableTruths)
            if (IncrementalDerivations && _tableTruths.TryGetValue(jobId, out var cached) && cached.Revision == parts.Revision)
                return (cached.Value, cached.Revision);
        // Merging runs outside the lock, so two callers may compute at the same time; the later
        // store wins.
        var value = MeetTableTruth(parts);
        lock (_tableTruths)
            if (!IncrementalDerivations || DerivationKept(true, jobId, "table-truth"))
                _tableTruths[jobId] = (parts.Revision, value);
        return (value, parts.Revision);
    }

    private static ConfirmedTableTruthReplay MeetTableTruth(DocumentParts<TableTruthPart> parts)
    {
        // Only the latest invalidation of each batch is kept, since every table of the batch is
        // compared against that single point.
        var invalidations = parts.Parts.Values.SelectMany(part => part.Invalidations).GroupBy(item => item.BatchId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Max(item => item.At), StringComparer.Ordinal);
        var confirmed = new Dictionary<string, IReadOnlyList<LineItemRow>>(StringComparer.Ordinal);
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);
        var compatibilityAmbiguous = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in parts.Parts.Values.SelectMany(part => part.Keys).OrderBy(key => key.First))
        {
            // A table is ambiguous when it is invalid or its batch was invalidated after its last
            // verification. An invalidation at order 9 makes a table with LastReset 4 ambiguous,
            // while one with LastReset 12 stays eligible. Confirmed rows are renumbered 1, 2, 3 in
            // list order, replacing their stored numbers.
            if (!table.Valid || (invalidations.TryGetValue(table.BatchId, out var invalidAt) && invalidAt.CompareTo(table.LastReset) > 0)) ambiguous.Add(table.DocumentId);
            else if (!confirmed.TryAdd(table.DocumentId, [.. table.Rows.Select((row, index) => row with { RowNumber = index + 1 })])) compatibilityAmbiguous.Add(table.DocumentId);
        }
        // When two valid tables share an id, neither can be trusted, so the id moves from
        // confirmed to ambiguous. An invalid table only adds its id to ambiguous and leaves any
        // confirmed entry for that id in place.
        foreach (var documentId in compatibilityAmbiguous)
        {
            confirmed.Remove(documentId);
            ambiguous.Add(documentId);
        }
        return new(confirmed, ambiguous);
    }

    /// <summary>
    /// Orders by type, field and document using ordinal string comparison, and falls back to the
    /// line number only when all three strings are equal.
    /// </summary>
    private static int CompareDedicated((string Type, string Field, string Document, long Line) left, (string Type, string Field, string Document, long Line) right)
    {
        var result = string.CompareOrdinal(left.Type, right.Type);
        if (result == 0) result = string.CompareOrdinal(left.Field, right.Field);
        if (result == 0) result = string.CompareOrdinal(left.Document, right.Document);
        return result == 0 ? left.Line.CompareTo(right.Line) : result;
    }

    private IReadOnlyList<DedicatedAnswer> DedicatedAnswers(string jobId, SqliteTransaction transaction) => DedicatedAnswerIndex(jobId, transaction).Ordered;

    /// <summary>
    /// The parts are derived before the lock is taken; inside it, a cached index with the same
    /// revision is returned unchanged. The object returned is the cached one, so later calls change
    /// its lists in place.
    /// </summary>
    private AnswerIndex DedicatedAnswerIndex(string jobId, SqliteTransaction transaction)
    {
        var parts = DedicatedAnswerParts(jobId, transaction);
        lock (_answerIndexes)
        {
            if (IncrementalDerivations && _answerIndexes.TryGetValue(jobId, out var cached))
            {
                if (cached.Revision == parts.Revision) return cached;
                // When the parts can name the documents changed since the cached revision, only
                // those documents are patched. Otherwise the code falls through to a full rebuild.
                if (parts.ChangedSince(cached.Revision) is { } changedParts)
                {
                    foreach (var documentId in changedParts)
                    {
                        var oldAnswers = cached.ByDocument.GetValueOrDefault(documentId) ?? [];
                        var newAnswers = parts.Parts.GetValueOrDefault(documentId) ?? [];
                        // If the answers are the very same objects in the same order, the document
                        // needs no work.
                        if (oldAnswers.Count == newAnswers.Count && oldAnswers.Zip(newAnswers).All(pair => ReferenceEquals(pair.First, pair.Second)))
                            continue;
                        // Old answers leave both the ordered list and their key partition. An
                        // emptied partition is dropped along with its version; a remaining one
                        // gets a new version, so readers can tell that key changed.
                        foreach (var answer in oldAnswers)
                        {
                            RemoveOrdered(cached.Ordered, answer);
                            var partition = cached.ByKey[answer.Key];
                            RemoveOrdered(partition, answer);
                            if (partition.Count == 0) { cached.ByKey.Remove(answer.Key); cached.KeyVersions.Remove(answer.Key); } else cached.KeyVersions[answer.Key] = Interlocked.Increment(ref _answerKeyVersions);
                        }
                        // New answers go into their sorted place, which keeps Ordered and each
                        // partition sorted by DedicatedOrder for the binary searches.
                        foreach (var answer in newAnswers)
                        {
                            InsertOrdered(cached.Ordered, answer);
                            if (!cached.ByKey.TryGetValue(answer.Key, out var partition)) cached.ByKey[answer.Key] = partition = [];
                            InsertOrdered(partition, answer);
                            cached.KeyVersions[answer.Key] = Interlocked.Increment(ref _answerKeyVersions);
                        }
                        if (newAnswers.Count == 0) cached.ByDocument.Remove(documentId); else cached.ByDocument[documentId] = newAnswers;
                    }
                    cached.Revision = parts.Revision;
                    return cached;
                }
            }
            var answerIndex = new AnswerIndex { Revision = parts.Revision };
            foreach (var (documentId, answers) in parts.Parts) answerIndex.ByDocument[documentId] = answers;
            // A full rebuild sorts once and fills the partitions from the sorted list, so each
            // partition is sorted as well.
            answerIndex.Ordered.AddRange(parts.Parts.Values.SelectMany(list => list));
            answerIndex.Ordered.Sort(DedicatedOrder);
            foreach (var answer in answerIndex.Ordered)
            {
                if (!answerIndex.ByKey.TryGetValue(answer.Key, out var partition))
                    answerIndex.ByKey[answer.Key] = partition = [];
                partition.Add(answer);
            }
            // Every key gets a fresh number from the shared counter, and Interlocked.Increment
            // keeps those numbers distinct.
            foreach (var key in answerIndex.ByKey.Keys) answerIndex.KeyVersions[key] = Interlocked.Increment(ref _answerKeyVersions);
            // With incremental derivations off, the index is rebuilt on each call and not cached.
            if (IncrementalDerivations) _answerIndexes[jobId] = answerIndex;
            return answerIndex;
        }
    }

    /// <summary>
    /// Requires a list sorted by DedicatedOrder. When no equal element exists, BinarySearch returns
    /// the complement of the insertion point, such as ~1 for a slot between items 0 and 1, which ~
    /// turns back into 1. When an equal element exists, its index is used as is.
    /// </summary>
    private static void InsertOrdered(List<DedicatedAnswer> list, DedicatedAnswer answer)
    {
        var index = list.BinarySearch(answer, DedicatedOrder);
        list.Insert(index < 0 ? ~index : index, answer);
    }

    private static void RemoveOrdered(List<DedicatedAnswer> list, DedicatedAnswer answer)
    {
        // BinarySearch can land on a different answer that compares equal, so removal checks
        // reference identity and falls back to a linear scan. An answer that is not in the list is
        // ignored.
        var index = list.BinarySearch(answer, DedicatedOrder);
        if (index >= 0 && ReferenceEquals(list[index], answer)) list.RemoveAt(index);
        else { var removeAt = list.FindIndex(item => ReferenceEquals(item, answer)); if (removeAt >= 0) list.RemoveAt(removeAt); }
    }

    /// <summary>
    /// DeriveByDocument hands the loader the document filter, and the loader returns answers
    /// grouped by document id.
    /// </summary>
    private DocumentParts<List<DedicatedAnswer>> DedicatedAnswerParts(string jobId, SqliteTransaction transaction) => DeriveByDocument(transaction, jobId, "dedicated-answers", "",
        documents =>
        {
            var byDocument = new Dictionary<string, List<DedicatedAnswer>>(StringComparer.Ordinal);
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Keeps field values verified by correction or by verification whose document has a
            // verified, non-blank type and a batch_documents row with pages. It also requires that
            // no other verified type for that document differ after trimming, compared without
            // case.
            command.CommandText =
                $"""
                SELECT TRIM(d.verified_type),f.batch_id,f.document_id,f.field_name,f.predicted_value,
                       f.predicted_confidence,f.verified_value,f.verification_source,f.verified_at,f.features_json,
                       TRIM(f.verified_value)='',f.rowid
                FROM {DrivenBy(documents)} field_value_observations f {IndexedBy(documents, "ix_field_value_observations_document_key")}
                {DrivenJoin(documents)}JOIN document_type_observations d ON d.job_id=f.job_id AND d.batch_id=f.batch_id AND d.document_id=f.document_id
                WHERE f.job_id=$job AND f.verified_at IS NOT NULL AND f.verified_value IS NOT NULL
                  AND {TeachesField("f", "$job")}
                  AND f.verification_source IN ($fc,$fv) AND d.verified_at IS NOT NULL
                  AND d.verification_source IN ($tc,$tv) AND TRIM(d.verified_type)<>''
                  AND {DrivenMatch(documents, "f.document_id")}
                  AND EXISTS (SELECT 1 FROM batch_documents b WHERE b.job_id=f.job_id
                    AND b.batch_id=f.batch_id AND b.document_id=f.document_id AND b.page_count>0)
                  AND NOT EXISTS (SELECT 1 FROM document_type_observations conflict
                    WHERE conflict.job_id=d.job_id AND conflict.document_id=d.document_id
                      AND conflict.verified_at IS NOT NULL AND conflict.verification_source IN ($tc,$tv)
                      AND TRIM(conflict.verified_type)<>TRIM(d.verified_type) COLLATE NOCASE);
                """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
            command.Parameters.AddWithValue("$fc", "field-value-correction");
            command.Parameters.AddWithValue("$fv", "field-value-verified");
            command.Parameters.AddWithValue("$tc", "document-type-correction");
            command.Parameters.AddWithValue("$tv", "document-type-verified");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var features = reader.GetString(9);
                string? source = null, layout = null;
                // Malformed features JSON is ignored and leaves source and layout null; only
                // string-valued properties are taken.
                try
                {
                    using var json = JsonDocument.Parse(features);
                    if (json.RootElement.TryGetProperty("source", out var element) && element.ValueKind == JsonValueKind.String)
                        source = element.GetString();
                    if (json.RootElement.TryGetProperty("layout", out element) && element.ValueKind == JsonValueKind.String)
                        layout = element.GetString();
                }
                catch (JsonException) { }
                var recordedAt = KeptStrings.Intern(reader.GetString(8));
                var documentId = KeptStrings.Intern(reader.GetString(2));
                var fieldName = KeptStrings.Intern(reader.GetString(3));
                // The first part holds recorded time, document, field and rowid. The key pairs the
                // upper-cased type and field tokens, and column 10 flags a value that is blank
                // after trimming. DateTimeOffset.Parse throws on recorded times it cannot read.
                var answer = new DedicatedAnswer(
                    new(recordedAt, documentId, fieldName, reader.GetInt64(11)),
                    new(KeptStrings.Intern(TeachingProof.Upper(reader.GetString(0))), KeptStrings.Intern(TeachingProof.Upper(fieldName))),
                    new(KeptStrings.Intern(reader.GetString(1)), documentId, fieldName, KeptStrings.Intern(reader.GetString(4)), reader.GetDouble(5),
                        KeptStrings.Intern(reader.GetString(6)), null, null, KeptStrings.Intern(reader.GetString(7)), DateTimeOffset.Parse(recordedAt, CultureInfo.InvariantCulture), ""),
                    reader.GetInt64(10) == 1,
                    KeptStrings.InternOrNull(source), KeptStrings.InternOrNull(layout), DedicatedAnswer.Keep(features));
                if (!byDocument.TryGetValue(answer.Example.DocumentId, out var answers)) byDocument[answer.Example.DocumentId] = answers = [];
                answers.Add(answer);
            }
            return byDocument;
        });

    /// <summary>
    /// Groups the ordered answers by type and field key, so each list keeps DedicatedOrder. Blank
    /// answers are skipped unless includeEmpty is set.
    /// </summary>
    private Dictionary<(string TypeToken, string FieldToken), List<FieldValueExample>> ReadDedicatedFieldObservations(string jobId, SqliteTransaction? transaction = null, bool includeEmpty = false)
    {
        var groups = new Dictionary<(string TypeToken, string FieldToken), List<FieldValueExample>>();
        foreach (var answer in DedicatedAnswers(jobId, transaction!))
        {
            if (!includeEmpty && answer.Blank) continue;
            if (!groups.TryGetValue(answer.Key, out var examples)) groups[answer.Key] = examples = [];
            examples.Add(answer.WithFeatures());
        }
        return groups;
    }
}
