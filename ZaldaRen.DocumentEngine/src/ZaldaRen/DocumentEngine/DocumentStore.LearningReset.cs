/*
 * Resets what a job has learned for one document type, for one of its fields, or for its line-item
 * tables, all inside one SQLite transaction. ResetLearningCore checks the request and refuses
 * while a learning session is active. It then writes a learning_resets row and passes the new
 * reset id and the resolved type and field to helpers that retire evidence, suggestions, layout
 * routes and learned settings before it commits. The route helpers delete or suspend rows in
 * layout map, reader, lesson and table-route tables, and then clear job_learning_capability.
 * TypeLayoutIds and SelectTypeDocuments decide which layouts and documents count as belonging to
 * the type.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore {
    /// <summary>
    /// The cheap request checks run before the guard and transaction are taken. The job, schema
    /// version, type and field are read inside the transaction, so the reset acts on the same state
    /// it validated. It returns the reset id, the count from RetireLearningEvidence and the job
    /// returned by RetireLearnedSettings.
    /// </summary>
    private LearningResetResult ResetLearningCore(string jobId, LearningResetRequest request) {
        if (!request.Confirmed) {
            throw new InvalidDataException("Confirm Reset learning before continuing.");
        }
        // The scope must be one of three exact lowercase strings, because a constant string
        // pattern compares ordinally. For example, "Field" is rejected here.
        if (request.Scope is not ("field" or "document-type" or "line-items")) {
            throw new InvalidDataException("Choose what to reset.");
        }
        // The guard is disposed last, after the transaction. An exception anywhere before Commit
        // leaves the transaction uncommitted, so disposing it rolls back and no partial reset
        // persists.
        using var guard = Enter();
        EnsureTableRuleSchema();
        using var transaction = _connection.BeginTransaction();
        var job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("That job no longer exists.");
        // A request built against an older job setup is refused instead of being applied to ids
        // that may now mean something else.
        if (job.SchemaVersion != request.ExpectedSchemaVersion) {
            throw new InvalidDataException("The job setup changed. Reopen Reset learning and check the selection.");
        }
        var type = job.DocumentTypes.SingleOrDefault(value => value.Id == request.TypeId)
            ?? throw new InvalidDataException("That document type no longer exists.");
        // A non-null result is used as the rejection message, so any reason SharedTypeNameReason
        // reports blocks the reset.
        var sharing = SharedTypeNameReason(job, type);
        if (sharing is not null) { throw new InvalidDataException(sharing); }
        // A field is resolved only for field scope. For document-type and line-items scope, field
        // stays null, and the later calls rely on that to widen their match.
        var field = request.Scope == "field"
            ? type.Fields.SingleOrDefault(value => value.Id == request.FieldId)
                ?? throw new InvalidDataException("That field no longer exists.")
            : null;
        // A field-scope request may not name a line-items field, which belongs to line-items
        // scope. A non-field scope may not carry a FieldId; for example, scope "document-type"
        // with FieldId "f1" is refused.
        if (field?.Kind == "line-items" || request.Scope != "field" && request.FieldId is not null) {
            throw new InvalidDataException("The learning selection does not match this action.");
        }
        using (var running = _connection.CreateCommand()) {
            running.Transaction = transaction;
            // A session in any of these three states blocks the reset. A count of zero is the only
            // value that lets it proceed.
            running.CommandText = "SELECT COUNT(*) FROM learning_sessions WHERE job_id=$job AND state IN ('running','resting','stopping');";
            running.Parameters.AddWithValue("$job", jobId);
            if (Convert.ToInt64(running.ExecuteScalar()!) != 0) {
                throw new InvalidDataException("Stop this job's learning session before resetting its learning.");
            }
        }
        // The "N" format gives 32 hex digits with no hyphens. The same id is passed to the
        // evidence and suggestion helpers so that their retired rows point back at this reset.
        var resetId = Guid.NewGuid().ToString("N");
        using (var reset = _connection.CreateCommand()) {
            reset.Transaction = transaction;
            reset.CommandText = """
                INSERT INTO learning_resets(reset_id,job_id,type_id,scope,field_id,created_at,scope_name)
                VALUES($reset,$job,$type,$scope,$field,$at,$name);
                """;
            reset.Parameters.AddWithValue("$reset", resetId);
            reset.Parameters.AddWithValue("$job", jobId);
            reset.Parameters.AddWithValue("$type", type.Id);
            reset.Parameters.AddWithValue("$scope", request.Scope);
            // A null field id is stored as SQL NULL, because AddWithValue does not accept a C#
            // null.
            reset.Parameters.AddWithValue("$field", (object?)field?.Id ?? DBNull.Value);
            // The "O" format writes a round-trip ISO 8601 timestamp in UTC.
            reset.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            // The display name is the type name for whole-type and line-items resets. For field
            // scope it becomes, for example, type "Invoice" with field "Total" giving "Invoice:
            // Total".
            reset.Parameters.AddWithValue("$name", field is null ? type.Name : $"{type.Name}: {field.Name}");
            reset.ExecuteNonQuery();
        }
        // Every step below runs on the same transaction, so the evidence, suggestion, route and
        // settings changes commit together or not at all.
        var documents = RetireLearningEvidence(transaction, resetId, jobId, type.Id, type.Name,
            request.Scope, field?.Name);
        RetireLearningSuggestions(transaction, resetId, jobId, type, request.Scope, field);
        RetireLearningRoutes(transaction, jobId, type, request.Scope, field);
        var updatedJob = RetireLearnedSettings(transaction, job, type.Id, request.Scope, field?.Id);
        Forget(transaction, jobId, request.Scope, type, field);
        // The third argument is true only for document-type scope.
        MarkLayoutEvidenceDirty(transaction, jobId, "", request.Scope == "document-type", true);
        BumpSuggestionEvidenceRevision(transaction, jobId);
        transaction.Commit();
        return new LearningResetResult(resetId, documents, updatedJob);
    }

    /// <summary>
    /// Copies matching candidate ids into learning_retired_suggestions under this reset. If a
    /// candidate is already retired, it is re-pointed to the newer reset instead of failing.
    /// ResetLearningCore keeps the defaults: job-wide instructions are included and wholeType is
    /// false.
    /// </summary>
    private void RetireLearningSuggestions(SqliteTransaction transaction, string resetId, string jobId, JobDocumentTypeDefinition type, string scope, JobFieldDefinition? field,
        bool includeJobWideInstructions = true, bool wholeType = false) {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // A candidate matches in three ways. First, it targets this type id: document-type scope
        // takes only type-level candidates (no target field) unless wholeType, field scope takes
        // the exact field id, and line-items scope takes ids listed in $tables. Second, it is a
        // field-instruction whose payload typeName equals the type name, or is missing when
        // $jobWide is 1. It is then taken only for a whole-type reset or for a field reset whose
        // payload fieldName matches. Third, for document-type scope, it is a document-type
        // proposal whose proposedName equals the type name.
        command.CommandText = """
            INSERT INTO learning_retired_suggestions(candidate_id,reset_id)
            SELECT c.candidate_id,$reset FROM suggestion_candidates c
            WHERE c.job_id=$job AND (
              (c.target_type_id=$type AND (
                ($scope='document-type' AND ($wholeType=1 OR COALESCE(c.target_field_id,'')=''))
                OR ($scope='field' AND c.target_field_id=$field)
                OR ($scope='line-items' AND c.target_field_id IN (
                  SELECT value FROM json_each($tables)))))
              OR (c.kind='field-instruction' AND
                (($jobWide=1 AND json_extract(c.payload_json,'$.typeName') IS NULL)
                 OR json_extract(c.payload_json,'$.typeName')=$name COLLATE NOCASE)
                AND (($scope='document-type' AND $wholeType=1) OR ($scope='field'
                  AND json_extract(c.payload_json,'$.fieldName')=$fieldName COLLATE NOCASE)))
              OR ($scope='document-type' AND c.kind='document-type'
                AND json_extract(c.payload_json,'$.proposedName')=$name COLLATE NOCASE))
            ON CONFLICT(candidate_id) DO UPDATE SET reset_id=excluded.reset_id;
            """;
        // When wholeType is 0 and the scope is document-type, the field-instruction branch never
        // matches. Such a reset retires type-level candidates, not per-field instructions.
        command.Parameters.AddWithValue("$wholeType", wholeType ? 1 : 0);
        command.Parameters.AddWithValue("$reset", resetId);
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", type.Id);
        command.Parameters.AddWithValue("$name", type.Name);
        command.Parameters.AddWithValue("$scope", scope);
        // For non-field scopes this binds NULL, and a comparison with NULL is never true, so the
        // exact-field branch selects nothing.
        command.Parameters.AddWithValue("$field", (object?)field?.Id ?? DBNull.Value);
        command.Parameters.AddWithValue("$fieldName", (object?)field?.Name ?? DBNull.Value);
        command.Parameters.AddWithValue("$jobWide", includeJobWideInstructions ? 1 : 0);
        // Sends the type's line-items field ids as a JSON array, such as ["lines","taxes"], which
        // the SQL expands with json_each. Kind is matched ignoring case here.
        command.Parameters.AddWithValue("$tables", JsonSerializer.Serialize(
            type.Fields.Where(value => value.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
                .Select(value => value.Id), _json));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes learned layout mappings for the type's layouts, then clears job_learning_capability.
    /// Unlike RetireLearningRoutes, it touches only the layout_ tables. Document-type scope here
    /// always covers all four map tables without needing wholeType.
    /// </summary>
    private void RetireWithdrawnRoutes(SqliteTransaction transaction, string jobId, JobDocumentTypeDefinition type, string scope, JobFieldDefinition? field) {
        if (scope is not ("field" or "document-type" or "line-items") || scope == "field" && field is null) {
            throw new ArgumentException("A valid learning scope is required.");
        }
        var layouts = TypeLayoutIds(transaction, jobId, type, LayoutIndexParts.List).ids;
        // For example, line-items scope over two layouts issues 2 × 3 = 6 deletes, while field
        // scope issues one per layout.
        var tables = scope == "field" ? new[] { "layout_field_maps" }
            : scope == "line-items" ? new[] { "layout_table_maps", "layout_numeric_table_maps", "layout_line_item_description_maps" }
            : new[] { "layout_field_maps", "layout_table_maps", "layout_numeric_table_maps", "layout_line_item_description_maps" };
        foreach (var layout in layouts) {
            foreach (var table in tables) {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // The table name is interpolated into the SQL, and it comes only from the fixed
                // arrays above. Job, layout and field values are bound as parameters.
                command.CommandText = $"DELETE FROM {table} WHERE job_id=$job AND layout_id=$layout" +
                    (scope == "field" ? " AND field_name=$field COLLATE NOCASE;" : ";");
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$layout", layout);
                if (scope == "field") { command.Parameters.AddWithValue("$field", field!.Name); }
                command.ExecuteNonQuery();
            }
        }
        using var invalidate = _connection.CreateCommand();
        invalidate.Transaction = transaction;
        invalidate.CommandText = "DELETE FROM job_learning_capability WHERE job_id=$job;";
        invalidate.Parameters.AddWithValue("$job", jobId);
        invalidate.ExecuteNonQuery();
    }

    /// <summary>
    /// Collects the ids of layouts that belong to a type. From the stored index these are layouts
    /// whose DocumentType is the type name or whose Confirmed list contains it, matched without
    /// regard to case. Ids from inherited_layouts rows for that name are added too. When no index
    /// is stored, the snapshot is null and only inherited ids are returned. The snapshot is
    /// returned so that a caller can rewrite it.
    /// </summary>
    private (HashSet<string> ids, LayoutIndexSnapshot? snapshot) TypeLayoutIds(SqliteTransaction transaction, string jobId,
        JobDocumentTypeDefinition type, LayoutIndexParts parts) {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var snapshot = ReadStoredLayoutIndex(_connection, transaction, jobId, parts)?.Snapshot;
        if (snapshot is not null) {
            foreach (var layout in snapshot.Layouts.Where(layout =>
                         layout.DocumentType.Equals(type.Name, StringComparison.OrdinalIgnoreCase)
                         || layout.Confirmed.Contains(type.Name, StringComparer.OrdinalIgnoreCase))) {
                ids.Add(layout.Id);
            }
        }
        using var select = _connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = """
            SELECT layout_id FROM inherited_layouts WHERE job_id=$job AND document_type=$type COLLATE NOCASE;
            """;
        select.Parameters.AddWithValue("$job", jobId);
        select.Parameters.AddWithValue("$type", type.Name);
        using var reader = select.ExecuteReader();
        while (reader.Read()) { ids.Add(reader.GetString(0)); }
        return (ids, snapshot);
    }

    /// <summary>
    /// Removes learned routes for the scope across the type's layouts. wholeType is accepted only
    /// with document-type scope. With document-type scope and wholeType false, the table list is
    /// empty, so no map rows are deleted; the layout index is still pruned and capability is still
    /// cleared.
    /// </summary>
    private void RetireLearningRoutes(SqliteTransaction transaction, string jobId, JobDocumentTypeDefinition type, string scope, JobFieldDefinition? field,
        bool wholeType = false) {
        if (scope is not ("field" or "document-type" or "line-items")
            || scope == "field" && field is null || wholeType && scope != "document-type") {
            throw new ArgumentException("A valid learning scope is required.");
        }
        // The full index is requested only for document-type scope, which is the one scope that
        // writes the snapshot back further down.
        var (layoutIds, snapshot) = TypeLayoutIds(transaction, jobId, type, scope == "document-type" ? LayoutIndexParts.Full : LayoutIndexParts.List);
        // Field scope deletes only scalar field maps, while line-items scope deletes only
        // table-shaped maps. wholeType deletes both kinds and also the inherited_layouts rows
        // themselves.
        var tables = scope == "field"
            ? new[] { "layout_field_maps", "inherited_layout_field_maps" }
            : scope == "line-items"
            ? new[] { "layout_table_maps", "layout_numeric_table_maps", "layout_line_item_description_maps",
                "inherited_layout_table_maps", "inherited_layout_numeric_table_maps" }
            : wholeType ? new[] { "layout_field_maps", "inherited_layout_field_maps", "layout_table_maps",
                "layout_numeric_table_maps", "layout_line_item_description_maps",
                "inherited_layout_table_maps", "inherited_layout_numeric_table_maps", "inherited_layouts" }
            : Array.Empty<string>();
        foreach (var layout in layoutIds) {
            // Layout identity is by content, so a re-teach of the same neighbourhood
            // can reuse this id; its evidence must retire with the routes it taught.
            foreach (var table in tables) {
                using var delete = _connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = $"DELETE FROM {table} WHERE job_id=$job AND layout_id=$layout" +
                    (scope == "field" ? " AND field_name=$field COLLATE NOCASE;" : ";");
                delete.Parameters.AddWithValue("$job", jobId);
                delete.Parameters.AddWithValue("$layout", layout);
                if (scope == "field") { delete.Parameters.AddWithValue("$field", field!.Name); }
                delete.ExecuteNonQuery();
            }
        }
        // The reader model and pending tables are cleared for the whole type even when only one
        // field is reset. The inherited reading, comparison and shape tables are narrowed by field
        // name in field scope.
        if (scope == "field" || wholeType) {
            foreach (var table in new[] { "job_layout_reader_models", "job_layout_reader_pending" }) {
                using var delete = _connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = $"DELETE FROM {table} WHERE job_id=$job AND document_type=$type COLLATE NOCASE;";
                delete.Parameters.AddWithValue("$job", jobId);
                delete.Parameters.AddWithValue("$type", type.Name);
                delete.ExecuteNonQuery();
            }
            foreach (var table in new[] { "inherited_fast_reader_readings", "inherited_reader_comparisons",
                "inherited_confirmed_shapes" }) {
                using var delete = _connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = $"DELETE FROM {table} WHERE job_id=$job AND document_type=$type COLLATE NOCASE" +
                    (scope == "field" ? " AND field_name=$field COLLATE NOCASE;" : ";");
                delete.Parameters.AddWithValue("$job", jobId);
                delete.Parameters.AddWithValue("$type", type.Name);
                if (scope == "field") { delete.Parameters.AddWithValue("$field", field!.Name); }
                delete.ExecuteNonQuery();
            }
        }
        // This runs for document-type scope with or without wholeType. It drops from the index
        // every layout in layoutIds and every Ink entry keyed by one. Inherited ids that never
        // appeared in the snapshot remove nothing.
        if (scope == "document-type" && snapshot is not null) {
            var layoutIndex = snapshot with {
                Layouts = snapshot.Layouts.Where(layout => !layoutIds.Contains(layout.Id)).ToList(),
                Ink = snapshot.Ink.Where(entry => !layoutIds.Contains(entry.Key))
                    .ToDictionary(entry => entry.Key, entry => entry.Value)
            };
            ReplaceStoredLayoutIndexContent(transaction, jobId, layoutIndex);
        }
        if (scope == "field" || wholeType) {
            // A lesson reproduces an individual field's proven route. A
            // document-type reset must not rely on the projector/reader phases
            // being present; end the learned scalar behaviour in the same unit.
            using var retire = _connection.CreateCommand();
            retire.Transaction = transaction;
            // Only active lessons are moved to suspended; lessons in other states are left as they
            // are. Field scope narrows by field id, while the map deletes above match on field
            // name.
            retire.CommandText = "UPDATE scalar_recipe_lessons SET state='suspended' WHERE job_id=$job AND type_id=$type AND state='active'" +
                (scope == "field" ? " AND field_id=$field;" : ";");
            retire.Parameters.AddWithValue("$job", jobId);
            retire.Parameters.AddWithValue("$type", type.Id);
            if (scope == "field") { retire.Parameters.AddWithValue("$field", field!.Id); }
            retire.ExecuteNonQuery();
        }
        if (scope == "line-items" || wholeType) {
            // Learning-minted table templates are target-typed: types that
            // predate the target column borrow an *untyped* route by exactly
            // its signature, and a minted route serves the corrected shape to
            // whatever type matches it next. Forgetting the type's table routes
            // wholesale would take exactly those borrowed routes with it, so
            // OCR learning the same table under another type loses its route
            // and re-drops round after round — an effect of importing, not of
            // corrections. Only the corrected type's own routes are what these
            // corrections may forget.
            using var delete = _connection.CreateCommand();
            delete.Transaction = transaction;
            // Rows are matched by type name ignoring case, so routes stored under another type's
            // name are untouched.
            delete.CommandText =
                "DELETE FROM learning_table_routes WHERE job_id=$job AND document_type=$type COLLATE NOCASE;";
            delete.Parameters.AddWithValue("$job", jobId);
            delete.Parameters.AddWithValue("$type", type.Name);
            delete.ExecuteNonQuery();
        }
        // Every call that passes validation clears the job's capability rows.
        using var invalidate = _connection.CreateCommand();
        invalidate.Transaction = transaction;
        invalidate.CommandText = "DELETE FROM job_learning_capability WHERE job_id=$job;";
        invalidate.Parameters.AddWithValue("$job", jobId);
        invalidate.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the ids of documents whose retired observations were recorded at document-type
    /// scope. The ordinal set collapses repeated rows for the same document.
    /// </summary>
    private static HashSet<string> ReadUntaughtTypeDocuments(string jobId, SqliteTransaction transaction,
        SqliteConnection connection) {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id FROM learning_retired_observations WHERE job_id=$job AND scope='document-type';";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) { result.Add(reader.GetString(0)); }
        return result;
    }

    /// <summary>
    /// Groups field-scope retired observations by document. Document ids are keyed ordinally, and
    /// field names per document ignore case. For example, rows (d1,"Total"), (d1,"TOTAL") and
    /// (d2,"Date") give d1 → {Total} and d2 → {Date}.
    /// </summary>
    private static Dictionary<string, HashSet<string>> ReadUntaughtFields(string jobId,
        SqliteTransaction transaction, SqliteConnection connection) {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT document_id,field_name FROM learning_retired_observations
            WHERE job_id=$job AND scope='field';
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        while (reader.Read()) {
            var document = reader.GetString(0);
            if (!result.TryGetValue(document, out var fields)) {
                result[document] = fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            fields.Add(reader.GetString(1));
        }
        return result;
    }
    /// <summary>
    /// Field scope is checked here by field name, not id, because evidence is keyed by name. It
    /// returns whatever count RetireSelectedLearningEvidence reports for the collected ids.
    /// </summary>
    private int RetireLearningEvidence(SqliteTransaction transaction, string resetId, string jobId, string typeId,
        string typeName, string scope, string? fieldName) {
        if (scope is not ("field" or "document-type" or "line-items") || scope == "field" && string.IsNullOrWhiteSpace(fieldName)) {
            throw new ArgumentException("A valid learning scope is required.");
        }
        var documentIds = SelectTypeDocuments(transaction, jobId, typeId, typeName);
        if (scope == "document-type") {
            // Only a whole-type reset also retires legacy examples trained for this type id. Their
            // ids are prefixed so that they share one set with document ids, for example example 7
            // becomes "legacy:7".
            using var legacy = _connection.CreateCommand();
            legacy.Transaction = transaction;
            legacy.CommandText = "SELECT 'legacy:' || example_id FROM legacy_learning_examples WHERE job_id=$job AND training_type_id=$type;";
            legacy.Parameters.AddWithValue("$job", jobId);
            legacy.Parameters.AddWithValue("$type", typeId);
            using var reader = legacy.ExecuteReader();
            while (reader.Read()) { documentIds.Add(reader.GetString(0)); }
        }
        return RetireSelectedLearningEvidence(transaction, resetId, jobId, scope, fieldName, documentIds);
    }

    /// <summary>
    /// Builds the ordinal set of document ids for a type. It takes documents carrying this type id,
    /// plus id-less documents stored under this name ignoring case. It then adds id-less documents
    /// stored under another name when that name now resolves to this type.
    /// </summary>
    private HashSet<string> SelectTypeDocuments(SqliteTransaction transaction, string jobId, string typeId, string typeName) {
        var result = new HashSet<string>(StringComparer.Ordinal);
        using (var select = _connection.CreateCommand()) {
            select.Transaction = transaction;
            // A document's type identity is the id, never the name.
            select.CommandText = """
                SELECT document_id FROM batch_documents
                WHERE job_id=$job AND (
                    document_type_id=$type
                    OR (COALESCE(document_type_id,'')=''
                        AND document_type=$name COLLATE NOCASE));
                """;
            select.Parameters.AddWithValue("$job", jobId);
            select.Parameters.AddWithValue("$type", typeId);
            select.Parameters.AddWithValue("$name", typeName);
            using var reader = select.ExecuteReader();
            while (reader.Read()) { result.Add(reader.GetString(0)); }
        }
        // An id-less document whose stored name was abandoned by a template
        // rename retires with the was-type when that name's LATEST home is
        // this type (a mis-merge may have steered it while it was live). A
        // type whose previous name was reused by a PINNED neighbour is not
        // the latest home — that sibling's corrections own those files, and
        // a pinned name is permanent, so the borrow cannot reoccur.
        var pending = new List<(string document, string name)>();
        using (var retired = _connection.CreateCommand()) {
            retired.Transaction = transaction;
            retired.CommandText = """
                SELECT document_id, document_type FROM batch_documents
                WHERE job_id=$job AND COALESCE(document_type_id,'')='' AND document_type <> ''
                  AND document_type <> $name COLLATE NOCASE;
                """;
            retired.Parameters.AddWithValue("$job", jobId);
            retired.Parameters.AddWithValue("$name", typeName);
            using var reader = retired.ExecuteReader();
            while (reader.Read()) { pending.Add((reader.GetString(0), reader.GetString(1))); }
        }
        if (pending.Count > 0) {
            // The learned name table is loaded only when there is at least one candidate to
            // resolve.
            var names = LearnedTypeNamesOf(
                jobId,
                _connection, transaction);
            foreach (var (document, name) in pending) {
                // For each candidate, the stored name is mapped through For and then CurrentIdOf.
                // For example, a document stored as "Bill" joins this type only if "Bill"
                // currently resolves to this typeId.
                if (names.CurrentIdOf(names.For(name, "")) == typeId) { result.Add(document); }
            }
        }
        return result;
    }
}
