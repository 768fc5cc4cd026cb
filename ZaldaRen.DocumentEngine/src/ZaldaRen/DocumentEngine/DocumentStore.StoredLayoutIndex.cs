/*
 * Stores a job's learned layout index in SQLite, either as one JSON document in layout_index_cache
 * or in a compact form: a header JSON there plus per-layout rows written by WriteLayoutRows.
 * PrepareStoredLayoutIndex validates a snapshot and, when its shape allows, splits it into
 * serialized layout rows, each with a SHA-256 digest built by the length-prefixed Hash helpers;
 * otherwise only the JSON form is used. The writers each run in the caller's transaction and bump
 * the cache row's publication_revision. rows_revision stays equal to it only while the compact
 * rows match the latest commit, which LayoutRowsAreCurrent checks. GridBytes and GridOf convert
 * ink grids to and from little-endian bytes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>The marks each layout's members carried at commit time. New rows keep them in the row's
    /// own JSON; existing caches still read the former index entry.</summary>
    private static Dictionary<string, List<List<string>>> MarksOfLayouts(
        RawStoredLayoutIndex raw, IReadOnlyCollection<string> layoutIds)
    {
        // Ordinal keys compare layout ids byte for byte, matching the other id sets in this file.
        var result = new Dictionary<string, List<List<string>>>(StringComparer.Ordinal);
        // A null raw index means nothing is cached, so the caller gets an empty map rather than
        // null.
        if (raw is null)
            return result;
        // Row-based caches hold each member's marks as separate JSON strings keyed by layout id;
        // when present this path returns, and layoutIds does not filter it.
        if (raw.Rows is { MarksJson: { } storedMarks })
        {
            try
            {
                // A member string that deserializes to null throws, so one null entry is treated
                // like malformed JSON.
                foreach ((string layoutId, List<string> members) in storedMarks)
                    result[layoutId] = members
                        .Select(json => JsonSerializer.Deserialize<List<string>>(json)
                            ?? throw new JsonException("a member's marks are null")).ToList();
            }
            catch (Exception error) when (error is JsonException or InvalidOperationException
                or ArgumentException)
            {
                // Partial results are discarded, so callers see marks either for every stored
                // layout or for none.
                result.Clear();
                // Exchange returns the previous flag value, so only the first failure in the
                // process is logged and later ones stay silent.
                if (Interlocked.Exchange(ref _storedMarksUnreadLogged, 1) == 0)
                    EngineLog.Write($"The stored member marks of a learned layout could not " +
                        $"be read, so the status summary shows layouts without their shared marks; " +
                        $"logged once per run: {EngineLogTerm.Kind(error)}.");
            }
            return result;
        }
        // Older caches keep everything in the snapshot JSON, so a full parse is needed to reach
        // the marks.
        LayoutIndexSnapshot? snapshot = raw.Parse(LayoutIndexParts.Full).Snapshot;
        if (snapshot is null)
            return result;
        // Only requested ids are copied; the set makes each lookup constant time.
        var wanted = layoutIds.ToHashSet(StringComparer.Ordinal);
        foreach (LayoutSnapshotEntry layout in snapshot.Layouts)
            if (wanted.Contains(layout.Id))
                result.TryAdd(layout.Id, layout.Marks);
        return result;
    }

    /// <summary>Names one committed incremental cache generation without reading its payload.</summary>
    internal static string? ReadLayoutIndexFingerprint(SqliteConnection connection,
        SqliteTransaction transaction, string jobId)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires the pending transaction on the command, and the read then
        // sees that transaction's own uncommitted writes.
        command.Transaction = transaction;
        // Every writer here increments publication_revision, so this triple changes with each
        // commit; a row at revision 12 yields "12|" followed by its built_at text and key.
        command.CommandText = """
            SELECT publication_revision, built_at, confirmations_key FROM layout_index_cache WHERE job_id=$job;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using SqliteDataReader reader = command.ExecuteReader();
        // A missing cache row yields the literal "none", which a stored row cannot produce because
        // the joined form always has two '|' separators.
        return reader.Read()
            ? string.Join('|',
                reader.GetInt64(0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                reader.GetString(1), reader.GetString(2))
            : "none";
    }

    /// <summary>
    /// Rows is null when the snapshot fails validation, and the writers then fall back to the
    /// single-JSON form.
    /// </summary>
    internal static PreparedLayoutIndex PrepareStoredLayoutIndex(LayoutIndexSnapshot snapshot) =>
        new(snapshot, TryPrepareLayoutRows(snapshot));

    private static PreparedLayoutRows? TryPrepareLayoutRows(LayoutIndexSnapshot snapshot)
    {
        // A missing top-level collection rules out the compact form; returning null instead of
        // throwing lets the JSON form carry the snapshot.
        if (snapshot.Layouts is null || snapshot.Ink is null)
            return null;
        var layoutIds = new HashSet<string>(StringComparer.Ordinal);
        // Rejects null entries, null ids, null marks, null member lists and duplicate ids, since
        // each row is keyed by its layout id.
        foreach (LayoutSnapshotEntry layout in snapshot.Layouts)
            if (layout?.Id is null || layout.Marks is null || layout.Marks.Any(members => members is null)
                || !layoutIds.Add(layout.Id))
                return null;

        var inkByLayout = new Dictionary<string, int>(StringComparer.Ordinal);
        // Every ink key must name a known layout and hold only non-null grids.
        foreach ((string layoutId, List<float[]>? grids) in snapshot.Ink)
        {
            if (layoutId is null || !layoutIds.Contains(layoutId) || grids is null
                || grids.Any(grid => grid is null))
                return null;
            // The ordinal is the key's position in the dictionary's enumeration, so the third key
            // enumerated gets 2; ink order is recorded apart from layout order.
            inkByLayout[layoutId] = inkByLayout.Count;
        }

        // The header is the snapshot with both bulky collections emptied, because layouts and ink
        // go into rows.
        string headerJson = JsonSerializer.Serialize(
            snapshot with
            {
                Layouts = [],
                Ink = new Dictionary<string, List<float[]>>()
            });
        // Sums header length, each layout's JSON and mark JSON lengths, and grid float counts; a
        // header of 200 chars plus one layout of 50, marks of 10 and 12, and a 64-float grid gives
        // 336.
        long validationWork = headerJson.Length;
        var layoutRows = new List<PreparedLayoutRow>(snapshot.Layouts.Count);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (int layoutOrdinal = 0; layoutOrdinal < snapshot.Layouts.Count; layoutOrdinal++)
        {
            LayoutSnapshotEntry layout = snapshot.Layouts[layoutOrdinal];
            // Marks are stored per member, so the layout JSON is written without them.
            string layoutJson = JsonSerializer.Serialize(layout with { Marks = [] });
            string[] markJson = new string[layout.Marks!.Count];
            for (int mark = 0; mark < markJson.Length; mark++)
                markJson[mark] = JsonSerializer.Serialize(layout.Marks[mark]);
            // A layout with no ink entry gets a null ordinal and null grids, not an empty list.
            int? orderedInk = inkByLayout.TryGetValue(layout.Id!, out int ordinal)
                ? ordinal : null;
            List<float[]>? grids = orderedInk is null ? null : snapshot.Ink![layout.Id!];

            // Digest order is layout JSON, mark count, each mark, grid count, then each grid's
            // length and floats. The counts and prefixes keep boundaries distinct, so marks
            // "ab","c" hash differently from "a","bc".
            HashText(hash, layoutJson);
            HashInt(hash, markJson.Length);
            foreach (string json in markJson)
                HashText(hash, json);
            // -1 marks a layout with no ink entry, distinguishing it from an entry with zero
            // grids.
            HashInt(hash, grids?.Count ?? -1);
            if (grids is not null)
                foreach (float[] grid in grids)
                {
                    HashInt(hash, grid.Length);
                    HashGrid(hash, grid);
                }
            validationWork += layoutJson.Length + markJson.Sum(json => (long)json.Length)
                + (grids?.Sum(grid => (long)grid.Length) ?? 0);
            layoutRows.Add(new PreparedLayoutRow(
                layout.Id!, layoutOrdinal, orderedInk, layoutJson,
                Convert.ToHexString(hash.GetHashAndReset()), markJson, grids));
        }
        return new PreparedLayoutRows(headerJson, layoutRows, validationWork);
    }

    private static void HashInt(IncrementalHash hash, int value)
    {
        // stackalloc avoids a heap allocation for each integer hashed.
        Span<byte> bytes = stackalloc byte[sizeof(int)];
        // A fixed little-endian order makes digests match on hosts of either byte order.
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        hash.AppendData(bytes);
    }

    private static void HashText(IncrementalHash hash, string text)
    {
        // The prefix counts UTF-8 bytes, not chars, so "é" contributes a length of 2.
        int byteCount = Encoding.UTF8.GetByteCount(text);
        HashInt(hash, byteCount);
        // Rented arrays may be longer than requested, so only the first byteCount bytes are hashed
        // below.
        byte[] encoded = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            Encoding.UTF8.GetBytes(text, 0, text.Length, encoded, 0);
            hash.AppendData(encoded, 0, byteCount);
        }
        finally
        {
            // Returned in finally, so the pooled buffer goes back even if encoding or hashing
            // throws.
            ArrayPool<byte>.Shared.Return(encoded);
        }
    }

    private static void HashGrid(IncrementalHash hash, float[] grid)
    {
        // On little-endian hosts the float memory is already in the canonical byte order and is
        // hashed in place without a copy.
        if (BitConverter.IsLittleEndian)
        {
            hash.AppendData(MemoryMarshal.AsBytes(grid.AsSpan()));
            return;
        }
        // Big-endian hosts go through GridBytes, so their digest equals a little-endian host's.
        hash.AppendData(GridBytes(grid));
    }

    /// <summary>One grid's floats in little-endian byte order: a bulk copy when the host is
    /// little-endian, a value-by-value write otherwise.</summary>
    private static byte[] GridBytes(float[] grid)
    {
        // Four bytes per float: a 3-float grid takes 12 bytes.
        var bytes = new byte[4 * grid.Length];
        if (BitConverter.IsLittleEndian)
            Buffer.BlockCopy(grid, 0, bytes, 0, bytes.Length);
        else
            for (var value = 0; value < grid.Length; value++)
                BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(4 * value), grid[value]);
        return bytes;
    }

    /// <summary>Reverses <see cref="GridBytes"/> exactly: the same bulk path when the host is
    /// little-endian, the shifting path otherwise, and an error when the length is not a whole number of
    /// floats.</summary>
    private static float[] GridOf(byte[] bytes)
    {
        // 12 bytes give 3 floats, while 10 bytes throw instead of silently dropping 2 trailing
        // bytes.
        if (bytes.Length % 4 != 0)
            throw new InvalidOperationException("An ink grid is not a whole number of floats.");
        var grid = new float[bytes.Length / 4];
        if (BitConverter.IsLittleEndian)
            Buffer.BlockCopy(bytes, 0, grid, 0, bytes.Length);
        else
            for (var value = 0; value < grid.Length; value++)
                grid[value] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(4 * value));
        return grid;
    }

    /// <summary>True only when the latest committed revision already uses the compact row representation.</summary>
    private static bool LayoutRowsAreCurrent(SqliteTransaction transaction, string jobId)
    {
        using SqliteCommand command = transaction.Connection.CreateCommand();
        command.Transaction = transaction;
        // Yields 1 only when rows_revision is set and equals publication_revision; a NULL
        // rows_revision yields 0.
        command.CommandText = """
            SELECT rows_revision IS NOT NULL AND rows_revision = publication_revision FROM layout_index_cache WHERE job_id=$job;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        // With no cache row, ExecuteScalar returns null, so a missing job reports false; SQLite
        // integers arrive as long.
        return command.ExecuteScalar() is long committed && committed == 1L;
    }

    internal static void WriteStoredLayoutIndex(SqliteTransaction transaction, string jobId,
        string confirmationsKey, int documentCount, PreparedLayoutIndex index, LayoutCacheStamp stamp)
    {
        // The current flag tells WriteLayoutRows whether the existing rows match the latest
        // commit.
        if (index.Rows is { } rows)
            WriteLayoutRows(transaction, jobId, rows, LayoutRowsAreCurrent(transaction, jobId));
        else
            // This exceptional shape cannot establish that an older relation generation is superseded.
            DeleteLayoutRows(transaction, jobId);
        using SqliteCommand command = transaction.Connection.CreateCommand();
        command.Transaction = transaction;
        // A new row starts at revision 1, with rows_revision 1 only when rows were written. On
        // conflict, layout_index_cache.publication_revision is the old value, so revision 4
        // becomes 5 and rows_revision becomes 5 with rows or NULL without them, keeping the two
        // equal exactly when rows were written.
        command.CommandText = """
            INSERT INTO layout_index_cache (
                job_id, confirmations_key, document_count, built_at, index_json,
                mode, base_key, full_built_at, algorithm, confirmed_json, deferred_json,
                membership_mark, full_confirmed_count, publication_revision, rows_revision)
            VALUES ($jobId, $key, $count, $at, $json,
                $mode, $baseKey, $fullAt, $algorithm, $confirmed, $deferred,
                $membership, $fullConfirmed, 1, CASE WHEN $rows THEN 1 END)
            ON CONFLICT(job_id) DO UPDATE SET
                confirmations_key = excluded.confirmations_key,
                document_count = excluded.document_count,
                built_at = excluded.built_at,
                index_json = excluded.index_json,
                mode = excluded.mode,
                base_key = excluded.base_key,
                full_built_at = excluded.full_built_at,
                algorithm = excluded.algorithm,
                confirmed_json = excluded.confirmed_json,
                deferred_json = excluded.deferred_json,
                membership_mark = excluded.membership_mark,
                full_confirmed_count = excluded.full_confirmed_count,
                publication_revision = layout_index_cache.publication_revision + 1,
                rows_revision = CASE WHEN $rows THEN layout_index_cache.publication_revision + 1 END;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$key", confirmationsKey);
        command.Parameters.AddWithValue("$count", documentCount);
        // The round-trip "O" format of the UTC time gives ISO 8601 text; it also feeds the
        // fingerprint.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        // With rows, the column holds only the header; without them, it holds the full snapshot
        // JSON.
        command.Parameters.AddWithValue("$json", index.Rows?.HeaderJson ?? index.Json);
        // SQLite has no boolean type, so 0 or 1 drives the CASE expressions.
        command.Parameters.AddWithValue("$rows", index.Rows is null ? 0 : 1);
        command.Parameters.AddWithValue("$mode", stamp.Mode);
        command.Parameters.AddWithValue("$baseKey", stamp.BaseKey);
        command.Parameters.AddWithValue("$fullAt", stamp.FullBuiltAt);
        command.Parameters.AddWithValue("$algorithm", LayoutAlgorithmVersion);
        command.Parameters.AddWithValue("$confirmed", stamp.ConfirmedJson);
        command.Parameters.AddWithValue("$deferred", stamp.DeferredJson);
        command.Parameters.AddWithValue("$membership", stamp.MembershipMark);
        command.Parameters.AddWithValue("$fullConfirmed", stamp.FullConfirmedCount);
        command.ExecuteNonQuery();
    }

    /// <summary>Replaces a committed generation in place and clears cohort stamps it may have invalidated.</summary>
    internal static void ReplaceStoredLayoutIndexContent(SqliteTransaction transaction,
        string jobId, LayoutIndexSnapshot snapshot)
    {
        // Only a compact cache is prepared again; a JSON-only cache stays JSON-only.
        bool compact = LayoutRowsAreCurrent(transaction, jobId);
        PreparedLayoutIndex? prepared = compact ? PrepareStoredLayoutIndex(snapshot) : null;
        bool preparedCompact = prepared?.Rows is not null;
        // If a compact cache's new snapshot cannot be prepared, its old rows are deleted so they
        // do not outlive the content they described.
        if (preparedCompact)
            WriteLayoutRows(transaction, jobId, prepared!.Rows!, current: false);
        else if (compact)
            DeleteLayoutRows(transaction, jobId);
        using SqliteCommand command = transaction.Connection.CreateCommand();
        // In a SQLite UPDATE every right-hand side reads the old values, so rows_revision gets the
        // same new number: 7/7 with rows becomes 8/8, 7/5 stays behind as 8/5, and a failed
        // compact preparation turns 7/7 into 8/7, which LayoutRowsAreCurrent then reports as not
        // current. Setting confirmations_key to '' drops the key recorded for the replaced
        // content.
        command.Transaction = transaction;
        // Fresh preparation advances the revision even when the row representation remains unchanged.
        command.CommandText = """
            UPDATE layout_index_cache SET
                index_json=$json,
                confirmations_key='',
                publication_revision=publication_revision+1,
                rows_revision=CASE WHEN $rows THEN publication_revision+1 ELSE rows_revision END
            WHERE job_id=$job;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        // The fallback order is the header from fresh rows, then the prepared full JSON, then
        // direct serialization when nothing was prepared because the cache was not compact.
        command.Parameters.AddWithValue("$json", preparedCompact
            ? prepared!.Rows!.HeaderJson
            : prepared?.Json ?? JsonSerializer.Serialize(snapshot));
        command.Parameters.AddWithValue("$rows", preparedCompact ? 1 : 0);
        command.ExecuteNonQuery();
    }

    /// <summary>Records that an earlier committed generation remains prepared after added documents were
    /// proven not to change its ordered layouts.</summary>
    private static void StampStoredLayoutIndex(SqliteTransaction transaction, string jobId,
        string confirmationsKey, int documentCount, string confirmedJson, string deferredJson)
    {
        using SqliteCommand command = transaction.Connection.CreateCommand();
        command.Transaction = transaction;
        // index_json and the layout rows stay untouched. rows_revision follows only when it was
        // current, so 3/3 becomes 4/4 but 3/2 becomes 4/2, and a stamp never makes stale rows look
        // current.
        command.CommandText = """
            UPDATE layout_index_cache SET
                confirmations_key = $key,
                document_count = $count,
                built_at = $at,
                mode = 'incremental',
                confirmed_json = $confirmed,
                deferred_json = $deferred,
                publication_revision = publication_revision + 1,
                rows_revision = CASE WHEN rows_revision IS NOT NULL AND rows_revision = publication_revision
                    THEN publication_revision + 1 ELSE rows_revision END
            WHERE job_id = $jobId;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$key", confirmationsKey);
        command.Parameters.AddWithValue("$count", documentCount);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$confirmed", confirmedJson);
        command.Parameters.AddWithValue("$deferred", deferredJson);
        command.ExecuteNonQuery();
    }

    private static void DeleteLayoutRows(SqliteTransaction transaction, string jobId)
    {
        // All three row tables are cleared for the job, so no layout, member or ink row remains
        // from the superseded content.
        foreach (string table in new[] { "layout_index_layouts", "layout_index_members", "layout_index_ink" })
        {
            using SqliteCommand command = transaction.Connection.CreateCommand();
            command.Transaction = transaction;
            // Table names cannot be bound as parameters, so they are interpolated from the fixed
            // array while the job id stays a parameter.
            command.CommandText = $"DELETE FROM {table} WHERE job_id=$job;";
            command.Parameters.AddWithValue("$job", jobId);
            command.ExecuteNonQuery();
        }
    }
}
