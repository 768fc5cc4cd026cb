/*
 * Builds, checks and reads the per-column key index that lookups run against, on top of data
 * tables whose rows are stored as JSON string arrays. EnsureColumnIndex scans a column outside any
 * transaction, then publishes its derived keys and a profiled value kind inside one, retrying
 * whenever the table's generation changed in between. ColumnValueKind, OpenLookupIndex and
 * ReadLookupSnapshot read from that index, and without a caller's transaction they build it on
 * demand first. Helpers resolve column names case-insensitively to the table's own spelling, guard
 * lookup rules when a table's columns are replaced, and collect header and value pairs that
 * verification has earned.
 */
using System.Diagnostics.CodeAnalysis;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

// SQLite-backed document intelligence.
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Makes sure data_table_column_keys holds keys for every row of the column and that
    /// data_table_column_index marks the column as built. It scans without a transaction and
    /// publishes only if the table generation is unchanged. An index row counts as built only with
    /// key_generation 3 and a non-null value_kind, so a row with another generation or no kind
    /// triggers a full rebuild.
    /// </summary>
    private void EnsureColumnIndex(
        string dataTableId,
        string column)
    {
        // Each pass returns early, throws, breaks after a commit, or loops again after a rollback
        // when the table changed during the scan.
        while (true)
        {
            using (var check = _connection.CreateCommand())
            {
                check.CommandText = """
                    SELECT 1 FROM data_table_column_index
                    WHERE data_table_id = $id AND column_name = $column AND key_generation = $keyGeneration
                      AND value_kind IS NOT NULL;
                    """;
                check.Parameters.AddWithValue("$id", dataTableId);
                check.Parameters.AddWithValue("$column", column);
                check.Parameters.AddWithValue("$keyGeneration",
                    3L);
                // Fast path: the index is already built, so no rows are read.
                if (check.ExecuteScalar() is not null) return;
            }
            // The generation read here is compared again inside the transaction, and a mismatch
            // means rows may have changed after the scan below.
            var versionSnapshot = ReadDataTableVersion(
                null, dataTableId);
            var columns = versionSnapshot.Columns;
            var scannedGeneration = versionSnapshot.Generation;
            int ordinal = -1;
            // The match is case-insensitive and the first one wins, so with columns [Code, CODE] a
            // request for "code" reads ordinal 0.
            for (int i = 0; i < columns.Count; i++)
                if (columns[i].Equals(column,
                    StringComparison.OrdinalIgnoreCase))
                {
                    ordinal = i;
                    break;
                }
            if (ordinal < 0)
                throw new InvalidDataException($"\"{column}\" is not a column in this table.");
            var keys = new List<(int, string)>();
            using (var rows = _connection.CreateCommand())
            {
                rows.CommandText = """
                    SELECT row_number, values_json FROM data_table_rows
                    WHERE data_table_id = $id ORDER BY row_number;
                    """;
                rows.Parameters.AddWithValue("$id",
                    dataTableId);
                using var reader = rows.ExecuteReader();
                while (reader.Read())
                {
                    // Null JSON becomes an empty array, and short rows or null cells become an
                    // empty string, so every row gets exactly one key entry; row ["A"] with
                    // ordinal 2 yields (row, "").
                    var values = JsonSerializer.Deserialize<string[]>(
                        reader.GetString(1), _json) ?? [];
                    keys.Add((reader.GetInt32(0),
                        ordinal < values.Length
                            ? values[ordinal] ?? string.Empty
                            : string.Empty));
                }
            }
            // Invoked only if set, after the scan and before the transaction opens, which is the
            // window in which a concurrent writer can change the generation.
            BeforeColumnIndexPublishTransactionForTests?.Invoke(dataTableId);
            using var transaction = _connection.BeginTransaction();
            var currentSnapshot = ReadDataTableVersion(
                transaction, dataTableId);
            var currentColumns = currentSnapshot.Columns;
            // Rolling back and continuing repeats the whole scan against the newer rows, so keys
            // from a stale read are never published.
            if (currentSnapshot.Generation != scannedGeneration)
            {
                transaction.Rollback();
                continue;
            }
            // The column list is checked again under the transaction, against the columns read
            // there.
            if (!currentColumns.Contains(column,
                StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"\"{column}\" is not a column in this table.");
            using (var existing = _connection.CreateCommand())
            {
                existing.Transaction = transaction;
                existing.CommandText = """
                    SELECT 1 FROM data_table_column_index
                    WHERE data_table_id=$id AND column_name=$column
                      AND key_generation=$keyGeneration AND value_kind IS NOT NULL;
                    """;
                existing.Parameters.AddWithValue("$id", dataTableId);
                existing.Parameters.AddWithValue("$column", column);
                existing.Parameters.AddWithValue("$keyGeneration", 3L);
                // Another caller may have published the index while this one scanned; that result
                // is kept and this scan is discarded.
                if (existing.ExecuteScalar() is not null)
                {
                    transaction.Commit();
                    break;
                }
            }
            // Old keys are removed first so that row numbers which no longer exist leave nothing
            // behind; the OR REPLACE below alone would only overwrite matching row numbers.
            using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = """
                    DELETE FROM data_table_column_keys WHERE data_table_id = $id AND column_name = $column;
                    """;
                clear.Parameters.AddWithValue("$id", dataTableId);
                clear.Parameters.AddWithValue("$column", column);
                clear.ExecuteNonQuery();
            }
            using (var insert = _connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT OR REPLACE INTO data_table_column_keys(data_table_id, column_name, row_number, raw_value, code_exact_key, code_confusion_key, name_exact_key, name_confusion_key, code_strict_key, name_strict_key)
                    VALUES ($id, $column, $rowNumber, $raw, $codeExact, $codeConfusion, $nameExact, $nameConfusion, $codeStrict, $nameStrict);
                    """;
                // Parameters are created once and reused for every row, with only their values
                // changed inside the loop.
                var id = insert.Parameters.Add("$id",
                    SqliteType.Text);
                var colp = insert.Parameters.Add("$column",
                    SqliteType.Text);
                var row = insert.Parameters.Add("$rowNumber",
                    SqliteType.Integer);
                var raw = insert.Parameters.Add("$raw",
                    SqliteType.Text);
                var codeExact = insert.Parameters.Add("$codeExact",
                    SqliteType.Text);
                var codeConfusion = insert.Parameters.Add("$codeConfusion",
                    SqliteType.Text);
                var nameExact = insert.Parameters.Add("$nameExact",
                    SqliteType.Text);
                var nameConfusion = insert.Parameters.Add("$nameConfusion",
                    SqliteType.Text);
                var codeStrict = insert.Parameters.Add("$codeStrict",
                    SqliteType.Text);
                var nameStrict = insert.Parameters.Add("$nameStrict",
                    SqliteType.Text);
                id.Value = dataTableId;
                colp.Value = column;
                foreach (var (rowNumber, value) in keys)
                {
                    row.Value = rowNumber;
                    raw.Value = value;
                    // Six keys are derived from the same raw value, one per key mode for both
                    // "code" and "name", so later reads can pick a key column by value kind
                    // without recomputing anything.
                    codeExact.Value = LookupKeys.ExactKey(value, "code");
                    codeConfusion.Value = LookupKeys.ConfusionKey(value, "code");
                    nameExact.Value = LookupKeys.ExactKey(value, "name");
                    nameConfusion.Value = LookupKeys.ConfusionKey(value, "name");
                    codeStrict.Value = LookupKeys.StrictKey(value, "code");
                    nameStrict.Value = LookupKeys.StrictKey(value, "name");
                    insert.ExecuteNonQuery();
                }
            }
            // The marker is written last and in the same transaction, so it never becomes visible
            // without its keys.
            using (var mark = _connection.CreateCommand())
            {
                mark.Transaction = transaction;
                mark.CommandText = """
                    INSERT OR REPLACE INTO data_table_column_index(data_table_id, column_name, built_at, key_generation, value_kind)
                    VALUES ($id, $column, $builtAt, $keyGeneration, $valueKind);
                    """;
                mark.Parameters.AddWithValue("$id",
                    dataTableId);
                mark.Parameters.AddWithValue("$column", column);
                mark.Parameters.AddWithValue("$builtAt",
                    DateTimeOffset.UtcNow.ToString("O"));
                mark.Parameters.AddWithValue("$keyGeneration", 3L);
                // The value kind is profiled from only the first 20,000 keys in row order; in a
                // 50,000-row table the remaining 30,000 values never influence it.
                mark.Parameters.AddWithValue("$valueKind",
                    LookupColumnProfiler.Profile(column, keys.Take(20_000).Select(k => k.Item2).ToList()).ProposedValueKind);
                mark.ExecuteNonQuery();
            }
            transaction.Commit();
            break;
        }
    }

    // Spelling switches are the supported way to say "these two spellings are the same value".
    // A caller that sets one names it through this map; one that sets nothing gets the defaults.
    // An unrecognized id or a switch that is off but cannot be honored yet fails out loud here, where the
    // saving is happening, rather than leaving the rule to decide nothing and look like a bug.
    static IReadOnlyDictionary<string, bool>? NormalizeSpellingSwitches(IReadOnlyDictionary<string, bool>? requested, string valueKind, string findColumn)
    {
        // Null or empty means the caller set nothing, and returning null rather than a map signals
        // that the defaults apply.
        if (requested is null || requested.Count == 0) return null;
        var known = LookupSpellingSwitches.For(valueKind);
        // Ids are compared ordinally, so a known id spelled in another case is rejected as
        // unknown. Unknown ids are checked first, so an unknown id that is set to false is
        // reported as unknown.
        var unknown = requested.Keys.Where(id => !known.Contains(id, StringComparer.Ordinal)).ToList();
        if (unknown.Count > 0)
            throw new InvalidDataException(
                $"{string.Join(", ", unknown.Select(id => $"\"{id}\""))} is not one of the ways \"{findColumn}\" can be spelled differently. " +
                $"This column takes {string.Join(", ", known)}.");
        // Only "legal-suffix" and "leading-zeros" may be turned off; any other known id set to
        // false is rejected, while setting a known id to true always passes.
        var offAndUnwired = requested
            .Where(entry => !entry.Value)
            .Select(entry => entry.Key)
            .Where(id => id is not "legal-suffix" and not "leading-zeros")
            .ToList();
        if (offAndUnwired.Count > 0)
            throw new InvalidDataException(
                $"{string.Join(", ", offAndUnwired.Select(id => $"\"{id}\""))} cannot be turned off in this version. " +
                "Two spellings that differ only there are treated as one value everywhere in this product, and a switch " +
                "that says otherwise would change nothing.");
        // The result covers every known id, each true unless requested as false. If the known ids
        // were [legal-suffix, leading-zeros], {leading-zeros: false} would become {legal-suffix:
        // true, leading-zeros: false}.
        return known.ToDictionary(id => id, id => !requested.TryGetValue(id, out var wanted) || wanted, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns the normalized value kind stored for the column. Without a transaction it builds the
    /// index first. With one it skips that step, because EnsureColumnIndex begins its own
    /// transaction on _connection, and then relies on an index row already existing. A missing row
    /// passes null to NormalizeValueKind.
    /// </summary>
    string ColumnValueKind(
        string dataTableId,
        string column,
        SqliteTransaction? transaction = null)
    {
        if (transaction is null) EnsureColumnIndex(dataTableId, column);
        // Running on the transaction's connection lets the query see that transaction's
        // uncommitted writes.
        var connection = transaction?.Connection ?? _connection;
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            SELECT value_kind FROM data_table_column_index
            WHERE data_table_id = $id AND column_name = $column;
            """;
        cmd.Parameters.AddWithValue("$id", dataTableId);
        cmd.Parameters.AddWithValue("$column", column);
        return LookupKeys.NormalizeValueKind(
            cmd.ExecuteScalar() as string);
    }
    /// <summary>
    /// Profiles a column straight from the row data without touching the index. Rows and blanks
    /// count every row, while the profile and the samples see only the first 20,000 values. In a
    /// 30,000-row table, blanks among the last 10,000 rows are counted but never profiled.
    /// </summary>
    LookupColumnShape ReadColumnShape(string dataTableId, string column)
    {
        var (_, columns) = ReadDataTableColumns(dataTableId);
        var ordinal = -1;
        for (var i = 0; i < columns.Count; i++)
        {
            if (!columns[i].Equals(column,
                    StringComparison.OrdinalIgnoreCase))
                continue;
            ordinal = i;
            break;
        }
        if (ordinal < 0)
            throw new InvalidDataException($"\"{column}\" is not a column in this table.");
        var values = new List<string>();
        var blanks = 0;
        var rows = 0;
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = """
                SELECT values_json FROM data_table_rows
                WHERE data_table_id = $id ORDER BY row_number;
                """;
            command.Parameters.AddWithValue("$id",
                dataTableId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = JsonSerializer.Deserialize<string[]>(
                    reader.GetString(0), _json) ?? [];
                var value = ordinal >= row.Length ? string.Empty : row[ordinal] ?? string.Empty;
                rows++;
                // A value holding only whitespace counts as blank.
                if (string.IsNullOrWhiteSpace(value)) blanks++;
                if (values.Count < 20_000) values.Add(value);
            }
        }
        var profile = LookupColumnProfiler.Profile(column, values);
        return new(
            column,
            profile.ProposedValueKind,
            rows,
            blanks,
            [.. values.Where(value =>
                !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(4)],
            profile);
    }

    /// <summary>
    /// Trims the request and returns the table's own spelling of the matching column; a null
    /// request never matches and throws with the role in the message.
    /// </summary>
    static string ResolveColumn(IReadOnlyList<string> columns, string? requested,
        string role) => columns.FirstOrDefault(column =>
            column.Equals(requested?.Trim(),
                StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException($"The column {role} could not be found in this table.");

    (string JobId, IReadOnlyList<string> Columns) ReadDataTableColumns(
        string dataTableId,
        SqliteTransaction? transaction = null)
    {
        var version = ReadDataTableVersion(transaction, dataTableId);
        return (version.JobId, version.Columns);
    }
    (string JobId, IReadOnlyList<string> Columns,
        long Generation) ReadDataTableVersion(
        SqliteTransaction? transaction,
        string dataTableId)
    {
        // The generation returned here is the value EnsureColumnIndex compares to detect
        // concurrent changes. A null id is searched as an empty string, a missing table throws,
        // and null JSON yields an empty column list.
        var connection = transaction?.Connection ?? _connection;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT job_id, column_names_json, generation
            FROM data_tables WHERE data_table_id = $id;
            """;
        command.Parameters.AddWithValue("$id", dataTableId ?? string.Empty);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidDataException("That data table no longer exists.");
        return (reader.GetString(0), JsonSerializer.Deserialize<List<string>>(
                reader.GetString(1), _json) ?? [], reader.GetInt64(2));
    }
    /// <summary>
    /// Run inside a table replacement, this rejects the new column list if any rule on the table
    /// would lose its find column or a return column. A single error lists every missing column and
    /// every affected rule.
    /// </summary>
    void EnsureReplacementKeepsRulesWorking(
        SqliteTransaction transaction, string dataTableId, IReadOnlyList<string> columns)
    {
        var present = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        var brokenRules = new List<string>();
        var missing = new List<string>();
        using (var check = _connection.CreateCommand())
        {
            check.Transaction = transaction;
            // Because of the LEFT JOIN, a rule with no returns still yields one row with a null
            // return column, so its find column is still checked. A rule with several returns
            // yields one row per return, which is why names are deduplicated below.
            check.CommandText = """
                SELECT lookup_rules.name, find_column, column_name
                FROM lookup_rules
                LEFT JOIN lookup_rule_returns ON lookup_rule_returns.rule_id = lookup_rules.rule_id
                WHERE data_table_id = $id ORDER BY lookup_rules.name COLLATE NOCASE;
                """;
            check.Parameters.AddWithValue("$id", dataTableId);
            using var reader = check.ExecuteReader();
            while (reader.Read())
            {
                // Each row checks both its find column and its return column against the new set,
                // case-insensitively through present.
                var needed = new[] { reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2) }
                    .Where(column => column is not null && !present.Contains(column))
                    .Select(column => column!).ToList();
                if (needed.Count == 0) continue;
                brokenRules.Add(reader.GetString(0));
                missing.AddRange(needed);
            }
        }
        if (brokenRules.Count == 0) return;
        var missingColumns = missing.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(column => column, StringComparer.OrdinalIgnoreCase).ToList();
        // Rule names are deduplicated ordinally and missing columns case-insensitively, then
        // sorted, so one rule missing "Code" gives: This file does not have "Code", which "R"
        // uses.
        var affected = brokenRules.Distinct(StringComparer.Ordinal).ToList();
        throw new InvalidDataException(
            $"This file does not have {string.Join(", ", missingColumns.Select(column => $"\"{column}\""))}, which " +
            $"{string.Join(", ", affected.Select(rule => $"\"{rule}\""))} {(affected.Count == 1 ? "uses" : "use")}. " +
            $"Upload a file that still has {(missingColumns.Count == 1 ? "that column" : "those columns")}, or change " +
            $"{(affected.Count == 1 ? "that lookup" : "those lookups")} first.");
    }
    /// <summary>
    /// Rule names come back sorted case-insensitively, and the list is empty when no rule uses the
    /// table.
    /// </summary>
    IReadOnlyList<string> ReadRuleNamesUsing(string dataTableId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT name FROM lookup_rules WHERE data_table_id = $id ORDER BY name COLLATE NOCASE;
            """;
        command.Parameters.AddWithValue("$id", dataTableId);
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }
    /// <summary>
    /// Reads inside the caller's transaction, so it sees index rows that transaction has written;
    /// the query sets no order.
    /// </summary>
    IReadOnlyList<string> ReadIndexedColumns(SqliteTransaction transaction, string dataTableId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT column_name FROM data_table_column_index WHERE data_table_id = $id;
            """;
        command.Parameters.AddWithValue("$id", dataTableId);
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }
    /// <summary>
    /// Checks that the table belongs to the rule's job and resolves return ordinals now, so a
    /// removed return column fails when the index is opened. Outside a transaction the index shares
    /// _gate; inside one it gets a fresh lock object that no other index shares.
    /// </summary>
    SqliteLookupColumnIndex OpenLookupIndex(LookupRuleDefinition rule, SqliteTransaction? transaction = null)
    {
        var (sparkJobId, columns) = ReadDataTableColumns(rule.DataTableId, transaction);
        if (!sparkJobId.Equals(rule.JobId, StringComparison.Ordinal))
            throw new InvalidDataException("That data table belongs to a different job.");
        return new(transaction?.Connection ?? _connection, transaction is null ? _gate : new object(), _json, rule,
            ReturnOrdinals(rule, columns),
            ColumnValueKind(rule.DataTableId, rule.FindColumn, transaction),
            transaction);
    }
    /// <summary>
    /// Maps each return column to its first case-insensitive match, so columns [Id, Name] with
    /// returns [name, ID] give [1, 0]; any return column with no match throws.
    /// </summary>
    static IReadOnlyList<int> ReturnOrdinals(LookupRuleDefinition rule, IReadOnlyList<string> columns)
    {
        var ordinals = new int[rule.Returns.Count];
        for (var i = 0; i < rule.Returns.Count; i++)
        {
            ordinals[i] = -1;
            for (var column = 0; column < columns.Count; column++)
            {
                if (!columns[column].Equals(rule.Returns[i].Column,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                ordinals[i] = column;
                break;
            }
            if (ordinals[i] < 0)
                throw new InvalidDataException($"\"{rule.Returns[i].Column}\", which this lookup returns, is no longer in the table.");
        }
        return ordinals;
    }
    internal SqliteLookupColumnIndex OpenLookupColumnIndex(
        LookupRuleDefinition rule)
    {
        // The lookup runs inside the scope returned by Enter, which is disposed when the method
        // returns.
        using var _ = Enter(nameof(OpenLookupColumnIndex));
        return OpenLookupIndex(rule);
    }
    // The slow path. Every row of the target column is read once.
    LookupTableSnapshot ReadLookupSnapshot(LookupRuleDefinition rule)
    {
        // This makes the same job check as OpenLookupIndex. ColumnValueKind is called here without
        // a transaction, so it builds the index if needed before the keys are read.
        var (sparkJobId, columns) = ReadDataTableColumns(rule.DataTableId);
        if (!sparkJobId.Equals(rule.JobId, StringComparison.Ordinal))
            throw new InvalidDataException("That data table belongs to a different job.");
        var ordinals = ReturnOrdinals(rule, columns);
        var snapshotValueKind = ColumnValueKind(
            rule.DataTableId, rule.FindColumn);
        // Key column names are chosen from the value kind, with the exact key also depending on
        // the match ladder, and are spliced into the SQL text because column names cannot be bound
        // as parameters.
        var exactKeyColumn = LookupKeys.ExactKeyColumn(
            snapshotValueKind, rule.MatchLadder);
        var confusionKeyColumn = LookupKeys.ConfusionKeyColumn(
            snapshotValueKind);
        var targetKeys = new List<(int Row, string Raw, string CodeKey, string CodeConfusion)>();
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = $"""
                SELECT row_number, raw_value, {exactKeyColumn}, {confusionKeyColumn}
                FROM data_table_column_keys
                WHERE data_table_id = $id AND column_name = $column
                ORDER BY row_number;
                """;
            command.Parameters.AddWithValue("$id",
                rule.DataTableId);
            command.Parameters.AddWithValue("$column", rule.FindColumn);
            using var reader = command.ExecuteReader();
            while (reader.Read()) targetKeys.Add((
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }
        // Every row is loaded, keyed by row number, keeping only the return cells, so memory grows
        // with row count times the number of returns.
        var rows = new Dictionary<int, IReadOnlyList<string?>>();
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = """
                SELECT row_number, values_json FROM data_table_rows WHERE data_table_id = $id;
                """;
            command.Parameters.AddWithValue("$id",
                rule.DataTableId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var values = JsonSerializer.Deserialize<string[]>(
                    reader.GetString(1), _json) ?? [];
                rows[reader.GetInt32(0)] = Cells(values, ordinals);
            }
        }
        return new(targetKeys, rows, rule.Returns, snapshotValueKind);
    }
    /// <summary>
    /// Cells past the end of the row become null, where the index scan uses an empty string;
    /// ordinals [0, 5] on a three-cell row give [row[0], null].
    /// </summary>
    static IReadOnlyList<string?> Cells(string[] row, IReadOnlyList<int> ordinals)
    {
        var cells = new string?[ordinals.Count];
        for (var i = 0; i < ordinals.Count; i++) cells[i] = ordinals[i] < row.Length ? row[ordinals[i]] : null;
        return cells;
    }

    // The header and value pairs whose predictions a person verified often enough that the
    // error bound of the mismatches stays within the floor.
    HashSet<(string Header, string Value)> ReadEarnedFills(
        string jobId, SqliteTransaction? transaction = null)
    {
        // With a transaction the query runs on its connection, so it sees that transaction's
        // uncommitted observations.
        var connection = transaction?.Connection ?? _connection;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Headers and predictions are upper-cased and trimmed before grouping, so the returned
        // pairs are in that form. Only verified observations with a non-blank prediction that
        // satisfy PersonAnsweredField for alias o are counted. The third column counts mismatches
        // and the fourth counts all observations.
        command.CommandText = $"""
            SELECT UPPER(TRIM(o.field_name)), UPPER(TRIM(o.predicted_value)),
                SUM(CASE WHEN UPPER(TRIM(o.predicted_value)) = UPPER(TRIM(o.verified_value)) THEN 0 ELSE 1 END), COUNT(*)
            FROM field_value_observations o
            WHERE o.job_id = $jobId AND o.verified_value IS NOT NULL AND TRIM(COALESCE(o.predicted_value, '')) <> ''
              AND {PersonAnsweredField("o", "$jobId")}
            GROUP BY 1, 2;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        var fills = new HashSet<(string Header, string Value)>();
        // A pair is kept when ErrorBound(mismatches, total) is at most 0.1; a pair seen 40 times
        // with 2 mismatches is kept only if ErrorBound(2, 40) is no more than 0.1.
        while (reader.Read())
            if (RuleSearch.ErrorBound((int)reader.GetInt64(2),
                (int)reader.GetInt64(3)) <= 0.1)
                fills.Add((reader.GetString(0), reader.GetString(1)));
        return fills;
    }
}
