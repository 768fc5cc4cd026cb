/*
 * Reads and maintains a job's layout data in SQLite: the inherited layouts carried into a job and
 * the cached layout index with its per-layout rows. Inherited layouts are checked against locally
 * confirmed documents by rerunning recognition until no inherited layout contradicts a confirmed
 * type, and contradicted ones are deleted from all their tables in one transaction. The cached
 * index is read as a header plus either a JSON monolith or per-layout rows, inside one read
 * transaction so both parts come from the same state. Unlocked variants take the read guard on the
 * separate read connection and parse after leaving it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Returns the ids of inherited layouts that recognition assigns to a locally confirmed first
    /// page while naming a different document type; published layouts that win a match are never
    /// returned.
    /// </summary>
    private static IReadOnlySet<string> InheritedLayoutsLocalTruthRefutes(
        LayoutIndexSnapshot published,
        InheritedLayouts? inherited,
        IReadOnlyList<(string JobId, string DocumentType, PageResult FirstPage)> confirmed,
        Func<PageResult, float[]> inkOf,
        IReadOnlyList<DocumentTypeSchema> types)
    {
        var retired = new HashSet<string>(StringComparer.Ordinal);
        // No inherited layouts or no confirmed documents means nothing can be contradicted, so the
        // empty set is returned.
        if (inherited is null || confirmed.Count == 0) return retired;

        var current = inherited;
        // Each pass that continues removes at least one entry, so once all entries are gone the
        // empty-set break ends the loop; the bound of Count + 1 passes is never the stopping
        // reason.
        for (var step = 0; step <= inherited.Entries.Count; step++)
        {
            var layoutIds = current.Entries.Select(entry => entry.Id)
                .ToHashSet(StringComparer.Ordinal);
            if (layoutIds.Count == 0) break;

            // Recognition runs against the published snapshot merged with the surviving inherited
            // layouts; a null index stops the search with what has been retired so far.
            var recognitionIndex = RebuildLayoutIndex(published, current);
            if (recognitionIndex is null) break;

            var refuted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (_, localType, firstPage) in confirmed)
            {
                var match = DocumentPipeline.RecogniseLayout(recognitionIndex,
                    [firstPage], types, inkOf);
                // A layout is refuted only if it is still an inherited one and its type differs
                // from the confirmed type ignoring case, so "Invoice" and "invoice" agree.
                if (match?.LayoutId is { } layoutId &&
                    match.DocumentType is { } inheritedType &&
                    layoutIds.Contains(layoutId) &&
                    !inheritedType.Equals(localType, StringComparison.OrdinalIgnoreCase))
                    refuted.Add(layoutId);
            }

            // A pass with no contradiction is a fixed point; later passes would see the same index
            // and give the same result.
            if (refuted.Count == 0) break;
            retired.UnionWith(refuted);

            // Once a layout is out, recognition is recomputed without it.
            current = current with
            {
                Entries = current.Entries
                    .Where(entry => !refuted.Contains(entry.Id)).ToList(),
                Ink = current.Ink
                    .Where(item => !refuted.Contains(item.Key))
                    .ToDictionary(item => item.Key, item => item.Value,
                        StringComparer.Ordinal)
            };
        }
        return retired;
    }

    /// <summary>
    /// Deletes the contradicted inherited layouts, slot-keyed
    /// companions included.
    /// </summary>
    private void ForgetInheritedLayouts(string jobId,
        IReadOnlySet<string> retired, SqliteTransaction transaction)
    {
        // The three companion tables share the job_id and layout_id key with inherited_layouts, so
        // every row of a retired layout goes in one pass.
        const string slots = "inherited_layout_field_maps";
        const string tables = "inherited_layout_table_maps";
        const string tableOrders = "inherited_layout_numeric_table_maps";
        foreach (var layoutId in retired)
            foreach (var table in new[]
            {
                "inherited_layouts", slots, tables, tableOrders
            })
            {
                // Each delete joins the caller's transaction, so all four tables change together
                // or not at all; the table name comes only from the fixed list above.
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM " + table +
                    " WHERE job_id = $j AND layout_id = $l;";
                command.Parameters.AddWithValue("$j", jobId);
                command.Parameters.AddWithValue("$l", layoutId);
                command.ExecuteNonQuery();
            }

        // An empty set runs no deletes and writes no log line.
        if (retired.Count > 0)
            Console.Error.WriteLine(
                $"[layout-index] {jobId}: retired {retired.Count} inherited " +
                "layout(s) that local confirmations contradict");
    }

    /// <summary>
    /// Ink grids of the confirmed documents' first pages: the known grid
    /// when one is cached, otherwise a freshly computed one.
    /// </summary>
    private Dictionary<PageResult, float[]> ConfirmedFirstPageInk(
        IReadOnlyDictionary<string, string> confirmedType,
        IReadOnlyDictionary<string, PageResult> pageOf,
        IReadOnlyDictionary<string, float[]> known,
        List<(string RelativePath, double Angle, byte[] Grid)> pendingGrids)
    {
        // Pages are keyed by reference identity, matching the PageResult instances the caller
        // later hands to recognition, not by value equality.
        var inkOf = new Dictionary<PageResult, float[]>(ReferenceEqualityComparer.Instance);
        foreach (var fileId in confirmedType.Keys)
            if (pageOf.TryGetValue(fileId, out var first))
            {
                // A cached grid for the file wins; otherwise the grid is computed, and
                // InkGridUnlocked is passed pendingGrids.
                var ink = known.TryGetValue(fileId, out var cached)
                    ? cached : InkGridUnlocked(first, pendingGrids);
                // Pages whose grid comes back null are left out, and confirmed files with no entry
                // in pageOf are skipped entirely.
                if (ink is not null) inkOf[first] = ink;
            }
        return inkOf;
    }

    /// <summary>
    /// Loads every stored inherited layout of a job as snapshot entries plus their ink grids,
    /// optionally inside the caller's transaction; returns null when no row could be read.
    /// </summary>
    private InheritedLayouts? InheritedLayoutsOf(string jobId,
        SqliteTransaction? transaction = null)
    {
        var entries = new List<LayoutSnapshotEntry>();
        var ink = new Dictionary<string, List<float[]>>(StringComparer.Ordinal);
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText =
            "SELECT layout_id, document_type, member_types_json, marks_json, family,\n       separating_json, distinguishing_json, has_contrast, ink_json\nFROM inherited_layouts WHERE job_id = $jobId;";
        cmd.Parameters.AddWithValue("$jobId", jobId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var layoutId = reader.GetString(0);
            try
            {
                // Member types and marks that deserialize to JSON null become empty lists; the
                // nullable columns family, separating, distinguishing and has_contrast stay null,
                // and has_contrast is true for any nonzero integer.
                entries.Add(new LayoutSnapshotEntry(
                    layoutId,
                    reader.GetString(1),
                    JsonSerializer.Deserialize<List<string>>(
                        reader.GetString(2)) ?? [],
                    JsonSerializer.Deserialize<List<List<string>>>(
                        reader.GetString(3)) ?? [],
                    null,
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5)
                        ? null
                        : JsonSerializer.Deserialize<List<string>>(reader.GetString(5)),
                    reader.IsDBNull(6)
                        ? null
                        : JsonSerializer.Deserialize<List<string>>(reader.GetString(6)),
                    reader.IsDBNull(7)
                        ? null
                        : reader.GetInt32(7) != 0,
                    null,
                    null,
                    null));
                // Ink is recorded only for a layout with at least one grid, so an empty or null
                // list leaves no key in the map.
                if (!reader.IsDBNull(8))
                {
                    var grids = JsonSerializer.Deserialize<List<float[]>>(
                        reader.GetString(8));
                    if (grids is { Count: > 0 }) ink[layoutId] = grids;
                }
            }
            catch (JsonException)
            {
                // The entry is added before the ink column is parsed, so a JsonException in the
                // entry columns drops the row while one in ink_json leaves the entry in place
                // without ink.
                Console.Error.WriteLine(
                    $"[layout-index] {jobId}: inherited layout {layoutId} could not be read and was skipped");
            }
        }
        return entries.Count == 0 ? null : new InheritedLayouts(entries, ink);
    }

    /// <summary>
    /// Builds a recognition LayoutIndex from a snapshot; JSON, invalid-operation and argument
    /// failures anywhere in the build yield null instead of an exception.
    /// </summary>
    private static LayoutIndex? IndexFrom(LayoutIndexSnapshot snapshot)
    {
        try
        {
            var splits = new Dictionary<string, LayoutSplit>(StringComparer.Ordinal);
            var naming = new Dictionary<string, LayoutNaming>(StringComparer.Ordinal);
            foreach (var entry in snapshot.Layouts)
            {
                // A split needs both a non-empty family and at least one separating value; naming
                // needs only a distinguishing list, and a null HasContrast counts as false.
                if (!string.IsNullOrEmpty(entry.Family) &&
                    entry.Separating is { Count: > 0 } separating)
                    splits[entry.Id] = new LayoutSplit(entry.Family, separating);
                if (entry.Distinguishing is not null)
                    naming[entry.Id] = new LayoutNaming(
                        entry.HasContrast == true, entry.Distinguishing);
            }
            var layouts = snapshot.Layouts.Select(entry =>
            {
                // Types present on a layout are the non-empty confirmed types at slots that are
                // not copies, followed by any types in LostTo.
                IReadOnlyList<string> present =
                [
                    .. entry.Confirmed.Where((type, slot) =>
                        !string.IsNullOrEmpty(type) && !entry.IsCopy(slot)),
                    .. entry.LostTo ?? []
                ];
                // Candidate mark sets follow the same slot filter, one ordinal set per non-copy
                // member, so copies never add marks.
                IReadOnlyList<HashSet<string>> candidates =
                [
                    .. entry.Marks.Where((_, slot) => !entry.IsCopy(slot))
                        .Select(marks => new HashSet<string>(marks, StringComparer.Ordinal))
                ];
                return (entry.Id, entry.DocumentType, present, candidates);
            });
            var index = new LayoutIndex([.. layouts],
                splits, naming, snapshot.Tuning);
            // Ink is learned after the index is built so it attaches to the layouts just passed
            // in.
            index.LearnInk(snapshot.Ink.ToDictionary(
                entry => entry.Key, entry => (IReadOnlyList<float[]>)entry.Value));
            if (snapshot.TakenOver is { Count: > 0 } taken)
                index.TakenOverInherited = taken;
            // Titles are copied with case-insensitive keys; two keys differing only by case make
            // the copy throw ArgumentException, which the catch turns into null.
            if (snapshot.PrintedTitles is { Count: > 0 } titles)
                index.PrintedTitles =
                    new Dictionary<string, LayoutPrintedTitle>(
                        titles, StringComparer.OrdinalIgnoreCase);
            return index;
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException or
                ArgumentException)
        {
            // A partly built index is discarded rather than returned.
            return null;
        }
    }

    /// <summary>
    /// Null when the job has no cache row; otherwise the raw header, revision and stored data are
    /// parsed for the requested parts.
    /// </summary>
    internal static StoredLayoutIndex? ReadStoredLayoutIndex(
        SqliteConnection connection, SqliteTransaction? transaction,
        string jobId, LayoutIndexParts parts) =>
        ReadStoredLayoutRaw(connection, transaction, jobId, parts)?.Parse(parts);

    /// <summary>
    /// Header only: the snapshot blob is never read.
    /// </summary>
    internal static StoredLayoutIndex? ReadStoredLayoutHeader(
        SqliteConnection connection, SqliteTransaction? transaction,
        string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"SELECT {LayoutCacheHeaderColumns}, publication_revision, built_at FROM layout_index_cache WHERE job_id=$job;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        // The header columns sit at ordinals 0 to 9, so publication_revision and built_at are read
        // at 10 and 11, and no parsed index is attached.
        return reader.Read()
            ? new StoredLayoutIndex(ReadCacheHeader(reader),
                reader.GetInt64(10), reader.GetString(11), null)
            : null;
    }

    /// <summary>
    /// Header, revision, timestamp and monolith come from one read
    /// transaction. When only marks are wanted and rows_revision matches
    /// publication_revision, the monolith is not read.
    /// </summary>
    private static RawStoredLayoutIndex? ReadStoredLayoutRaw(
        SqliteConnection connection, SqliteTransaction? transaction,
        string jobId, LayoutIndexParts parts,
        IReadOnlyCollection<string>? onlyMarksOf = null)
    {
        // Without a caller transaction, a deferred transaction is opened and disposed here so the
        // header read and the row reads see one consistent state.
        using var owned = transaction is null
            ? connection.BeginTransaction(deferred: true) : null;
        var read = transaction ?? owned!;
        LayoutCacheHeader header;
        long revision;
        string builtAt;
        bool rowsCurrent;
        string? indexJson;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = read;
            // For a marks-only read the SQL returns NULL instead of index_json when the rows are
            // current, so the blob is not transferred; otherwise the monolith is always read.
            var monolith = onlyMarksOf is null ? "index_json" :
                "CASE WHEN rows_revision IS NOT NULL AND rows_revision = publication_revision THEN NULL ELSE index_json END";
            command.CommandText =
                $"SELECT {LayoutCacheHeaderColumns}, publication_revision, built_at, {monolith}, rows_revision FROM layout_index_cache WHERE job_id=$job;";
            command.Parameters.AddWithValue("$job", jobId);
            using var row = command.ExecuteReader();
            if (!row.Read()) return null;
            header = ReadCacheHeader(row);
            revision = row.GetInt64(10);
            builtAt = row.GetString(11);
            indexJson = row.IsDBNull(12) ? null : row.GetString(12);
            // Rows count as current only when rows_revision is non-null and equals
            // publication_revision; a mismatch means the rows describe another publication.
            rowsCurrent = !row.IsDBNull(13) && row.GetInt64(13) == revision;
        }
        // Test hook between the header read and the row reads, still inside the same transaction.
        AfterLayoutHeaderReadForTests?.Invoke();
        // Stale rows are never read; the result carries only the monolith, which the CASE above
        // keeps in this case.
        if (!rowsCurrent)
            return new RawStoredLayoutIndex(header, revision, builtAt, indexJson, null);

        return new RawStoredLayoutIndex(header, revision, builtAt, indexJson,
            ReadLayoutRows(connection, read, jobId, parts == LayoutIndexParts.Full, onlyMarksOf));
    }

    /// <summary>Layouts in order, plus every member's marks and the ink
    /// grids when full; with onlyMarksOf, just the marks of those named
    /// layouts that exist. Runs under the caller's read transaction.</summary>
    private static RawLayoutRows ReadLayoutRows(
        SqliteConnection connection, SqliteTransaction read, string jobId,
        bool full, IReadOnlyCollection<string>? onlyMarksOf)
    {
        // Counts row reads, whatever branch follows.
        Interlocked.Increment(ref LayoutRowReadsForTests);
        var rows = new RawLayoutRows();
        // Only the named layouts: one prepared existence check and one
        // prepared marks read, rebound per layout.
        if (onlyMarksOf is not null)
        {
            rows.MarksJson = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            using var existence = connection.CreateCommand();
            existence.Transaction = read;
            existence.CommandText = "SELECT 1 FROM layout_index_layouts WHERE job_id=$job AND layout_id=$layout;";
            existence.Parameters.AddWithValue("$job", jobId);
            var layoutParam = existence.Parameters.Add("$layout", SqliteType.Text);
            using var marksCmd = connection.CreateCommand();
            marksCmd.Transaction = read;
            marksCmd.CommandText = "SELECT marks_json FROM layout_index_members WHERE job_id=$job AND layout_id=$layout ORDER BY slot;";
            marksCmd.Parameters.AddWithValue("$job", jobId);
            var marksParam = marksCmd.Parameters.Add("$layout", SqliteType.Text);
            // Duplicate names are read once; a name with no layout row is skipped, so it gets no
            // key in MarksJson rather than an empty list.
            foreach (var layoutId in onlyMarksOf.Distinct(StringComparer.Ordinal))
            {
                layoutParam.Value = layoutId;
                // Only the existence check needs the layout bound first; the marks read binds its
                // own parameter next, and its order by slot keeps each layout's marks in member
                // order.
                if (existence.ExecuteScalar() is null) continue;
                marksParam.Value = layoutId;
                var marks = new List<string>();
                using var marksReader = marksCmd.ExecuteReader();
                while (marksReader.Read()) marks.Add(marksReader.GetString(0));
                rows.MarksJson[layoutId] = marks;
            }
            return rows;
        }
        using (var listing = connection.CreateCommand())
        {
            listing.Transaction = read;
            // The layout listing keeps publication order by ordinal, and ink_ordinal stays null
            // where the column is null.
            listing.CommandText =
                "SELECT layout_id, ink_ordinal, entry_json FROM layout_index_layouts WHERE job_id=$job ORDER BY ordinal;";
            listing.Parameters.AddWithValue("$job", jobId);
            using var reader = listing.ExecuteReader();
            while (reader.Read())
                rows.Layouts.Add((reader.GetString(0),
                    reader.IsDBNull(1) ? null : reader.GetInt32(1),
                    reader.GetString(2)));
        }
        // Without full parts only the listing is read; marks and ink are not touched.
        if (!full) return rows;

        rows.MarksJson = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        using (var members = connection.CreateCommand())
        {
            members.Transaction = read;
            members.CommandText =
                "SELECT layout_id, marks_json FROM layout_index_members WHERE job_id=$job ORDER BY layout_id, slot;";
            members.Parameters.AddWithValue("$job", jobId);
            using var reader = members.ExecuteReader();
            List<string>? current = null;
            string? currentLayout = null;
            while (reader.Read())
            {
                var layoutId = reader.GetString(0);
                // Marks are grouped by watching layout_id change, which relies on the ORDER BY
                // layout_id; for example rows A,A,B give A two lists entries and B one, and a
                // layout with no members gets no key.
                if (!string.Equals(layoutId, currentLayout, StringComparison.Ordinal))
                {
                    currentLayout = layoutId;
                    current = rows.MarksJson[layoutId] = new List<string>();
                }
                current!.Add(reader.GetString(1));
            }
        }
        rows.Ink = new Dictionary<string, List<byte[]>>(StringComparer.Ordinal);
        using (var inkCommand = connection.CreateCommand())
        {
            inkCommand.Transaction = read;
            inkCommand.CommandText =
                "SELECT layout_id, grid FROM layout_index_ink WHERE job_id=$job ORDER BY layout_id, position;";
            inkCommand.Parameters.AddWithValue("$job", jobId);
            using var reader = inkCommand.ExecuteReader();
            List<byte[]>? current = null;
            string? currentLayout = null;
            while (reader.Read())
            {
                var layoutId = reader.GetString(0);
                if (!string.Equals(layoutId, currentLayout, StringComparison.Ordinal))
                {
                    currentLayout = layoutId;
                    current = rows.Ink[layoutId] = new List<byte[]>();
                }
                // Ink grids are kept as raw blob bytes in position order, grouped the same way as
                // marks.
                current!.Add((byte[])reader.GetValue(1));
            }
        }
        return rows;
    }

    /// <summary>
    /// Reads on the main connection with no transaction, so the read opens its own deferred one.
    /// </summary>
    private StoredLayoutIndex? LoadLayoutIndexCache(string jobId,
        LayoutIndexParts parts) =>
        ReadStoredLayoutIndex(_connection, null, jobId, parts);

    /// <summary>
    /// Only the database read runs under the read guard on the read connection; parsing happens
    /// after the guard is released.
    /// </summary>
    private StoredLayoutIndex? LoadLayoutIndexCacheUnlocked(string jobId,
        LayoutIndexParts parts)
    {
        RawStoredLayoutIndex? raw;
        using (var guard = EnterRead())
        {
            raw = ReadStoredLayoutRaw(_readConnection, null, jobId, parts);
        }
        return raw?.Parse(parts);
    }

    /// <summary>
    /// Stored marks of the named layouts under the caller's read
    /// transaction; nothing is read when no layouts are named.
    /// </summary>
    internal static Dictionary<string, List<List<string>>>? ReadStoredLayoutMarks(
        SqliteConnection connection, SqliteTransaction? transaction,
        string jobId, IReadOnlyCollection<string> layoutIds) =>
        MarksOfLayouts(layoutIds.Count == 0 ? null :
            ReadStoredLayoutRaw(connection, transaction, jobId,
                LayoutIndexParts.Full, layoutIds), layoutIds);

    /// <summary>
    /// Same marks read as ReadStoredLayoutMarks, on the read connection under the read guard.
    /// </summary>
    private Dictionary<string, List<List<string>>>? ReadStoredLayoutMarksUnlocked(
        string jobId, IReadOnlyCollection<string> layoutIds)
    {
        RawStoredLayoutIndex? raw = null;
        // No guard is taken and nothing is read for an empty list; MarksOfLayouts still receives
        // the null raw result and the ids.
        if (layoutIds.Count > 0)
        {
            using var guard = EnterRead();
            raw = ReadStoredLayoutRaw(_readConnection, null, jobId,
                LayoutIndexParts.Full, layoutIds);
        }
        return MarksOfLayouts(raw, layoutIds);
    }
}
