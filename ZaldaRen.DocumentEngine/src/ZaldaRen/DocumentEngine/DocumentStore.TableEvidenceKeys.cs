/*
 * Derives a short hash key that sums up the verified table evidence a job holds for a document
 * type, so callers can tell whether that evidence has changed. ReadTableEvidenceKeys reads the
 * job, the table truth parts and per-document evidence parts on one snapshot. It first tries under
 * the read gate without cold loading and, if that is refused, tries again on a private snapshot
 * connection. LoadTableEvidenceParts builds the evidence parts with three queries: batch
 * documents, verified field names and model predictions. FoldTableEvidenceKey then filters and
 * sorts each type's matching entries, turns each usable document into a piece, and hashes the
 * pieces together with the sorted ids of documents that were set aside. The test members expose
 * load counters, a hook between lease reading and truth derivation, and checks of stored table
 * rule keys.
 */
using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// True only when both lists have the same length and each row pair has the same description,
    /// with null read as empty, and the same quantity, unit price and amount.
    /// </summary>
    private static bool SameTableText(IReadOnlyList<LineItemRow> left, IReadOnlyList<LineItemRow> right)
    {
        // Decimals are compared by their raw bits, so scale counts: 1.0 and 1.00 are numerically
        // equal but carry different scale bits and compare as different; two nulls are the same, a
        // null and a value are not.
        static bool Same(decimal? e, decimal? f) => e.HasValue ? f.HasValue && ((ReadOnlySpan<int>)decimal.GetBits(e.Value)).SequenceEqual(decimal.GetBits(f!.Value)) : f is null;

        if (left.Count != right.Count)
        {
            return false;
        }

        for (var row = 0; row < left.Count; row++)
        {
            var (e, f) = (left[row], right[row]);
            if ((e.Description ?? "") != (f.Description ?? "") || !Same(e.Quantity, f.Quantity) || !Same(e.UnitPrice, f.UnitPrice) || !Same(e.Amount, f.Amount))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// One piece per keyed document, joined with '/'; the last part is the model's predicted row
    /// count for the type, or -1 when there is none.
    /// </summary>
    private static string TableEvidencePiece(
        string documentId, string layout, string truthJson, int modelRows) =>
        documentId + "/" + layout + "/" + truthJson + "/" + modelRows;

    /// <summary>
    /// Hashes the pieces joined by '|' and the held ids joined by ',', with '#' between the two
    /// groups, and keeps the first 24 hex characters of the uppercase SHA-256 digest, which is 96
    /// bits.
    /// </summary>
    private static string TableEvidenceHash(IEnumerable<string> pieces, IEnumerable<string> held) =>
        Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Join("|", pieces) + "#" + string.Join(","  , held))))[..24];

    /// <summary>
    /// Reads the key for a single type; null when the job is missing, and also null when the type
    /// is not eligible or the evidence or truth could not be read.
    /// </summary>
    internal TableEvidenceKeyRead? TableEvidenceKey(string jobId, string typeId) =>
        ReadTableEvidenceKeys(jobId, _ => [typeId])?.SingleOrDefault().Key;

    /// <summary>
    /// Returns null when the job does not exist; otherwise one entry per id returned by typeIds, in
    /// that order, with a null key for an ineligible type or when either read failed.
    /// </summary>
    private List<(string TypeId, TableEvidenceKeyRead? Key)>? ReadTableEvidenceKeys(
        string jobId, Func<JobDefinition, IReadOnlyList<string>> typeIds)
    {
        // With StrictGateOrder on, a call made while the current thread already holds the read
        // gate is refused, since this method enters that gate itself.
        if (StrictGateOrder && Monitor.IsEntered(_readGate))
        {
            throw new InvalidOperationException(
                "Store gate order: the table evidence keys are read with the read gate held.");
        }

        JobDefinition? job = null;
        (string Id, JobDocumentTypeDefinition? Type)[] types = [];
        // These are filled by ReadLeases and used after the gate and any private snapshot have
        // been released.
        DocumentParts<TableEvidencePart>? evidence = null;
        DocumentParts<TableTruthPart>? truthParts = null;
        TableTruthRead? truth = null;
        // Reads the job, its eligible types, and the table truth and evidence parts on one
        // snapshot. True also when there is nothing to read; false when the parts could not be
        // read under the given cold-load rule.
        bool ReadLeases(SqliteTransaction transaction, ColdLoad cold)
        {
            var connection = transaction.Connection!;
            // Both parts are cleared first so that a value left from the refused first attempt
            // never carries into the second.
            truthParts = null;
            evidence = null;
            job = ReadJob(transaction, jobId);
            // A missing job ends the read successfully; the caller then returns null.
            if (job is null) return true;
            var activeJob = job;
            // A type id gets its definition only when TableEvidenceEligible accepts it; otherwise
            // the entry stays with a null type.
            types = [.. typeIds(activeJob).Select(id => (id, TableEvidenceEligible(activeJob,
                activeJob.DocumentTypes.SingleOrDefault(x => x.Id == id))
                    ? activeJob.DocumentTypes.Single(x => x.Id == id) : null))];
            // When no requested type is eligible, nothing more is read and both parts stay null,
            // so every key comes back null.
            if (!types.Any(item => item.Type is not null)) return true;
            // Under ColdLoad.Refused this may return null, which sends the read on to the private
            // snapshot.
            truthParts = ReadSideTableTruthParts(connection, transaction, jobId, cold);
            if (truthParts is null) return false;
            // Evidence comes through DeriveKept, with LoadTableEvidenceParts as the loader, under
            // the same cold-load rule as the truth parts.
            evidence = DeriveKept(connection, transaction, jobId, "read:table-evidence", "",
                (_, loadTransaction, documents) => LoadTableEvidenceParts(loadTransaction, jobId, documents),
                cold, ["batch_documents", "document_type_observations", "field_value_observations",
                    "learning_retired_observations", "correction_events", "table_prediction_observations"],
                false);
            return evidence is not null;
        }
        // The leases are read once under the read gate; when that read is refused, a private
        // snapshot connection reads them after the gate has been released.
        bool leased;
        using (var read = EnterRead())
        {
            using (var transaction = _readConnection.BeginTransaction(deferred: true))
            {
                leased = ReadLeases(transaction, ColdLoad.Refused);
            }
        }

        if (!leased)
        {
            using var own = OpenReadSnapshotConnection("table-evidence-key");
            using SqliteTransaction ownTransaction = own.BeginTransaction(deferred: true);
            // The result of the second attempt is not checked; if it also fails, the parts stay
            // null and every key comes out null.
            _ = ReadLeases(ownTransaction, ColdLoad.Here);
        }

        if (truthParts is not null && evidence is not null)
        {
            // The test hook runs after the parts are read and all connections released, before the
            // table truth is derived from them.
            AfterTableKeyDerivationsForTests?.Invoke(jobId);
            truth = KeptReadTableTruth(jobId, truthParts);
        }

        if (job is null)
        {
            return null;
        }

        var keys = new List<(string TypeId, TableEvidenceKeyRead? Key)>();
        // Shared by all types in this call, so each original path is checked on disk at most once
        // per call.
        var exists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var (typeId, type) in types)
        {
            keys.Add((typeId,
                type is not null && evidence is not null && truth is not null
                    ? FoldTableEvidenceKey(type, evidence.Parts, truth, exists)
                    : null));
        }

        return keys;
    }

    /// <summary>
    /// Builds one type's key: matching entries are gathered and sorted, documents that cannot be
    /// keyed are set aside as exhausted, each remaining document adds one piece, and the hash
    /// covers the pieces plus the sorted ids of exhausted documents that had a matching entry.
    /// </summary>
    private TableEvidenceKeyRead FoldTableEvidenceKey(
        JobDocumentTypeDefinition type,
        IReadOnlyDictionary<string, TableEvidencePart> parts,
        TableTruthRead truth,
        Dictionary<string, bool> exists)
    {
        var typeName = type.Name.Trim();
        // Documents the replay holds start out exhausted.
        var exhausted = new HashSet<string>(truth.Replay.HeldDocumentIds, StringComparer.Ordinal);
        var current = new HashSet<string>(StringComparer.Ordinal);
        var entries = new List<(string Document, TableEvidenceEntry Entry)>();
        foreach (var (documentId, part) in parts)
        {
            // A document with more than one batch row, such as the same id in two batches, is
            // exhausted; so any document keyed below has exactly one entry.
            if (part.Rows > 1)
            {
                exhausted.Add(documentId);
            }

            foreach (var entry in part.Entries)
            {
                // An entry matches when it is a candidate, its trimmed verified type equals the
                // type name up to ASCII case, and its stored type id is empty or this type's id.
                if (entry.Candidate && entry.VerifiedType is not null && SameWithoutAsciiCase(entry.VerifiedType, typeName) &&
                    (entry.TypeId.Length == 0 || entry.TypeId == type.Id))
                {
                    if (entry.Unreadable)
                    {
                        // A matching candidate whose stored JSON failed to parse stops the whole
                        // key read with a JsonException instead of being skipped.
                        throw new JsonException($"The stored document {documentId} does not read as JSON.");
                    }

                    entries.Add((documentId, entry));
                }
            }
        }

        // Ordered by verification time, then batch id, then document id, all ordinal, so piece
        // order and hence the hash do not depend on dictionary order; a null verification time
        // sorts first.
        entries.Sort((left, right) =>
        {
            var comparison = string.CompareOrdinal(left.Entry.VerifiedAt, right.Entry.VerifiedAt);
            if (comparison == 0) comparison = string.CompareOrdinal(left.Entry.BatchId, right.Entry.BatchId);
            return comparison == 0 ? string.CompareOrdinal(left.Document, right.Document) : comparison;
        });

        var pieces = new List<string>();
        foreach (var (documentId, entry) in entries)
        {
            // current collects every document with a matching entry; only these can appear among
            // the held ids in the hash.
            current.Add(documentId);
            if (!entry.Parsed)
            {
                exhausted.Add(documentId);
            }
        }

        foreach (var (documentId, entry) in entries)
        {
            if (exhausted.Contains(documentId))
            {
                continue;
            }

            // An entry is keyed only when every original path is still on disk; `exists` asks the
            // file system once per path. An entry with a missing original is skipped without
            // folding it, and an entry with no paths passes this check.
            if (entry.Paths.Any(path => !(exists.TryGetValue(path, out var present) ? present : exists[path] = File.Exists(path))))
            {
                continue;
            }

            // A document without pages, or whose replay holds an empty table, has nothing to key.
            var found = truth.Replay.RowsByDocument.TryGetValue(documentId, out var table);
            // Example: a document whose replay rows are an empty list is exhausted here; one with
            // no replay entry at all passes and is dropped further down without becoming
            // exhausted.
            if (!entry.HasPages || found && table.Count == 0)
            {
                exhausted.Add(documentId);
                continue;
            }

            // Each verified field name is mapped by case-insensitive name to a non-line-items
            // field of the type; two names landing on one field, such as 'Total' and 'total', mark
            // the document exhausted. Names matching no field are ignored.
            var covered = new HashSet<string>(StringComparer.Ordinal);
            var overlaps = false;
            foreach (var name in entry.FieldNames)
            {
                if (type.Fields.SingleOrDefault(x => !x.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) &&
                        x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } field)
                {
                    overlaps |= !covered.Add(field.Id);
                }
            }

            if (overlaps)
            {
                exhausted.Add(documentId);
                continue;
            }

            // A document whose replay holds no table adds no piece.
            if (!found)
            {
                continue;
            }

            // The truth JSON is built once per document and cached in truth.Json, with null
            // descriptions written as empty strings.
            var truthJson = truth.Json.GetOrAdd(documentId, id =>
                TableTruthJson(truth.Replay.RowsByDocument[id].Select(row => row with { Description = row.Description ?? "" })));
            // An entry without a recognised layout is keyed as 'unrecognised'.
            pieces.Add(TableEvidencePiece(
                documentId, entry.Layout ?? "unrecognised", truthJson,
                parts[documentId].ModelRows.GetValueOrDefault(type.Id, -1)));
        }

        // Held ids without a matching entry for this type are left out. Example: the replay holds
        // A and B, only A has a matching entry, so the fold is [A].
        var fold = current.Where(exhausted.Contains).Order(StringComparer.Ordinal).ToArray();
        // The key carries the hash, the number of pieces and the number of held documents.
        return new TableEvidenceKeyRead(TableEvidenceHash(pieces, fold), pieces.Count, fold.Length);
    }

    /// <summary>
    /// Called with the job id after the leases are read and before the table truth is derived.
    /// </summary>
    internal Action<string>? AfterTableKeyDerivationsForTests { get; set; }

    /// <summary>
    /// Returns the rule key from ReadTableExamples together with the learned example count and its
    /// rows value, or null when ReadTableExamples returns nothing.
    /// </summary>
    internal TableEvidenceKeyRead? ReadTableExamplesKeyForTests(string jobId, string typeId) =>
        ReadTableExamples(jobId, typeId) is (_, var learned, var rows, var ruleKey)
            ? new TableEvidenceKeyRead(ruleKey, learned.Count, rows) : null;

    /// <summary>
    /// True when every active type with a line-items field and at least two learned examples has a
    /// stored rule key equal to the current one; a missing job counts as current, and types with
    /// fewer examples are not checked.
    /// </summary>
    internal bool TableRulesCurrentInFullForTests(string jobId)
    {
        var job = ReadJob(jobId);
        if (job is null)
        {
            return true;
        }

        foreach (var type in job.DocumentTypes.Where(type => type.Status == "active" &&
                     type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))))
        {
            if (ReadTableExamples(jobId, type.Id) is (_, var learned, _, var ruleKey) && learned.Count >= 2)
            {
                ReadTableRuleSet(jobId, type.Id, out var stored);
                if (stored != ruleKey)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Only A to Z are folded to lower case, so 'Invoice' and 'INVOICE' match but 'É' and 'é' do
    /// not; strings of different lengths never match.
    /// </summary>
    private static bool SameWithoutAsciiCase(string left, string right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        for (var position = 0; position < left.Length; position++)
        {
            var (first, second) = (left[position], right[position]);
            if (first != second)
            {
                if (first is >= 'A' and <= 'Z') first += (char)('a' - 'A');
                if (second is >= 'A' and <= 'Z') second += (char)('a' - 'A');
                if (first != second)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Each retained original path is made absolute, so one file given in different forms shares
    /// one entry in the exists cache; a path GetFullPath rejects is kept as it stands.
    /// </summary>
    private static string[] OriginalPathsOf(IEnumerable<PageResult> pages) =>
        RetainedOriginals.Paths(pages, path =>
        {
            try { return Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
        });

    /// <summary>
    /// Each counter is read atomically on its own, not both together.
    /// </summary>
    internal (long Documents, long Whole) TablePartsLoadedForTests =>
        (Interlocked.Read(ref _tablePartDocumentsLoaded), Interlocked.Read(ref _tablePartFullLoads));

    // Only loads on a reader connection are counted: a keyed load adds the number of documents
    // it wanted, a whole-corpus load adds one.
    private void CountTablePartsLoaded(SqliteConnection connection, IReadOnlyCollection<string>? documents)
    {
        if (ReferenceEquals(connection, _writerConnection))
        {
            return;
        }

        if (documents is null)
        {
            Interlocked.Increment(ref _tablePartFullLoads);
        }
        else
        {
            Interlocked.Add(ref _tablePartDocumentsLoaded, documents.Count);
        }
    }

    // Reads what the table-evidence foldings need for each document in `documents`, or for every
    // document of the job when `documents` is null: the candidate rows first, then the verified
    // field names of the readable candidates, then the model's predicted row counts.
    private Dictionary<string, TableEvidencePart> LoadTableEvidenceParts(
        SqliteTransaction? transaction, string jobId, IReadOnlyCollection<string>? documents)
    {
        // Without a transaction the load runs on the shared read connection.
        var connection = transaction?.Connection ?? _readConnection;
        CountTablePartsLoaded(connection, documents);
        var work = new Dictionary<string, List<TableEvidenceEntry>>(StringComparer.Ordinal);
        var candidates = new List<(string Document, TableEvidenceEntry Entry)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Every batch row of the job comes back, with or without a type observation. Column 6
            // holds the document JSON, which makes the row a candidate, only for a row in a listed
            // workflow state with pages, verified by a type correction or verification and passing
            // TeachesType. The layout column is read only from valid JSON.
            command.CommandText = $"""
                SELECT b.document_id, b.batch_id,
                       CASE WHEN json_valid(b.document_json) THEN json_extract(b.document_json, '$.recognisedLayoutId') END,
                       o.verified_at, TRIM(o.verified_type), COALESCE(b.document_type_id, ''),
                       CASE WHEN b.workflow_state IN ('active','frozen','exported','deleted','training') AND b.page_count > 0
                                 AND o.verified_at IS NOT NULL AND o.verification_source IN ($corrected, $verified)
                                 AND {TeachesType("o", "$job")}
                            THEN b.document_json END
                FROM {DrivenBy(documents)} batch_documents b {IndexedBy(documents, "ix_batch_documents_document_key")}
                LEFT JOIN learning_document_type_observations o
                  ON o.job_id = b.job_id AND o.batch_id = b.batch_id AND o.document_id = b.document_id
                WHERE b.job_id = $job AND {DrivenMatch(documents, "b.document_id")};
                """;
            command.Parameters.AddWithValue("$job", jobId);
            // A null filter is sent as SQL NULL.
            command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
            command.Parameters.AddWithValue("$corrected", "document-type-correction");
            command.Parameters.AddWithValue("$verified", "document-type-verified");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetString(0);
                // Parsed needs the JSON to deserialize to a document whose id equals the row's id;
                // a JSON error marks it unreadable instead, and any other mismatch leaves both
                // flags false.
                var stored = !reader.IsDBNull(6);
                var parsed = false;
                var unreadable = false;
                var hasPages = false;
                var originals = Array.Empty<string>();
                if (stored)
                {
                    try
                    {
                        var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(6), _json);
                        var pageRows = document?.Pages;
                        if (document is not null && document.Id == id)
                        {
                            parsed = true;
                            hasPages = pageRows is { Count: > 0 };
                            originals = OriginalPathsOf(document.Pages ?? []);
                        }
                    }
                    catch (JsonException)
                    {
                        unreadable = true;
                    }
                }

                var entry = new TableEvidenceEntry
                {
                    BatchId = reader.GetString(1),
                    Layout = reader.IsDBNull(2) ? null : Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture),
                    Candidate = stored,
                    VerifiedAt = reader.IsDBNull(3) ? null : reader.GetString(3),
                    VerifiedType = reader.IsDBNull(4) ? null : reader.GetString(4),
                    TypeId = reader.GetString(5),
                    Parsed = parsed,
                    Unreadable = unreadable,
                    HasPages = hasPages,
                    Paths = originals
                };
                // Each row adds one entry under its document id, so a document listed twice gets
                // two entries and a Rows count of 2.
                if (!work.TryGetValue(id, out var entries))
                {
                    work[id] = entries = [];
                }

                entries.Add(entry);
                // Only parsed candidates get their field names looked up.
                if (stored && parsed)
                {
                    candidates.Add((id, entry));
                }
            }
        }

        if (candidates.Count > 0)
        {
            // Field names are shared through one string per distinct text, since candidates
            // usually carry the same names.
            var names = $"""
                SELECT field_name FROM learning_field_value_observations
                WHERE job_id = $job AND batch_id = $batch AND document_id = $document
                  AND verified_at IS NOT NULL AND verified_value IS NOT NULL
                  AND {TeachesField("learning_field_value_observations", "$job")}
                  AND verification_source IN ($corrected, $verified);
                """;
            // One command serves all candidates; only the batch and document parameter values
            // change per run.
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = names;
            command.Parameters.AddWithValue("$job", jobId);
            var batch = command.Parameters.Add("$batch", SqliteType.Text);
            var document = command.Parameters.Add("$document", SqliteType.Text);
            command.Parameters.AddWithValue("$corrected", "field-value-correction");
            command.Parameters.AddWithValue("$verified", "field-value-verified");
            var grouped = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (id, entry) in candidates)
            {
                batch.Value = entry.BatchId;
                document.Value = id;
                var fieldNames = new List<string>();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var name = reader.GetString(0);
                    // grouped hands back the first string seen for a name, so repeated names share
                    // one instance.
                    fieldNames.Add(grouped.TryAdd(name, name) ? name : grouped[name]);
                }

                entry.FieldNames = [.. fieldNames];
            }
        }

        var model = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Rows come ordered by batch then document, and TryAdd keeps the first accepted
            // prediction per document and type, so the earliest batch with a usable prediction
            // wins.
            command.CommandText = "SELECT document_id, type_id, predicted_rows_json FROM table_prediction_observations\n"
                + $"WHERE job_id = $job AND {OnlyDocuments(documents, "document_id", false)}\n"
                + "ORDER BY batch_id, document_id;";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetString(0);
                // Predictions for documents without a batch row are ignored.
                if (!work.ContainsKey(id))
                {
                    continue;
                }

                try
                {
                    // A JSON null reads as an empty list, giving a predicted count of 0.
                    var predicted = JsonSerializer.Deserialize<List<LineItemRow>>(reader.GetString(2), _json) ?? [];
                    // Rows predicted by a table rule or a layout are the engine's own product,
                    // not evidence of what the model read.
                    if (predicted.Any(row => (row.Source ?? "").StartsWith("table-rule:", StringComparison.Ordinal) ||
                                             (row.Source ?? "").StartsWith("layout-", StringComparison.Ordinal)))
                    {
                        // One rule- or layout-sourced row discards that whole prediction, so a
                        // later batch's prediction for the same type can still be kept.
                        continue;
                    }

                    if (!model.TryGetValue(id, out var folding)) model[id] = folding = new();
                    folding.TryAdd(reader.GetString(1), predicted.Count);
                }
                catch (JsonException)
                {
                    // A prediction that does not read as rows counts as no model.
                }
            }
        }

        // Every document with a batch row gets a part holding its entry count, its entries and its
        // model counts, with an empty map when no prediction was kept.
        return work.ToDictionary(pair => pair.Key,
            pair => model.TryGetValue(pair.Key, out var folding)
                ? new TableEvidencePart(pair.Value.Count, pair.Value, folding) : new(pair.Value.Count, pair.Value, new Dictionary<string, int>()),
            StringComparer.Ordinal);
    }

}
