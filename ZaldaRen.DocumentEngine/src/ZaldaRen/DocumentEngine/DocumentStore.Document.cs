/*
 * Reads a job's destination binding and its connection rows, and manages the per-document date of
 * record ("capture") in the document_captures table: reading it, stamping its revision, keying it
 * by source path or file name, and writing it inside a save transaction. RetireDocumentTruth
 * retires confirmed answers for named documents. It warms save readings before taking the learning
 * start gate, then holds a guard and an immediate transaction for the per-document work. It
 * commits before clearing in-memory barrage entries and raising change notifications. The capture
 * readers first probe sqlite_master, so a store without document_captures reads as empty rather
 * than failing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace ZaldaRen.DocumentEngine;
internal sealed partial class DocumentStore
{
    /// <summary>
    /// Builds the binding in three levels: one header row for the job, then its type rows, then for
    /// each type its field rows and unsent local field ids. It returns null when the job has no
    /// header row. Commands run on the transaction's connection when one is given, otherwise on
    /// _connection.
    /// </summary>
    private JobDestinationBinding? ReadJobDestinationBinding(SqliteTransaction? transaction, string jobId)
    {
        var database = transaction?.Connection ?? _connection;
        using var command = database.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT binding_id,job_id,destination_kind,connection_id,remote_catalog_id,
                   remote_catalog_name_snapshot,server_instance_id,schema_authority,filing_authority,
                   remote_delivery_schema_revision,remote_filing_revision_observed,binding_revision,
                   status,created_at,updated_at
            FROM job_destination_bindings WHERE job_id=$jobId;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        // Only the first matching header row is read; with no row the method stops before any
        // child query runs.
        if (!reader.Read()) return null;
        var id = reader.GetString(0);
        var job = reader.GetString(1);
        var kind = reader.GetString(2);
        var connection = reader.IsDBNull(3) ? null : reader.GetString(3);
        var catalog = reader.IsDBNull(4) ? null : reader.GetString(4);
        var catalogName = reader.IsDBNull(5) ? null : reader.GetString(5);
        var server = reader.IsDBNull(6) ? null : reader.GetString(6);
        var schemaAuthority = reader.GetString(7);
        var filingAuthority = reader.GetString(8);
        string? schemaRevision = reader.IsDBNull(9) ? null : reader.GetString(9);
        string? filingRevision = reader.IsDBNull(10) ? null : reader.GetString(10);
        var revision = reader.GetInt32(11);
        var status = reader.GetString(12);
        // Timestamps are parsed with the invariant culture; a stored text that does not parse
        // throws rather than yielding a default.
        var created = DateTimeOffset.Parse(reader.GetString(13), System.Globalization.CultureInfo.InvariantCulture);
        var updated = DateTimeOffset.Parse(reader.GetString(14), System.Globalization.CultureInfo.InvariantCulture);
        // The header reader is closed once its values are copied, before the type query is issued.
        reader.Close();
        var types = new List<DestinationTypeBinding>();
        using var typeCommand = database.CreateCommand();
        typeCommand.Transaction = transaction;
        typeCommand.CommandText =
            """
            SELECT local_document_type_id,remote_document_type_id,remote_name_snapshot,hold_reason
            FROM job_destination_type_bindings WHERE binding_id=$binding ORDER BY local_document_type_id;
            """;
        typeCommand.Parameters.AddWithValue("$binding", id);
        using var typeReader = typeCommand.ExecuteReader();
        // Type rows are buffered and their reader closed before the per-type field and unsent
        // queries run, so no type reader is open while those execute.
        var typeRows = new List<(string Local, string Remote, string Name, string? Hold)>();
        while (typeReader.Read())
            typeRows.Add((typeReader.GetString(0), typeReader.GetString(1), typeReader.GetString(2),
                typeReader.IsDBNull(3) ? null : typeReader.GetString(3)));
        typeReader.Close();
        foreach (var row in typeRows)
        {
            using var fieldCommand = database.CreateCommand();
            fieldCommand.Transaction = transaction;
            // The ordering puts ordinary fields (is_line_item 0) first, then line items by
            // line_item_order, then by id. Among line items a NULL order sorts first under
            // SQLite's NULL ordering.
            fieldCommand.CommandText =
                """
                SELECT local_field_id,remote_field_id,remote_type_snapshot,value_ownership,is_line_item,line_item_order,
                       required,multiple,maximum_length,decimal_places,choices_json,deliver_value
                FROM job_destination_field_bindings WHERE binding_id=$binding AND local_document_type_id=$type
                ORDER BY is_line_item,line_item_order,local_field_id;
                """;
            fieldCommand.Parameters.AddWithValue("$binding", id);
            fieldCommand.Parameters.AddWithValue("$type", row.Local);
            var fields = new List<DestinationFieldBinding>();
            using (var fieldReader = fieldCommand.ExecuteReader())
            {
                // Integer flags count as true only when exactly 1. A choices_json of JSON null
                // deserializes to null and becomes an empty list.
                while (fieldReader.Read())
                    fields.Add(new DestinationFieldBinding(
                        row.Local, fieldReader.GetString(0), fieldReader.GetString(1), fieldReader.GetString(2),
                        fieldReader.GetString(3), fieldReader.GetInt32(4) == 1,
                        fieldReader.IsDBNull(5) ? null : fieldReader.GetInt32(5), fieldReader.GetInt32(6) == 1,
                        fieldReader.GetInt32(7) == 1, fieldReader.IsDBNull(8) ? null : fieldReader.GetInt32(8),
                        fieldReader.IsDBNull(9) ? null : fieldReader.GetInt32(9),
                        JsonSerializer.Deserialize<List<string>>(fieldReader.GetString(10), _json) ?? new List<string>(),
                        fieldReader.GetInt32(11) == 1));
            }
            using var unsentCommand = database.CreateCommand();
            unsentCommand.Transaction = transaction;
            unsentCommand.CommandText =
                """
                SELECT local_field_id FROM job_destination_unsent_local_fields
                WHERE binding_id=$binding AND local_document_type_id=$type
                ORDER BY local_field_id;
                """;
            unsentCommand.Parameters.AddWithValue("$binding", id);
            unsentCommand.Parameters.AddWithValue("$type", row.Local);
            var unsent = new List<string>();
            using var unsentReader = unsentCommand.ExecuteReader();
            while (unsentReader.Read()) unsent.Add(unsentReader.GetString(0));
            // Each type carries its own fields and unsent ids, both queried by the binding id plus
            // the type's local id.
            types.Add(new DestinationTypeBinding(row.Local, row.Remote, row.Name, fields, unsent, row.Hold));
        }
        return new JobDestinationBinding(id, job, kind, connection, catalog, catalogName, server, schemaAuthority,
            filingAuthority, schemaRevision, filingRevision, revision, status, types, created, updated);
    }

    /// <summary>
    /// Maps a connection row by column position, so the caller's SELECT must list the 17 columns in
    /// this exact order. Only columns 9, 10 and 13 to 16 may be NULL; GetString on any other NULL
    /// column throws.
    /// </summary>
    private DestinationConnection ReadConnection(SqliteDataReader reader)
    {
        var id = reader.GetString(0);
        var destination = reader.GetString(1);
        var name = reader.GetString(2);
        var board = reader.GetString(3);
        var host = reader.GetString(4);
        var port = reader.GetString(5);
        var user = reader.GetString(6);
        var posture = reader.GetString(7);
        // A scopes value of JSON null yields an empty list instead of null.
        var scopes = JsonSerializer.Deserialize<List<string>>(reader.GetString(8), _json) ?? new List<string>();
        var tested = reader.IsDBNull(9) ? (DateTimeOffset?)null : DateTimeOffset.Parse(reader.GetString(9),
            System.Globalization.CultureInfo.InvariantCulture);
        var result = reader.IsDBNull(10) ? null : reader.GetString(10);
        var created = DateTimeOffset.Parse(reader.GetString(11), System.Globalization.CultureInfo.InvariantCulture);
        var updated = DateTimeOffset.Parse(reader.GetString(12), System.Globalization.CultureInfo.InvariantCulture);
        var identity = reader.IsDBNull(13) ? null : reader.GetString(13);
        var binding = reader.IsDBNull(14) ? null : reader.GetString(14);
        var directory = reader.IsDBNull(15) ? null : reader.GetString(15);
        var prepared = reader.IsDBNull(16) ? null : reader.GetString(16);
        return new DestinationConnection(id, destination, name, board, host, port, user, posture, scopes, tested,
            result, created, updated, identity, binding, directory, prepared);
    }

    /// <summary>
    /// A null job passes a null zone id through, leaving the choice to DocumentFacts.ZoneFor with
    /// the company zone as fallback.
    /// </summary>
    internal TimeZoneInfo JobZone(JobDefinition job)
        => DocumentFacts.ZoneFor(job?.TimeZoneId, CompanyTimeZone);

    // The work's date of record for one document. A person's statement is
    // the authority and wins over any page print; otherwise the receiving
    // batch's local date of arrival; null when neither exists.
    private DocumentCapture? CaptureOf(SqliteConnection connection, SqliteTransaction? transaction,
        JobDefinition job, string batchId, DocumentResult document)
    {
        var id = document.Id;
        var jobId = job.Id;
        // All of the job's captures are read on each call and then looked up by document id; a
        // stored capture is returned with its flag set to true.
        var captures = ReadDocumentCaptures(connection, transaction, jobId);
        if (captures.TryGetValue(id, out var capture))
            return new DocumentCapture(capture.On, capture.Source, true);
        // Documents that did not arrive live get no arrival date at all.
        if (!DocumentFacts.ArrivedLive(document.Pages)) return null;
        // A committed truth edit authored from imported information owns the
        // date of record: the session batch's arrival must not re-claim it
        // as a live fact.
        using (var cancelledCommand = connection.CreateCommand())
        {
            cancelledCommand.Transaction = transaction;
            // The LIKE pattern also matches sub-targets of the document. For example, id "D7"
            // matches targets "D7" and "D7:total". metadata_json must be valid JSON for its
            // importedTruth key to be checked.
            cancelledCommand.CommandText =
                "SELECT 1 FROM correction_events WHERE job_id = $j AND (target_id = $d OR target_id LIKE $prefix)\n" +
                "  AND json_valid(metadata_json) AND json_extract(metadata_json, '$.importedTruth') IS NOT NULL LIMIT 1;";
            cancelledCommand.Parameters.AddWithValue("$j", jobId);
            cancelledCommand.Parameters.AddWithValue("$d", id);
            cancelledCommand.Parameters.AddWithValue("$prefix", id + ":%");
            if (cancelledCommand.ExecuteScalar() is not null) return null;
        }
        // The batch's wall-clock start, or its completion when no start was
        // marked; arrival with neither authority is honestly unknown.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // COALESCE prefers started_at and falls back to completed_at; a missing batch or both NULL
        // yields no string.
        command.CommandText = "SELECT COALESCE(started_at, completed_at) FROM batches WHERE job_id = $j AND batch_id = $b;";
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$b", batchId);
        // The stamp is converted to a date in the job's zone and formatted yyyy-MM-dd, with source
        // "arrival" and the flag false. An unparsable stamp falls through to null.
        if (command.ExecuteScalar() is string stamp && DocumentFacts.ParseDate(stamp, JobZone(job)) is { } arrived)
            return new DocumentCapture(arrived.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "arrival", false);
        return null;
    }

    internal static Dictionary<string, CaptureRow> ReadDocumentCaptures(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        // Keys are compared ordinally, so document ids differing only in case stay separate.
        var map = new Dictionary<string, CaptureRow>(StringComparer.Ordinal);
        using (var existence = connection.CreateCommand())
        {
            existence.Transaction = transaction;
            existence.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'document_captures';";
            if (existence.ExecuteScalar() is null) return map;
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id, captured_on, source FROM document_captures WHERE job_id = $j;";
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read()) map[reader.GetString(0)] = new CaptureRow(reader.GetString(1), reader.GetString(2));
        return map;
    }

    // Revision marker for the capture truth: the count and newest write of
    // the job's recorded dates, so a reading opened before any write of
    // the truth cannot be accepted after it.
    internal static string CaptureStamp(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        // The same table probe as the other capture readers: a missing table gives the empty
        // stamp.
        using (var existence = connection.CreateCommand())
        {
            existence.Transaction = transaction;
            existence.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'document_captures';";
            if (existence.ExecuteScalar() is null) return "";
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Any insert or upsert raises either the count or MAX(recorded_at), because every write
        // stamps a fresh recorded_at; that change is what alters the stamp.
        command.CommandText = "SELECT COUNT(*), MAX(recorded_at) FROM document_captures WHERE job_id = $j;";
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        // For example, three rows give "|captures 3:" followed by the newest recorded_at. With no
        // rows for the job the stamp is empty, the same as a missing table.
        return reader.Read() && reader.GetInt64(0) > 0 ? $"|captures {reader.GetInt64(0)}:{reader.GetString(1)}" : "";
    }

    // Each job document's date fact, decided from its truth and its batch.
    // Keyed by the full source path when the document carries one, else by
    // its file name; a name shared by two different documents is dropped
    // (ambiguous - the calendar treats it as not-stated).
    private static Dictionary<string, DocumentCapture> CapturesBySource(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        // Paths and names are matched case-insensitively, so "Scan.PDF" and "scan.pdf" share one
        // key.
        var byPath = new Dictionary<string, DocumentCapture>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, DocumentCapture>(StringComparer.OrdinalIgnoreCase);
        // An older arrival store may not carry the capture table yet: it
        // reads as an empty truth until a stamped write creates it.
        using (var existence = connection.CreateCommand())
        {
            existence.Transaction = transaction;
            existence.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'document_captures';";
            if (existence.ExecuteScalar() is null) return new Dictionary<string, DocumentCapture>();
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT c.captured_on, c.source, json_extract(b.document_json, '$.pages[0].sourcePath'), b.source_name\n" +
                "FROM document_captures c JOIN batch_documents b ON b.job_id = c.job_id AND b.document_id = c.document_id\n" +
                "WHERE c.job_id = $j AND json_valid(b.document_json);";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = new DocumentCapture(reader.GetString(0), reader.GetString(1), true);
                var source = reader.IsDBNull(2) ? null : reader.GetString(2);
                if (!string.IsNullOrWhiteSpace(source))
                {
                    // Path.GetFullPath resolves a relative sourcePath against the process's
                    // current directory before it becomes a key.
                    Add(byPath, Path.GetFullPath(source), row);
                    Add(byName, Path.GetFileName(source), row);
                }
                else if (!reader.IsDBNull(3) && reader.GetString(3) is { Length: > 0 } sourceName)
                    Add(byName, Path.GetFileName(sourceName), row);
            }
        }
        // A key met again with a different capture is ambiguous: it is kept as null, which drops it
        // for good.
        static void Add(Dictionary<string, DocumentCapture> map, string key, DocumentCapture row)
        {
            // The first sighting of a key stores its row. A later row that differs sets the key to
            // null, and since null fails the held check it stays null for every row after.
            if (!map.TryGetValue(key, out var held)) map[key] = row;
            else if (held is not null && held != row) map[key] = null!;
        }
        var result = new Dictionary<string, DocumentCapture>(StringComparer.OrdinalIgnoreCase);
        // Name keys are copied first and path keys second, so a path entry overwrites a name entry
        // with the same text. For example, two "scan.pdf" files in different folders with
        // different dates lose the name key but keep both full paths.
        foreach (var (path, row) in byName) if (row is not null) result[path] = row!;
        foreach (var (path, row) in byPath) if (row is not null) result[path] = row!;
        return result;
    }

    // Write the job's recorded dates inside the save transaction; one row
    // per document.
    private void WriteDocumentCaptures(SqliteTransaction transaction, string jobId,
        IEnumerable<(string DocumentId, DateOnly Date, string Source)> captures)
    {
        // One UTC round-trip timestamp is shared by every row written in this call.
        var at = DateTimeOffset.UtcNow.ToString("O");
        foreach (var (documentId, date, source) in captures)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The upsert keeps at most one row per job and document; rewriting replaces the date,
            // source and recorded_at. The command is created on _connection, so the transaction
            // must belong to it.
            command.CommandText =
                "INSERT INTO document_captures(job_id, document_id, captured_on, source, recorded_at) VALUES ($j, $d, $on, $s, $at)\n" +
                "ON CONFLICT(job_id, document_id) DO UPDATE SET captured_on = excluded.captured_on, source = excluded.source, recorded_at = excluded.recorded_at;";
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$d", documentId);
            // Dates are stored as yyyy-MM-dd text, the same form CaptureOf produces for arrival
            // dates.
            command.Parameters.AddWithValue("$on", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$s", source);
            command.Parameters.AddWithValue("$at", at);
            command.ExecuteNonQuery();
        }
    }

    internal IReadOnlyList<DocumentTruthRetirement> RetireDocumentTruth(string jobId, DocumentTruthRetirementRequest request)
    {
        // A null or empty id list, or any blank id, is rejected before any schema or learning
        // work.
        if (request.DocumentIds is not { Count: > 0 } || request.DocumentIds.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("Name the documents whose confirmed answers are retired.");
        EnsureChoiceSchema();
        // This early check avoids warming readings for a job that is busy; it is repeated under
        // the gate because learning can start in between.
        if (_learning.HasActiveWork(jobId))
            throw new InvalidOperationException("Learning is updating this job. Try again shortly.");
        var batches = BatchesOfDocumentsOutsideGate(jobId, request.DocumentIds);
        // Nothing named belongs to this job yet the job holds batches: every
        // named document is reported as not found.
        if (batches is { Count: 0 } && JobHasBatchesOutsideGate(jobId))
        {
            var hidden = new List<DocumentTruthRetirement>();
            hidden.AddRange(request.DocumentIds.Distinct(StringComparer.Ordinal)
                .Select(documentId => new DocumentTruthRetirement(documentId, null, Array.Empty<string>(), false, 0, false, 0, "not-found", null, null)));
            return hidden;
        }
        // Save readings are warmed before the start gate is taken, keeping that slow work out of
        // the locked section; EnterWarmed below takes the guard on what they kept.
        WarmSaveReadings(jobId, batches ?? Array.Empty<string>(), everyBatch: batches is null);
        lock (_learningStartGate)
        {
            if (_learning.HasActiveWork(jobId))
                throw new InvalidOperationException("Learning is updating this job. Try again shortly.");
            // Interrupted learning sessions are recovered while the gate is held and before the
            // guard and transaction are opened.
            RecoverInterruptedLearningSessions();
            using var guard = EnterWarmed(jobId, batches, () => Enter("RetireDocumentTruth"), true, true);
            // deferred: false begins an immediate SQLite transaction, taking the write lock up
            // front instead of on the first write.
            using var transaction = _connection.BeginTransaction(deferred: false);
            var job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("That job no longer exists.");
            var results = new List<DocumentTruthRetirement>();
            var batchesTouched = new HashSet<string>(StringComparer.Ordinal);
            var covered = new HashSet<(string CollectionId, string Target)>();
            // Ids are de-duplicated ordinally, so a repeated id is retired once and reported once.
            // The shared covered set collects the collection and target pairs the retirements
            // reach.
            foreach (var documentId in request.DocumentIds.Distinct(StringComparer.Ordinal))
            {
                var result = RetireOneDocumentTruth(transaction, job, documentId, request.Force, request.Fields, covered);
                results.Add(result);
                // Only results that were not refused and that name a batch mark that batch for
                // layout evidence refresh.
                if (result is { Refused: null, BatchId: { } batchId })
                    batchesTouched.Add(batchId);
            }
            foreach (var batchId in batchesTouched) MarkLayoutEvidenceDirty(transaction, jobId, batchId, true, true);
            transaction.Commit();
            // In-memory barrage entries are removed only after the commit succeeds, with
            // collection and target upper-cased to match their keys. A failed transaction leaves
            // them in place.
            lock (_barrageSeen)
                foreach (var (collectionId, target) in covered)
                    _barrageSeen.Remove((jobId, collectionId.ToUpperInvariant(), target.ToUpperInvariant()));
            if (batchesTouched.Count > 0)
            {
                // Catch-up queuing and the FieldEvidenceChanged event fire only when at least one
                // batch was touched.
                QueueLayoutCatchUpForConfirmation(jobId);
                FieldEvidenceChanged?.Invoke(jobId);
            }
            return results;
        }
    }
}
