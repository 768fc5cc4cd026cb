/*
 * Carries a field rename through a job's stored data and detects field identities that a job has
 * dropped from its schema. SealsKeptByRename picks the confirmation seals that can survive the
 * rename, and it hands each one with its page assets to ResealRenamedDocuments.
 * RenameStoredDocumentFields rewrites stored document JSON and lookup rule returns, and
 * RenameFieldCorrectionEvents repoints correction records. Each of these takes moves[0].Before as
 * the renamed type. RemovedFieldIds diffs every stored schema version against the live job fields
 * and caches the result in _removedFieldIds. All queries run on the shared _connection inside the
 * caller's transaction and use the shared _json options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>SQLite persistence for job versions, document definitions, and document results.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Decides which confirmation seals survive a field rename.</summary>
    /// <remarks>A seal is kept only when the renamed type means the same as the saved type and the seal still verifies, path-free, against its document and page assets.</remarks>
    /// <returns>Each kept seal paired with its document's page assets, or an empty list when the saved type is gone or its meaning differs from the renamed one.</returns>
    List<(ConfirmationOnRecord Seal, List<DocumentConfirmationPageAsset> Pages)> SealsKeptByRename(SqliteTransaction transaction, JobDefinition current, JobDefinition saved, IReadOnlyList<FieldMove> moves)
    {
        // Reads moves[0] without checking the count, so at least one move is expected. That move's
        // Before type is treated as the type being renamed.
        var kept = new List<(ConfirmationOnRecord Seal, List<DocumentConfirmationPageAsset> Pages)>();
        var typeBefore = moves[0].Before;
        // The saved definition is searched by type id, not by name. If the type has no entry
        // there, no seal is kept.
        var typeSaved = saved.DocumentTypes.FirstOrDefault(type => type.Id == typeBefore.Id);
        if (typeSaved is null) { return kept; }
        // Applies every move to the pre-rename type, matching moves by field id. For example,
        // field "f1" named "Total" with a move {FieldId "f1", To "Amount", NewFieldId null}
        // becomes field "f1" named "Amount". A non-null NewFieldId also replaces the id.
        var typeMoved = typeBefore with { Fields = [.. typeBefore.Fields.Select(field => moves.FirstOrDefault(move => move.FieldId == field.Id) is { } found ? field with { Id = found.NewFieldId ?? field.Id, Name = found.To } : field)] };
        // Compares the serialized meaning of the renamed type with that of the saved type. Any
        // difference discards every seal at once, so no per-document check is needed.
        if (JsonSerializer.Serialize(SealedTypeMeaning.Of(typeMoved), _json) != JsonSerializer.Serialize(SealedTypeMeaning.Of(typeSaved), _json)) { return kept; }
        // Each seal on record for the job is checked on its own, and any failed step skips only
        // that seal.
        foreach (var seal in ConfirmationsOnRecord(_connection, transaction, current.Id))
        {
            var documentJson = StoredDocumentJson(_connection, transaction, seal);
            if (documentJson is null) { continue; }
            var document = JsonSerializer.Deserialize<DocumentResult>(documentJson, _json);
            if (document is null) { continue; }
            // Skips documents that now resolve to some other type, or to no type, under the
            // current definition.
            if (TypeOf(current, document)?.Id != typeBefore.Id) { continue; }
            // The identity path mapper passes the stored asset paths through unchanged. A null
            // result means the page assets could not be assembled, and the seal is dropped.
            if (PageAssetsAt(document, path => path) is not { } pages) { continue; }
            // The seal must still verify against the current, pre-rename definition. A seal that
            // was already stale is not carried across.
            if (VerifiedPathFreeSeal(seal.Effective, current, document, pages) is null) { continue; }
            kept.Add((seal, pages));
        }
        return kept;
    }

    /// <summary>Re-seals each kept seal against the saved definition, once the rename has been written.</summary>
    void ResealRenamedDocuments(SqliteTransaction transaction, JobDefinition saved, IReadOnlyList<(ConfirmationOnRecord Seal, List<DocumentConfirmationPageAsset> Pages)> kept)
    {
        var changed = 0;
        foreach (var (seal, pages) in kept)
        {
            // Re-reads the stored document, which at this point already holds the renamed field
            // names. Seals whose document is gone are skipped.
            if (StoredDocumentJson(_connection, transaction, seal) is not { } documentJson) { continue; }
            var document = JsonSerializer.Deserialize<DocumentResult>(documentJson, _json);
            // Computes a fresh fingerprint against the saved definition in the Meaning form, using
            // the page assets captured before the rename.
            if (document is null || !TryComputeDocumentConfirmationFingerprint(saved, document, pages, _json, out var renamed, ConfirmationSealForm.Meaning)) { continue; }
            // A seal whose fingerprint is unchanged is left alone, so it is neither written nor
            // counted.
            if (SameConfirmationFingerprint(seal.Effective, renamed)) { continue; }
            WriteUpgradedSeal(transaction, seal, renamed);
            changed++;
        }
        // Logs only when at least one seal was rewritten.
        if (changed > 0) { EngineLog.Write($"Job {EngineLogTerm.Word(saved.Id)}: {changed} confirmation seal(s) carried across a field rename."); }
    }

    /// <summary>Rewrites the names, and keyed identities, a published rename rewrote, so a hard-deleted document cannot resurrect the old name.</summary>
    void RenameStoredDocumentFields(SqliteTransaction transaction, string jobId, IReadOnlyList<FieldMove> moves)
    {
        // The field ids the type declared before the rename.
        var beforeType = moves[0].Before;
        // Holds the field ids the type declared before the rename. A stored field carrying one of
        // these ids but matched by no move is never matched by name.
        var definition = new HashSet<string>([.. beforeType.Fields.Select(field => field.Id)], StringComparer.Ordinal);
        var updates = new List<(string BatchId, string DocumentId, string Json, string Signature)>();
        using (var select = _connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Selects documents of this type by id. Rows with no type id are matched when their
            // type name equals, case-insensitively, either the old or the current type name.
            select.CommandText = """
SELECT batch_id, document_id, document_json FROM batch_documents
WHERE job_id=$job AND (document_type_id=$typeId
    OR (IFNULL(document_type_id,'')='' AND document_type COLLATE NOCASE IN ($typeBefore,$typeNow)));
""";
            select.Parameters.AddWithValue("$job", jobId);
            select.Parameters.AddWithValue("$typeId", beforeType.Id);
            select.Parameters.AddWithValue("$typeBefore", beforeType.Name.Trim());
            select.Parameters.AddWithValue("$typeNow", moves[0].TypeNameNow.Trim());
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    // Rows whose JSON is not an object or has no "fields" array are skipped.
                    var document = JsonNode.Parse(reader.GetString(2)) as JsonObject;
                    if (document is null || document["fields"] is not JsonArray fields) { continue; }
                    var changed = false;
                    foreach (var field in fields)
                    {
                        // Entries without a string name are ignored. A missing or non-string
                        // fieldId is treated as the empty id.
                        if (field is not JsonObject stored || stored["name"]?.GetValueKind() != JsonValueKind.String) { continue; }
                        var name = stored["name"]!.GetValue<string>();
                        var id = stored["fieldId"]?.GetValueKind() == JsonValueKind.String ? stored["fieldId"]!.GetValue<string>() : "";
                        // Matches by exact field id first, and falls back to name matching only
                        // for ids the type never declared. For example, {name "Total", fieldId ""}
                        // with a move From "Total" matches by name. {name "Total", fieldId "f2"},
                        // where "f2" is declared but not moved, stays untouched.
                        var move = moves.FirstOrDefault(candidate => candidate.FieldId.Equals(id, StringComparison.Ordinal))
                                   ?? (definition.Contains(id) ? null : moves.FirstOrDefault(candidate => SameFieldName(candidate.From, name)));
                        if (move is null) { continue; }
                        // The id is replaced only when the move matched by id and carries a new
                        // id. A name-only match keeps its stored id.
                        if (move.NewFieldId is not null && id == move.FieldId) { stored["fieldId"] = move.NewFieldId; changed = true; }
                        if (name != move.To) { stored["name"] = move.To; changed = true; }
                    }
                    if (!changed) { continue; }
                    var json = document.ToJsonString(_json);
                    // Parses the edited JSON back into a DocumentResult so the contract signature
                    // is computed from typed fields. If parsing fails, the row is left unchanged.
                    var parsed = JsonSerializer.Deserialize<DocumentResult>(json, _json);
                    if (parsed is null) { continue; }
                    var signature = FieldContractSignature(parsed.Fields);
                    // Refreshes the embedded signature only when the stored JSON already had a
                    // string one. The column itself is always updated.
                    if (document["fieldContractSignature"]?.GetValueKind() == JsonValueKind.String)
                    {
                        document["fieldContractSignature"] = signature;
                        json = document.ToJsonString(_json);
                    }
                    // Writes are collected here and applied after the reader is disposed, so no
                    // row is updated while the SELECT over the same table is still open.
                    updates.Add((reader.GetString(0), reader.GetString(1), json, signature));
                }
                catch (Exception exception) when (exception is JsonException or InvalidOperationException or NotSupportedException) { continue; }
            }
        }
        // Only moves that change a field id touch lookup rule returns. The update is limited to
        // rules that belong to this job.
        foreach (var move in moves.Where(move => move.NewFieldId is not null))
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
UPDATE lookup_rule_returns SET field_id=$now
WHERE field_id=$was AND rule_id IN (SELECT rule_id FROM lookup_rules WHERE job_id=$job);
""";
            command.Parameters.AddWithValue("$now", move.NewFieldId!);
            command.Parameters.AddWithValue("$was", move.FieldId);
            command.Parameters.AddWithValue("$job", jobId);
            command.ExecuteNonQuery();
        }
        foreach (var (batchId, documentId, json, signature) in updates)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE batch_documents SET document_json=$json, field_contract_signature=$signature WHERE job_id=$job AND batch_id=$batch AND document_id=$document;";
            command.Parameters.AddWithValue("$json", json);
            command.Parameters.AddWithValue("$signature", signature);
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Repoints field-level correction records at a renamed field's new name and identity.</summary>
    void RenameFieldCorrectionEvents(SqliteTransaction transaction, string jobId, JobDefinition current, IReadOnlyList<FieldMove> moves)
    {
        // An empty move list changes nothing.
        if (moves.Count == 0) { return; }
        var beforeType = moves[0].Before;
        var definition = new HashSet<string>([.. beforeType.Fields.Select(field => field.Id)], StringComparer.Ordinal);
        // When another type declares a field with a renamed name, only records of this type's documents are moved.
        var scoped = moves.Any(move => current.DocumentTypes.Any(type => !type.Id.Equals(beforeType.Id, StringComparison.Ordinal) && type.Fields.Any(field => SameFieldName(field.Name, move.From))));
        HashSet<string>? documents = null;
        if (scoped)
        {
            documents = new HashSet<string>(StringComparer.Ordinal);
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Uses the same type match as the document rewrite, so the scoped set covers the same
            // documents.
            command.CommandText = """
SELECT document_id FROM batch_documents
WHERE job_id=$job AND (document_type_id=$typeId
    OR (IFNULL(document_type_id,'')='' AND document_type COLLATE NOCASE IN ($typeBefore,$typeNow)));
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$typeId", beforeType.Id);
            command.Parameters.AddWithValue("$typeBefore", beforeType.Name.Trim());
            command.Parameters.AddWithValue("$typeNow", moves[0].TypeNameNow.Trim());
            using var reader = command.ExecuteReader();
            while (reader.Read()) { documents.Add(reader.GetString(0)); }
        }
        var updates = new List<(string EventId, string Target, string? Before, string? After)>();
        using (var select = _connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Finds events whose before or after snapshot names one of the old field names. Names
            // are compared in lower case, and the supplied names are also trimmed.
            select.CommandText = """
SELECT event_id, target_id, before_json, after_json FROM correction_events
WHERE job_id=$job AND (
    (json_valid(after_json) AND lower(json_extract(after_json,'$.fieldName')) IN (SELECT lower(trim(value)) FROM json_each($names)))
 OR (json_valid(before_json) AND lower(json_extract(before_json,'$.fieldName')) IN (SELECT lower(trim(value)) FROM json_each($names))));
""";
            select.Parameters.AddWithValue("$job", jobId);
            // The old names are passed as one JSON array and expanded by json_each inside the
            // query.
            select.Parameters.AddWithValue("$names", JsonSerializer.Serialize(moves.Select(move => move.From)));
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                var target = reader.GetString(1);
                var before = reader.IsDBNull(2) ? null : reader.GetString(2);
                var after = reader.IsDBNull(3) ? null : reader.GetString(3);
                // A snapshot that is missing, does not parse, is not an object, or lacks a string
                // fieldName becomes null.
                var snapshots = new[] { ImportedDocument(before), ImportedDocument(after) };
                // The before snapshot takes precedence over the after snapshot for the document id
                // and field name.
                var document = snapshots.FirstOrDefault(snapshot => snapshot is not null);
                if (document is null) { continue; }
                var documentId = document["documentId"]?.GetValueKind() == JsonValueKind.String ? document["documentId"]!.GetValue<string>() : "";
                // In scoped mode, an event whose snapshot has no document id (the empty id) or
                // names a document of another type is skipped.
                if (documents is not null && !documents.Contains(documentId)) { continue; }
                // ImportedDocument already guaranteed a string fieldName, so the null-forgiving
                // read cannot fail here.
                var name = document["fieldName"]!.GetValue<string>();
                // Takes the field id from the first snapshot whose "field" payload has a string
                // fieldId. Without one, the empty id forces the name fallback.
                var id = snapshots.Select(snapshot => snapshot?["field"] is JsonObject field && field["fieldId"]?.GetValueKind() == JsonValueKind.String ? field["fieldId"]!.GetValue<string>() : null).FirstOrDefault(value => value is not null) ?? "";
                var move = moves.FirstOrDefault(candidate => candidate.FieldId.Equals(id, StringComparison.Ordinal))
                           ?? (definition.Contains(id) ? null : moves.FirstOrDefault(candidate => SameFieldName(candidate.From, name)));
                if (move is null) { continue; }
                var changed = false;
                foreach (var snapshot in snapshots)
                {
                    if (snapshot is null) { continue; }
                    // Both snapshots are rewritten, not just the one used for matching.
                    if (snapshot["fieldName"]?.GetValueKind() == JsonValueKind.String && snapshot["fieldName"]!.GetValue<string>() != move.To) { snapshot["fieldName"] = move.To; changed = true; }
                    if (snapshot["field"] is JsonObject payload)
                    {
                        if (payload["name"]?.GetValueKind() == JsonValueKind.String && payload["name"]!.GetValue<string>() != move.To) { payload["name"] = move.To; changed = true; }
                        if (move.NewFieldId is not null && payload["fieldId"]?.GetValueKind() == JsonValueKind.String && payload["fieldId"]!.GetValue<string>() == move.FieldId) { payload["fieldId"] = move.NewFieldId; changed = true; }
                    }
                }
                // The target id ends in the field name.
                var separator = target.IndexOf(':');
                // Rewrites the suffix after the first colon when it names the renamed field. For
                // example, "doc7:Total" with To "Amount" becomes "doc7:Amount". A leading colon or
                // a missing colon leaves the target unchanged.
                if (separator > 0 && SameFieldName(target[(separator + 1)..], name) && target[(separator + 1)..] != move.To) { target = target[..separator] + ":" + move.To; changed = true; }
                // A snapshot that did not parse is written back as its original text.
                if (changed) { updates.Add((reader.GetString(0), target, snapshots[0]?.ToJsonString(_json) ?? before, snapshots[1]?.ToJsonString(_json) ?? after)); }
            }
        }
        foreach (var (eventId, target, before, after) in updates)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE correction_events SET target_id=$target, before_json=$before, after_json=$after WHERE event_id=$event;";
            command.Parameters.AddWithValue("$target", target);
            // Null snapshots are stored as SQL NULL.
            command.Parameters.AddWithValue("$before", before ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$after", after ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$event", eventId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Gets the ids of the layouts that target any of the given Document Type names, from the stored layout index and the inherited layouts.</summary>
    List<string> LayoutIdsOfType(SqliteTransaction transaction, string jobId, IReadOnlyList<string> typeNames)
    {
        // The ordinal set drops a layout id found both in the index and among the inherited
        // layouts.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var home = ReadStoredLayoutIndex(_connection, transaction, jobId, LayoutIndexParts.List)?.Snapshot;
        if (home is not null)
        {
            foreach (var layout in home.Layouts)
            {
                // Index layouts count when their document type matches or their confirmed list
                // contains a requested name, both compared case-insensitively.
                if (typeNames.Any(name => layout.DocumentType.Equals(name, StringComparison.OrdinalIgnoreCase) || layout.Confirmed.Contains(name, StringComparer.OrdinalIgnoreCase)))
                {
                    ids.Add(layout.Id);
                }
            }
        }
        // Names are deduplicated case-insensitively, so each distinct type is queried only once.
        foreach (var name in typeNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT layout_id FROM inherited_layouts WHERE job_id=$job AND document_type=$type COLLATE NOCASE;";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$type", name);
            using var reader = command.ExecuteReader();
            while (reader.Read()) { ids.Add(reader.GetString(0)); }
        }
        return [.. ids];
    }

    /// <summary>Gets the (type id, field id) pairs that a stored schema version of the job declared but that the job's fields no longer hold.</summary>
    /// <remarks>The result is cached per job, keyed by the highest schema version and the number of stored schema versions.</remarks>
    HashSet<(string TypeId, string FieldId)> RemovedFieldIds(string jobId, SqliteConnection connection, SqliteTransaction transaction)
    {
        long maxVersion;
        long fieldRows;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // MAX yields -1 when the job has no stored versions, so the cache key is still well
            // defined. COUNT adds a second key, so a change in the number of stored versions also
            // refreshes the cache.
            command.CommandText = "SELECT COALESCE(MAX(schema_version), -1), COUNT(*) FROM job_schema_versions WHERE job_id = $jobId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            reader.Read();
            (maxVersion, fieldRows) = (reader.GetInt64(0), reader.GetInt64(1));
        }
        // A cached set is reused only while both the highest version and the row count match.
        if (_removedFieldIds.TryGetValue(jobId, out var cached) && cached.Version == maxVersion && cached.FieldRows == fieldRows) { return cached.Removed; }
        var removed = new HashSet<(string TypeId, string FieldId)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Collects every (type id, field id) pair from the document types of all stored schema
            // versions, then removes the pairs the job's fields still hold.
            command.CommandText = """
SELECT DISTINCT json_extract(t.value, '$.id'), json_extract(f.value, '$.id')
FROM job_schema_versions v, json_each(v.definition_json, '$.documentTypes') t, json_each(t.value, '$.fields') f
WHERE v.job_id = $jobId
EXCEPT SELECT type_id, field_id FROM job_fields WHERE job_id = $jobId;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Pairs where either id is missing from the stored JSON are skipped.
                if (!reader.IsDBNull(0) && !reader.IsDBNull(1)) { removed.Add((reader.GetString(0), reader.GetString(1))); }
            }
        }
        // Stores the fresh set under the current version and count, replacing any older entry for
        // the job.
        _removedFieldIds[jobId] = (maxVersion, fieldRows, removed);
        return removed;
    }

    /// <summary>Decides whether a document field carries an identity whose definition the job has removed from that document's type.</summary>
    static bool IsRemovedFieldValue(HashSet<(string TypeId, string FieldId)> removed, DocumentResult document, FieldResult field) => removed.Count > 0 && field.FieldId is { Length: > 0 } identity && document.DocumentTypeId is { Length: > 0 } type && removed.Contains((type, identity));

    /// <summary>Decides whether a field correction answers a field whose definition the job has removed, in the very document it would correct.</summary>
    bool AnswersRemovedField(SqliteTransaction transaction, string jobId, string batchId, CorrectionInput correction)
    {
        // A correction without a readable field id never counts as answering a removed field.
        if (ReadFieldCorrection(correction.AfterJson) is not { FieldId.Length: > 0 } answer) { return false; }
        var removed = RemovedFieldIds(jobId, _connection, transaction);
        // An empty removed set returns before the document lookup is run.
        if (removed.Count == 0) { return false; }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT document_type_id FROM batch_documents
WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId;
""";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", answer.DocumentId);
        // The pair is checked against the type id stored on the target document. A missing
        // document or an empty type id yields false.
        return command.ExecuteScalar() is string type && type.Length > 0 && removed.Contains((type, answer.FieldId));
    }

    // A field correction's before or after snapshot, when it parses as an object naming its field.
    private static JsonObject? ImportedDocument(string? json)
    {
        // Returns null for null input, a parse failure, a non-object root, or a fieldName that is
        // missing or not a string.
        if (json is null) return null;
        try
        {
            return JsonNode.Parse(json) is JsonObject snapshot && snapshot["fieldName"]?.GetValueKind() == JsonValueKind.String
                ? snapshot
                : null;
        }
        catch (JsonException) { return null; }
    }
}
