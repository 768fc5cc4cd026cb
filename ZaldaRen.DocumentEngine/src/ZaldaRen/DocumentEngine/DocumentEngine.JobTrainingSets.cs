/*
 * Rebuilds a job's imported training truth from a training set saved beside its setup.
 * ReadTrainingTruth collects one job's verified types, field answers, confirmation events and
 * batch placement inside a caller's transaction, ordered by verification time. RestoreTrainingSet
 * reads and checks the folder's manifest, then sorts each listed document into one of several
 * outcomes: adopted into a pending imported row, restored fresh in chunks, skipped as already
 * present, or left out as damaged or lacking a matching type. After that it fills confirmed page
 * breaks, finishes the touched batches and reads back which rows actually came in. ReadEntry and
 * EarliestBatchCompletion are small helpers for JSON files and batch dating.
 */
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Reads every verified fact for one job within the caller's transaction: the verified type per
    /// document, the latest answer per field, the latest confirmation per target, and each typed
    /// document's batch in verification order.
    /// </summary>
    private (Dictionary<string, JobTrainingSetType> Types,
             Dictionary<string, List<JobTrainingSetAnswer>> Answers,
             Dictionary<string, (string? By, string? At)> Confirmed,
             List<(string Batch, string Document)> Rows) ReadTrainingTruth(
        SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        var types = new Dictionary<string, JobTrainingSetType>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The CASE column is 1 when the person-answered predicate holds, which marks the
            // source as "person"; any other value gives "ai-reviewer".
            command.CommandText =
                "SELECT t.document_id, t.verified_type, t.verification_source, t.verified_at, t.predicted_type, t.predicted_confidence,\n" +
                "    CASE WHEN " + PersonAnsweredType("t", "$j") + " THEN 1 ELSE 0 END\n" +
                "FROM document_type_observations t\n" +
                "WHERE t.job_id = $j AND t.verified_type IS NOT NULL\n" +
                "ORDER BY t.verified_at, t.rowid;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Rows come in verified_at order (SQLite puts NULLs first), so if a document id
                // repeated, the later verification would replace the earlier one.
                types[reader.GetString(0)] = new JobTrainingSetType(
                    reader.GetString(1),
                    reader.GetInt64(6) == 1L ? "person" : "ai-reviewer",
                    reader.IsDBNull(2) ? "document-type-verified" : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetDouble(5));
            }
        }

        var answers = new Dictionary<string, Dictionary<string, JobTrainingSetAnswer>>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT o.document_id, o.field_name, o.verified_value, o.canonical_value, o.validation_status, o.verification_source,\n" +
                "    o.verified_at, o.predicted_value, o.predicted_confidence, o.features_json,\n" +
                "    CASE WHEN " + PersonAnsweredField("o", "$j") + " THEN 1 ELSE 0 END\n" +
                "FROM field_value_observations o\n" +
                "WHERE o.job_id = $j AND o.verified_value IS NOT NULL\n" +
                "ORDER BY o.verified_at, o.document_id, o.rowid;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var document = reader.GetString(0);
                // Field answers only count for documents that have a verified type; answers for
                // untyped documents are dropped here.
                if (!types.ContainsKey(document)) continue;
                // Field names are keyed case-insensitively, so "Total" and "total" collapse into
                // one answer, and the one verified later wins.
                if (!answers.TryGetValue(document, out var byField))
                    answers[document] = byField = new Dictionary<string, JobTrainingSetAnswer>(StringComparer.OrdinalIgnoreCase);
                var name = reader.GetString(1);
                byField[name] = new JobTrainingSetAnswer(
                    name, reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.GetInt64(10) == 1L ? "person" : "ai-reviewer",
                    reader.IsDBNull(5) ? "field-value-verified" : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetDouble(8),
                    reader.IsDBNull(9) ? null : reader.GetString(9));
            }
        }

        var confirmed = new Dictionary<string, (string? By, string? At)>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // json_valid guards json_extract so a malformed metadata blob yields NULL instead of
            // failing the query; the last event per target by occurred_at wins.
            command.CommandText =
                "SELECT target_id, CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END, occurred_at\n" +
                "FROM correction_events WHERE job_id = $j AND kind = 'document-confirmed' ORDER BY occurred_at, rowid;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                confirmed[reader.GetString(0)] = (reader.IsDBNull(1) ? null : reader.GetValue(1) as string,
                                                  reader.IsDBNull(2) ? null : reader.GetString(2));
        }

        // The document-id tie-breaker makes the order total.
        var rows = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keeps the order in which documents first appear, while the rows map below keeps
        // overwriting the batch.
        var documents = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT batch_id, document_id FROM batch_documents\n" +
                "WHERE job_id = $j AND workflow_state <> 'deleted' ORDER BY batch_id, position;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var document = reader.GetString(1);
                if (!types.ContainsKey(document)) continue;
                // A document listed in batches "a" and "b" is added to the list once, but ends up
                // mapped to "b", the last batch in batch_id order.
                if (!rows.ContainsKey(document)) documents.Add(document);
                rows[document] = reader.GetString(0);
            }
        }

        // VerifiedAt strings are compared ordinally, so ISO-style timestamps sort by time; a
        // missing one becomes "" and sorts first.
        var ordered = documents
            .OrderBy(document => types[document].VerifiedAt ?? "", StringComparer.Ordinal)
            .ThenBy(document => document, StringComparer.Ordinal);
        // Answers are flattened to one list per document; rows pairs each ordered document with
        // its batch id.
        return (types,
                answers.ToDictionary(pair => pair.Key, pair => pair.Value.Values.ToList(), StringComparer.Ordinal),
                confirmed,
                ordered.Select(document => (rows[document], document)).ToList());
    }

    /// <summary>
    /// Applies the saved training set to a job. setupLearner raises the learner version that must
    /// be supported, and layoutIds is passed through to each restored chunk.
    /// </summary>
    internal JobTrainingSetApplyResult RestoreTrainingSet(string jobId, string templatePath,
        IReadOnlyDictionary<string, string> layoutIds, int setupLearner = 1)
    {
        var folder = JobTrainingSets.Folder(templatePath);
        var manifestPath = Path.Combine(folder, "manifest.json");
        // With no manifest beside the setup there is nothing to apply, and the caller gets null.
        if (!File.Exists(manifestPath)) return null!;
        var manifest = ReadEntry<JobTrainingSetManifest>(manifestPath)
                       ?? throw new InvalidDataException("The training set beside this job setup cannot be read.");
        var notes = new List<string>();
        // A newer format imports nothing, and every listed document is reported as left out.
        if (manifest.FormatVersion > 1)
        {
            notes.Add("The training set beside this setup was made by a newer version, so its documents were not brought in. Update, then apply it again.");
            return new JobTrainingSetApplyResult(manifest.DocumentCount, 0, 0, manifest.DocumentCount, 0, manifest.Origin, notes);
        }
        // Worked example: manifest learner 1, setup 2, current 2 gives version 2, which is
        // allowed; the manifest's 1 still adds the older-learner note.
        var version = Math.Max(manifest.LearnerVersion, setupLearner);
        if (version > LearnerContract.Current)
        {
            notes.Add(LearnerContract.Newer(version));
            return new JobTrainingSetApplyResult(manifest.DocumentCount, 0, 0, manifest.DocumentCount, 0, manifest.Origin, notes);
        }
        if (manifest.LearnerVersion < LearnerContract.Current)
            notes.Add(LearnerContract.Older(manifest.LearnerVersion));

        var job = GetJob(jobId) ?? throw new KeyNotFoundException("That job does not exist.");
        var imported = ReadImportedRows(jobId);
        // Imported rows still pending and never saved are rolled back before the set is applied again.
        var stale = imported.Where(row => row.Value.State == Pending && !row.Value.Saved).Select(row => (row.Key, row.Value)).ToList();
        RollBackUnsaved(jobId, stale);
        foreach (var (documentId, _) in stale) imported.Remove(documentId);
        var known = imported.Keys.ToHashSet(StringComparer.Ordinal);
        var adoptions = new List<(JobTrainingSetDocument Document, JobDocumentTypeDefinition Type, ImportedRow Row)>();
        var origin = JsonSerializer.Serialize(manifest.Origin, _json);
        var documents = 0;
        var skippedTypes = 0;
        var leftOut = 0;
        var missingTypes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var damaged = 0;
        var fresh = new List<(JobTrainingSetDocument Document, JobDocumentTypeDefinition Type)>();
        var sealedRows = new List<(JobTrainingSetDocument Document, ImportedRow Row)>();
        foreach (var entry in manifest.Split ?? [])
        {
            // An entry whose path fails the name pattern is counted as damaged before any file is
            // touched.
            if (!JobTrainingSets.DocumentName.IsMatch(entry.Document ?? "")) { damaged++; continue; }
            var file = Path.Combine(folder, entry.Document.Replace('/', Path.DirectorySeparatorChar));
            var document = File.Exists(file) ? ReadEntry<JobTrainingSetDocument>(file) : null;
            // A document is damaged if it is missing, unreadable or incomplete, if its identity
            // check fails, or if any page's image or OCR name breaks its pattern or the image name
            // lacks the page's SHA-256.
            if (document is null || document.Pages is not { Count: > 0 } || document.Reading is null
                || document.Type is null || !JobTrainingSets.IdentityHolds(document)
                || document.Pages.Any(page => !JobTrainingSets.ImageName.IsMatch(page.Image ?? "")
                    || !JobTrainingSets.OcrName.IsMatch(page.Ocr ?? "")
                    || !page.Image.Contains(page.ImageSha256, StringComparison.Ordinal)))
            {
                damaged++;
                continue;
            }

            // Types match on the trimmed name without regard to case, and types with status
            // "removed" never match.
            var definition = job.DocumentTypes.FirstOrDefault(item => item.Status != "removed"
                && item.Name.Equals(document.Type.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (imported.TryGetValue(document.Identity, out var row))
            {
                // A row that is no longer pending is left alone and counted as skipped; if its
                // boundary was confirmed, it is queued so its page breaks can be filled later.
                if (row.State != Pending)
                {
                    skippedTypes++;
                    if (document.BoundaryConfirmed) sealedRows.Add((document, row));
                    continue;
                }
                if (definition is null)
                {
                    missingTypes.Add(document.Type.Name.Trim());
                    leftOut++;
                    continue;
                }
                // The manifest entry's Slice takes precedence over the one stored in the document
                // file.
                adoptions.Add((document with { Slice = entry.Slice ?? document.Slice }, definition, row));
                continue;
            }
            // Because known held the kept imported identities and gains each fresh document,
            // reaching this point means the identity already appeared earlier in this manifest.
            if (known.Contains(document.Identity))
            {
                skippedTypes++;
                continue;
            }
            if (definition is null)
            {
                missingTypes.Add(document.Type.Name.Trim());
                leftOut++;
                continue;
            }
            known.Add(document.Identity);
            fresh.Add((document with { Slice = entry.Slice ?? document.Slice }, definition));
        }
        var own = OwnCopiesOf(jobId, fresh.Select(item => item.Document).ToList());
        // RemoveAll returns how many fresh documents the job already holds as its own copies, and
        // these count as skipped.
        skippedTypes += fresh.RemoveAll(item => own.Contains(item.Document.Identity));

        if (damaged > 0)
        {
            leftOut += damaged;
            notes.Add($"{damaged} {(damaged == 1 ? "document" : "documents")} of the training set could not be read and {(damaged == 1 ? "was" : "were")} left out.");
        }
        // Missing type names are sorted without regard to case, and only the first 20 are listed.
        if (missingTypes.Count > 0)
            notes.Add("Not brought in, because this job has no such document type: " + string.Join(", ", missingTypes.Take(20)) + ".");

        // Restored batches are dated just before the earliest batch already in this job.
        var batchClock = EarliestBatchCompletion(jobId) is { } reference ? reference.AddSeconds(-1) : DateTimeOffset.UtcNow;

        // Documents already in this job as pending imported rows are completed within their own batches.
        var batches = new List<string>();
        // Adopted documents are completed batch by batch; any member whose batch document can no
        // longer be found is dropped and not counted.
        foreach (var batch in adoptions.GroupBy(item => item.Row.Batch, StringComparer.Ordinal))
        {
            var members = batch
                .Select(item => (Core: GetBatchDocument(jobId, batch.Key, item.Row.Document), Document: item.Document, Definition: item.Type))
                .Where(item => item.Core is not null)
                .Select(item => (item.Core!, item.Document, item.Definition))
                .ToList();
            CompleteRestored(job, batch.Key, members, origin);
            batches.Add(batch.Key);
            documents += members.Count;
        }

        // Fresh documents are restored 100 at a time unless a test overrides the size. Each later
        // chunk is dated 1 ms earlier, so restored batches stay before the job's own work.
        foreach (var chunk in fresh.Chunk(RestoreChunkForTests ?? 100))
        {
            // Documents a chunk could not restore come back as empty and are counted as left out.
            var (adopted, empty) = RestoreChunk(job, chunk, folder, layoutIds, origin, batchClock, batches);
            documents += adopted;
            leftOut += empty;
            batchClock = batchClock.AddMilliseconds(-1);
        }

        // Only documents that were already settled in the job and had a confirmed boundary get
        // their page breaks filled.
        var restoredPages = FillConfirmedBreaks(jobId, sealedRows, origin, batches);
        if (restoredPages > 0) notes.Add($"Confirmed page breaks were added to {restoredPages} {(restoredPages == 1 ? "document" : "documents")} already in this job.");

        RestoreStageForTests?.Invoke("finishing", documents);
        // The touched batches are finished as a group before their documents are marked as
        // training documents.
        if (batches.Count > 0) FinishGroundTruthSet(jobId, batches, false);
        foreach (var batchId in batches) MarkTrainingDocuments(jobId, batchId, null, true);
        // Read back which imported rows actually came in rather than trusting the planned count.
        var brought = ReadImportedRows(jobId).Where(row => row.Value.State == Pending && batches.Contains(row.Value.Batch)).ToList();
        FinishRestore(jobId, brought.Select(row => row.Key));
        var sealedNow = SealedDocuments(jobId, brought.Select(row => row.Value.Document));
        // The summary goes first in the notes, ahead of any warnings added earlier.
        notes.Insert(0, documents > 0
            ? $"{documents} confirmed {(documents == 1 ? "document" : "documents")} from \"{manifest.Origin.JobName}\" came in as imported truth: {(documents == 1 ? "it teaches" : "they teach")} and {(documents == 1 ? "is" : "are")} scored against, and {(documents == 1 ? "is" : "are")} never this job's work."
            : "No document of the training set was brought in.");
        if (skippedTypes > 0) notes.Add($"{skippedTypes} {(skippedTypes == 1 ? "document was" : "documents were")} already in this job.");
        return new JobTrainingSetApplyResult(manifest.DocumentCount, documents, skippedTypes, leftOut,
            sealedNow, manifest.Origin, notes);
    }

    /// <summary>
    /// Returns null for a missing file, a file over 64 MiB or malformed JSON; only JsonException is
    /// caught, so I/O errors still propagate.
    /// </summary>
    private T? ReadEntry<T>(string path) where T : class
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > 64L * 1024 * 1024) return null;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), _json); }
        catch (JsonException) { return null; }
    }

    private DateTimeOffset? EarliestBatchCompletion(string jobId) => ReadSnapshot<DateTimeOffset?>((connection, transaction) =>
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // completed_at is ordered as text, so the first row is the earliest only while the values
        // share one sortable format.
        command.CommandText = "SELECT completed_at FROM batches WHERE job_id = $j ORDER BY completed_at LIMIT 1;";
        command.Parameters.AddWithValue("$j", jobId);
        // A value that is not a string or does not parse gives null; RoundtripKind keeps the
        // stored offset.
        return command.ExecuteScalar() is string value && DateTimeOffset.TryParse(
            value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed : null;
    });
}
