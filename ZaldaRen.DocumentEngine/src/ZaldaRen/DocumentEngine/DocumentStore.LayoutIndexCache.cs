/*
 * Keeps a per-job layout index cache in SQLite and turns stored snapshots back into a searchable
 * LayoutIndex. Writers open a transaction on _connection and re-check the job and the stored
 * publication inside it before stamping or deleting, so a stale build cannot overwrite a newer
 * publication. The read helpers whose names end in Unlocked take the read guard and query
 * _readConnection to supply confirmed types, a membership watermark and document counts.
 * Rebuilding merges inherited layouts into the local snapshot, and CreditsToInherited decides
 * which local layouts take over an inherited one by matching their member pages against an index
 * built only from inherited entries.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>True when the named layout's publication has moved past <paramref name="read"/>'s basis — even when
    /// the whole-corpus count and watermark still match (a page-set change between two same-org jobs: move one
    /// layout's pages into another's and count += 2, watermark unmoved).</summary>
    private bool LayoutPublicationMoved(SqliteTransaction transaction, string jobId, StoredLayoutIndex read)
    {
        // Runs inside the caller's transaction, so this check and any stamp that follows it happen
        // in the same transaction. A missing cache row also counts as moved, so the caller
        // declines to stamp.
        using var select = _connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = "SELECT publication_revision, built_at FROM layout_index_cache WHERE job_id=$job;";
        select.Parameters.AddWithValue("$job", jobId);
        using var reader = select.ExecuteReader();
        return !reader.Read()
               || reader.GetInt64(0) != read.Revision
               || !string.Equals(reader.GetString(1), read.BuiltAt, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true when the work is finished, either by withdrawing for a missing or deleted job
    /// or by stamping. Returns false only when the stored revision or built_at no longer matches
    /// the index that was read.
    /// </summary>
    private bool StampAbsorbedIndex(string jobId, StoredLayoutIndex read, IReadOnlyList<ConfirmedDocument> current,
        IReadOnlyList<string> deferred, int documentCount, long milliseconds)
    {
        // The test hook fires before the lock is taken, so tests can slip a competing publication
        // in between the build and this publish.
        BeforeAbsorbPublishForTests?.Invoke(jobId, "stamp");
        using (Enter("StampAbsorbedIndex"))
        {
            using var transaction = _connection.BeginTransaction();
            // The job is gone or deleted: withdraw without publishing.
            if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId)) return true;
            // Another publication landed between the build and this publish: leave it in place.
            if (LayoutPublicationMoved(transaction, jobId, read)) return false;
            // The key and the serialized confirmations come from the current list, not from what
            // was read. The deferrals keep those already stored and append the new ones.
            StampStoredLayoutIndex(transaction, jobId, LayoutConfirmationsKeyOf(current), documentCount,
                JsonSerializer.Serialize(current), JsonSerializer.Serialize(
                    MergedDeferrals(read.Header.DeferredJson, deferred)));
            transaction.Commit();
            Console.Error.WriteLine($"[layout-index] {jobId}: absorbed nothing — {deferred.Count} confirmations " +
                $"found no layout, deferred to the next full search ({milliseconds}ms)");
            return true;
        }
    }
    /// <summary>
    /// Deduplicates ordinally and keeps the first occurrence, stored values before added ones.
    /// Stored JSON that cannot be parsed counts as empty. Example: stored ["a","b"] and added
    /// ["b","c"] give ["a","b","c"].
    /// </summary>
    private static List<string> MergedDeferrals(string? stored, IReadOnlyList<string> added)
    {
        var merged = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(stored))
        {
            try
            {
                foreach (var value in JsonSerializer.Deserialize<List<string>>(stored) ?? [])
                    if (seen.Add(value)) merged.Add(value);
            }
            catch (JsonException) { }
        }
        foreach (var value in added)
            if (seen.Add(value)) merged.Add(value);
        return merged;
    }

    /// <summary>
    /// A job with no confirmed types has no key, which is reported as (null, 0). The count adds
    /// rows from batch_documents and legacy_learning_examples. This query goes through _connection
    /// without taking the read guard, unlike the Unlocked helpers.
    /// </summary>
    private (string? Key, int DocumentCount) LayoutCacheKey(string jobId)
    {
        var confirmed = ReadConfirmedTypes(jobId, _connection);
        if (confirmed.Count == 0) return (null, 0);
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT (SELECT COUNT(*) FROM batch_documents WHERE job_id=$jobId) + " +
            "(SELECT COUNT(*) FROM legacy_learning_examples WHERE job_id=$jobId);";
        command.Parameters.AddWithValue("$jobId", jobId);
        var documentCount = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        return (LayoutConfirmationsKeyOf(confirmed), documentCount);
    }

    /// <summary>
    /// Same result as ReadConfirmedTypes, but read under the read guard on the dedicated read
    /// connection.
    /// </summary>
    private List<ConfirmedDocument> ConfirmedTypesUnlocked(string jobId)
    {
        using var guard = EnterRead();
        return ReadConfirmedTypes(jobId, _readConnection);
    }
    /// <summary>
    /// A null values column becomes "{}" and a null synced type stays null before both are passed
    /// to the learned-type name resolver. The output follows the row order returned by
    /// ConfirmedTypesSql.
    /// </summary>
    private List<ConfirmedDocument> ReadConfirmedTypes(string jobId, SqliteConnection connection)
    {
        var rows = new List<(string DocumentId, string Values, string? SyncedType)>();
        using (var select = connection.CreateCommand())
        {
            select.CommandText = ConfirmedTypesSql;
            select.Parameters.AddWithValue("$jobId", jobId);
            using var reader = select.ExecuteReader();
            while (reader.Read()) rows.Add((reader.GetString(0), reader.IsDBNull(1) ? "{}" : reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2)));
        }
        var names = LearnedTypeNamesOf(jobId, connection);
        return rows.Select(row => new ConfirmedDocument(row.DocumentId, names.For(row.Values, row.SyncedType))).ToList();
    }
    /// <summary>
    /// Produces "count|latest occurred_at" over correction events whose kind is one of
    /// MembershipAlteringKinds, bound as $k0, $k1 and so on. For example, three such events with
    /// the latest at T give "3|T", and none give "0|" because of the COALESCE. The "0|" fallback
    /// when no row is read matches that empty case.
    /// </summary>
    private string MembershipWatermarkUnlocked(string jobId)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = "SELECT COUNT(*), COALESCE(MAX(occurred_at), '') FROM correction_events\n" +
            "WHERE job_id = $jobId AND kind IN (" +
            string.Join(",", MembershipAlteringKinds.Select((_, i) => "$k" + i)) + ");";
        command.Parameters.AddWithValue("$jobId", jobId);
        for (var i = 0; i < MembershipAlteringKinds.Length; i++)
            command.Parameters.AddWithValue("$k" + i, MembershipAlteringKinds[i]);
        using var reader = command.ExecuteReader();
        return !reader.Read() ? "0|" : reader.GetInt64(0).ToString(CultureInfo.InvariantCulture) + "|" +
            reader.GetString(1);
    }
    /// <summary>
    /// Uses the same sum as LayoutCacheKey, read through _readConnection under the read guard.
    /// </summary>
    private int DocumentCountUnlocked(string jobId)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = "SELECT (SELECT COUNT(*) FROM batch_documents WHERE job_id=$jobId) + " +
            "(SELECT COUNT(*) FROM legacy_learning_examples WHERE job_id=$jobId);";
        command.Parameters.AddWithValue("$jobId", jobId);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
    /// <summary>Reads one header row; a null stored mode (a row written before the mode existed) means full. Column
    /// order must match every `SELECT ... FROM layout_index_cache` in this class.</summary>
    private static LayoutCacheHeader ReadCacheHeader(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetInt32(1),
        reader.IsDBNull(2) ? "full" : reader.GetString(2),
        reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4),
        reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6),
        reader.IsDBNull(7) ? null : reader.GetString(7),
        reader.IsDBNull(8) ? null : reader.GetString(8), reader.IsDBNull(9) ? 0 : reader.GetInt32(9));
    /// <summary>Drops one job's stamped index.</summary>
    private void DeleteLayoutIndexCache(string jobId)
    {
        // The in-memory memo is dropped first, then all eight tables are cleared in one
        // transaction so the stored rows are removed together.
        _runtimeLayoutMemos.Remove(jobId);
        using var transaction = _connection.BeginTransaction();
        foreach (var table in (string[])["layout_index_cache", "layout_index_layouts", "layout_index_members",
            "layout_index_ink", "layout_field_maps", "layout_table_maps", "layout_numeric_table_maps",
            "layout_line_item_description_maps"])
        {
            using var delete = _connection.CreateCommand();
            delete.Transaction = transaction;
            // The table name is concatenated from the fixed list above; only the job id is a bound
            // parameter.
            delete.CommandText = "DELETE FROM " + table + " WHERE job_id = $jobId;";
            delete.Parameters.AddWithValue("$jobId", jobId);
            delete.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    /// <summary>
    /// Overload for callers that do not need the cached tuning.
    /// </summary>
    private static LayoutIndex? RebuildLayoutIndex(LayoutIndexSnapshot snapshot, InheritedLayouts? inherited = null)
        => RebuildLayoutIndex(snapshot, inherited, out _);

    private static LayoutIndex? RebuildLayoutIndex(LayoutIndexSnapshot stored, InheritedLayouts? inherited,
        out LayoutTuning? cachedTuning)
    {
        // Any unreadable snapshot degrades to a full search rather than failing; a stored Tuning the running code
        // cannot read (null) indexes under in-force bars.
        cachedTuning = LayoutTuning.InForce;
        try
        {
            // When normalization yields nothing, an index is still built from the inherited
            // entries alone, with empty local fields. Without inherited entries the result is
            // null, which means a full search.
            var snapshot = NormalizeLayoutSnapshot(stored);
            if (snapshot is not null)
            {
                cachedTuning = snapshot.Tuning ?? LayoutTuning.InForce;
                return IndexFrom(WithInherited(snapshot, inherited));
            }
            return inherited is null ? null : IndexFrom(new LayoutIndexSnapshot(inherited.Entries, inherited.Ink,
                null, null, 0, 0, null, null, null));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { return null; }
    }

    /// <summary>Folds the inherited layouts into the snapshot: a local layout that takes over an inherited one gets
    /// its label and confirmations; the best-marked of them also takes its marks and ink. Inherited layouts nobody
    /// took over are added as they are.</summary>
    private static LayoutIndexSnapshot WithInherited(LayoutIndexSnapshot snapshot, InheritedLayouts? inherited)
    {
        // Copying the ink dictionary keeps the caller's snapshot.Ink unchanged while grids are
        // added below.
        if (inherited is null || inherited.Entries.Count == 0) return snapshot;
        var ink = new Dictionary<string, List<float[]>>(snapshot.Ink, StringComparer.Ordinal);
        var inheritedById = inherited.Entries.ToDictionary(entry => entry.Id, StringComparer.Ordinal);
        // For each inherited id, the survivor is the crediting local layout with strictly the most
        // marks; on a tie the earlier one in snapshot order stays. Example: A with 3 marks and B
        // with 5 marks both credit X, so B survives.
        var survivors = new Dictionary<string, LayoutSnapshotEntry>(StringComparer.Ordinal);
        foreach (var local in snapshot.Layouts)
        {
            if (InheritedCounterpartOf(local, inheritedById) is not { } foreign) continue;
            if (!survivors.TryGetValue(foreign.Id, out var kept) || local.Marks.Count > kept.Marks.Count)
                survivors[foreign.Id] = local;
        }
        var layouts = new List<LayoutSnapshotEntry>(snapshot.Layouts.Count + inherited.Entries.Count);
        var takenOver = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var local in snapshot.Layouts)
        {
            var foreign = InheritedCounterpartOf(local, inheritedById);
            if (foreign is null)
            {
                layouts.Add(local);
                continue;
            }
            // First throws InvalidOperationException when neither side has a non-empty
            // confirmation. RebuildLayoutIndex catches that exception and returns null.
            var label = foreign.Confirmed.FirstOrDefault(kind => !string.IsNullOrEmpty(kind))
                ?? local.Confirmed.First(kind => !string.IsNullOrEmpty(kind));
            // Non-surviving takers get only the label and the combined confirmations. Marks and
            // ink stay with the survivor, so the inherited marks are added once.
            if (!ReferenceEquals(survivors[foreign.Id], local))
            {
                layouts.Add(local with { DocumentType = label, Confirmed = [.. local.Confirmed, .. foreign.Confirmed] });
                continue;
            }
            // The survivor absorbs the inherited marks and loses its member list. Distinguishing
            // and HasContrast come from the same source: local when local has Distinguishing,
            // otherwise inherited.
            layouts.Add(local with
            {
                DocumentType = label, Confirmed = [.. local.Confirmed, .. foreign.Confirmed],
                Marks = [.. local.Marks, .. foreign.Marks], Members = null,
                Distinguishing = local.Distinguishing ?? foreign.Distinguishing,
                HasContrast = local.Distinguishing == null ? foreign.HasContrast : local.HasContrast
            });
            // The inherited grids are appended after the local layout's own grids, under the local
            // id.
            if (inherited.Ink.TryGetValue(foreign.Id, out var grids))
                ink[local.Id] = ink.TryGetValue(local.Id, out var own) ? [.. own, .. grids] : grids.ToList();
            // Records a takeover only for survivors.
            takenOver[local.Id] = foreign.Id;
        }
        // Inherited layouts that no local layout credited are kept unchanged, together with their
        // own ink.
        foreach (var entry in inherited.Entries)
        {
            if (survivors.ContainsKey(entry.Id)) continue;
            layouts.Add(entry);
            if (inherited.Ink.TryGetValue(entry.Id, out var grids)) ink[entry.Id] = grids;
        }
        return snapshot with { Layouts = layouts, Ink = ink, TakenOver = takenOver };
    }

    /// <summary>The inherited layout a local layout took over: the one its credit names, if that one is inherited.</summary>
    private static LayoutSnapshotEntry? InheritedCounterpartOf(LayoutSnapshotEntry local,
        IReadOnlyDictionary<string, LayoutSnapshotEntry> inheritedById) =>
        local.Credits is { } credited && inheritedById.TryGetValue(credited, out var foreign) ? foreign : null;

    /// <summary>Carries confirmed identities to stored layouts only when every credited page is corroborated then
    /// confirmed. Direct membership, not match ranking, is the acceptance rule.</summary>
    /// <returns>Local layout id → the inherited layout id its members corroborate.</returns>
    private static Dictionary<string, string> CreditsToInherited(
        IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        IReadOnlyDictionary<string, string> confirmedType, IReadOnlyDictionary<string, PageResult> pageOf,
        IReadOnlyDictionary<string, float[]> gridOf, InheritedLayouts? inherited, LayoutTuning? bars)
    {
        var creditedByInherited = new Dictionary<string, string>(StringComparer.Ordinal);
        if (inherited is null || layouts.Count == 0) return creditedByInherited;
        // An index built only from inherited entries, under the supplied bars, so member pages can
        // match nothing but inherited layouts.
        var inheritedOnly = IndexFrom(new LayoutIndexSnapshot(inherited.Entries, inherited.Ink, null, null, 0, 0, bars,
            null, null));
        if (inheritedOnly is null) return creditedByInherited;
        // "Unnamed" means every confirmation is empty, which includes an entry with no
        // confirmations at all.
        var corroboratedNames = inherited.Entries.Where(entry => entry.Confirmed.All(string.IsNullOrEmpty))
            .Select(entry => entry.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var layout in layouts)
        {
            // Unknown documents resolve to null here, and InheritedLayoutCredited treats that as a
            // reason to reject the layout.
            var label = InheritedLayoutCredited(layout.Members, confirmedType, corroboratedNames,
                documentId => pageOf.GetValueOrDefault(documentId), documentId => gridOf.GetValueOrDefault(documentId),
                inheritedOnly);
            // Only layouts that earn an inherited id are recorded. The returned value is the
            // winning inherited layout id, not a type name.
            if (label is not null) creditedByInherited[layout.Id] = label;
        }
        return creditedByInherited;
    }

    /// <summary>A member's contribution may adopt its confirmed identity only when it corroborates one unnamed
    /// inherited layout. Conflicting confirmations, ambiguity, divergence, and unmatched pages are always inert.</summary>
    private static string? InheritedLayoutCredited(
        IReadOnlyList<(string Document, HashSet<string> Members)> members,
        IReadOnlyDictionary<string, string> confirmedType, IReadOnlySet<string> unnamed,
        Func<string, PageResult?> pageOf, Func<string, float[]?> gridOf, LayoutIndex inheritedOnly)
    {
        // label holds the one type every counted member must agree on, compared without regard to
        // case.
        string? label = null;
        var votes = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (documentId, _) in members)
        {
            var page = pageOf(documentId);
            // A single member without a page or without a match makes the whole layout inert.
            if (page is null) return null;
            var match = inheritedOnly.Match(page, inkOf: _ => gridOf(documentId));
            if (match.LayoutId is not { } layoutId) return null;
            // A confirmed match supplies the document's label. An unnamed match corroborates only an unnamed
            // inherited layout, so an unrelated confirmation can neither turn an unnamed layout into a training
            // example nor pass through a generically matched distinguishing field.
            string? type;
            if (match.DocumentType is { } matchedType) type = matchedType;
            else
            {
                if (!unnamed.Contains(layoutId)) return null;
                // A member that matched an unnamed layout and has no confirmation of its own is
                // skipped and casts no vote.
                if (!confirmedType.TryGetValue(documentId, out type)) continue;
            }
            if (label is null) label = type;
            else if (!label.Equals(type, StringComparison.OrdinalIgnoreCase)) return null;
            // The member's own confirmation must also agree with the matched type, so a confirmed
            // match cannot override a conflicting confirmation.
            if (confirmedType.TryGetValue(documentId, out var confirmedLabel) &&
                !confirmedLabel.Equals(type, StringComparison.OrdinalIgnoreCase)) return null;
            // Members may vote for different inherited layouts as long as their types agree.
            votes[layoutId] = votes.GetValueOrDefault(layoutId) + 1;
        }
        // Returns the inherited id with the most votes, with ties broken by ordinal id. Example:
        // {Y:2, X:2} gives X. If every member was skipped, there are no votes and the result is
        // null.
        return votes.Count == 0 ? null : votes.OrderByDescending(vote => vote.Value).ThenBy(vote => vote.Key,
            StringComparer.Ordinal).First().Key;
    }
}
