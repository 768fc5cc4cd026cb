/*
 * Gathers the first page and type verdict of each stored document in a job from SQLite read
 * snapshots, and caches page ink grids. It also removes inherited layouts and reports how well the
 * installed layout index agrees with confirmed types. The piecewise reader runs in stages. It
 * lists row ids and a ledger cursor on one snapshot, fetches and parses the JSON 400 rows at a
 * time on fresh snapshots, then asks the ledger on a final snapshot which documents changed.
 * Changed rows are re-read there. Type names and the untaught-document set are read on that final
 * snapshot and turned into verdicts, with an optional SHA-256 key over the result.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // One snapshot connection carrying the job's first pages.
    internal List<(string DocumentId, string DocumentType, PageResult FirstPage, bool LabelVerified, string Source)> FirstPagesOnOneSnapshotForTests(
        string jobId,
        bool includeLegacyCandidates = false)
    {
        // Every read here shares one deferred transaction, so the row list, type names, untaught
        // set and JSON all come from the same committed state.
        using var reader = OpenReadSnapshotConnection("layout-corpus-whole");
        using var transaction = reader.BeginTransaction(deferred: true);
        // The untaught-type set and learned names are loaded once and reused for every row's
        // verdict below.
        var retiredTypes = ReadUntaughtTypeDocuments(jobId, transaction, reader);
        var typeNames = LearnedTypeNamesOf(jobId, reader, transaction);
        var documents = new List<(string DocumentId, string DocumentType, PageResult FirstPage, bool LabelVerified, string Source)>();
        // Rows were already filtered by json_valid in this same transaction, so the per-row CASE
        // check is skipped with validate: false.
        ReadStoredCorpusPages(
            reader,
            transaction,
            LayoutCorpusRows(reader, transaction, jobId, validOnly: true),
            validate: false,
            each: (_, page) =>
            {
                // A null page means the JSON had no pages, failed to parse, or the row vanished;
                // such documents are simply left out.
                if (page is not { } stored)
                {
                    return;
                }
                var typed = LayoutCorpusVerdict(
                    stored.DocumentId,
                    stored.StoredType,
                    stored.TypeId,
                    stored.StoredVerified,
                    typeNames,
                    retiredTypes);
                // A null verdict means the type could not be resolved; the document is dropped
                // rather than failing the whole list.
                if (typed is { } verdict)
                {
                    documents.Add((stored.DocumentId, verdict.DocumentType, stored.FirstPage, verdict.LabelVerified, stored.Source));
                }
            },
            keepPages: true);
        // Legacy pages are appended after the stored rows, so stored rows always come first in the
        // result.
        documents.AddRange(LegacyLayoutPages(
            reader,
            transaction,
            jobId,
            includeLegacyCandidates));
        return documents;
    }

    // Runs the thread's yield between corpus pieces, releasing the held build
    // gate for the duration when this thread has entered it.
    private static void YieldBetweenCorpusPieces()
    {
        // With no yield set on this thread, the call does nothing and the gate is left as it is.
        var yield = t_yieldBetweenPieces;
        if (yield is null)
        {
            return;
        }
        var gate = t_heldBuildGate;
        // When the gate is not held by this thread, the yield runs without touching the lock.
        if (gate is null || !Monitor.IsEntered(gate))
        {
            yield.Invoke();
            return;
        }
        // The gate is released so other work can take it during the yield. The finally re-enters
        // it even if the yield throws, so the caller returns still holding the lock it had.
        Monitor.Exit(gate);
        try
        {
            yield.Invoke();
        }
        finally
        {
            Monitor.Enter(gate);
        }
    }

    // The committed corpus in pieces, each on its own snapshot. The legacy
    // candidate table is read whole on the last snapshot.
    private LayoutCorpusRead ReadLayoutCorpusInPieces(
        string jobId,
        bool includeLegacyCandidates,
        string by,
        Action<SqliteConnection, SqliteTransaction>? last = null,
        bool wantKey = false,
        bool keepPages = true)
    {
        // Parsed pages keyed by row id; the dictionary survives retry attempts, so pieces already
        // read are kept unless a later pass marks them stale.
        var parts = new Dictionary<long, StoredCorpusPage?>();
        LedgerCursor cursor;
        List<(long RowId, string DocumentId)> rows;
        // The first snapshot only lists rows and records the ledger cursor; later change checks
        // are measured from this cursor.
        using (var reader = OpenReadSnapshotConnection(by + ":first"))
        {
            using var transaction = reader.BeginTransaction(deferred: true);
            cursor = CurrentLedgerCursor(reader, transaction);
            rows = LayoutCorpusRows(reader, transaction, jobId, validOnly: false);
        }
        // Progress counts rows fetched across all attempts, so a retry keeps increasing it rather
        // than restarting from zero.
        var progress = 0;
        var attempts = 0;
        // Each pass fetches the current rows list in pieces, then checks for changes on a last
        // snapshot. The loop ends through the return at the bottom, reached once the stale rows
        // number 400 or fewer or four attempts have run.
        while (true)
        {
            attempts++;
            // Pieces are 400 rows. For example, 1000 rows are read at offsets 0, 400 and 800, with
            // sizes 400, 400 and 200, each on its own snapshot.
            for (var offset = 0; offset < rows.Count; offset += 400)
            {
                // The yield happens before each piece's snapshot is opened, so no snapshot is held
                // while other work runs.
                YieldBetweenCorpusPieces();
                List<(long, byte[]?)> jsons;
                using (var reader = OpenReadSnapshotConnection(by + ":piece"))
                {
                    using var transaction = reader.BeginTransaction(deferred: true);
                    // FetchStoredCorpusJson is called with validate left at its default of true,
                    // so invalid JSON comes back as null rather than failing to parse later.
                    jsons = FetchStoredCorpusJson(reader, transaction, rows.GetRange(offset, Math.Min(400, rows.Count - offset)));
                    progress += jsons.Count;
                    AfterLayoutCorpusChunkForTests?.Invoke(progress);
                }
                // Parsing runs after the piece's snapshot is disposed, keeping each snapshot open
                // only for the fetch.
                foreach (var (rowId, page) in ParseStoredCorpusPiece(jsons, wantKey, keepPages))
                {
                    parts[rowId] = page;
                }
            }
            YieldBetweenCorpusPieces();
            using var lastReader = OpenReadSnapshotConnection(by + ":last");
            using var lastTransaction = lastReader.BeginTransaction(deferred: true);
            // Asks the ledger which documents among the stored sources changed since the cursor,
            // yielding the next cursor and the set of changed document ids.
            var answered = TryLedgerChanges(
                lastReader,
                lastTransaction,
                jobId,
                cursor,
                out var newCursor,
                out var changed,
                LayoutCorpusStoredSources,
                true);
            // When the ledger cannot answer, the cursor is taken fresh from this snapshot and
            // every row is treated as stale below.
            if (!answered)
            {
                newCursor = CurrentLedgerCursor(lastReader, lastTransaction);
            }
            // Rows the ledger cannot vouch for, or that changed since they
            // were read, are read again on this last snapshot.
            var lastRows = LayoutCorpusRows(lastReader, lastTransaction, jobId, validOnly: false);
            // A row is stale if the ledger did not answer, if it was added after the first
            // listing, or if its document changed since its piece was read. Rows removed since the
            // first listing do not appear in lastRows, so they drop out here.
            var stale = lastRows.Where(row => !answered || !parts.ContainsKey(row.RowId) || changed.Contains(row.DocumentId)).ToList();
            // The cursor advances before a possible retry, so the next pass only looks for changes
            // after this snapshot.
            cursor = newCursor;
            // With more than 400 stale rows on attempts 1 to 3, the stale rows are fetched again
            // in pieces rather than all at once on this snapshot. On the fourth attempt, any
            // number of stale rows is read here in one go.
            if (stale.Count > 400 && attempts < 4)
            {
                rows = stale;
                continue;
            }
            // Stale entries are removed first, so a row that is missing from the fresh read is not
            // left holding an outdated page.
            foreach (var row in stale)
            {
                parts.Remove(row.RowId);
            }
            // Stale rows are re-read and validated on the last snapshot, so they match the ledger
            // state the new cursor describes.
            ReadStoredCorpusPages(
                lastReader,
                lastTransaction,
                stale,
                validate: true,
                each: (row, part) => parts[row.RowId] = part,
                keepPages: keepPages,
                wantKey: wantKey);
            // Type names and the untaught set come from the last snapshot, matching the state the
            // returned cursor stands for.
            var retiredTypes = ReadUntaughtTypeDocuments(jobId, lastTransaction, lastReader);
            var typeNames = LearnedTypeNamesOf(jobId, lastReader, lastTransaction);
            // The hash is created only when a key is wanted. It covers rows in lastRows order, which
            // is rowid order, and then the legacy candidates in the order they are returned, so
            // the same corpus always gives the same digest.
            using var key = wantKey ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
            var documents = new List<(string DocumentId, string DocumentType, PageResult FirstPage, bool LabelVerified, string Source)>();
            var compactDocuments = new List<(string DocumentId, string DocumentType, bool LabelVerified, string Source)>();
            var compactCorpusRows = new List<((long RowId, string DocumentId) Row, StoredCorpusPage? Page)>(lastRows.Count);
            // Iterating lastRows keeps rowid order for the results and the key. Rows deleted since
            // the first listing are not in lastRows, so their leftover entries in parts are
            // ignored.
            foreach (var row in lastRows)
            {
                var part = parts.GetValueOrDefault(row.RowId);
                // Compact rows keep every row in lastRows, including rows with no usable page.
                compactCorpusRows.Add((row, part));
                if (part is not { } stored)
                {
                    continue;
                }
                var typed = LayoutCorpusVerdict(
                    stored.DocumentId,
                    stored.StoredType,
                    stored.TypeId,
                    stored.StoredVerified,
                    typeNames,
                    retiredTypes);
                if (typed is not { } verdict)
                {
                    continue;
                }
                // Only one of the two document lists is filled, depending on keepPages; the other
                // is returned empty.
                if (keepPages)
                {
                    documents.Add((stored.DocumentId, verdict.DocumentType, stored.FirstPage, verdict.LabelVerified, stored.Source));
                }
                else
                {
                    compactDocuments.Add((stored.DocumentId, verdict.DocumentType, verdict.LabelVerified, stored.Source));
                }
                // Each row contributes its identity, type, verification flag, source and
                // first-page digest, so a change in any of them changes the key.
                if (key is not null)
                {
                    SharedLayoutLearnKey.Append(key, [
                        "row",
                        stored.DocumentId,
                        verdict.DocumentType,
                        verdict.LabelVerified ? "1" : "0",
                        stored.Source]);
                    SharedLayoutLearnKey.Append(key, stored.FirstPageDigest);
                }
            }
            // Legacy candidates are read whole on the last snapshot, after the stored rows.
            List<(string DocumentId, string DocumentType, PageResult FirstPage, bool LabelVerified, string Source)> legacyDocuments =
                LegacyLayoutPages(lastReader, lastTransaction, jobId, includeLegacyCandidates);
            if (keepPages)
            {
                documents.AddRange(legacyDocuments);
            }
            else
            {
                // In compact mode, legacy entries lose their page but keep id, type, verification
                // and source.
                compactDocuments.AddRange(legacyDocuments.Select(item => (item.DocumentId, item.DocumentType, item.LabelVerified, item.Source)));
            }
            if (key is not null)
            {
                foreach (var candidate in legacyDocuments)
                {
                    SharedLayoutLearnKey.Append(key, [
                        "legacy",
                        candidate.DocumentId,
                        candidate.DocumentType,
                        candidate.LabelVerified ? "1" : "0",
                        candidate.Source,
                        JsonSerializer.Serialize(candidate.FirstPage, _json)]);
                }
            }
            // The callback runs while the last snapshot is still open, so it sees the same state
            // as the returned documents and cursor.
            last?.Invoke(lastReader, lastTransaction);
            // Without a key, the digest field is an empty string; otherwise it is the uppercase
            // hex of the SHA-256 hash.
            return new LayoutCorpusRead(
                cursor,
                documents,
                compactDocuments,
                compactCorpusRows,
                key is null ? "" : Convert.ToHexString(key.GetHashAndReset()));
        }
    }

    // The job's corpus rows, in table order (rowid order).
    private static List<(long RowId, string DocumentId)> LayoutCorpusRows(
        SqliteConnection snapshot,
        SqliteTransaction transaction,
        string jobId,
        bool validOnly)
    {
        // With validOnly true, rows whose JSON is invalid are dropped from the listing itself. The
        // batch subquery keeps only documents whose batch belongs to the same job.
        var rows = new List<(long RowId, string DocumentId)>();
        using var command = snapshot.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT d.rowid, d.document_id FROM batch_documents AS d\n"
            + "WHERE d.job_id = $jobId " + (validOnly ? "AND json_valid(d.document_json)" : "") + "\n"
            + "  AND d.batch_id IN (SELECT batch_id FROM batches WHERE job_id = $jobId)\n"
            + "ORDER BY d.rowid;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((reader.GetInt64(0), reader.GetString(1)));
        }
        return rows;
    }

    // Every referenced document's reading, handed one at a time in table
    // order, on runs of 400.
    private void ReadStoredCorpusPages(
        SqliteConnection snapshot,
        SqliteTransaction transaction,
        IReadOnlyList<(long RowId, string DocumentId)> rows,
        bool validate,
        Action<(long RowId, string DocumentId), StoredCorpusPage?> each,
        bool wantKey = false,
        bool keepPages = true)
    {
        // Chunks of 400 are cut with Skip and Take. For example, 401 rows give one call for 400
        // rows and one for a single row.
        for (var offset = 0; offset < rows.Count; offset += 400)
        {
            var chunk = rows.Skip(offset).Take(400).ToList();
            // Row ids within a chunk must be distinct, because ToDictionary throws on a repeat.
            // The map returns the caller's own row tuple for each fetched row id.
            var byRowId = chunk.ToDictionary(row => row.RowId);
            // Callbacks follow fetch order, which is rowid order. A row deleted since it was
            // listed is not fetched, so it gets no callback.
            foreach (var (rowId, page) in
                ParseStoredCorpusPiece(FetchStoredCorpusJson(snapshot, transaction, chunk, validate), wantKey, keepPages))
            {
                each(byRowId[rowId], page);
            }
        }
    }

    // A run's row ids travel as one JSON array parameter read through json_each.
    private static List<(long RowId, byte[]? Json)> FetchStoredCorpusJson(
        SqliteConnection snapshot,
        SqliteTransaction transaction,
        IReadOnlyCollection<(long RowId, string DocumentId)> rows,
        bool validate = true)
    {
        // An empty input returns at once without issuing a query.
        var jsons = new List<(long RowId, byte[]? Json)>(rows.Count);
        if (rows.Count == 0)
        {
            return jsons;
        }
        using var command = snapshot.CreateCommand();
        command.Transaction = transaction;
        // With validate true, the CASE yields NULL for invalid JSON, which is read back as a null
        // byte array and later parsed as no page.
        command.CommandText = "SELECT rowid, "
            + (validate ? "CASE WHEN json_valid(document_json) THEN document_json END" : "document_json")
            + "\nFROM batch_documents\nWHERE rowid IN (SELECT value FROM json_each($rowIds))\nORDER BY rowid;";
        // The ids are serialized as a JSON array such as [5,9,12], so any run size fits in one
        // parameter instead of one placeholder per id.
        command.Parameters.AddWithValue("$rowIds", JsonSerializer.Serialize(rows.Select(row => row.RowId)));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            jsons.Add((reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetFieldValue<byte[]>(1)));
        }
        return jsons;
    }

    // One chunk's fetched readings parsed in fetch order, with their first
    // page digests when a key is wanted.
    private List<(long RowId, StoredCorpusPage? Page)> ParseStoredCorpusPiece(
        List<(long RowId, byte[]? Json)> jsons,
        bool wantKey,
        bool keepPages)
    {
        // Digests are computed for the whole chunk in one call. Null JSON is passed as an empty
        // array so index j still lines up with jsons[j].
        var addressed = wantKey
            ? SharedLayoutLearnKey.FirstPageDigests([.. jsons.Select(item => item.Json ?? [])])
            : null;
        var parsed = new List<(long RowId, StoredCorpusPage? Page)>(jsons.Count);
        for (var j = 0; j < jsons.Count; j++)
        {
            parsed.Add((jsons[j].RowId, ParseStoredCorpusPage(jsons[j].Json, addressed?[j], keepPages)));
        }
        return parsed;
    }

    // One reading's typed first page, or nothing when the reading is absent,
    // has no pages, or does not parse.
    private StoredCorpusPage? ParseStoredCorpusPage(byte[]? json, byte[]? firstPageDigest, bool keepPage)
    {
        try
        {
            if (json is not null)
            {
                // A null type or source becomes an empty string. The first page is kept only when
                // keepPage is set; otherwise only its digest travels on.
                var result = JsonSerializer.Deserialize<DocumentResult>(json, _json);
                if (result?.Pages is { Count: > 0 })
                {
                    return new StoredCorpusPage(result.Id, result.DocumentType ?? "", result.DocumentTypeId, keepPage ? result.Pages[0] : null, result.DocumentTypeVerified, result.DocumentTypeSource ?? "", firstPageDigest);
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // One corrupt stored reading must not cost the job its other
            // first pages. The line names only the failure's kind, never
            // the exception's message.
            EngineLog.Write(
                $"Layout corpus: a stored document was left out after {EngineLogTerm.Kind(exception)}; the job's other first pages are still read.");
        }
        return null;
    }

    // The type name and verification of one corpus row, or nothing when the
    // stored type cannot be read back.
    private static (string DocumentType, bool LabelVerified)? LayoutCorpusVerdict(
        string documentId,
        string storedType,
        string? typeId,
        bool storedVerified,
        LearnedTypeNames typeNames,
        HashSet<string> untaught)
    {
        try
        {
            // A label counts as verified only when it was stored verified and the document is not
            // in the untaught set. For example, a stored-verified document listed as untaught
            // yields false.
            return (typeNames.For(storedType, typeId), storedVerified && !untaught.Contains(documentId));
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // Same contract as the read above: one document's type costs
            // that document alone, never the rest of the corpus.
            EngineLog.Write(
                $"Layout corpus: a stored document was left out after {EngineLogTerm.Kind(exception)}; the job's other first pages are still read.");
            return null;
        }
    }

    // Ink grids cache by preview path and skew. A miss is read from the
    // preview and queued in pendingGrids for the caller to store.
    private float[]? InkGridUnlocked(
        PageResult page,
        List<(string Path, double Skew, byte[] Bytes)> pendingGrids)
    {
        // The skew is part of the cache key, so the same preview read at two skews is cached
        // twice.
        var skew = PageInkGrid.SkewOf(page);
        // Only the default-size grid (columns and rows both 0) is looked up here, under the read
        // guard and on the read connection.
        using (var guard = EnterRead())
        {
            using var lookup = _readConnection.CreateCommand();
            lookup.CommandText = "SELECT grid FROM page_ink_cache WHERE preview_path = $path AND skew = $skew AND columns = 0 AND rows = 0;";
            lookup.Parameters.AddWithValue("$path", page.PreviewPath);
            lookup.Parameters.AddWithValue("$skew", skew);
            if (lookup.ExecuteScalar() is byte[] bytes)
            {
                _inkCacheHits++;
                // The blob holds 4-byte floats, so a 64-byte blob becomes 16 floats. BlockCopy
                // counts bytes, which is why bytes.Length is the copy length.
                var cached = new float[bytes.Length / 4];
                Buffer.BlockCopy(bytes, 0, cached, 0, bytes.Length);
                return cached;
            }
        }
        // On a miss the preview is read outside the guard, and the bytes are queued rather than
        // written, leaving the insert to the caller.
        var read = PageInkGrid.Read(page.PreviewPath, skew);
        if (read is null)
        {
            return null;
        }
        _inkCacheMisses++;
        var raw = new byte[read.Length * 4];
        Buffer.BlockCopy(read, 0, raw, 0, raw.Length);
        pendingGrids.Add((page.PreviewPath, skew, raw));
        return read;
    }

    /// <summary>
    /// Looks up one grid size for a page on the main connection. On a miss it reads the preview and
    /// stores the result, but only while the job still exists and is not deleted.
    /// </summary>
    private float[]? CachedInkGrid(string jobId, PageResult page, int columns = 0, int rows = 0)
    {
        var skew = PageInkGrid.SkewOf(page);
        using (var lookup = _connection.CreateCommand())
        {
            lookup.CommandText = "SELECT grid FROM page_ink_cache WHERE preview_path = $path AND skew = $skew AND columns = $columns AND rows = $rows;";
            lookup.Parameters.AddWithValue("$path", page.PreviewPath);
            lookup.Parameters.AddWithValue("$skew", skew);
            lookup.Parameters.AddWithValue("$columns", columns);
            lookup.Parameters.AddWithValue("$rows", rows);
            if (lookup.ExecuteScalar() is byte[] bytes)
            {
                _inkCacheHits++;
                var cached = new float[bytes.Length / 4];
                Buffer.BlockCopy(bytes, 0, cached, 0, bytes.Length);
                return cached;
            }
        }
        // A grid size is used only when both columns and rows are positive; otherwise the default
        // read matches the 0/0 cache key.
        var read = columns > 0 && rows > 0
            ? PageInkGrid.Read(page.PreviewPath, columns, rows, skew)
            : PageInkGrid.Read(page.PreviewPath, skew);
        if (read is null)
        {
            return null;
        }
        _inkCacheMisses++;
        var raw = new byte[read.Length * 4];
        Buffer.BlockCopy(read, 0, raw, 0, raw.Length);
        // The job check and the insert share one write transaction, so a job deleted in between
        // cannot receive a cache row.
        using var writer = _connection.BeginTransaction();
        // Returning here disposes the transaction without committing it, so nothing is written;
        // the caller still gets the grid.
        if (!JobExists(writer, jobId) || IsDeletedJob(writer, jobId))
        {
            // The job is gone: serve the grid without caching it.
            return read;
        }
        using var insertCommand = _connection.CreateCommand();
        insertCommand.Transaction = writer;
        // The upsert overwrites an existing grid for the same path, skew and size, and refreshes
        // its timestamp.
        insertCommand.CommandText = """
            INSERT INTO page_ink_cache (preview_path, skew, columns, rows, grid, updated_at)
            VALUES ($path, $skew, $columns, $rows, $grid, $at)
            ON CONFLICT(preview_path, skew, columns, rows) DO UPDATE SET grid = excluded.grid, updated_at = excluded.updated_at;
            """;
        insertCommand.Parameters.AddWithValue("$path", page.PreviewPath);
        insertCommand.Parameters.AddWithValue("$skew", skew);
        insertCommand.Parameters.AddWithValue("$columns", columns);
        insertCommand.Parameters.AddWithValue("$rows", rows);
        insertCommand.Parameters.AddWithValue("$grid", raw);
        insertCommand.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        insertCommand.ExecuteNonQuery();
        writer.Commit();
        return read;
    }

    /// <summary>
    /// Holds the store guard for the whole sweep and returns one grid per first page. A page whose
    /// preview cannot be read gets an empty array instead of being left out.
    /// </summary>
    public IReadOnlyList<DocumentInkGrid> ReadJobInkGrids(
        string jobId,
        int columns = 0,
        int rows = 0)
    {
        using var guard = Enter("ReadJobInkGrids");
        var grids = new List<DocumentInkGrid>();
        foreach (var (documentId, source, firstPage, verified) in FirstPagesWithVerdictOf(jobId))
        {
            var skew = PageInkGrid.SkewOf(firstPage);
            // Cached per preview path and skew: the grid is a table lookup
            // after the first sweep.
            var grid = CachedInkGrid(jobId, firstPage, columns, rows);
            grids.Add(new DocumentInkGrid(documentId, source, verified, skew, grid ?? []));
        }
        return grids;
    }

    /// <summary>
    /// Deletes the layout's rows from the three map tables and then the layout table, all in one
    /// transaction, so they commit together. The return value sums rows across all four; for
    /// example, three field maps plus the layout give 4.
    /// </summary>
    public int ForgetInheritedLayout(string jobId, string layoutId)
    {
        using var guard = Enter("ForgetInheritedLayout");
        using var writeTransaction = _connection.BeginTransaction();
        var removed = 0;
        foreach (var table in new[]
        {
            "inherited_layout_field_maps",
            "inherited_layout_table_maps",
            "inherited_layout_numeric_table_maps",
            "inherited_layouts",
        })
        {
            using var command = _connection.CreateCommand();
            command.Transaction = writeTransaction;
            command.CommandText = $"DELETE FROM {table} WHERE job_id = $jobId AND layout_id = $layoutId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$layoutId", layoutId);
            removed += command.ExecuteNonQuery();
        }
        writeTransaction.Commit();
        return removed;
    }

    // How well the installed layout set agrees with the user's own
    // confirmations across one job: each first page the layout index matches
    // is compared against the stored verdict, and refusals are counted by
    // their reason.
    public LayoutRecognitionReport ReportLayoutRecognition(string jobId)
    {
        // The layout index is read before the guard is taken, and matching runs after it is
        // released, so only the page listing holds the guard.
        var index = ReadLayoutIndex(jobId);
        List<(string DocumentId, string Source, PageResult FirstPage, bool Verified)> entries;
        using (var guard = Enter("ReportLayoutRecognition"))
        {
            entries = FirstPagesWithVerdictOf(jobId);
        }
        // With no index or no pages, every count is zero except the total, and the rejection
        // counts are null.
        if (index is null || entries.Count == 0)
        {
            return new LayoutRecognitionReport(0, 0, 0, entries.Count, [], 0, null);
        }
        var findingsMatched = 0;
        var findingsDisagreed = 0;
        var findingsUnrecognised = 0;
        var findingsLived = 0;
        var disagreements = new List<string>();
        var rejectedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (documentId, source, firstPage, verified) in entries)
        {
            var recorded = index.Match(firstPage);
            // No type means a refusal. When the match still named a layout it is counted as lived,
            // otherwise as unrecognised, and either way the refusal is tallied by its reason.
            if (recorded.DocumentType is null)
            {
                if (recorded.LayoutId is not null)
                {
                    findingsLived++;
                }
                else
                {
                    findingsUnrecognised++;
                }
                var reason = recorded.Refusal ?? "no reason recorded";
                rejectedCounts[reason] = rejectedCounts.GetValueOrDefault(reason) + 1;
            }
            else if (!verified || string.IsNullOrWhiteSpace(source))
            {
                findingsMatched++;
            }
            else if (recorded.DocumentType.Equals(source, StringComparison.OrdinalIgnoreCase))
            {
                findingsMatched++;
            }
            else
            {
                findingsDisagreed++;
                disagreements.Add($"{documentId}: confirmed {source}, layout said {recorded.DocumentType}");
            }
        }
        return new LayoutRecognitionReport(
            findingsMatched,
            findingsDisagreed,
            findingsUnrecognised,
            entries.Count,
            disagreements,
            findingsLived,
            rejectedCounts);
    }

    /// <summary>
    /// Keeps the first three elements of each entry, in order, and drops the verification flag.
    /// </summary>
    private List<(string DocumentId, string DocumentType, PageResult FirstPage)> FirstPagesOf(string jobId)
    {
        return [.. FirstPagesWithVerdictOf(jobId).Select(entry => (entry.Item1, entry.Item2, entry.Item3))];
    }
}
