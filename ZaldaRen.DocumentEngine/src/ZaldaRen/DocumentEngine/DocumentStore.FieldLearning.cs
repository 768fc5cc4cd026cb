/*
 * Works out how a job's fields changed between the stored and the newly saved definition, then
 * carries the file naming and the field-keyed learning along inside the caller's transaction.
 * FieldMoves pairs document types by id and yields Rename, Removed and Returned moves.
 * CarryFieldNaming and CarryFieldLearning both consume that list. HasRemovedFieldLearning lets
 * FieldMoves keep a new field with set-aside rows as a return rather than a rename.
 * RepairNamingOfRemovedFields runs apart from a save as a one-time migration over stored jobs.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Keeps what was learned about a document type's fields when a job definition renames,
/// removes or brings back those fields. The per-field tables are carried to the new name.
/// A removed field's rows are set aside until a field of that name returns. The file naming
/// is updated for fields that left their type.
/// </summary>
internal sealed partial class DocumentStore
{
    /// <summary>
    /// Worked example: before {a:"Total", b:"Date"}, now {a:"Amount", c:"Date"} gives Rename
    /// Total→Amount for a, and Rename Date→Date for b with NewFieldId c; nothing is left in gained,
    /// so no Returned move. A name change differing only in case still counts as a rename, because
    /// names are compared ordinally.
    /// </summary>
    private List<FieldMove> FieldMoves(SqliteTransaction transaction, JobDefinition current, JobDefinition saved)
    {
        var moves = new List<FieldMove>();
        foreach (var now in saved.DocumentTypes)
        {
            // Types are paired by ordinal id. A type that is new in the saved definition has no
            // match and yields no moves; a type dropped from it is never visited.
            var before = current.DocumentTypes.FirstOrDefault(item => item.Id.Equals(now.Id, StringComparison.Ordinal));
            if (before is null)
            {
                continue;
            }
            // Fields the type gained in this save. One that carries the name of a field that
            // left is taken as that field renamed.
            var gained = now.Fields.Where(item => before.Fields.All(was => !was.Id.Equals(item.Id, StringComparison.Ordinal))).ToList();
            foreach (var field in before.Fields)
            {
                var survivor = now.Fields.FirstOrDefault(item => item.Id.Equals(field.Id, StringComparison.Ordinal));
                if (survivor is not null)
                {
                    if (!string.Equals(survivor.Name, field.Name, StringComparison.Ordinal))
                    {
                        moves.Add(new FieldMove(FieldMoveKind.Rename, before, now.Name, field.Id, field.Name, survivor.Name));
                    }
                    continue;
                }
                // A field that left and one that came under the same name with a new id is the
                // same field, unless learning is already set aside for the new id.
                var reborn = gained.FirstOrDefault(item => SameFieldName(item.Name, field.Name) && !HasRemovedFieldLearning(transaction, saved.Id, now.Id, item.Id));
                // Taking the match out of gained keeps it from also being listed as Returned, and
                // from being claimed by a second departed field of the same name.
                if (reborn is not null)
                {
                    gained.Remove(reborn);
                    moves.Add(new FieldMove(FieldMoveKind.Rename, before, now.Name, field.Id, field.Name, reborn.Name, reborn.Id));
                    continue;
                }
                // A removed field keeps its old name as both From and To and has no NewFieldId.
                moves.Add(new FieldMove(FieldMoveKind.Removed, before, now.Name, field.Id, field.Name, field.Name));
            }
            // A new field that took no removed field's place may take back learning set aside
            // for it.
            foreach (var reborn in gained)
            {
                // A returned move is keyed on the new field's own id, the key the set-aside rows
                // use. A gained field with nothing set aside still gets this move; the restore
                // simply finds no rows.
                moves.Add(new FieldMove(FieldMoveKind.Returned, before, now.Name, reborn.Id, reborn.Name, reborn.Name));
            }
        }
        return moves;
    }

    /// Updates the job's file naming for fields that left their type or came back under a new
    /// id. Returns whether the naming changed.
    private bool CarryFieldNaming(SqliteTransaction transaction, string jobId, IReadOnlyList<FieldMove> moves)
    {
        // Removed moves map their id to null, and renames onto a new id map old id to new id.
        // Renames that keep their id are left out, so the plan is touched only for ids that left.
        var removed = moves.Where(move => move.Kind == FieldMoveKind.Removed || move.NewFieldId is not null).ToList();
        if (removed.Count == 0)
        {
            return false;
        }
        var settings = ReadExportSettings(_connection, transaction, jobId);
        if (settings is null)
        {
            return false;
        }
        var plan = settings.FilingPlan;
        // The plan is threaded through one FollowFields call per document type, each call
        // receiving the previous call's result.
        foreach (var group in removed.GroupBy(move => move.Before.Id, StringComparer.Ordinal))
        {
            var renames = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var move in group)
            {
                renames[move.FieldId] = move.NewFieldId;
            }
            plan = FilingPlanEvaluator.FollowFields(plan, group.Key, renames);
        }
        // A plan that is still the same instance counts as unchanged, so nothing is written or
        // logged.
        if (ReferenceEquals(plan, settings.FilingPlan))
        {
            return false;
        }
        StoreFilingPlan(transaction, settings, plan);
        // The count is of moves passed on, including renames onto a new id.
        EngineLog.Write($"Job {EngineLogTerm.Word(jobId)}: the file naming was updated after {removed.Count} field(s) left their type.");
        return true;
    }

    /// <summary>
    /// Takes out of each job's file naming every field its document type no longer has.
    ///
    /// Definition jobs only: jobs that come from an import are skipped.
    ///
    /// A job that cannot be read now is tried again at the next open: the repair is only marked
    /// done once every job could be checked.
    /// </summary>
    private void RepairNamingOfRemovedFields()
    {
        // Once the migration key is recorded the whole scan is skipped on later opens.
        if (MigrationCompleted(RemovedFieldNamingRepairKey))
        {
            return;
        }
        var unverified = false;
        using (var transaction = _connection.BeginTransaction())
        {
            // All rows are read and the reader closed before any job is processed, so later
            // commands on the connection do not run while it is open.
            var jobs = new List<(string Id, string Definition)>();
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Only jobs that have export settings and no import record are picked up.
                command.CommandText = """
                    SELECT jobs.job_id, jobs.definition_json
                    FROM job_export_settings settings
                    JOIN jobs ON jobs.job_id = settings.job_id
                    WHERE NOT EXISTS (SELECT 1 FROM job_imports importing WHERE importing.job_id = jobs.job_id);
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    jobs.Add((reader.GetString(0), reader.GetString(1)));
                }
            }
            foreach (var (id, definition) in jobs)
            {
                try
                {
                    var current = JsonSerializer.Deserialize<JobDefinition>(definition, _json);
                    if (current is null)
                    {
                        continue;
                    }
                    var settings = ReadExportSettings(_connection, transaction, id);
                    if (settings is null)
                    {
                        continue;
                    }
                    var plan = settings.FilingPlan;
                    // A definition with no type list, or a type with no field list, is treated as
                    // empty.
                    foreach (var type in current.DocumentTypes ?? [])
                    {
                        var rule = plan.Rules.FirstOrDefault(rule => rule.DocumentTypeId == type.Id);
                        if (rule is null)
                        {
                            continue;
                        }
                        var renames = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var expression in rule.FolderSegments.Append(rule.PreferredBaseName))
                        {
                            foreach (var token in expression.Parts)
                            {
                                if (token.Kind != "field")
                                {
                                    continue;
                                }
                                // A field token without an id is left alone. One whose id is
                                // absent from the type's fields maps to null, meaning the field is
                                // gone.
                                if (token.FieldId is { } fieldId &&
                                    (type.Fields ?? []).All(field => !field.Id.Equals(fieldId, StringComparison.Ordinal)))
                                {
                                    renames[fieldId] = null;
                                }
                            }
                        }
                        // This is called even when renames is empty; the instance check below
                        // decides whether anything changed.
                        plan = FilingPlanEvaluator.FollowFields(plan, type.Id, renames);
                    }
                    if (ReferenceEquals(plan, settings.FilingPlan))
                    {
                        continue;
                    }
                    StoreFilingPlan(transaction, settings, plan);
                    NoteReviewSettingsMoved(id);
                    EngineLog.Write($"Job {EngineLogTerm.Word(id)}: the file naming no longer names a field its type does not have (left by an older build).");
                }
                catch (Exception exception) when (exception is JsonException or InvalidOperationException or NotSupportedException or FormatException)
                {
                    unverified = true;
                    EngineLog.Write($"Job {EngineLogTerm.Word(id)}: the file naming could not be checked for removed fields ({EngineLogTerm.Kind(exception)}); tried again at the next open.");
                }
            }
            // The commit happens even when some jobs failed, so the jobs that were repaired keep
            // their change.
            transaction.Commit();
        }
        if (!unverified)
        {
            MarkMigrationCompleted(RemovedFieldNamingRepairKey);
        }
    }

    /// Moves a job's field learning across the list of field moves.
    private void CarryFieldLearning(SqliteTransaction transaction, JobDefinition current, JobDefinition saved, IReadOnlyList<FieldMove> moves)
    {
        if (moves.Count == 0)
        {
            return;
        }
        // Table names come from sqlite_master and are compared case-insensitively, so learning
        // tables absent from this database are skipped.
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table';";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                tables.Add(reader.GetString(0));
            }
        }
        var knownTables = FieldKeyedTables.Where(table => tables.Contains(table.Table)).ToList();
        // Learning of a removed field is kept in a table of its own rather than deleted, so a
        // field that comes back can take it up again.
        foreach (var move in moves.Where(move => move.Kind == FieldMoveKind.Removed && !TypeNameMissingFromSavedType(move)))
        {
            // Lookup-return tables are never set aside; their rows stay in place for a removed
            // field.
            foreach (var table in knownTables.Where(table => table.Scope != FieldKeyScope.LookupReturn).Reverse())
            {
                // HashSet.Add is true only the first time, so the create runs at most once per
                // call. The name then stays in tables, which the restore step further down checks.
                if (tables.Add(RemovedFieldTable))
                {
                    using var create = _connection.CreateCommand();
                    create.Transaction = transaction;
                    create.CommandText = """
                        CREATE TABLE IF NOT EXISTS removed_field_learning (
                            job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,
                            type_id TEXT NOT NULL,
                            field_id TEXT NOT NULL,
                            table_name TEXT NOT NULL,
                            row_json TEXT NOT NULL
                        );
                        CREATE INDEX IF NOT EXISTS ix_removed_field_learning_field ON removed_field_learning(job_id, type_id, field_id);
                        """;
                    create.ExecuteNonQuery();
                }
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // FieldKeyedWhere adds $job, $typeId and $fieldId to the command, which the
                // INSERT's SELECT list reuses.
                var check = FieldKeyedWhere(table, move, command);
                // Each column becomes a name/value pair of json_object. A real value is printed
                // with 17 significant digits, so it keeps its full precision in the JSON text.
                var text = string.Join(",", ColumnsOf(table.Table).Select(column => $"'{column}', CASE typeof({column}) WHEN 'real' THEN printf('%!.17g', {column}) ELSE {column} END"));
                // The copy and the delete share the same predicate and run in one command, so
                // exactly the rows copied are removed.
                command.CommandText = $"INSERT INTO {RemovedFieldTable}(job_id, type_id, field_id, table_name, row_json)\nSELECT $job, $typeId, $fieldId, $table, json_object({text}) FROM {table.Table} WHERE {check};\nDELETE FROM {table.Table} WHERE {check};";
                command.Parameters.AddWithValue("$table", table.Table);
                command.ExecuteNonQuery();
            }
        }
        // One id per call plus the move's index gives every rename a distinct temporary name for
        // the two-phase move.
        var tempId = Guid.NewGuid().ToString("N");
        var pending = new List<(FieldMove Move, string Temp)>();
        for (var index = 0; index < moves.Count; index++)
        {
            var move = moves[index];
            // Skipped: moves that are not renames, renames whose names are ordinally equal (a
            // field reborn under the same name), and types saved without a name.
            if (move.Kind != FieldMoveKind.Rename || string.Equals(move.From, move.To, StringComparison.Ordinal) || TypeNameMissingFromSavedType(move))
            {
                continue;
            }
            var temp = $"\u001fmoving\u001f{tempId}\u001f{index}";
            foreach (var table in knownTables)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                var check = FieldKeyedWhere(table, move, command);
                // Phase one: the field's rows move from the old name to the temporary one.
                command.CommandText = $"UPDATE {table.Table} SET field_name=$tmp WHERE {check};";
                // After the update, a rule that still has a return under the old name but none
                // under the temporary name gets a copy of its lowest-position such return,
                // appended at the next position. The copy carries the temporary name and this
                // field's id, so the moved field gets its own return and the other field keeps the
                // original.
                if (table.Scope == FieldKeyScope.LookupReturn)
                {
                    command.CommandText += """
                         INSERT INTO lookup_rule_returns(rule_id, position, column_name, field_name, field_id)
                         SELECT r.rule_id, (SELECT MAX(position) + 1 FROM lookup_rule_returns m WHERE m.rule_id = r.rule_id),
                                r.column_name, $tmp, $fieldId
                         FROM lookup_rule_returns r
                         WHERE r.rule_id IN (SELECT rule_id FROM lookup_rules WHERE job_id=$job) AND r.field_name=$from COLLATE NOCASE
                           AND NOT EXISTS (SELECT 1 FROM lookup_rule_returns own WHERE own.rule_id = r.rule_id AND own.field_name=$tmp)
                           AND r.position = (SELECT MIN(position) FROM lookup_rule_returns f WHERE f.rule_id = r.rule_id
                               AND f.field_name=$from COLLATE NOCASE);
                        """;
                }
                command.Parameters.AddWithValue("$tmp", temp);
                command.ExecuteNonQuery();
            }
            pending.Add((move, temp));
        }
        // Two fields' new names can be each other's old ones (swapping two): every renamed
        // field is first moved to a temporary name, and only then given its new one.
        foreach (var (move, temp) in pending)
        {
            foreach (var table in knownTables)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // Only the job scope is needed here, because the temporary name belongs to this
                // single move.
                var check = JobScopeFilter(table);
                // An unverified observation under the new name gives way to one the operator
                // verified for the same document under the old name.
                var stated = table.Table != "field_value_observations" ? "" : """
                    DELETE FROM field_value_observations
                    WHERE job_id=$job AND field_name=$to COLLATE NOCASE AND verified_value IS NULL
                      AND EXISTS (SELECT 1 FROM field_value_observations m WHERE m.job_id=$job AND m.field_name=$tmp
                          AND m.batch_id=field_value_observations.batch_id AND m.document_id=field_value_observations.document_id
                          AND m.verified_value IS NOT NULL);

                    """;
                // UPDATE OR IGNORE leaves a row whose new name would clash with an existing row
                // under the temporary name, and the DELETE then drops it. So a row already under
                // the new name wins, after the verified-observation step has run first.
                command.CommandText = $"{stated}"
                    + $"UPDATE OR IGNORE {table.Table} SET field_name=$to WHERE {check} AND field_name=$tmp;"
                    + $" DELETE FROM {table.Table} WHERE {check} AND field_name=$tmp;"
                    + (table.Table == "searched_rules" ? " UPDATE searched_rules SET report_json=json_set(report_json,'$.field',$to) WHERE job_id=$job AND field_name=$to AND json_valid(report_json) AND json_type(report_json,'$.field')='text';" : "");
                command.Parameters.AddWithValue("$job", saved.Id);
                command.Parameters.AddWithValue("$to", move.To);
                command.Parameters.AddWithValue("$tmp", temp);
                command.ExecuteNonQuery();
            }
        }
        // A field that came back takes up the learning set aside for it, which is then dropped.
        if (tables.Contains(RemovedFieldTable))
        {
            foreach (var move in moves.Where(move => move.Kind == FieldMoveKind.Returned))
            {
                foreach (var table in knownTables.Where(table => table.Scope != FieldKeyScope.LookupReturn))
                {
                    var columns = ColumnsOf(table.Table);
                    using (var command = _connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // Every column is read back from the stored JSON except field_name, which
                        // takes the field's current name. INSERT OR IGNORE drops a row that
                        // clashes with one already present.
                        command.CommandText =
                            $"""
                            INSERT OR IGNORE INTO {table.Table}({string.Join(",", columns)})
                            SELECT {string.Join(",", columns.Select(column => column == "field_name" ? "$to" : "json_extract(row_json, '$." + column + "')"))}
                            FROM {RemovedFieldTable} WHERE job_id=$job AND type_id=$typeId AND field_id=$fieldId AND table_name=$table;
                            """;
                        command.Parameters.AddWithValue("$job", saved.Id);
                        // Before.Id is also the saved type's id, since types are paired by id.
                        command.Parameters.AddWithValue("$typeId", move.Before.Id);
                        command.Parameters.AddWithValue("$fieldId", move.FieldId);
                        command.Parameters.AddWithValue("$table", table.Table);
                        command.Parameters.AddWithValue("$to", move.To);
                        command.ExecuteNonQuery();
                    }
                }
                using var drop = _connection.CreateCommand();
                drop.Transaction = transaction;
                // All set-aside rows for the field are dropped, including any the INSERT OR IGNORE
                // skipped.
                drop.CommandText = $"DELETE FROM {RemovedFieldTable} WHERE job_id=$job AND type_id=$typeId AND field_id=$fieldId;";
                drop.Parameters.AddWithValue("$job", saved.Id);
                drop.Parameters.AddWithValue("$typeId", move.Before.Id);
                drop.Parameters.AddWithValue("$fieldId", move.FieldId);
                drop.ExecuteNonQuery();
            }
        }
        // Each type's group includes same-name renames onto a new id. Correction events skip moves
        // on types saved without a name.
        foreach (var group in moves.Where(move => move.Kind == FieldMoveKind.Rename).GroupBy(move => move.Before.Id, StringComparer.Ordinal))
        {
            RenameFieldCorrectionEvents(transaction, saved.Id, current, [.. group.Where(move => !TypeNameMissingFromSavedType(move))]);
            // The kept seals are collected before the stored document fields are renamed, then
            // passed to ResealRenamedDocuments once the rename is done.
            var seals = SealsKeptByRename(transaction, current, saved, [.. group]);
            RenameStoredDocumentFields(transaction, saved.Id, [.. group]);
            ResealRenamedDocuments(transaction, saved, seals);
        }
        // The stored learning capability was made against the old field names, so it is dropped
        // and rebuilt.
        if (tables.Contains("job_learning_capability"))
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM job_learning_capability WHERE job_id=$job;";
            command.Parameters.AddWithValue("$job", saved.Id);
            command.ExecuteNonQuery();
        }
        // The job's barrage memory is keyed on type and field names: re-key it for renamed fields.
        lock (_barrageSeen)
        lock (_barrageStuck)
        {
            // Renames that SameFieldName treats as the same name are skipped, since both kinds of
            // key hold upper-cased names.
            foreach (var move in moves.Where(move => move.Kind == FieldMoveKind.Rename && !SameFieldName(move.From, move.To)))
            {
                // Entries may sit under the type's old or current name, so both are tried, once
                // each when they differ only in case.
                foreach (var name in new[] { move.Before.Name, move.TypeNameNow }.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Example: type "Invoice", From "total", To "Amount" moves the entry keyed
                    // (job, "INVOICE", "TOTAL") to (job, "INVOICE", "AMOUNT").
                    var oldKey = (saved.Id, name.ToUpperInvariant(), move.From.ToUpperInvariant());
                    var newKey = (saved.Id, name.ToUpperInvariant(), move.To.ToUpperInvariant());
                    if (_barrageSeen.Remove(oldKey, out var reading))
                    {
                        _barrageSeen[newKey] = reading;
                    }
                    if (_barrageStuck.Remove(oldKey, out var stuck))
                    {
                        _barrageStuck[newKey] = stuck;
                    }
                }
            }
        }
        // Same-name renames onto a new id are not counted as renamed.
        var renamed = moves.Count(move => move.Kind == FieldMoveKind.Rename && move.From != move.To);
        var removed = moves.Count(move => move.Kind == FieldMoveKind.Removed);
        if (renamed + removed > 0)
        {
            EngineLog.Write($"Job {EngineLogTerm.Word(saved.Id)}: {renamed} field(s) renamed, {removed} removed; what they learned went with them.");
        }

        // A type saved without a name keys nothing: type-keyed rows cannot follow its fields.
        bool TypeNameMissingFromSavedType(FieldMove move) => string.IsNullOrWhiteSpace(move.TypeNameNow);

        // The rows of one field-keyed table that belong to the moved field, under its old name:
        // type-keyed rows under the type's old or new name, document rows of the type's
        // documents, layout rows of the type's layouts, and lookup returns of the job's rules
        // (by field id as well when two fields of the type share the old name).
        string FieldKeyedWhere(FieldKeyedTable table, FieldMove move, SqliteCommand command)
        {
            command.Parameters.AddWithValue("$job", saved.Id);
            command.Parameters.AddWithValue("$typeId", move.Before.Id);
            command.Parameters.AddWithValue("$fieldId", move.FieldId);
            command.Parameters.AddWithValue("$from", move.From);
            // Both type names are trimmed before they are matched, case-insensitively, against
            // stored type names.
            command.Parameters.AddWithValue("$typeBefore", move.Before.Name.Trim());
            command.Parameters.AddWithValue("$typeNow", move.TypeNameNow.Trim());
            var where = JobScopeFilter(table) + " AND field_name=$from COLLATE NOCASE";
            switch (table.Scope)
            {
                case FieldKeyScope.Type:
                    // Rows may be stored under either type name, because the type can be renamed
                    // in the same save.
                    return where + $" AND {table.TypeColumn} COLLATE NOCASE IN ($typeBefore,$typeNow)";
                case FieldKeyScope.Document:
                    // A document counts by its type id. A document with no type id counts by type
                    // name instead.
                    return where + """
                         AND document_id IN (SELECT document_id FROM batch_documents WHERE job_id=$job AND (document_type_id=$typeId
                            OR (IFNULL(document_type_id,'')='' AND document_type COLLATE NOCASE IN ($typeBefore,$typeNow))))
                        """;
                case FieldKeyScope.Layout:
                    // The layout ids are sent as a JSON array and expanded by json_each, so any
                    // number of ids fits one parameter.
                    command.Parameters.AddWithValue("$layouts", JsonSerializer.Serialize(
                        TypeLayoutIds(transaction, saved.Id, move.Before, LayoutIndexParts.List).ids));
                    return where + " AND layout_id IN (SELECT value FROM json_each($layouts))";
                default:
                    // Lookup returns match by name alone unless another field of the type shares
                    // the old name; only then is the field id also required.
                    return FromNameRepeats(move) ? where + " AND field_id=$fieldId" : where;
            }
        }

        // The table's columns, in their declared order.
        List<string> ColumnsOf(string table)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT name FROM pragma_table_info($table) ORDER BY cid;";
            command.Parameters.AddWithValue("$table", table);
            using var reader = command.ExecuteReader();
            var columns = new List<string>();
            while (reader.Read())
            {
                columns.Add(reader.GetString(0));
            }
            return columns;
        }
    }

    /// <summary>
    /// Reports whether learning is set aside for the field. An absent removed_field_learning table
    /// means no, and is checked first so the second query never targets a missing table.
    /// </summary>
    private bool HasRemovedFieldLearning(SqliteTransaction transaction, string jobId, string typeId, string fieldId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS (SELECT 1 FROM sqlite_master WHERE type='table' AND name='removed_field_learning');";
        if (Convert.ToInt64(command.ExecuteScalar()) == 0)
        {
            return false;
        }
        // The same command is reused. Its parameters are added only now, after the table check has
        // run without them.
        command.CommandText = "SELECT EXISTS (SELECT 1 FROM removed_field_learning WHERE job_id=$job AND type_id=$type AND field_id=$field);";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", typeId);
        command.Parameters.AddWithValue("$field", fieldId);
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }
}
