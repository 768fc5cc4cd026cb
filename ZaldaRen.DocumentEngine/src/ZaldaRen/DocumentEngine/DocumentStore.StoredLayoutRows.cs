/*
 * Keeps a job's layout index in SQLite tables, reads it back, caches page ink grids, and gathers
 * confirmed first pages for learning. WriteLayoutRows compares prepared layouts with the stored
 * rows inside the caller's transaction: it deletes dropped layouts, inserts new ones, rewrites
 * changed ones slot by slot, and re-numbers moved ones. ParseStoredLayoutIndex and
 * ParseStoredLayoutRows rebuild a snapshot either from one JSON blob or from a header plus rows.
 * Both pass through NormalizeLayoutSnapshot, and both reduce to ListOf unless the full index is
 * asked for. Unreadable data reads as null and is logged once per run. The ink writers upsert into
 * page_ink_cache, and the two Unlocked readers query _readConnection in chunks, under EnterRead
 * only while a query runs.
 */
using System.Collections;
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// With current false, all of the job's layout rows are deleted first and stored stays empty,
    /// so every layout below takes the insert path. With current true, the stored rows are loaded
    /// and diffed by layout id. Every command is bound to the given transaction, so a failure
    /// partway leaves the rollback to the caller.
    /// </summary>
    private static void WriteLayoutRows(SqliteTransaction transaction, string jobId, PreparedLayoutRows rows, bool current)
    {
        // Binds the three columns shared by insertRow, updateRow and updateOrdinal; a null
        // InkOrdinal is written as SQL NULL.
        static void Place(SqliteCommand command, PreparedLayoutRow row)
        {
            ((SqliteParameter)command.Parameters["$layout"]).Value = row.Id;
            ((SqliteParameter)command.Parameters["$ordinal"]).Value = row.Ordinal;
            ((SqliteParameter)command.Parameters["$ink"]).Value = (object?)row.InkOrdinal ?? DBNull.Value;
        }
        var connection = transaction.Connection!;
        // A surviving row's lines move only on a content change, which the
        // hash catches; its ordinal moves when rows before it come or go.
        var stored = new Dictionary<string, (int Ordinal, int? InkOrdinal, string Hash)>(StringComparer.Ordinal);
        if (current)
        {
            using var replay = connection.CreateCommand();
            replay.Transaction = transaction;
            replay.CommandText = "SELECT layout_id, ordinal, ink_ordinal, content_hash FROM layout_index_layouts WHERE job_id=$job;";
            replay.Parameters.AddWithValue("$job", jobId);
            using var reader = replay.ExecuteReader();
            while (reader.Read())
                stored[reader.GetString(0)] = (reader.GetInt32(1), reader.IsDBNull(2) ? null : reader.GetInt32(2), reader.GetString(3));
        }
        else DeleteLayoutRows(transaction, jobId);
        // Each statement is built once and reused for every layout; only parameter values change
        // between executions.
        using var insertRow = Statement(connection, transaction, "INSERT INTO layout_index_layouts(job_id, layout_id, ordinal, ink_ordinal, entry_json, content_hash) VALUES($job, $layout, $ordinal, $ink, $entry, $hash);");
        using var updateRow = Statement(connection, transaction, "UPDATE layout_index_layouts SET ordinal=$ordinal, ink_ordinal=$ink, entry_json=$entry, content_hash=$hash WHERE job_id=$job AND layout_id=$layout;");
        using var updateOrdinal = Statement(connection, transaction, "UPDATE layout_index_layouts SET ordinal=$ordinal, ink_ordinal=$ink WHERE job_id=$job AND layout_id=$layout;");
        using var insertMarks = Statement(connection, transaction, "INSERT INTO layout_index_members(job_id, layout_id, slot, marks_json) VALUES($job, $layout, $slot, $marks);");
        using var insertGrid = Statement(connection, transaction, "INSERT INTO layout_index_ink(job_id, layout_id, position, grid) VALUES($job, $layout, $position, $grid);");
        using var deleteMark = Statement(connection, transaction, "DELETE FROM layout_index_members WHERE job_id=$job AND layout_id=$layout;");
        using var deleteGrid = Statement(connection, transaction, "DELETE FROM layout_index_ink WHERE job_id=$job AND layout_id=$layout;");
        using var deleteRow = Statement(connection, transaction, "DELETE FROM layout_index_layouts WHERE job_id=$job AND layout_id=$layout;");
        using var markRows = Statement(connection, transaction, "SELECT slot, marks_json FROM layout_index_members WHERE job_id=$job AND layout_id=$layout;");
        using var gridRows = Statement(connection, transaction, "SELECT position, grid FROM layout_index_ink WHERE job_id=$job AND layout_id=$layout;");
        using var updateMark = Statement(connection, transaction, "UPDATE layout_index_members SET marks_json=$marks WHERE job_id=$job AND layout_id=$layout AND slot=$slot;");
        using var updateGrid = Statement(connection, transaction, "UPDATE layout_index_ink SET grid=$grid WHERE job_id=$job AND layout_id=$layout AND position=$position;");
        using var trimMarks = Statement(connection, transaction, "DELETE FROM layout_index_members WHERE job_id=$job AND layout_id=$layout AND slot>=$from;");
        using var trimGrids = Statement(connection, transaction, "DELETE FROM layout_index_ink WHERE job_id=$job AND layout_id=$layout AND position>=$from;");
        var commands = new[] { insertRow, updateRow, updateOrdinal, insertMarks, insertGrid, deleteMark, deleteGrid, deleteRow, markRows, gridRows, updateMark, updateGrid, trimMarks, trimGrids };
        // Every statement's text filters or writes by $job, so Statement declared it on each, and
        // it is bound once here for the whole call.
        foreach (var command in commands) ((SqliteParameter)command.Parameters["$job"]).Value = jobId;
        var kept = new HashSet<string>(rows.Layouts.Select(row => row.Id), StringComparer.Ordinal);
        // Stored layouts missing from the new set are removed together with their marks and grids,
        // children first, then the layout row.
        foreach (var id in stored.Keys.Where(id => !kept.Contains(id)))
        {
            foreach (var command in new[] { deleteMark, deleteGrid, deleteRow })
            {
                ((SqliteParameter)command.Parameters["$layout"]).Value = id;
                command.ExecuteNonQuery();
            }
        }
        var written = 0;
        foreach (var layout in rows.Layouts)
        {
            // A null Grids list counts as empty, so for a changed layout trimGrids below removes
            // every stored grid.
            var grids = layout.Grids ?? new List<float[]>();
            // The bit arrays are sized to the new lengths. A keep bit means the slot is already
            // stored; a replace bit means it is stored with different content. For a new layout
            // every bit stays false.
            var keepMark = new BitArray(layout.MarksJson.Length);
            var replaceMark = new BitArray(layout.MarksJson.Length);
            var keepGrid = new BitArray(grids.Count);
            var replaceGrid = new BitArray(grids.Count);
            // There are four cases. An unknown id is inserted. A differing hash reloads the
            // children and rewrites the row. The same hash with different ordinals only rewrites
            // the ordinals. Anything else is skipped.
            if (!stored.TryGetValue(layout.Id, out var prior))
            {
                Place(insertRow, layout);
                ((SqliteParameter)insertRow.Parameters["$entry"]).Value = layout.EntryJson;
                ((SqliteParameter)insertRow.Parameters["$hash"]).Value = layout.Hash;
                insertRow.ExecuteNonQuery();
            }
            else if (!string.Equals(prior.Hash, layout.Hash, StringComparison.Ordinal))
            {
                ((SqliteParameter)markRows.Parameters["$layout"]).Value = layout.Id;
                using (var reader = markRows.ExecuteReader())
                    while (reader.Read())
                    {
                        var position = reader.GetInt32(0);
                        // Stored slots outside the new range are left unflagged. For example, with
                        // stored slots 0 to 4 and three new marks, slots 3 and 4 are not marked
                        // here and are removed later by the slot>=3 trim.
                        if (position >= 0 && position < keepMark.Length)
                        {
                            keepMark[position] = true;
                            replaceMark[position] = !string.Equals(reader.GetString(1), layout.MarksJson[position], StringComparison.Ordinal);
                        }
                    }
                ((SqliteParameter)gridRows.Parameters["$layout"]).Value = layout.Id;
                using (var reader = gridRows.ExecuteReader())
                    while (reader.Read())
                    {
                        var position = reader.GetInt32(0);
                        if (position >= 0 && position < keepGrid.Length)
                        {
                            keepGrid[position] = true;
                            // The stored blob is compared byte for byte with GridBytes of the new
                            // grid; GridBytes runs again if the grid has to be written.
                            replaceGrid[position] = !((byte[])reader.GetValue(1)).AsSpan().SequenceEqual(GridBytes(grids[position]));
                        }
                    }
                Place(updateRow, layout);
                ((SqliteParameter)updateRow.Parameters["$entry"]).Value = layout.EntryJson;
                ((SqliteParameter)updateRow.Parameters["$hash"]).Value = layout.Hash;
                updateRow.ExecuteNonQuery();
            }
            else if (prior.Ordinal != layout.Ordinal || prior.InkOrdinal != layout.InkOrdinal)
            {
                // An identical layout that moved keeps its stored marks and
                // grids; only its ordinals are rewritten.
                Place(updateOrdinal, layout);
                updateOrdinal.ExecuteNonQuery();
                // Skips the child rewrite and the test hook, so written counts only layouts that
                // were inserted or had their content rewritten.
                continue;
            }
            else continue;
            // $layout is rebound on the six child statements for the current layout before any of
            // them runs.
            foreach (var command in new[] { insertMarks, updateMark, trimMarks, insertGrid, updateGrid, trimGrids })
                ((SqliteParameter)command.Parameters["$layout"]).Value = layout.Id;
            for (var position = 0; position < layout.MarksJson.Length; position++)
            {
                // A slot that is not stored is inserted, one stored with different JSON is
                // updated, and one stored unchanged is skipped.
                var command = !keepMark[position] ? insertMarks : replaceMark[position] ? updateMark : null;
                if (command is null) continue;
                ((SqliteParameter)command.Parameters["$slot"]).Value = position;
                ((SqliteParameter)command.Parameters["$marks"]).Value = layout.MarksJson[position];
                command.ExecuteNonQuery();
            }
            ((SqliteParameter)trimMarks.Parameters["$from"]).Value = layout.MarksJson.Length;
            // Removes stored slots at or past the new mark count; for a new layout nothing
            // matches.
            trimMarks.ExecuteNonQuery();
            for (var position = 0; position < grids.Count; position++)
            {
                var command = !keepGrid[position] ? insertGrid : replaceGrid[position] ? updateGrid : null;
                if (command is null) continue;
                ((SqliteParameter)command.Parameters["$position"]).Value = position;
                ((SqliteParameter)command.Parameters["$grid"]).Value = GridBytes(grids[position]);
                command.ExecuteNonQuery();
            }
            ((SqliteParameter)trimGrids.Parameters["$from"]).Value = grids.Count;
            trimGrids.ExecuteNonQuery();
            // The hook receives the running count of content writes, starting at 1.
            AfterLayoutRowsWrittenForTests?.Invoke(++written);
        }
    }

    /// <summary>
    /// Builds a command on the transaction and declares each distinct $name in the SQL once. The
    /// five listed names are typed as integer, $grid as blob, and the rest as text; values are set
    /// later by the caller. The pattern matches only lowercase letters after the dollar sign.
    /// </summary>
    private static SqliteCommand Statement(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var name in Regex.Matches(sql, @"\$[a-z]+").Select(match => match.Value).Distinct())
            command.Parameters.Add(name, name is "$ordinal" or "$ink" or "$slot" or "$position" or "$from" ? SqliteType.Integer : name is "$grid" ? SqliteType.Blob : SqliteType.Text);
        return command;
    }

    /// <summary>
    /// Deserializes a snapshot stored as one JSON document. It returns null for unreadable JSON or
    /// an empty layout list, and strips the snapshot to its list form for any parts other than
    /// Full.
    /// </summary>
    private static LayoutIndexSnapshot? ParseStoredLayoutIndex(string indexJson, LayoutIndexParts parts)
    {
        LayoutIndexSnapshot? snapshot;
        try { snapshot = NormalizeLayoutSnapshot(JsonSerializer.Deserialize<LayoutIndexSnapshot>(indexJson)); }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException)
        {
            LogUnreadableIndex(exception);
            return null;
        }
        return snapshot is null || parts == LayoutIndexParts.Full ? snapshot : ListOf(snapshot);
    }

    /// <summary>
    /// For Full the header is itself a full snapshot. Otherwise it is read as a LayoutListHeader,
    /// and only Tuning and PrintedTitles are carried into an otherwise empty snapshot. The
    /// per-layout entries are then filled in from rows.
    /// </summary>
    private static LayoutIndexSnapshot? ParseStoredLayoutRows(string headerJson, RawLayoutRows rows, LayoutIndexParts parts)
    {
        try
        {
            var full = parts == LayoutIndexParts.Full;
            var header = full
                ? JsonSerializer.Deserialize<LayoutIndexSnapshot>(headerJson)
                : JsonSerializer.Deserialize<LayoutListHeader>(headerJson) is { } listHeader
                    ? new LayoutIndexSnapshot(new List<LayoutSnapshotEntry>(), new Dictionary<string, List<float[]>>(),
                        null, null, 0, 0, listHeader.Tuning, null, listHeader.PrintedTitles)
                    : null;
            if (header is null) return null;
            var layouts = new List<LayoutSnapshotEntry>(rows.Layouts.Count);
            foreach (var row in rows.Layouts)
            {
                var entry = JsonSerializer.Deserialize<LayoutSnapshotEntry>(row.Entry);
                // A single entry that deserializes to null makes the whole index read as null
                // rather than partial.
                if (entry is null) return null;
                if (full && rows.MarksJson.TryGetValue(row.Id, out var marks))
                    entry = entry with { Marks = marks.Select(mark => JsonSerializer.Deserialize<List<string>>(mark) ?? new List<string>()).ToList() };
                layouts.Add(entry);
            }
            var ink = new Dictionary<string, List<float[]>>();
            if (full)
                foreach (var row in rows.Layouts.Where(row => row.InkOrdinal is not null).OrderBy(row => row.InkOrdinal))
                    ink[row.Id] = rows.Ink.TryGetValue(row.Id, out var grids) ? grids.Select(GridOf).ToList() : new();
            var snapshot = NormalizeLayoutSnapshot(header with { Layouts = layouts, Ink = ink });
            return snapshot is null || full ? snapshot : ListOf(snapshot);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException)
        {
            LogUnreadableIndex(exception);
            return null;
        }
    }

    private static void LogUnreadableIndex(Exception exception)
    {
        // _unreadableIndexLogged is shared by the whole process, and Interlocked.Exchange lets
        // only the first caller to swap it from 0 to 1 write the log line, even under concurrent
        // reads.
        if (Interlocked.Exchange(ref _unreadableIndexLogged, 1) == 0)
            EngineLog.Write($"A stored layout index could not be read, so it reads as none and the next publish rebuilds it; logged once per run: {EngineLogTerm.Kind(exception)}.");
    }

    /// <summary>
    /// An index with no layouts reads the same as no index, so null is returned. A missing Ink map
    /// is replaced by an empty one so that readers need no null check.
    /// </summary>
    internal static LayoutIndexSnapshot? NormalizeLayoutSnapshot(LayoutIndexSnapshot? snapshot)
    {
        var layouts = snapshot?.Layouts;
        if (layouts is null || layouts.Count == 0) return null;
        return snapshot!.Ink is null ? snapshot with { Ink = new Dictionary<string, List<float[]>>() } : snapshot;
    }

    /// <summary>
    /// Keeps the layouts and the remaining header fields, but clears every entry's marks, the ink
    /// map and both weight tables to give the list form.
    /// </summary>
    internal static LayoutIndexSnapshot ListOf(LayoutIndexSnapshot snapshot) =>
        snapshot with
        {
            Layouts = snapshot.Layouts.Select(entry => entry with { Marks = new List<List<string>>() }).ToList(),
            Ink = new Dictionary<string, List<float[]>>(),
            LinkWeights = null,
            TestWeights = null,
            UnknownLinkWeight = 0,
            UnknownTestWeight = 0,
        };

    private void PersistInkGrids(List<(string PreviewPath, double Skew, byte[] Grid)> pendingGrids)
    {
        // No transaction is opened when there is nothing to write.
        if (pendingGrids.Count == 0) return;
        using var transaction = _connection.BeginTransaction();
        PersistInkGrids(pendingGrids, transaction);
        transaction.Commit();
    }

    /// <summary>
    /// The upsert key includes columns and rows, which are always written as 0. So a second grid
    /// for the same preview path and skew overwrites the grid and timestamp instead of adding a
    /// row. updated_at is a round-trip ISO 8601 UTC string.
    /// </summary>
    private void PersistInkGrids(List<(string PreviewPath, double Skew, byte[] Grid)> pendingGrids, SqliteTransaction transaction)
    {
        foreach (var (previewPath, skew, grid) in pendingGrids)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO page_ink_cache (preview_path, skew, columns, rows, grid, updated_at)
                VALUES ($path, $skew, 0, 0, $grid, $at)
                ON CONFLICT(preview_path, skew, columns, rows) DO UPDATE SET grid = excluded.grid, updated_at = excluded.updated_at;
                """;
            command.Parameters.AddWithValue("$path", previewPath);
            command.Parameters.AddWithValue("$skew", skew);
            command.Parameters.AddWithValue("$grid", grid);
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns true when there is nothing to write, and false without writing when the job is
    /// missing or deleted; disposing the uncommitted transaction discards it. The job check and the
    /// writes share one non-deferred transaction.
    /// </summary>
    private bool PersistInkGridsForJob(string jobId, List<(string PreviewPath, double Skew, byte[] Grid)> pendingGrids)
    {
        if (pendingGrids.Count == 0) return true;
        using var transaction = _connection.BeginTransaction(deferred: false);
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId)) return false;
        PersistInkGrids(pendingGrids, transaction);
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Pages through the job's verified, typed documents in rowid order, 400 per query, using the
    /// last rowid seen as the cursor. Rows are kept only if their batch still belongs to the job,
    /// they pass TeachesType, and no retired document-type observation exists for them.
    /// Deserialization runs after the read lock is released, and documents without pages are
    /// skipped.
    /// </summary>
    private List<(string DocumentId, string TypeGuid, PageResult FirstPage, bool Verified)> ConfirmedFirstPagesUnlocked(string jobId)
    {
        var learned = LearnedTypeNamesOf(jobId, _readConnection, null, () => EnterRead());
        var taught = new List<(string, string, PageResult, bool)>();
        // Starting at -1 lets the first query include every automatically assigned rowid.
        var cursor = -1L;
        while (true)
        {
            var chunk = new List<(long Rowid, string Json)>();
            using (EnterRead())
            using (var command = _readConnection.CreateCommand())
            {
                command.CommandText =
                    """
                    SELECT d.rowid, d.document_json FROM batch_documents AS d
                    WHERE d.job_id = $jobId AND d.rowid > $after
                      AND d.batch_id IN (SELECT batch_id FROM batches WHERE job_id = $jobId)
                      AND d.document_type_verified = 1 AND d.document_type <> ''
                      AND %TEACHES%
                      AND NOT EXISTS (SELECT 1 FROM learning_retired_observations r
                          WHERE r.job_id=d.job_id AND r.document_id=d.document_id AND r.scope='document-type')
                    ORDER BY d.rowid LIMIT $chunk;
                    """.Replace("%TEACHES%", TeachesType("d", "$jobId"), StringComparison.Ordinal);
                command.Parameters.AddWithValue("$jobId", jobId);
                command.Parameters.AddWithValue("$after", cursor);
                command.Parameters.AddWithValue("$chunk", 400);
                using var reader = command.ExecuteReader();
                while (reader.Read()) chunk.Add((reader.GetInt64(0), reader.GetString(1)));
            }
            // The loop ends at the first empty chunk, which also covers a job with no matching
            // documents.
            if (chunk.Count == 0) return taught;
            cursor = chunk[^1].Rowid;
            foreach (var (_, json) in chunk)
            {
                var document = JsonSerializer.Deserialize<DocumentResult>(json, _json);
                if (document is null || document.Pages.Count == 0) continue;
                taught.Add((document.Id, learned.For(document.DocumentType ?? "", document.DocumentTypeId), document.Pages[0], document.DocumentTypeVerified));
            }
        }
    }

    /// <summary>
    /// Collects first pages for the members of the affected layouts that alreadyHeld lacks. It
    /// keeps only targets of line-items-verified events that pass TeachesEvent. A member listed
    /// under several layouts is looked up once.
    /// </summary>
    private List<(string DocumentId, PageResult FirstPage)> RowConfirmedPagesForUnlocked(
        string jobId, IReadOnlyList<LayoutSnapshotEntry> affected, Dictionary<string, PageResult> alreadyHeld)
    {
        var confirmed = new List<(string, PageResult)>();
        var outside = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in affected)
            foreach (var document in entry.Members)
                if (!alreadyHeld.ContainsKey(document)) outside.Add(document);
        if (outside.Count == 0) return confirmed;
        // The set is narrowed here to the candidates before any page body is read.
        var accepted = new List<string>();
        using (EnterRead())
        using (var command = _readConnection.CreateCommand())
        {
            command.CommandText = "SELECT DISTINCT target_id FROM learning_correction_events\n" +
                "WHERE job_id = $jobId AND kind = 'line-items-verified' AND " +
                TeachesEvent("learning_correction_events", "$jobId") + ";";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var target = reader.GetString(0);
                // Events are scanned once, and any target outside the member set is dropped.
                if (outside.Contains(target)) accepted.Add(target);
            }
        }
        if (accepted.Count == 0) return confirmed;
        // Ids are sent in groups of 200, each bound as its own $d parameter. Results arrive in
        // storage order, not in the order of accepted.
        for (var offset = 0; offset < accepted.Count; offset += 200)
        {
            var chunk = accepted.Skip(offset).Take(200).ToList();
            using (EnterRead())
            using (var command = _readConnection.CreateCommand())
            {
                command.CommandText = "SELECT document_json FROM batch_documents WHERE job_id = $jobId AND document_id IN (" +
                    string.Join(",", chunk.Select((_, index) => "$d" + index)) + ");";
                command.Parameters.AddWithValue("$jobId", jobId);
                for (var index = 0; index < chunk.Count; index++) command.Parameters.AddWithValue("$d" + index, chunk[index]);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json);
                    // An id with no stored row, or a document without pages, adds nothing, so the
                    // result can be shorter than accepted.
                    if (document is not null && document.Pages.Count > 0) confirmed.Add((document.Id, document.Pages[0]));
                }
            }
        }
        return confirmed;
    }
}
