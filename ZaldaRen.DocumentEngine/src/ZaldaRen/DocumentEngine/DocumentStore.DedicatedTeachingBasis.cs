/*
 * Loads, per job, the inputs that teaching is built from in SQLite: each document's source pages,
 * the dedicated teaching basis linking (kind, field) answer keys to documents and source pages,
 * per-layout member sets, and ordered verified document-type rows. Both page queries run inside
 * DeriveByDocument, whose lambda receives a documents value and turns it into SQL through
 * DrivenBy, IndexedBy, DrivenJoin, DrivenMatch and a $documents parameter. The results come back
 * as DocumentParts with a revision. Callers keep per-job results in lock-guarded dictionaries and
 * reuse them while the revision or list reference is unchanged.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Groups the job's page rows by document into (path, page, hash) lists, with null columns read
    /// as null or page 0. Each list is paired with the teaching candidate
    /// TeachingSelection.Candidate builds from it.
    /// </summary>
    private DocumentParts<SourcePagesPart> TeachingSourcePageParts(
        string jobId,
        SqliteTransaction transaction) =>
        DeriveByDocument<SourcePagesPart>(
            transaction,
            jobId,
            "teaching-source-pages",
            string.Empty,
            documents =>
            {
                var selected = new Dictionary<
                    string,
                    List<(string Path, int Page, string Hash)>>(StringComparer.Ordinal);
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // The ORDER BY puts each document's pages in page_position order, so every
                    // list below keeps that order.
                    command.CommandText = $"""
                        SELECT p.document_id,p.source_path,p.source_page_number,p.teaching_source_hash
                        FROM {DrivenBy(documents)} batch_pages p {IndexedBy(documents, "ix_batch_pages_document_key")} {DrivenJoin(documents)}JOIN batch_documents d ON d.batch_id=p.batch_id AND d.document_id=p.document_id
                        WHERE d.job_id=$job AND {DrivenMatch(documents, "p.document_id")}
                        ORDER BY p.batch_id, p.document_id, p.page_position;
                        """;
                    command.Parameters.AddWithValue("$job", jobId);
                    command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        var documentId = reader.GetString(0);
                        // Document ids are compared ordinally, so ids that differ only in case get
                        // separate lists.
                        if (!selected.TryGetValue(documentId, out var pages))
                            pages = selected[documentId] = [];
                        pages.Add((
                            reader.IsDBNull(1) ? null : reader.GetString(1),
                            reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                            reader.IsDBNull(3) ? null : reader.GetString(3)));
                    }
                    return selected.ToDictionary(
                        pair => pair.Key,
                        pair => new SourcePagesPart(
                            pair.Value,
                            TeachingSelection.Candidate(pair.Key, 0, pair.Value)),
                        StringComparer.Ordinal);
                }
            });

    /// <summary>
    /// Returns the teaching basis for a job, updating cached state in place when only some answer
    /// keys or source pages changed. Spent entries are (kind, field, document) triples whose
    /// documents stay linked to their key even after the key's answers change.
    /// </summary>
    private DedicatedTeachingBase DedicatedTeachingBasis(
        string jobId,
        SqliteTransaction transaction,
        HashSet<(string Kind, string Field, string DocumentId)> spent)
    {
        var current = DedicatedAnswerIndex(jobId, transaction);
        var currentSources = TeachingSourcePageParts(jobId, transaction);
        // Gives the spent set one canonical form so a change can be detected by comparing strings;
        // {("type","date","d2"),("type","date","d1")} becomes "type|date|d1;type|date|d2".
        var currentSpent = string.Join(";", spent
            .Select(item => $"{item.Kind}|{item.Field}|{item.DocumentId}")
            .Order(StringComparer.Ordinal));
        lock (_dedicatedTeaching)
        {
            var previous = IncrementalDerivations
                ? _dedicatedTeaching.GetValueOrDefault(jobId)
                : null;
            // Cached state is reused only when incremental derivation is on, the spent set is
            // identical and ChangedSince yields a list of changed documents; a null result forces
            // a full rebuild.
            var changedSources = previous is null || previous.Spent != currentSpent
                ? null
                : currentSources.ChangedSince(previous.Pages);
            if (previous is null || changedSources is null)
            {
                var spentGroups = spent.GroupBy(item => (item.Kind, item.Field));
                var spentByKey = spentGroups.ToDictionary(group => group.Key,
                    group => group.Select(item => item.DocumentId).ToHashSet(StringComparer.Ordinal));
                previous = new()
                {
                    Spent = currentSpent,
                    SpentByKey = spentByKey
                };
                // The Basis object is created only when state is rebuilt, and this same instance
                // is returned on later incremental calls.
                previous.Basis = new(
                    previous.Observations,
                    new KeysOfView(previous.KeysOf),
                    previous.Originals,
                    previous.Known,
                    spentByKey,
                    previous.UsedPages,
                    previous.Eligible);
                // Spent documents are linked to their keys first, so they count as users of the
                // key even with no current answer.
                foreach (var (key, ids) in spentByKey)
                    foreach (var documentId in ids)
                        AddDocumentKey(previous, documentId, key);
                changedSources = null;
            }
            // A key counts as changed if its version differs or it disappeared. With cached
            // versions {A:3,B:5} and current {A:3,B:6,C:1}, B and C are changed; A is not. After a
            // rebuild the Versions map starts out empty, so every current key counts as changed.
            var changedKeys = new HashSet<(string Kind, string Field)>();
            foreach (var (key, sourceVersion) in current.KeyVersions)
                if (previous.Versions.GetValueOrDefault(key) != sourceVersion)
                    changedKeys.Add(key);
            foreach (var key in previous.Versions.Keys)
                if (!current.KeyVersions.ContainsKey(key))
                    changedKeys.Add(key);
            foreach (var key in changedKeys)
            {
                // Unlinks only documents that are not spent for this key, so the spent links added
                // at rebuild survive answer changes.
                foreach (var documentId in previous.Known.GetValueOrDefault(key) ?? [])
                    if (previous.SpentByKey.GetValueOrDefault(key)?.Contains(documentId) != true)
                        RemoveDocumentKey(previous, documentId, key);
                previous.Known.Remove(key);
                previous.Observations.Remove(key);
                previous.Eligible.Remove(key);
                if (current.ByKey.TryGetValue(key, out var answers))
                {
                    // Blank answers are dropped; a key whose answers are all blank ends up with no
                    // Observations or Known entry.
                    var examples = answers
                        .Where(answer => !answer.Blank)
                        .Select(answer => answer.Example)
                        .ToList();
                    if (examples is { Count: > 0 })
                    {
                        previous.Observations[key] = examples;
                        previous.Known[key] = examples.Select(answer => answer.DocumentId)
                            .ToHashSet(StringComparer.Ordinal);
                        foreach (var documentId in previous.Known[key])
                            AddDocumentKey(previous, documentId, key);
                    }
                }
                // Recording the current version (or dropping it) makes the next call treat this
                // key as unchanged.
                if (current.KeyVersions.TryGetValue(key, out var version)) previous.Versions[key] = version;
                else previous.Versions.Remove(key);
            }
        // Despite its name, this set holds answer keys whose used pages must be recomputed, seeded
        // with every changed key.
        var updatedDocuments = new HashSet<(string Kind, string Field)>(changedKeys);
        IEnumerable<string> documents;
        // Incrementally, only documents with changed sources plus those known or spent under a
        // changed key need their originals refreshed; after a rebuild every linked document does.
        if (changedSources is not null)
        {
            var changed = new List<string>(changedSources);
            changed.AddRange(changedKeys.SelectMany(field => (previous.Known.GetValueOrDefault(field) ??
                    new HashSet<string>(StringComparer.Ordinal))
                .Concat(previous.SpentByKey.GetValueOrDefault(field) ??
                    new HashSet<string>(StringComparer.Ordinal))));
            documents = changed;
        }
        else
        {
            documents = previous.KeysOf.Keys.ToList();
        }
        // Every key of a document whose source changed needs its used pages recomputed, since that
        // document's original may now list different pages.
        foreach (var documentId in (IEnumerable<string>?)changedSources ?? previous.KeysOf.Keys)
        {
            foreach (var key in previous.KeysOf.GetValueOrDefault(documentId) ??
                     new HashSet<(string Kind, string Field)>())
                updatedDocuments.Add(key);
        }
        // Also visits originals whose document lost all its key links, so those stale entries are
        // removed.
        foreach (var documentId in documents.Concat(
                     previous.Originals.Keys.Where(id => !previous.KeysOf.ContainsKey(id)).ToList()))
        {
            // An original is kept only while the document is linked to some key and still has a
            // source-pages part.
            if (previous.KeysOf.ContainsKey(documentId) &&
                currentSources.Parts.TryGetValue(documentId, out var source))
                previous.Originals[documentId] = source.Candidate;
            else previous.Originals.Remove(documentId);
        }
        foreach (var key in updatedDocuments)
        {
            var pages = previous.Known.GetValueOrDefault(key) ?? new HashSet<string>(StringComparer.Ordinal);
            // Used pages are the union of source pages from the originals of every known or spent
            // document for the key.
            var used = pages.Concat(previous.SpentByKey.GetValueOrDefault(key) ??
                    new HashSet<string>(StringComparer.Ordinal))
                .SelectMany(id => previous.Originals.GetValueOrDefault(id)?.SourcePages ?? [])
                .ToHashSet(StringComparer.Ordinal);
            // An empty set is still stored for a key that is known or spent, so an existing key
            // with no pages stays distinguishable from an absent key.
            if (used.Count > 0 || previous.Known.ContainsKey(key) || previous.SpentByKey.ContainsKey(key))
                previous.UsedPages[key] = used;
            else previous.UsedPages.Remove(key);
        }
        // Records which source revision this state reflects, which ChangedSince uses on the next
        // call.
        previous.Pages = currentSources.Revision;
        if (IncrementalDerivations)
            _dedicatedTeaching[jobId] = previous;
        return previous.Basis;
        }
    }

    /// <summary>
    /// True when both hold the same list instance or the same set of page strings ignoring order
    /// and duplicates. A null list on either side counts as empty, so null and [] compare equal.
    /// </summary>
    private static bool SamePages(TeachingCandidate candidate, TeachingCandidate? stored) =>
        ReferenceEquals(candidate.SourcePages, stored?.SourcePages) ||
            new HashSet<string>(candidate.SourcePages ?? [], StringComparer.Ordinal)
                .SetEquals(stored?.SourcePages ?? []);

    /// <summary>
    /// Returns each layout paired with its member ids as an ordinal set, or null when there are no
    /// layouts. The result is cached per job and reused only while TeachingLayouts returns the very
    /// same list instance.
    /// </summary>
    private IReadOnlyList<(LayoutSnapshotEntry Layout, HashSet<string> Members)>? TeachingLayoutMembers(
        string jobId, SqliteTransaction transaction)
    {
        var layouts = TeachingLayouts(jobId, transaction);
        if (layouts is null)
            return null;
        lock (_layoutMemberSets)
            if (_layoutMemberSets.TryGetValue(jobId, out var cached) &&
                ReferenceEquals(cached.Layouts, layouts))
                return cached.Rows;
        List<(LayoutSnapshotEntry Layout, HashSet<string> Members)> membersRows = [];
        // A layout whose Members is null gets an empty set.
        membersRows.AddRange(layouts.Select(layout => (
            layout,
            (layout.Members ?? []).ToHashSet(StringComparer.Ordinal))));
        var members = membersRows;
        lock (_layoutMemberSets)
            _layoutMemberSets[jobId] = (layouts, members);
        return members;
    }

    /// <summary>
    /// Reads, per document, its document-type observations that have a verified type and a
    /// verification time, come from a correction or a verification, and pass the TeachesType
    /// filter. Each row carries the first page's source pages.
    /// </summary>
    private DocumentParts<List<TableSourceRow>> TableSourceRowParts(
        string jobId,
        SqliteTransaction transaction) => DeriveByDocument<List<TableSourceRow>>(
        transaction, jobId, "table-sources", string.Empty, documents =>
        {
            var result = new Dictionary<string, List<TableSourceRow>>(StringComparer.Ordinal);
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The LEFT JOIN on page_position 0 keeps documents without a first page; their source
            // path and hash are then null and the page number is 0.
            command.CommandText = $"""
                SELECT d.document_id,o.verified_type,d.page_count,p.page_number,
                       p.source_path,p.source_page_number,p.teaching_source_hash,o.verified_at,o.rowid
                FROM {DrivenBy(documents)} batch_documents d {IndexedBy(documents, "ix_batch_documents_document_key")}
                {DrivenJoin(documents)}JOIN document_type_observations o ON o.job_id=d.job_id AND o.batch_id=d.batch_id AND o.document_id=d.document_id
                LEFT JOIN batch_pages p ON p.batch_id=d.batch_id AND p.document_id=d.document_id AND p.page_position=0
                WHERE d.job_id=$job AND o.verified_at IS NOT NULL AND o.verified_type IS NOT NULL
                  AND {TeachesType("o", "$job")}
                  AND o.verification_source IN ($corrected,$verified)
                  AND {DrivenMatch(documents, "d.document_id")};
                """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$corrected", "document-type-correction");
            command.Parameters.AddWithValue("$verified", "document-type-verified");
            command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var documentId = reader.GetString(0);
                var selection = TeachingSelection.Candidate(documentId, 0, new[] {
                    (
                        reader.IsDBNull(4) ? null : reader.GetString(4),
                        reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                        reader.IsDBNull(6) ? null : reader.GetString(6)) });
                if (!result.TryGetValue(documentId, out var rows))
                    result[documentId] = rows = [];
                // The leading tuple (verified_at, document id, observation rowid) is the sort key
                // used by TableSourceRowsWithParts; the verified type is trimmed of surrounding
                // whitespace.
                rows.Add(new((
                        reader.GetString(7),
                        documentId,
                        reader.GetInt64(8)),
                    new(
                        reader.GetString(1).Trim(),
                        reader.GetInt32(2),
                        reader.IsDBNull(3) ? null : reader.GetInt32(3),
                        selection.SourcePages)));
            }
            return result;
        });

    private IReadOnlyList<TableSourceRow> TableSourceRows(
        string jobId,
        SqliteTransaction transaction) => TableSourceRowsWithParts(jobId, transaction).Rows;

    /// <summary>
    /// Flattens the per-document rows into one list sorted by verification time, then document id,
    /// then rowid. The sorted list is cached per job and reused while the parts revision is
    /// unchanged.
    /// </summary>
    private (IReadOnlyList<TableSourceRow> Rows, DocumentParts<List<TableSourceRow>> Parts)
        TableSourceRowsWithParts(string jobId, SqliteTransaction transaction)
    {
        var parts = TableSourceRowParts(jobId, transaction);
        lock (_tableSources)
        {
            // The sorted list is always stored below, but it is read back only when incremental
            // derivation is on.
            if (IncrementalDerivations && _tableSources.TryGetValue(jobId, out var cached) &&
                cached.Revision == parts.Revision) return (cached.Rows, parts);
            var rows = parts.Parts.Values.SelectMany(list => list).ToList();
            rows.Sort(static (left, right) =>
            {
                // verified_at is compared as an ordinal string, so the ordering follows the stored
                // text. Rows with the same time and document fall back to rowid, so rowid 7 comes
                // before 12.
                var comparison = string.CompareOrdinal(left.Order.Item1, right.Order.Item1);
                if (comparison == 0)
                    comparison = string.CompareOrdinal(left.Order.Item2, right.Order.Item2);
                return comparison == 0
                    ? left.Order.Item3.CompareTo(right.Order.Item3)
                    : comparison;
            });
            _tableSources[jobId] = (parts.Revision, rows);
            return (rows, parts);
        }
    }
}
