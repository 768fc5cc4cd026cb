/*
 * Keeps imported lists (data tables) and the lookup rules that read them in SQLite, all through
 * one shared connection. An import writes a list's header and rows in one transaction, then
 * rebuilds the column indexes the old rows had and reports which rules read the list. Saving a
 * rule works the same way: it is checked against the list's current columns inside its
 * transaction, and its return columns are replaced wholesale. Readers page through a list with an
 * optional text filter, gather a job's rules into a lookup plan backed by either live column
 * indexes or snapshots, and test or self-validate one rule. Each public method enters the store's
 * Guard through Enter.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Writes a parsed file as a list, either new or over an existing identity, and returns the
    /// names of the rules that read it. Everything up to the commit runs in one transaction that is
    /// disposed uncommitted if any check throws, so a refused replacement leaves the old rows and
    /// header as they were.
    /// </summary>
    private IReadOnlyList<string> WriteImportedDataTable(string jobId, string tableName, string sourceFileName, string dataTableId, string? replacingDataTableId, string checksum, DateTimeOffset uploadedAt, DelimitedTable parsed)
    {
        // Filled only when replacing, and used only after the commit, so the old index list
        // survives the delete of data_table_column_index further down.
        List<string> indexedColumns = [];
        BeforeDataTableImportTransactionForTests?.Invoke(dataTableId);
        using SqliteTransaction transaction = _connection.BeginTransaction();
        // Checked inside the transaction, so a job deleted after the file was parsed is caught
        // here instead of gaining a list.
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId))
        {
            throw new InvalidOperationException("That job was permanently deleted, so this data table was not imported.");
        }
        if (replacingDataTableId is not null)
        {
            using SqliteCommand owner = _connection.CreateCommand();
            owner.Transaction = transaction;
            owner.CommandText = "SELECT job_id FROM data_tables WHERE data_table_id = $id;";
            owner.Parameters.AddWithValue("$id", dataTableId);
            // The lookup is keyed by dataTableId. A missing row gives null and is refused the same
            // way as a row that another job owns.
            if (owner.ExecuteScalar() is not string ownerJobId || !ownerJobId.Equals(jobId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("That data table no longer belongs to this job.");
            }
            // Runs before anything is deleted and against the new headings, so a replacement that
            // would take away a rule's columns is refused while the old rows still stand.
            EnsureReplacementKeepsRulesWorking(transaction, dataTableId, parsed.Columns);
            // These are the columns that were indexed before the replacement. They are rebuilt
            // after the commit if the new headings still have them.
            indexedColumns.AddRange(ReadIndexedColumns(transaction, dataTableId));
        }
        using (SqliteCommand duplicate = _connection.CreateCommand())
        {
            duplicate.Transaction = transaction;
            // The table's own identity is excluded, so re-uploading under the same name passes.
            // NOCASE makes "Parts" and "parts" clash.
            duplicate.CommandText = """
                                SELECT 1 FROM data_tables
                                WHERE job_id = $jobId AND data_table_id <> $id AND name = $name COLLATE NOCASE LIMIT 1;
                                """;
            duplicate.Parameters.AddWithValue("$jobId", jobId);
            duplicate.Parameters.AddWithValue("$id", dataTableId);
            duplicate.Parameters.AddWithValue("$name", tableName);
            if (duplicate.ExecuteScalar() is not null)
            {
                throw new InvalidDataException($"This job already has a list named \"{tableName}\".");
            }
        }
        if (replacingDataTableId is not null)
        {
            // Rows, column keys and index entries are cleared before the upsert, so the new rows
            // land in an empty table instead of mixing with the old ones.
            foreach (string table in new[] { "data_table_column_keys", "data_table_column_index", "data_table_rows" })
            {
                using SqliteCommand delete = _connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = $"DELETE FROM {table} WHERE data_table_id = $id;";
                delete.Parameters.AddWithValue("$id", dataTableId);
                delete.ExecuteNonQuery();
            }
        }
        using (SqliteCommand table = _connection.CreateCommand())
        {
            table.Transaction = transaction;
            // A new identity starts at generation 1. job_id is not in the update set, so an
            // existing identity keeps its job.
            table.CommandText = """
                                INSERT INTO data_tables(data_table_id, job_id, name, source_file_name, row_count, column_names_json, uploaded_at, checksum, generation)
                                VALUES ($id, $jobId, $name, $sourceFileName, $rowCount, $columns, $uploadedAt, $checksum, 1)
                                ON CONFLICT(data_table_id) DO UPDATE SET
                                    name = excluded.name,
                                    source_file_name = excluded.source_file_name,
                                    row_count = excluded.row_count,
                                    column_names_json = excluded.column_names_json,
                                    uploaded_at = excluded.uploaded_at,
                                    checksum = excluded.checksum,
                                    -- The rows under this identity have just been replaced. Anything
                                    -- holding a copy of them has to be able to find that out, and this
                                    -- number is the only thing that changes when a file is re-uploaded
                                    -- over itself with the same name, size and headings.
                                    generation = data_tables.generation + 1;
                                """;
            table.Parameters.AddWithValue("$id", dataTableId);
            table.Parameters.AddWithValue("$jobId", jobId);
            table.Parameters.AddWithValue("$name", tableName);
            table.Parameters.AddWithValue("$sourceFileName", sourceFileName);
            table.Parameters.AddWithValue("$rowCount", parsed.Rows.Count);
            table.Parameters.AddWithValue("$columns", JsonSerializer.Serialize(parsed.Columns, _json));
            // Round-trip "O" text, which ListDataTables reads back with DateTimeOffset.Parse under
            // the invariant culture.
            table.Parameters.AddWithValue("$uploadedAt", uploadedAt.ToString("O"));
            table.Parameters.AddWithValue("$checksum", checksum);
            // Any constraint failure on this write is reported as a name clash, the same case the
            // NOCASE check above already refuses.
            try { table.ExecuteNonQuery(); }
            catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
            {
                throw new InvalidDataException($"A data table named \"{tableName}\" already exists in this job.", exception);
            }
        }
        using (SqliteCommand row = _connection.CreateCommand())
        {
            row.Transaction = transaction;
            row.CommandText = "INSERT INTO data_table_rows(data_table_id, row_number, values_json) VALUES ($id, $rowNumber, $values);";
            // The three parameters are created once and only their values change per row, so one
            // command serves every insert.
            var id = row.Parameters.Add("$id", SqliteType.Text);
            var rowNumber = row.Parameters.Add("$rowNumber", SqliteType.Integer);
            var values = row.Parameters.Add("$values", SqliteType.Text);
            id.Value = dataTableId;
            for (int i = 0; i < parsed.Rows.Count; i++)
            {
                // Stored row numbers are 1-based: the first parsed row is 1. PreviewDataTable
                // orders by this number and returns it.
                rowNumber.Value = i + 1;
                // Each row is kept as a JSON array of its cells, in heading order.
                // PreviewDataTable pads or trims it back to the column count.
                values.Value = JsonSerializer.Serialize(parsed.Rows[i], _json);
                row.ExecuteNonQuery();
            }
        }

        transaction.Commit();
        // Outside the import's own transaction: creating an index takes the write lock too, and the
        // two must not be entangled. Doing them one after the other keeps a failed index build from
        // being able to roll back an import that has already been committed.
        foreach (string column in indexedColumns.Where(column => parsed.Columns.Contains(column, StringComparer.OrdinalIgnoreCase)))
        {
            EnsureColumnIndex(dataTableId, column);
        }
        // Read after the commit and the index builds, so the names reflect the rules as they now
        // stand against this table.
        return ReadRuleNamesUsing(dataTableId);
    }

    /// <summary>
    /// Returns the job's lists ordered by name, ignoring case, together with the job's rules. Each
    /// list carries the names of the rules that point at it.
    /// </summary>
    public DataTableCatalog ListDataTables(string jobId)
    {
        using Guard _ = Enter("ListDataTables");
        var tables = new List<DataTableSummary>();

        using (SqliteCommand command = _connection.CreateCommand())
        {
            command.CommandText = """
                                  SELECT data_table_id, name, source_file_name, row_count, column_names_json, uploaded_at, checksum
                                  FROM data_tables WHERE job_id = $jobId ORDER BY name COLLATE NOCASE;
                                  """;
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // UsedByRuleNames starts empty and is filled in from the rules below. A stored
                // column list of JSON null becomes an empty list.
                tables.Add(new DataTableSummary(
                    reader.GetString(0),
                    jobId,
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt32(3),
                    JsonSerializer.Deserialize<List<string>>(reader.GetString(4), _json) ?? [],
                    DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture),
                    reader.GetString(6),
                    []));
            }
        }

        // Rules are read after the reader above has closed. On a single connection they would have to share it.
        IReadOnlyList<LookupRuleDefinition> rules = ListLookupRules(jobId);
        // Rule names are gathered here rather than stored with the list, so a rename shows up without
        // anyone re-uploading the table.
        IReadOnlyDictionary<string, IReadOnlyList<string>> ruleNamesByTable = rules.GroupBy(rule => rule.DataTableId, StringComparer.Ordinal).ToDictionary(rules => rules.Key, rules => (IReadOnlyList<string>)rules.Select(rule => rule.Name).ToArray(), StringComparer.Ordinal);

        // A list that no rule points at gets an empty UsedByRuleNames instead of null.
        return new DataTableCatalog(
            tables.Select(table => table with { UsedByRuleNames = ruleNamesByTable.TryGetValue(table.Id, out IReadOnlyList<string>? names) ? names : [] }).ToList(),
            rules);
    }

    /// <summary>
    /// Returns one page of a list's rows. totalRows is counted with the same filter as the page, so
    /// it is the number of matching rows, not the size of the list.
    /// </summary>
    public DataTablePreview PreviewDataTable(string jobId, string dataTableId, int offset, int limit, string? query = null)
    {
        // The filter is applied where the rows live, not to the page that comes back, so a value
        // outside the current page is still found.
        string? cleanedQuery = NullIfWhiteSpace(query);
        // Length is counted in characters.
        if (cleanedQuery is { Length: > 200 }) { cleanedQuery = cleanedQuery[..200]; }
        // Only text cells are searched. Cells stored as JSON null have type 'null' and never
        // match. The leading space keeps AND apart from the clause it follows.
        string filterClause = cleanedQuery is null ? "" :
            """
             AND EXISTS (SELECT 1 FROM json_each(data_table_rows.values_json) AS cell
                         WHERE cell.type = 'text' AND cell.value LIKE $pattern ESCAPE '\')
            """;
        // LIKE is escaped rather than passed through, so a reference holding '%' or '_'
        // matches itself instead of whatever pattern those characters would make it.
        string? pattern = cleanedQuery is null ? null
            : "%" + cleanedQuery.Replace("\\", @"\\", StringComparison.Ordinal)
                                .Replace("%", @"\%", StringComparison.Ordinal)
                                .Replace("_", @"\_", StringComparison.Ordinal) + "%";
        using Guard _ = Enter("PreviewDataTable");
        // An empty or blank job identity is refused before anything is read.
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new InvalidDataException("A job identity is required.");
        }
        (string owningJobId, IReadOnlyList<string> columns) = ReadDataTableColumns(dataTableId);
        if (!owningJobId.Equals(jobId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("That data table belongs to a different job.");
        }
        // The summary comes from the full catalog, so it carries UsedByRuleNames. First throws if
        // the identity is missing from this job's list.
        DataTableSummary table = ListDataTables(jobId).Tables.First(table => table.Id.Equals(dataTableId, StringComparison.Ordinal));
        int totalRows;
        using (SqliteCommand count = _connection.CreateCommand())
        {
            count.CommandText = "SELECT COUNT(*) FROM data_table_rows WHERE data_table_id = $id" + filterClause + ";";
            count.Parameters.AddWithValue("$id", dataTableId);
            if (pattern is not null)
            {
                count.Parameters.AddWithValue("$pattern", pattern);
            }
            // COUNT(*) comes back as a 64-bit integer and is converted to int here.
            totalRows = Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        // Limit 0 becomes 1 and 2000 becomes 500. Offset -5 becomes 0. Offset 900 with 120
        // matching rows becomes 120, which yields an empty page rather than an error.
        int boundedLimit = Math.Clamp(limit, 1, 500);
        int boundedOffset = Math.Clamp(offset, 0, totalRows);
        var rows = new List<IReadOnlyList<string>>();
        var rowNumbers = new List<int>();

        using (SqliteCommand command = _connection.CreateCommand())
        {
            command.CommandText = """
                                  SELECT row_number, values_json FROM data_table_rows
                                  WHERE data_table_id = $id
                                  """ + filterClause + """

                                  ORDER BY row_number
                                  LIMIT $limit OFFSET $offset;
                                  """;
            command.Parameters.AddWithValue("$id", dataTableId);
            if (pattern is not null)
            {
                command.Parameters.AddWithValue("$pattern", pattern);
            }
            command.Parameters.AddWithValue("$limit", boundedLimit);
            command.Parameters.AddWithValue("$offset", boundedOffset);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                string[] values = JsonSerializer.Deserialize<string[]>(reader.GetString(1), _json) ?? [];
                // Each row is fitted to the heading count. With 3 columns, ["a"] becomes
                // ["a","",""], extra cells are dropped, and null cells become empty strings.
                var normalized = new string[columns.Count];
                for (int i = 0; i < normalized.Length; i++)
                {
                    normalized[i] = i < values.Length ? values[i] ?? string.Empty : string.Empty;
                }
                rows.Add(normalized);
                // These are the stored row numbers, not positions on the page. A filtered page can
                // show rows 4 and 17 side by side.
                rowNumbers.Add(reader.GetInt32(0));
            }
        }

        // The query returned is the trimmed, possibly shortened text that was actually searched,
        // or null when none was given.
        return new DataTablePreview(table, columns, rows, totalRows, boundedOffset, boundedLimit, rowNumbers, cleanedQuery);
    }

    /// <summary>
    /// Each rule is backed by a live column index over the stored rows.
    /// </summary>
    internal LookupPlan? OpenLookupPlan(string jobId)
        => BuildLookupPlan(jobId, rule => OpenLookupIndex(rule));

    /// <summary>
    /// Each rule is backed by a snapshot of its table read through ReadLookupSnapshot.
    /// </summary>
    internal LookupPlan? OpenLookupSnapshotPlan(string jobId)
        => BuildLookupPlan(jobId, ReadLookupSnapshot);

    /// <summary>
    /// Returns null when the job has no lookups or cannot be read. The HasNoLookups check runs
    /// before the guard is entered. Before each rule's index or snapshot is opened, its column
    /// indexes are ensured.
    /// </summary>
    private LookupPlan? BuildLookupPlan(string jobId, Func<LookupRuleDefinition, ILookupColumnIndex> open)
    {
        if (HasNoLookups(jobId)) { return null; }
        using Guard _ = Enter("BuildLookupPlan");
        var job = ReadJob(jobId);
        if (job is null) { return null; }
        // Maps table identity to name, so LookupPlan.Build can relate each rule's DataTableId to a
        // list the job really has.
        var definedTables = ListDataTables(jobId).Tables.ToDictionary(table => table.Id, table => table.Name, StringComparer.Ordinal);
        LookupPlan? plan = LookupPlan.Build(job.DocumentTypes, ListLookupRules(jobId), definedTables, rule =>
        {
            EnsureRuleColumnIndexes(rule);
            return open(rule);
        });
        // Earned fills are read outside any transaction and attached to the built plan. A null
        // plan stays null.
        return plan?.WithEarnedFills(ReadEarnedFills(jobId, transaction: null));
    }

    public IReadOnlyList<LookupRuleDefinition> ListLookupRules(string jobId)
    {
        using Guard _ = Enter("ListLookupRules");
        return ReadLookupRules(null, jobId);
    }

    /// <summary>
    /// Reads a job's rules ordered by name, ignoring case. When a transaction is given, its
    /// connection runs the command, so the rules are seen as that transaction sees them.
    /// </summary>
    private List<LookupRuleDefinition> ReadLookupRules(SqliteTransaction? transaction, string jobId)
    {
        using SqliteCommand command = (transaction?.Connection ?? _connection).CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                              SELECT rule_id, name, data_table_id, find_column, match_ladder_json, created_at, updated_at
                              FROM lookup_rules WHERE job_id = $jobId ORDER BY name COLLATE NOCASE;
                              """;
        command.Parameters.AddWithValue("$jobId", jobId);
        // The return columns are read to completion before this reader opens, so the two readers
        // never overlap on the connection.
        Dictionary<string, IReadOnlyList<LookupReturn>> returnsByRule = ReadRuleReturns(jobId, transaction);
        using var reader = command.ExecuteReader();
        var rules = new List<LookupRuleDefinition>();
        while (reader.Read())
        {
            string ruleId = reader.GetString(0);
            rules.Add(new LookupRuleDefinition(
                ruleId,
                jobId,
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                returnsByRule.TryGetValue(ruleId, out IReadOnlyList<LookupReturn>? returns) ? returns : Array.Empty<LookupReturn>(),
                JsonSerializer.Deserialize<MatchLadderSettings>(reader.GetString(4), _json) ?? new MatchLadderSettings(true, false, false, 0.92, 0.05, null),
                DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture),
                DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture)));
        }
        // A rule that names nothing to return is inert — it could never set a
        // field — so nothing is allowed to save one, and a store that somehow
        // holds one is refused at the door rather than quietly made active.
        if (rules.Where(rule => rule.Returns.Count == 0).ToList() is { Count: > 0 } noReturn)
        {
            throw new InvalidDataException($"{string.Join(", ", noReturn.Select(rule => $"\"{rule.Name}\""))} {(noReturn.Count == 1 ? "has" : "have")} no column to return, so {(noReturn.Count == 1 ? "it" : "they")} cannot fill a field. Open the lookup and choose what it should return.");
        }
        return rules;
    }

    /// <summary>
    /// Groups the return columns of every rule in the job by rule identity. Ordering by position
    /// keeps each list in the order it was saved. A NULL field_id becomes null.
    /// </summary>
    private Dictionary<string, IReadOnlyList<LookupReturn>> ReadRuleReturns(string jobId, SqliteTransaction? transaction = null)
    {
        using SqliteCommand command = (transaction?.Connection ?? _connection).CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                              SELECT lookup_rule_returns.rule_id, column_name, field_name, field_id
                              FROM lookup_rule_returns
                              JOIN lookup_rules ON lookup_rules.rule_id = lookup_rule_returns.rule_id
                              WHERE lookup_rules.job_id = $jobId
                              ORDER BY lookup_rule_returns.rule_id, position;
                              """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        var byRule = new Dictionary<string, List<LookupReturn>>(StringComparer.Ordinal);
        while (reader.Read())
        {
            string ruleId = reader.GetString(0);
            if (!byRule.TryGetValue(ruleId, out List<LookupReturn>? returns)) { byRule[ruleId] = returns = new(); }
            returns.Add(new(reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
        }
        return byRule.ToDictionary(entry => entry.Key, entry => (IReadOnlyList<LookupReturn>)entry.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Saves a rule and its return columns after normalizing the request, and returns the
    /// normalized rule rather than re-reading it from the store.
    /// </summary>
    public LookupRuleDefinition SaveLookupRule(string jobId, LookupRuleDefinition requested)
    {
        using Guard _ = Enter("SaveLookupRule");
        LookupRuleDefinition rule = NormalizeLookupRule(jobId, requested, requireName: true);
        // Refusing a rule identity owned by another job here means no index is built for a rule
        // that could never be saved.
        using (SqliteCommand existingRule = _connection.CreateCommand())
        {
            existingRule.CommandText = "SELECT job_id FROM lookup_rules WHERE rule_id = $ruleId;";
            existingRule.Parameters.AddWithValue("$ruleId", rule.Id);
            if (existingRule.ExecuteScalar() is string existingRuleJobId
                && !existingRuleJobId.Equals(jobId, StringComparison.Ordinal)) { throw new InvalidDataException("That lookup belongs to a different job."); }
        }
        // Index building runs before the transaction opens. This is the same separation the import
        // keeps by building indexes after its commit.
        EnsureRuleColumnIndexes(rule);
        // A hook so a test can pause at the exact publication edge — after validation, before anything is written.
        BeforeLookupRuleSaveTransactionForTests?.Invoke(rule.Id);
        using SqliteTransaction transaction = _connection.BeginTransaction();
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId))
        {
            throw new InvalidOperationException("That job was permanently deleted, so this lookup was not saved.");
        }
        // Repeated inside the transaction, because another writer could claim the identity between
        // the first check and this point.
        using (SqliteCommand existingRule = _connection.CreateCommand())
        {
            existingRule.Transaction = transaction;
            existingRule.CommandText = "SELECT job_id FROM lookup_rules WHERE rule_id=$ruleId;";
            existingRule.Parameters.AddWithValue("$ruleId", rule.Id);
            if (existingRule.ExecuteScalar() is string existingRuleJobId
                && !existingRuleJobId.Equals(jobId, StringComparison.Ordinal)) { throw new InvalidDataException("That lookup belongs to a different job."); }
        }
        // Inside the transaction, against the list columns as they are now: a rule can
        // only ever be written against the columns its list really has.
        EnsureLookupRuleStillValid(transaction, jobId, rule);
        using (SqliteCommand save = _connection.CreateCommand())
        {
            save.Transaction = transaction;
            // On an existing identity, job_id and created_at are left as they were. Only the named
            // columns and updated_at change.
            save.CommandText = """
                               INSERT INTO lookup_rules(rule_id, job_id, name, data_table_id, find_column, match_ladder_json, created_at, updated_at)
                               VALUES ($ruleId, $jobId, $name, $dataTableId, $findColumn, $matchLadder, $createdAt, $updatedAt)
                               ON CONFLICT(rule_id) DO UPDATE SET
                                   name = excluded.name,
                                   data_table_id = excluded.data_table_id,
                                   find_column = excluded.find_column,
                                   match_ladder_json = excluded.match_ladder_json,
                                   updated_at = excluded.updated_at;
                               """;
            save.Parameters.AddWithValue("$ruleId", rule.Id);
            save.Parameters.AddWithValue("$jobId", jobId);
            save.Parameters.AddWithValue("$name", rule.Name);
            save.Parameters.AddWithValue("$dataTableId", rule.DataTableId);
            save.Parameters.AddWithValue("$findColumn", rule.FindColumn);
            save.Parameters.AddWithValue("$matchLadder", JsonSerializer.Serialize(rule.MatchLadder, _json));
            save.Parameters.AddWithValue("$createdAt", rule.CreatedAt.ToString("O"));
            save.Parameters.AddWithValue("$updatedAt", rule.UpdatedAt.ToString("O"));
            // Any constraint failure on this write is reported as a duplicate lookup name in this
            // job.
            try { save.ExecuteNonQuery(); }
            catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
            {
                throw new InvalidDataException($"A lookup named \"{rule.Name}\" already exists in this job.", exception);
            }
        }
        using (SqliteCommand clear = _connection.CreateCommand())
        {
            // A wholesale replace of the rule's columns.
            clear.Transaction = transaction;
            // Deleting every return before inserting the new ones means a column that was dropped
            // from the rule does not linger.
            clear.CommandText = "DELETE FROM lookup_rule_returns WHERE rule_id = $ruleId;";
            clear.Parameters.AddWithValue("$ruleId", rule.Id);
            clear.ExecuteNonQuery();
        }
        using (SqliteCommand insert = _connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO lookup_rule_returns(rule_id, position, column_name, field_name, field_id)\nVALUES ($ruleId, $position, $column, $field, $fieldId);";
            var rule_id = insert.Parameters.Add("$ruleId", SqliteType.Text);
            var position = insert.Parameters.Add("$position", SqliteType.Integer);
            var column = insert.Parameters.Add("$column", SqliteType.Text);
            var field = insert.Parameters.Add("$field", SqliteType.Text);
            var fieldId = insert.Parameters.Add("$fieldId", SqliteType.Text);
            for (int i = 0; i < rule.Returns.Count; i++)
            {
                rule_id.Value = rule.Id;
                // Positions are 0-based and follow the order of rule.Returns, which
                // ReadRuleReturns restores by ordering on position.
                position.Value = i;
                column.Value = rule.Returns[i].Column;
                field.Value = rule.Returns[i].FieldName;
                // A missing field identity is written as SQL NULL, and ReadRuleReturns reads NULL
                // back as null.
                fieldId.Value = (object?)rule.Returns[i].FieldId ?? DBNull.Value;
                insert.ExecuteNonQuery();
            }
        }
        transaction.Commit();
        return rule;
    }

    /// <summary>
    /// Resolves either the saved rule or the inline one, matches one value against a live index of
    /// the rule's find column, and disposes the index on return.
    /// </summary>
    public LookupMatch TestLookup(string jobId, string ruleId, LookupRuleDefinition? inlineRule, string value)
    {
        using Guard _ = Enter("TestLookup");
        LookupRuleDefinition rule = ResolveLookupRule(jobId, ruleId, inlineRule);
        using SqliteLookupColumnIndex index = OpenLookupIndex(rule);
        return LookupMatcher.Match(index, value, rule.MatchLadder);
    }

    /// <summary>
    /// Proves a rule's own table by reading its own rows back through its own
    /// find column.
    /// </summary>
    /// <remarks>
    /// It runs on the rule exactly as it stands, saved or not. The rule and its list are
    /// read under the store's guard; the validation itself runs after the guard is released.
    /// </remarks>
    public LookupValidationReport ValidateLookupRule(string jobId, string ruleId, LookupRuleDefinition? inlineRule, int? sampleSize = null, int? seed = null)
    {
        // Declared outside the guarded block so that both values are still available after the
        // guard is released.
        LookupRuleDefinition rule;
        LookupTableSnapshot snapshot;
        using (Guard _ = Enter("ValidateLookupRule"))
        {
            rule = ResolveLookupRule(jobId, ruleId, inlineRule);
            snapshot = ReadLookupSnapshot(rule);
        }
        // The return columns are passed in the rule's order. sampleSize and seed are forwarded
        // unchanged, with null meaning the validator's own choice.
        return LookupSelfValidation.Validate(
            snapshot, rule.DataTableId, rule.FindColumn,
            [.. rule.Returns.Select(entry => entry.Column)],
            rule.MatchLadder, sampleSize, seed);
    }
}
