/*
 * Restores a job's documents from an exported training set and tracks each import in
 * job_imported_truth by identity. OwnCopiesOf picks out the incoming identities the job already
 * holds. RestoreChunk copies each document's page images and OCR into a fresh work folder, records
 * the identities as pending with a hold mark, and saves them as one "training-" batch.
 * CompleteRestored then lays readings, imported answers, times and capture dates on that batch.
 * FinishRestore turns pending rows to done and lifts the holds, while RollBackUnsaved removes
 * pending rows, hold marks and work folders whose batch was never saved.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns the incoming identities this job already has. An identity counts either as a
    /// finished import or when rehashing the current preview images of one of the job's own
    /// content-keyed documents yields that same identity. The result never holds an identity absent
    /// from incoming.
    /// </summary>
    private HashSet<string> OwnCopiesOf(string jobId, IReadOnlyList<JobTrainingSetDocument> incoming)
    {
        // Identities compare ordinally and are case-sensitive, unlike the content hashes below.
        var wanted = incoming.Select(document => document.Identity).ToHashSet(StringComparer.Ordinal);
        // Identities this job already imported count as own copies whatever their pages.
        var set = ReadSnapshot((connection, transaction) => KnownIdentities(connection, transaction, jobId));
        // Narrowing to wanted keeps finished imports from other sets out of the result.
        set.IntersectWith(wanted);
        // Only an incoming document keyed by its content can be a copy of one of this job's own
        // documents; with none, the page scan is skipped.
        var hashes = incoming.Select(document => document.SourceKey)
            .Where(key => key.StartsWith(ContentKeyPrefix, StringComparison.Ordinal))
            .Select(key => key[ContentKeyPrefix.Length..])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (hashes.Count == 0) return set;
        // A key "content:AB12" contributes "AB12"; the set ignores case and the query upper-cases
        // both sides, so a stored "ab12" matches too.
        foreach (var document in ReadSnapshot((connection, transaction) => OwnContentDocuments(connection, transaction, jobId, hashes)))
        {
            // A single missing page image makes the document's identity incomputable, so it is
            // skipped rather than hashed partially. Pages are hashed in page order, as exported.
            var files = new List<string>();
            foreach (var page in document.Pages.OrderBy(page => page.Number))
            {
                // A page without a preview path or file clears the hashes gathered so far, so the
                // Count check below skips the whole document; a document with no pages is skipped
                // the same way.
                if (string.IsNullOrWhiteSpace(page.PreviewPath) || !File.Exists(page.PreviewPath)) { files.Clear(); break; }
                using var stream = File.OpenRead(page.PreviewPath);
                // Each page contributes the hex form of the SHA-256 of its preview file's bytes.
                files.Add(JobTrainingSets.Hex(SHA256.HashData(stream)));
            }
            if (files.Count == 0) continue;
            // The identity is the one an export of this document would carry; only identities
            // among the incoming documents are added.
            var id = JobTrainingSets.Identity(LearningSplit.SourceKey(document), files);
            if (wanted.Contains(id)) set.Add(id);
        }
        return set;
    }

    /// <summary>
    /// Marks a source key naming content; the rest of the key is the teaching hash matched against
    /// a document's first page.
    /// </summary>
    private const string ContentKeyPrefix = "content:";

    /// <summary>The identities this job has already imported from training sets.</summary>
    private static HashSet<string> KnownIdentities(SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only rows in state 'done' count; rows left pending by an unfinished restore are not
        // returned.
        command.CommandText = "SELECT identity FROM job_imported_truth WHERE job_id = $j AND state = 'done';";
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        var identities = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) identities.Add(reader.GetString(0));
        return identities;
    }

    /// <summary>This job's own documents whose first page carries one of the teaching hashes.</summary>
    private List<DocumentResult> OwnContentDocuments(SqliteConnection connection, SqliteTransaction transaction, string jobId,
        IReadOnlySet<string> hashes)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // json_valid filters malformed rows before extraction, and only the first page's
        // teachingSourceHash is tested, upper-cased on both sides.
        command.CommandText = """
            SELECT document_json FROM batch_documents
            WHERE job_id = $j AND workflow_state IN ('active', 'training') AND json_valid(document_json)
              AND upper(json_extract(document_json, '$.pages[0].teachingSourceHash'))
                  IN (SELECT upper(value) FROM json_each($hashes));
            """;
        command.Parameters.AddWithValue("$j", jobId);
        // The hashes travel as one JSON array unpacked by json_each, so any number of them needs a
        // single placeholder.
        command.Parameters.AddWithValue("$hashes", JsonSerializer.Serialize(hashes));
        using var reader = command.ExecuteReader();
        var documents = new List<DocumentResult>();
        while (reader.Read())
            if (JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json) is { } document)
                documents.Add(document);
        return documents;
    }

    /// <summary>
    /// Restores one chunk as a single new batch and returns the number restored and the number that
    /// could not be loaded. A document is prepared only when each of its pages has OCR, an image
    /// inside the folder and a matching image hash. The saved batch id is appended to batches, and
    /// the imported answers are applied after the work root is released.
    /// </summary>
    private System.ValueTuple<int, int> RestoreChunk(
        JobDefinition job,
        IReadOnlyList<(JobTrainingSetDocument Document, JobDocumentTypeDefinition Type)> chunk,
        string folder,
        IReadOnlyDictionary<string, string> layoutIds,
        string originJson,
        DateTimeOffset completedAt,
        List<string> batches)
    {
        var jobId = job.Id;
        // One GUID names both the batch ("training-<n>") and its work folder ("batch-<n>");
        // RollBackUnsaved rebuilds the folder path from the batch id on that basis.
        var suffix = Guid.NewGuid().ToString("N");
        var batchId = "training-" + suffix;
        var workName = "batch-" + suffix;
        var workRoot = Path.Combine(_dataRoot, "work", workName);
        // Claimed before anything is written into it; the finally releases it whether the chunk
        // saves, returns early or throws.
        ClaimJobWorkRoot(jobId, workName);
        var unloadable = 0;
        var prepared =
            new List<(DocumentResult Result, JobTrainingSetDocument Document, JobDocumentTypeDefinition Type)>();
        // Reading ids already used by documents of these types; adding to it also reserves ids
        // taken earlier in this chunk.
        var identitiesInUse = DocumentIdentitiesInUse(chunk.Select(item => item.Type.Id));
        try
        {
            Directory.CreateDirectory(workRoot);
            foreach (var (document, type) in chunk)
            {
                var pages = new List<(JobTrainingSetPage Page, string File, PageResult Ocr)>();
                foreach (var page in document.Pages)
                {
                    var ocrPath = EntryInFolder(folder, page.Ocr);
                    var imagePath = EntryInFolder(folder, page.Image);
                    // An entry escaping the folder gives a null path, so its OCR or image is
                    // missing and the page fails.
                    PageResult? ocr = ocrPath is null ? null : ReadEntry<PageResult>(ocrPath);
                    // the image hash again: a changed regeneration under the same name would
                    // reconstruct a result around a picture its pages did not record
                    var file = Path.Combine(workRoot, Path.GetFileName(page.Image));
                    if (ocr is null || imagePath is null || !CopyChecked(imagePath, file, page.ImageSha256))
                    {
                        // One failing page discards the pages gathered so far, so a document is
                        // restored whole or not at all.
                        pages.Clear();
                        break;
                    }
                    pages.Add((page, file, ocr));
                }
                if (pages.Count == 0) { unloadable++; continue; }
                // Maps the 1-based position among the loaded pages to the page's own number: pages
                // numbered 3 and 5 give {1: 3, 2: 5}. It is filled while ToList builds the OCR
                // list, which runs before RestoredReading is called.
                var numbers = new Dictionary<int, int>();
                // The reading keeps its exported id when it has 1 to 128 characters and is not yet
                // in use; otherwise, including a second document of the chunk with the same id, it
                // gets a fresh GUID.
                var readings = RestoredReading(
                    document,
                    type,
                    pages.Select((item, index) =>
                    {
                        numbers[index + 1] = item.Page.Number;
                        return item.Ocr;
                    }).ToList(),
                    numbers,
                    layoutIds,
                    document.Reading.Id is { Length: > 0 and <= 128 } kept && identitiesInUse.Add(kept)
                        ? kept
                        : Guid.NewGuid().ToString());
                prepared.Add((readings, document, type));
            }
            // With nothing prepared no batch or pending row is written, and the finally still
            // releases the work root.
            if (prepared.Count == 0) return (0, unloadable);
            var origin = JsonSerializer.Deserialize<JobTrainingSetOrigin>(originJson, _json)!;
            // Each document keeps its source key, and its origins chain ends with this import.
            var provenance = prepared.ToDictionary(
                item => item.Document.Identity,
                item => ((string?)item.Document.SourceKey,
                    (string?)JsonSerializer.Serialize((item.Document.Origins ?? []).Append(origin).ToList(), _json)),
                StringComparer.Ordinal);
            // Pending rows and hold marks are written before the batch is saved, so a restore
            // stopped between the two leaves pending rows without a batch, the case
            // RollBackUnsaved removes.
            RecordPending(jobId, batchId, prepared.Select(item => (item.Document.Identity, item.Result.Id)), originJson, provenance: provenance);
            RestoreStageForTests?.Invoke("before-save", prepared.Count);
            // completedAt fills both time fields, and the batch holds every prepared result with
            // an empty string list.
            SaveBatch(jobId, new ProcessResult(
                batchId,
                completedAt,
                completedAt,
                prepared.Select(item => item.Result).ToList(),
                Array.Empty<string>()), null, null, null, null, true);
            // Added only after the save returns, so a failed save leaves the id out of batches.
            batches.Add(batchId);
            RestoreStageForTests?.Invoke("saved", prepared.Count);
        }
        finally { ReleaseJobWorkRoot(jobId, workName); }
        // Runs outside the try, after the work root is released; a throw here leaves the batch
        // saved and its rows pending.
        CompleteRestored(job, batchId, prepared, originJson);
        RestoreStageForTests?.Invoke("confirmed", prepared.Count);
        return (prepared.Count, unloadable);
    }

    /// <summary>The full path of a training set's entry when it lies within its folder; null otherwise.</summary>
    private static string? EntryInFolder(string folder, string entry)
    {
        var root = Path.GetFullPath(folder);
        var path = Path.GetFullPath(Path.Combine(root, entry.Replace('/', Path.DirectorySeparatorChar)));
        // GetFullPath resolves "../" before the check: folder /sets/a with entry ../b/p.png gives
        // /sets/b/p.png, which lacks the prefix /sets/a/ and yields null. The trailing separator
        // keeps a sibling such as /sets/ab from passing, and rejects the folder itself; the
        // ordinal test is case-sensitive.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.Ordinal) ? path : null;
    }

    /// <summary>A test seam: invoked with a stage name and the chunk's document count as the
    /// restore reaches each stage.</summary>
    internal static Action<string, int>? RestoreStageForTests { get; set; }

    /// <summary>A test seam for the restore's chunk size. Test-internal.</summary>
    internal static int? RestoreChunkForTests { get; set; }

    /// <summary>
    /// Completes a saved chunk: readings, imported answers for documents whose type is not yet
    /// verified in this batch, times and capture dates. Answers are tried up to three times; an
    /// InvalidOperationException on the first two tries waits 200 then 400 ms, and the third
    /// propagates.
    /// </summary>
    private void CompleteRestored(
        JobDefinition job,
        string batchId,
        IReadOnlyList<(DocumentResult Result, JobTrainingSetDocument Document, JobDocumentTypeDefinition Type)> documents,
        string originJson)
    {
        var jobId = job.Id;
        RecordRestoredReadings(jobId, batchId, documents);
        // The selector holds the batch's answered documents and the job's zone, and serves the
        // answer filter, the mapper and the capture step alike.
        var selector = new DatedSourceSelector
        {
            answered = TypeAnsweredDocuments(jobId, batchId), store = this, jobId = jobId, batchId = batchId,
            zone = JobZone(job),
        };
        var restorable = documents.Where(selector.IsNotAnswered).ToList();
        if (restorable.Count > 0)
        {
            // Each answer is laid on the document as the batch now holds it, with the import's
            // origin chained after the document's earlier ones.
            var mapper = new ImportedTruthMapper { origin = System.Text.Json.Nodes.JsonNode.Parse(originJson)!, selector = selector };
            for (var attempt = 1; ; attempt++)
            {
                // Mapped anew on each attempt, so a retry works from the batch as it stands then.
                var corrections = restorable.Select(mapper.MapImportedTruth).ToList();
                try
                {
                    ApplyGroundTruthSet(jobId, batchId, new GroundTruthSet(Answers: corrections), false);
                    break;
                }
                catch (InvalidOperationException) when (attempt < 3)
                {
                    Thread.Sleep(200 * attempt);
                }
            }
        }
        // Times are recorded whether or not any answer was applied.
        RecordRestoredTimes(jobId, batchId, documents);
        // A document carries its capture date and source from the set, when it has a readable one.
        var observations = documents
            .Where(item => item.Document.Reading.Capture is { } capture
                && DocumentFacts.ParseDate(capture.On, selector.zone) is not null)
            .Select(selector.SelectDatedSource)
            .ToList();
        if (observations.Count > 0)
        {
            // Capture rows are written under the store's gate in their own transaction, only when
            // at least one document carries a capture.
            using var gate = Enter("CompleteRestored");
            using var transaction = _connection.BeginTransaction();
            WriteDocumentCaptures(transaction, jobId, observations);
            transaction.Commit();
        }
    }

    /// <summary>The origin with the earlier links of its chain attached under "chain"; the
    /// origin itself when there are none.</summary>
    private System.Text.Json.Nodes.JsonNode WithChain(
        System.Text.Json.Nodes.JsonNode origin,
        IReadOnlyList<JobTrainingSetOrigin>? earlier)
    {
        // A null origin or no earlier links returns the node as given; otherwise a deep copy is
        // tagged, leaving the caller's node unchanged.
        if (origin is null || earlier is null || earlier.Count <= 0) return origin;
        var tagged = origin.DeepClone();
        tagged["chain"] = System.Text.Json.JsonSerializer.SerializeToNode(earlier, _json);
        return tagged;
    }

    /// <summary>
    /// The documents of this batch that already carry a verified type.
    /// </summary>
    private HashSet<string> TypeAnsweredDocuments(string jobId, string batchId)
    {
        return ReadSnapshot(
            (connection, transaction) =>
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Only rows with a verified type count; the ids become the selector's answered
                // set.
                command.CommandText =
                    "SELECT document_id FROM document_type_observations WHERE job_id = $j AND batch_id = $b AND verified_type IS NOT NULL;";
                command.Parameters.AddWithValue("$j", jobId);
                command.Parameters.AddWithValue("$b", batchId);
                using var reader = command.ExecuteReader();
                var documents = new HashSet<string>(StringComparer.Ordinal);
                while (reader.Read()) documents.Add(reader.GetString(0));
                return documents;
            });
    }

    /// <summary>
    /// Records the restored documents as pending imported truth in one transaction and, when
    /// holding, marks each document with the restore's hold outcome.
    /// </summary>
    private void RecordPending(string jobId, string batchId,
        IEnumerable<(string identity, string document)> documents, string originJson,
        bool hold = true,
        IReadOnlyDictionary<string, (string?, string?)>? provenance = null)
    {
        using var gate = Enter("RecordPending");
        // An immediate transaction takes the write lock at its start, so all rows and hold marks
        // land together or not at all.
        using var transaction = _connection.BeginTransaction(deferred: false);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // On a unique-key conflict INSERT OR REPLACE replaces the existing row instead of failing.
        command.CommandText =
            "INSERT OR REPLACE INTO job_imported_truth(job_id, identity, document_id, batch_id, origin_json, imported_at, state, source_key, origins_json)\n" +
            "VALUES ($j, $identity, $d, $b, $origin, $at, $state, $sourceKey, $origins);";
        // Parameters are created once and their values swapped per row, so one command serves
        // every document.
        var sourceKey = command.Parameters.Add("$sourceKey", SqliteType.Text);
        var origins = command.Parameters.Add("$origins", SqliteType.Text);
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$b", batchId);
        command.Parameters.AddWithValue("$origin", originJson);
        // Every row of the call shares one import time, in round-trip ISO 8601 UTC form.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$state", Pending);
        var identityParameter = command.Parameters.Add("$identity", SqliteType.Text);
        var originalDocument = command.Parameters.Add("$d", SqliteType.Text);
        foreach (var (identity, document) in documents)
        {
            identityParameter.Value = identity;
            originalDocument.Value = document;
            // An identity missing from provenance, or no provenance at all, stores NULL for both
            // source key and origins.
            var detail = provenance is not null && provenance.TryGetValue(identity, out var found)
                ? found : (null, null);
            sourceKey.Value = detail.Item1 ?? (object)DBNull.Value;
            origins.Value = detail.Item2 ?? (object)DBNull.Value;
            command.ExecuteNonQuery();
            // The hold mark is keyed by the document id and written in the same transaction as its
            // row.
            if (hold) WriteAiReviewAttempt(transaction, jobId, batchId, document, RestoreHoldOutcome, new { held = true });
        }
        transaction.Commit();
    }

    private Dictionary<string, ImportedRow> ReadImportedRows(string jobId)
    {
        return ReadSnapshot(
            (connection, transaction) =>
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The EXISTS column reports whether the recorded document is present in its batch;
                // SQLite gives 0 or 1, read as a bool.
                command.CommandText =
                    "SELECT i.identity, i.state, i.document_id, i.batch_id,\n" +
                    "    EXISTS (SELECT 1 FROM batch_documents d WHERE d.job_id = i.job_id AND d.batch_id = i.batch_id AND d.document_id = i.document_id)\n" +
                    "FROM job_imported_truth i WHERE i.job_id = $j;";
                command.Parameters.AddWithValue("$j", jobId);
                using var reader = command.ExecuteReader();
                var rows = new Dictionary<string, ImportedRow>(StringComparer.Ordinal);
                // Rows are keyed by identity, so a later row for the same identity overwrites an
                // earlier one.
                while (reader.Read())
                    rows[reader.GetString(0)] = new ImportedRow(
                        reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetInt64(4) == 1L);
                return rows;
            });
    }

    /// <summary>
    /// An unsaved pending row owns its unsaved-looking batch: remove both in one transaction.
    /// </summary>
    private void RollBackUnsaved(string jobId,
        IReadOnlyCollection<(string identity, ImportedRow row)> unsaved)
    {
        if (unsaved.Count == 0) return;
        using (var gate = Enter("RollBackUnsaved"))
        {
            using var transaction = _connection.BeginTransaction(deferred: false);
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // compare-and-delete: only a row still pending is removed
            command.CommandText =
                "DELETE FROM job_imported_truth WHERE job_id = $j AND identity = $identity AND state = 'pending';\n" +
                "DELETE FROM ai_review_attempts WHERE job_id = $j AND document_id = $d AND outcome = $outcome;";
            command.Parameters.AddWithValue("$j", jobId);
            // Each removed row's hold mark goes with it, matched by document id and the hold
            // outcome.
            command.Parameters.AddWithValue("$outcome", RestoreHoldOutcome);
            var identity = command.Parameters.Add("$identity", SqliteType.Text);
            var document = command.Parameters.Add("$d", SqliteType.Text);
            foreach (var (obsIdentity, row) in unsaved)
            {
                identity.Value = obsIdentity;
                document.Value = row.Document;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        // A training-set restore keeps its pages in a work folder named after its batch;
        // only the folder of a batch that was never saved is removed.
        foreach (var batch in unsaved.Select(item => item.row.Batch).Distinct(StringComparer.Ordinal))
        {
            // Only a "training-" batch that does not exist loses its folder: "training-abc" maps
            // to work/batch-abc, the name RestoreChunk gave it.
            if (!batch.StartsWith("training-", StringComparison.Ordinal) || BatchExists(batch)) continue;
            var work = Path.Combine(_dataRoot, "work", "batch-" + batch.Substring("training-".Length));
            // Removal failures are logged, not thrown, because the pending rows are already gone.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                EngineLog.Write($"A training set's pages from a restore that stopped before its save could not be removed ({EngineLogTerm.Word(error.GetType().Name)}); the job's deletion removes them.");
            }
        }
    }

    /// <summary>
    /// Counts how many of the given documents are stored for this job with confirmedAsWhole equal
    /// to 1; a document held in several rows counts once.
    /// </summary>
    private int SealedDocuments(string jobId, IEnumerable<string> documentIds)
    {
        return ReadSnapshot(
            (connection, transaction) =>
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // json_valid guards the extraction: a malformed row is skipped as not-yet-
                // confirmed, never a query abort.
                command.CommandText =
                    "SELECT COUNT(DISTINCT d.document_id) FROM batch_documents d\n" +
                    "WHERE d.job_id = $j AND d.document_id IN (SELECT value FROM json_each($ids))\n" +
                    "  AND json_valid(d.document_json) AND json_extract(d.document_json, '$.confirmedAsWhole') = 1;";
                command.Parameters.AddWithValue("$j", jobId);
                // The ids are passed as one JSON array for json_each.
                command.Parameters.AddWithValue(
                    "$ids",
                    JsonSerializer.Serialize(documentIds.ToList()));
                return Convert.ToInt32(command.ExecuteScalar());
            });
    }

    private bool BatchExists(string batchId)
    {
        return ReadSnapshot(
            (connection, transaction) =>
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The batch is looked up by id alone, whatever its job.
                command.CommandText = "SELECT EXISTS (SELECT 1 FROM batches WHERE batch_id = $b);";
                command.Parameters.AddWithValue("$b", batchId);
                return Convert.ToInt64(command.ExecuteScalar()) == 1;
            });
    }

    /// <summary>
    /// Marks the given identities done and, in the same immediate transaction, removes every hold
    /// mark of the job, not only those of these identities.
    /// </summary>
    private void FinishRestore(string jobId, IEnumerable<string> identities)
    {
        using var gate = Enter("FinishRestore");
        using var transaction = _connection.BeginTransaction(deferred: false);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "UPDATE job_imported_truth SET state = $done WHERE job_id = $j AND identity IN (SELECT value FROM json_each($identities));\n" +
            // the held transcriptions are truth the downstream may use now
            "DELETE FROM ai_review_attempts WHERE job_id = $j AND outcome = $outcome;";
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$done", Done);
        command.Parameters.AddWithValue("$outcome", RestoreHoldOutcome);
        command.Parameters.AddWithValue("$identities", JsonSerializer.Serialize(identities.ToList()));
        command.ExecuteNonQuery();
        transaction.Commit();
    }
}
