/*
 * Rebuilds imported training-set documents inside the store. RestoredReading turns one imported
 * entry into a DocumentResult named in the bank type's terms, renumbers its evidence pages and
 * leaves it unverified and needing review. RecordRestoredReadings and RecordRestoredTimes each
 * work in one transaction on the shared _connection under the Enter guard. Their UPDATE statements
 * only change observation and event rows that already exist for the restored ids, while
 * learning-split rows are inserted or replaced. FillConfirmedBreaks replays boundary-verified
 * corrections batch by batch for breaks not yet held, and CopyChecked accepts a log artefact only
 * when its SHA-256 matches the manifest.
 */
namespace ZaldaRen.DocumentEngine;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

internal sealed partial class DocumentStore
{
    /// The document identities already used anywhere — a batch document OR a recorded document type reading — so the merged restore can keep them apart.
    private HashSet<string> DocumentIdentitiesInUse(IEnumerable<string> ids) => ReadSnapshot((connection, transaction) =>
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"SELECT value FROM json_each($ids) AS wanted
WHERE EXISTS (SELECT 1 FROM batch_documents d WHERE d.document_id = wanted.value)
   OR EXISTS (SELECT 1 FROM document_type_observations t WHERE t.document_id = wanted.value);";
        // Null and empty ids are dropped and duplicates removed before the list is serialised as a
        // JSON array, which json_each expands so one query checks every id. For ["a","","a","b"]
        // the parameter is ["a","b"], and only those present in either table come back.
        command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(ids.Where(static id => !string.IsNullOrEmpty(id)).Distinct().ToList()));
        using var reader = command.ExecuteReader();
        // Ordinal comparison, so ids differing only by letter case count as separate identities.
        var used = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) used.Add(reader.GetString(0));
        return used;
    });

    /// Copy a shared-log artefact, prove its bytes against the manifest — never copying a torn half-log as though it were whole.
    private static bool CopyChecked(string source, string target, string sha256)
    {
        var source_file = new FileInfo(source);
        // A missing file, or one larger than LogSizeLimitBytes, is refused before any read, so the
        // whole-file read below is bounded.
        if (!source_file.Exists || source_file.Length > LogSizeLimitBytes) return false;
        var bytes = File.ReadAllBytes(source);
        // String inequality is ordinal, so the manifest hash must be written in the same letter
        // case that JobTrainingSets.Hex produces or the copy is refused.
        if (JobTrainingSets.Hex(SHA256.HashData(bytes)) != sha256) return false;
        // The bytes already hashed are written, not re-read from the source, so the target holds
        // exactly what was checked; an existing target is left alone and still counts as success.
        if (!File.Exists(target)) WholeFile.Write(target, unfinished => File.WriteAllBytes(unfinished, bytes), true);
        return true;
    }

    /// The imported truth for one document, with the document type named in the bank's terms: the truth's own answer sample beats the engine's guess, and a field that sample leaves out is confirmed empty unless the whole document was confirmed.
    private static DocumentResult RestoredReading(JobTrainingSetDocument entry, JobDocumentTypeDefinition type, List<PageResult> pages, IReadOnlyDictionary<int, int> numbers, IReadOnlyDictionary<string, string> layoutIds, string id)
    {
        // A null map, or a page the map does not list, keeps its own number.
        int Renumbered(int page) => numbers is not null && numbers.TryGetValue(page, out var n) ? n : page;
        var reading = entry.Reading;
        // Answers are grouped by field name ignoring case and the last one wins, so answers for
        // "Total" and then "TOTAL" leave only the second.
        var verified = (entry.Answers ?? []).GroupBy(answer => answer.Field, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        var fields = new List<FieldResult>();
        foreach (var field in reading.Fields ?? [])
        {
            if (field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))
            {
                // The document-type field always takes the bank type's name, whatever the imported
                // reading said.
                fields.Add(field with { Value = type.Name, Verified = false, EvidencePageNumber = Renumbered(field.EvidencePageNumber) });
                continue;
            }
            var definition = type.Fields.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            // Fields the bank type does not define are dropped from the restored reading.
            if (definition is null) continue;
            var restored = field with { Name = definition.Name, FieldId = definition.Id, FieldKind = definition.Kind, Verified = false, EvidencePageNumber = Renumbered(field.EvidencePageNumber) };
            // An answer replaces value and canonical value; its validation status wins only when
            // it has one, otherwise the reading's status stays.
            if (verified.TryGetValue(field.Name, out var answer)) restored = restored with { Value = answer.Answer, CanonicalValue = answer.Canonical, ValidationStatus = answer.ValidationStatus ?? restored.ValidationStatus };
            else if (!entry.ConfirmedAsWhole) restored = restored with { Value = "", CanonicalValue = null };
            fields.Add(restored);
        }
        foreach (var answer in verified.Values)
        {
            // Fields already produced from the reading are not added a second time.
            if (fields.Any(field => field.Name.Equals(answer.Field, StringComparison.OrdinalIgnoreCase))) continue;
            var definition = type.Fields.FirstOrDefault(item => item.Name.Equals(answer.Field, StringComparison.OrdinalIgnoreCase));
            // Answers for fields the reading lacked become new fields placed on the first page, so
            // pages must hold at least one page; line-items fields are skipped here and come only
            // from the reading's LineItems.
            if (definition is not null && !definition.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) fields.Add(new FieldResult(definition.Name, answer.Answer, 1, "imported truth", false, pages[0].Number, [], answer.Canonical, answer.ValidationStatus ?? "unparsed", null, false, null, definition.Id, definition.Kind, null));
        }
        var layoutId = reading.RecognisedLayoutId;
        // A known layout id is translated through layoutIds, an unmapped one is kept, and a null
        // id stays null.
        var restoredLayoutId = layoutId is null ? null : layoutIds?.GetValueOrDefault(layoutId) ?? layoutId;
        // The result drops its source paths and every review marker, so it enters review as
        // unverified, while the entry's own prediction and confidence are preferred over the
        // reading's.
        return reading with
        {
            Id = id,
            SourcePath = "",
            SourcePaths = [],
            DocumentType = type.Name,
            DocumentTypeId = type.Id,
            DocumentTypeSchemaVersion = type.SchemaVersion,
            DocumentTypeVerified = false,
            DocumentTypeOriginalPrediction = entry.Type.Predicted ?? reading.DocumentTypeOriginalPrediction,
            DocumentTypeOriginalConfidence = entry.Type.PredictedConfidence ?? reading.DocumentTypeOriginalConfidence,
            Pages = pages,
            Fields = fields,
            LineItems = reading.LineItems ?? [],
            RecognisedLayoutId = restoredLayoutId,
            ConfirmedAsWhole = false,
            NeedsReview = true,
            ChangedInReview = null,
            ReopenedForReview = null,
            PulledBackForReview = null,
            StartQuestionedPage = reading.StartQuestionedPage is int start ? Renumbered(start) : null,
            FieldContractSignature = null,
        };
    }

    /// The learning indexes needed to make a restored truth surface in the next suggestion and session review without editing and saving it.
    private void RecordRestoredReadings(string jobId, string batchId, IReadOnlyList<(DocumentResult Restored, JobTrainingSetDocument Entry, JobDocumentTypeDefinition Type)> documents)
    {
        using var guard = Enter();
        // Every update for every document commits together or not at all.
        using var transaction = _connection.BeginTransaction();
        using var predicted = _connection.CreateCommand();
        predicted.Transaction = transaction;
        // This only updates; a field with no existing observation row gets no prediction written.
        predicted.CommandText = @"UPDATE field_value_observations SET predicted_value = $predicted, predicted_confidence = $confidence, features_json = $features
WHERE job_id = $j AND batch_id = $b AND document_id = $d AND field_name = $f COLLATE NOCASE;";
        predicted.Parameters.AddWithValue("$j", jobId);
        predicted.Parameters.AddWithValue("$b", batchId);
        // The parameters are created once and only their values change per answer, so the same
        // prepared command is reused.
        var valuePredicted = predicted.Parameters.Add("$predicted", SqliteType.Text);
        var valueConfidence = predicted.Parameters.Add("$confidence", SqliteType.Real);
        var valueFeatures = predicted.Parameters.Add("$features", SqliteType.Text);
        var modelDocument = predicted.Parameters.Add("$d", SqliteType.Text);
        var modelField = predicted.Parameters.Add("$f", SqliteType.Text);
        using var split = _connection.CreateCommand();
        split.Transaction = transaction;
        split.CommandText = @"INSERT OR REPLACE INTO job_learning_split(job_id, source_key, slice, assigned_at) VALUES ($j, $k, $s, $at);";
        split.Parameters.AddWithValue("$j", jobId);
        split.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        var splitSource = split.Parameters.Add("$k", SqliteType.Text);
        var splitValue = split.Parameters.Add("$s", SqliteType.Text);
        foreach (var (restored, entry, type) in documents)
        {
            foreach (var answer in entry.Answers ?? [])
            {
                // Only answers that carry a prediction are written; a missing confidence is stored
                // as 0.
                if (answer.Predicted is null) continue;
                var field = type.Fields.FirstOrDefault(item => item.Name.Equals(answer.Field, StringComparison.OrdinalIgnoreCase));
                if (field is null) continue;
                valuePredicted.Value = answer.Predicted;
                valueConfidence.Value = answer.PredictedConfidence ?? 0;
                // Features are rebuilt against the bank field id and the restored document, not
                // copied as imported.
                valueFeatures.Value = RestoredFeatures(answer.Features, field.Id, restored);
                modelDocument.Value = restored.Id;
                modelField.Value = field.Name;
                predicted.ExecuteNonQuery();
            }
            // The split key joins the source key and the document id with "#"; INSERT OR REPLACE
            // means a repeated restore overwrites the slice and its assigned_at.
            splitSource.Value = LearningSplit.SourceKey(restored) + "#" + restored.Id;
            splitValue.Value = LearningSplit.Name(LearningSplit.Parse(entry.Slice));
            split.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// The imported truth becomes canonical in the job's own witness surfaces, without pretending its verifier had corrections: the stream that produced a value is never credited.
    private static string RestoredFeatures(string? features, string fieldId, DocumentResult restored)
    {
        JsonObject item;
        try
        {
            // Blank, unparsable or non-object features all start from an empty object instead of
            // failing the restore.
            item = JsonNode.Parse(string.IsNullOrWhiteSpace(features) ? "{}" : features) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            item = new JsonObject();
        }
        item["fieldId"] = fieldId;
        item["layout"] = restored.RecognisedLayoutId;
        // The evidence page is only moved to the restored first page when the features already
        // named one.
        if (item["evidencePageNumber"] is not null) item["evidencePageNumber"] = restored.Pages[0].Number;
        // Marks the features as coming from imported truth.
        item["importedTruth"] = true;
        return item.ToJsonString();
    }

    /// The human verification instants of an imported job — the verifying work, never its own date — stamped on the verified observations and the matching correction events of each restored document; fields with no stamp are left as they are.
    private void RecordRestoredTimes(string jobId, string batchId, IReadOnlyList<(DocumentResult Restored, JobTrainingSetDocument Entry, JobDocumentTypeDefinition Type)> documents)
    {
        using var guard = Enter();
        using var transaction = _connection.BeginTransaction();
        using var stamp = _connection.CreateCommand();
        stamp.Transaction = transaction;
        // Events are matched by target id and by any kind in the JSON list expanded through
        // json_each, so one command serves field, type and confirmation stamps.
        stamp.CommandText = @"UPDATE correction_events SET occurred_at = $at
WHERE job_id = $j AND batch_id = $b AND target_id = $t AND kind IN (SELECT value FROM json_each($kinds));";
        stamp.Parameters.AddWithValue("$j", jobId);
        stamp.Parameters.AddWithValue("$b", batchId);
        var stampAt = stamp.Parameters.Add("$at", SqliteType.Text);
        var stampTarget = stamp.Parameters.Add("$t", SqliteType.Text);
        var stampKinds = stamp.Parameters.Add("$kinds", SqliteType.Text);
        using var observation = _connection.CreateCommand();
        observation.Transaction = transaction;
        observation.CommandText = @"UPDATE field_value_observations SET verified_at = $at
WHERE job_id = $j AND batch_id = $b AND document_id = $d AND field_name = $f COLLATE NOCASE AND verified_value IS NOT NULL;";
        observation.Parameters.AddWithValue("$j", jobId);
        observation.Parameters.AddWithValue("$b", batchId);
        var markAt = observation.Parameters.Add("$at", SqliteType.Text);
        var markDocument = observation.Parameters.Add("$d", SqliteType.Text);
        var markField = observation.Parameters.Add("$f", SqliteType.Text);
        using var typed = _connection.CreateCommand();
        typed.Transaction = transaction;
        typed.CommandText = @"UPDATE document_type_observations SET verified_at = $at
WHERE job_id = $j AND batch_id = $b AND document_id = $d AND verified_type IS NOT NULL;";
        typed.Parameters.AddWithValue("$j", jobId);
        typed.Parameters.AddWithValue("$b", batchId);
        var typedAt = typed.Parameters.Add("$at", SqliteType.Text);
        var typedDocument = typed.Parameters.Add("$d", SqliteType.Text);
        foreach (var (restored, entry, type) in documents)
        {
            foreach (var answer in entry.Answers ?? [])
            {
                // Answers with a null or empty VerifiedAt are skipped, leaving their rows as they
                // are.
                if (answer.VerifiedAt is not { Length: > 0 }) continue;
                var field = type.Fields.FirstOrDefault(item => item.Name.Equals(answer.Field, StringComparison.OrdinalIgnoreCase));
                if (field is null) continue;
                markAt.Value = answer.VerifiedAt;
                markDocument.Value = restored.Id;
                markField.Value = field.Name;
                observation.ExecuteNonQuery();
                // Field events are targeted as document id, colon, bank field name, for example
                // "doc-7:Total".
                Stamp(answer.VerifiedAt, restored.Id + ":" + field.Name, ["field-value-verified", "field-value-correction"]);
            }
            // The type's own verification instant stamps the type observation and its verify or
            // correction events.
            if (entry.Type.VerifiedAt is { Length: > 0 } typeAt)
            {
                typedAt.Value = typeAt;
                typedDocument.Value = restored.Id;
                typed.ExecuteNonQuery();
                Stamp(typeAt, restored.Id, ["document-type-verified", "document-type-correction"]);
            }
            // A confirmation instant only restamps document-confirmed events for the document.
            if (entry.ConfirmedAt is { Length: > 0 } confirmedAt) Stamp(confirmedAt, restored.Id, ["document-confirmed"]);
        }
        transaction.Commit();

        // The helper reuses the single stamp command, resetting all three values before each run.
        void Stamp(string at, string target, string[] kinds) { stampAt.Value = at; stampTarget.Value = target; stampKinds.Value = JsonSerializer.Serialize(kinds); stamp.ExecuteNonQuery(); }
    }

    /// Confirmed breaks the export carried as an answer but the restoring writer could not confirm in its one pass: a budget-limited boundary, or one whose page vanished in the imported run. The date is where the break stands now — the train path's own rule — and records are full corrections, so the saving writer's precedent — and in the silent path, its marks rule — confirms the imported break.
    private int FillConfirmedBreaks(string jobId, IReadOnlyList<(JobTrainingSetDocument Entry, ImportedRow Storage)> listed, string originJson, List<string> batches)
    {
        // An empty list returns 0 without opening a snapshot.
        if (listed.Count == 0) return 0;
        // One snapshot for both the "already confirmed" check and the record built from it: a break another writer confirms between them must not be double-remembered (one writer at a time holds a given break).
        var held = ReadSnapshot((connection, transaction) => ReadBoundaryConfirmed(connection, transaction, jobId));
        // The origin chain is parsed once and combined with each entry's origins through
        // WithChain.
        var chained = JsonNode.Parse(originJson);
        var filled = 0;
        // Documents whose break is already held are skipped, and the rest are grouped per batch so
        // each batch gets its own guard and transaction.
        foreach (var group in listed.Where(item => !held.Contains(item.Storage.Document)).GroupBy(item => item.Storage.Batch, StringComparer.Ordinal))
        {
            var edits = new List<DocumentCorrectionBatchEntry>();
            foreach (var (entry, storage) in group)
            {
                var document = ReadTrainingDocument(jobId, group.Key, storage.Document);
                // A document that can no longer be read is skipped.
                if (document is null) continue;
                // The entry is forced to a boundary confirmation without whole-document
                // confirmation, and only its boundary-verified corrections are kept; a document
                // yielding none adds nothing.
                var record = ImportedTruthEntry(document, entry with { ConfirmedAsWhole = false, BoundaryConfirmed = true }, WithChain(chained, entry.Origins));
                var marks = record.Corrections.Where(correction => correction.Kind == "boundary-verified").ToList();
                if (marks.Count == 0) continue;
                edits.Add(record with { Document = document, Corrections = marks });
            }
            if (edits.Count == 0) continue;
            // EnterWarmed is entered only when the batch has edits, so batches with nothing to
            // confirm take no lock.
            using var guard = EnterWarmed(jobId, [group.Key]);
            using var transaction = _connection.BeginTransaction();
            // All corrections in one batch share a single instant.
            var when = DateTimeOffset.UtcNow;
            foreach (var correction in edits.SelectMany(item => item.Corrections))
            {
                InsertCorrectionEvent(transaction, jobId, group.Key, when, correction);
                ApplyBoundaryVerification(transaction, jobId, group.Key, correction, when, null, false);
            }
            // Boundary teaching is refreshed inside the same transaction, after all of the batch's
            // boundary verifications.
            RefreshBoundaryTeaching(transaction, jobId, group.Key);
            transaction.Commit();
            // The batch is added to the caller's list once, and filled counts documents rather
            // than corrections.
            if (!batches.Contains(group.Key, StringComparer.Ordinal)) batches.Add(group.Key);
            filled += edits.Count;
        }
        return filled;
    }
}
