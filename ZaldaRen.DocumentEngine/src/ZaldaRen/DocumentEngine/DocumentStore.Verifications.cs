/*
 * Turns recorded review answers into verification columns on the boundary, document-type and
 * field-value observation tables, inside a transaction the caller supplies. Each Apply method
 * first checks the correction kind. It then works out what the answer verified from its metadata,
 * its before/after JSON or the saved document, and issues parameterized UPDATEs keyed by job,
 * batch and document or page. The replay flag narrows those writes with a retired-page fence or an
 * unchanged-row skip, and it skips the follow-up learning steps. A separate read-side method
 * summarizes layout-map learning evidence for scalar fields.
 */
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Collects one decision per page in changes, keyed by the right-hand page of a boundary: true
    /// marks a verified document start, false a verified non-start, and null clears the
    /// verification. A later step overwrites an earlier one for the same page, so the document-page
    /// pass below wins over the kind-specific entries. When onlyPages is given, it limits which
    /// collected pages are written.
    /// </summary>
    private void ApplyBoundaryVerification(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        CorrectionInput correction,
        DateTimeOffset? occurredAt = null,
        IReadOnlySet<int>? onlyPages = null,
        bool replay = false)
    {
        var changes = new Dictionary<int, bool?>();
        // An AI reviewer's start verification is stored as null rather than true, and its page
        // goes into verificationPages so that the clearing write is guarded by timestamp below.
        var aiReviewer = ByAiReviewer(correction.MetadataJson);
        var verificationPages = new HashSet<int>();
        if (correction.Kind.Equals("boundary-split", StringComparison.OrdinalIgnoreCase)
            && ReadMetadataPage(correction.MetadataJson, "splitBeforeBatchPage") is { } splitPage)
            changes[splitPage] = true;
        if (correction.Kind.Equals("boundary-merge", StringComparison.OrdinalIgnoreCase)
            && ReadMetadataPage(correction.MetadataJson, "removedBoundaryBeforeBatchPage") is { } mergePage)
            changes[mergePage] = false;
        if (correction.Kind.Equals("boundary-verified", StringComparison.OrdinalIgnoreCase)
            && ReadMetadataPage(correction.MetadataJson, "verifiedStartBatchPage") is { } verifiedPage)
        {
            changes[verifiedPage] = aiReviewer ? null : true;
            if (aiReviewer)
                verificationPages.Add(verifiedPage);
        }
        if (correction.Kind.Equals("boundary-undo", StringComparison.OrdinalIgnoreCase))
        {
            var before = ReadDocumentStarts(correction.BeforeJson);
            var after = ReadDocumentStarts(correction.AfterJson);
            // Undo clears each page that is a start in exactly one of the before and after sets;
            // for example, before {1,4,7} and after {1,7} clears page 4 only.
            foreach (var page in before.Union(after).Where(page => before.Contains(page) != after.Contains(page)))
                changes[page] = null;
        }

        var documentConfirmed = ReadMetadataBoolean(correction.MetadataJson, "confirmedWithDocument");
        // An answer that carries confirmedWithDocument, has no before state and has an integer
        // schemaVersion counts as a document confirmation only when its kind is
        // document-confirmed.
        if (documentConfirmed
            && !correction.Kind.Equals("document-confirmed", StringComparison.OrdinalIgnoreCase)
            && correction.BeforeJson is null
            && ReadMetadataPage(correction.MetadataJson, "schemaVersion") is not null)
            documentConfirmed = false;
        // An AI reviewer that left pages unanswered does not confirm the document.
        if (documentConfirmed
            && aiReviewer
            && ReadMetadataBoolean(correction.MetadataJson, "pagesUnanswered"))
            documentConfirmed = false;
        if (documentConfirmed || correction.Kind.Equals("boundary-verified", StringComparison.OrdinalIgnoreCase))
        {
            var documentPages = ReadMetadataPages(correction.MetadataJson, "verifiedDocumentBatchPages");
            // Without a page list in the metadata, a confirmation finds the document id in the
            // after JSON, then the before JSON, then the part of TargetId before the first colon,
            // and reads the pages from the stored batch.
            if (documentPages.Count == 0 && documentConfirmed)
            {
                var durableDocumentId = ReadJsonString(correction.AfterJson, "documentId")
                    ?? ReadJsonString(correction.BeforeJson, "documentId")
                    ?? correction.TargetId.Split(':', 2)[0];
                documentPages = ReadBoundaryVerificationPages(transaction, jobId, batchId, durableDocumentId);
            }
            if (documentPages.Count > 0)
            {
                // Page 1 gets no update here. A first page above 1 is marked as a start (null for
                // an AI reviewer), and every later page above 1 as a non-start; for example, pages
                // [3,4,5] from a human check give 3→true, 4→false, 5→false.
                if (documentPages[0] > 1)
                {
                    changes[documentPages[0]] = aiReviewer ? null : true;
                    if (aiReviewer)
                        verificationPages.Add(documentPages[0]);
                }
                foreach (var page in documentPages.Skip(1).Where(page => page > 1))
                {
                    changes[page] = false;
                    verificationPages.Remove(page);
                }
            }
        }

        // Round-trip ISO 8601 text; the same string is stored as verified_at and used in the
        // ownership and replay comparisons.
        var verificationTime = (occurredAt ?? DateTimeOffset.UtcNow).ToString("O");
        // On replay, a page is skipped when learning_retired_pages has retired it for this batch
        // through a time at or after this answer, so replaying an answer does not rewrite that
        // page.
        var fence = replay
            ? " AND NOT EXISTS (SELECT 1 FROM learning_retired_pages r WHERE r.batch_id = $batchId AND r.page_number = $rightPage AND r.retired_through >= $verifiedAtOfAnswer)"
            : "";
        // A null onlyPages writes every collected page.
        foreach (var item in changes.Where(item => onlyPages?.Contains(item.Key) ?? true))
        {
            // An AI reviewer's verification only clears a page it verified itself, and only when
            // the stored verification is not newer than this answer, so a later human verification
            // is not wiped.
            var own = item.Value is null && verificationPages.Contains(item.Key);
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Each page gets its own UPDATE. A null value clears verified_start,
            // verification_source and verified_at together, and a page with no observation row
            // changes nothing.
            command.CommandText = """
UPDATE boundary_observations
SET verified_start = $verified, verification_source = $source, verified_at = $verifiedAt
WHERE job_id = $jobId AND batch_id = $batchId AND right_page_number = $rightPage
""" + (own ? " AND verified_at <= $ownAt" : "") + fence + ";";
            // The parameters for the optional clauses are bound only when their clause is in the
            // command text.
            if (replay) command.Parameters.AddWithValue("$verifiedAtOfAnswer", verificationTime);
            command.Parameters.AddWithValue("$verified", item.Value is null ? DBNull.Value : item.Value.Value ? 1 : 0);
            command.Parameters.AddWithValue("$source", item.Value is null ? DBNull.Value : correction.Kind);
            command.Parameters.AddWithValue("$verifiedAt", item.Value is null ? DBNull.Value : verificationTime);
            if (own) command.Parameters.AddWithValue("$ownAt", verificationTime);
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$batchId", batchId);
            command.Parameters.AddWithValue("$rightPage", item.Key);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns one document's page numbers within a batch, or an empty list when the batch row, its
    /// result or the document is not found. Documents in the batch's result_json come first. Only
    /// when that result lists no documents is the active batch_documents row read, after
    /// VerifyPromisedDocumentCount has been given the batch's count of active documents.
    /// </summary>
    private List<int> ReadBoundaryVerificationPages(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        string documentId)
    {
        using var read = _connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT result_json FROM batches WHERE job_id=$jobId AND batch_id=$batchId LIMIT 1;";
        read.Parameters.AddWithValue("$jobId", jobId);
        read.Parameters.AddWithValue("$batchId", batchId);
        if (read.ExecuteScalar() is not string json
            || JsonSerializer.Deserialize<ProcessResult>(json, _json) is not { } result)
            return [];
        if (result.Documents.Count > 0)
        {
            // The id match is ordinal, so an id that differs only in case finds nothing.
            return result.Documents
                .FirstOrDefault(document => document.Id.Equals(documentId, StringComparison.Ordinal))
                ?.Pages.Select(page => page.Number).ToList()
                ?? [];
        }

        using var count = _connection.CreateCommand();
        count.Transaction = transaction;
        count.CommandText = "SELECT COUNT(*) FROM batch_documents WHERE batch_id=$batchId AND workflow_state='active';";
        count.Parameters.AddWithValue("$batchId", batchId);
        VerifyPromisedDocumentCount(_connection, transaction, batchId, Convert.ToInt32(count.ExecuteScalar()));
        using var document = _connection.CreateCommand();
        document.Transaction = transaction;
        document.CommandText = """
SELECT document_json FROM batch_documents
WHERE job_id=$jobId AND batch_id=$batchId AND document_id=$documentId AND workflow_state='active'
LIMIT 1;
""";
        document.Parameters.AddWithValue("$jobId", jobId);
        document.Parameters.AddWithValue("$batchId", batchId);
        document.Parameters.AddWithValue("$documentId", documentId);
        // A stored document whose own Id differs from the requested one also yields an empty list.
        return document.ExecuteScalar() is not string producedJson
            || JsonSerializer.Deserialize<DocumentResult>(producedJson, _json) is not { } producedDocument
            || !producedDocument.Id.Equals(documentId, StringComparison.Ordinal)
                ? []
                : producedDocument.Pages.Select(page => page.Number).ToList();
    }

    /// <summary>
    /// Writes a type correction or type confirmation onto the document's type observation. The
    /// document comes from written when the caller passes it; otherwise it is read from the active
    /// batch_documents row named by TargetId. If the document is absent, not type-verified or has a
    /// blank type, the method returns quietly when tolerateMissingDurableDocument is set and throws
    /// InvalidDataException otherwise.
    /// </summary>
    private void ApplyDocumentTypeVerification(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        CorrectionInput correction,
        DateTimeOffset? occurredAt = null,
        bool tolerateMissingDurableDocument = false,
        bool replay = false,
        DocumentResult? written = null)
    {
        if (!correction.Kind.Equals("document-type-correction", StringComparison.OrdinalIgnoreCase)
            && !correction.Kind.Equals("document-type-verified", StringComparison.OrdinalIgnoreCase)) return;
        var document = written;
        if (document is null)
        {
            using var read = _connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = """
SELECT document_json
FROM batch_documents
WHERE job_id = $jobId AND batch_id = $batchId
  AND document_id = $documentId AND workflow_state = 'active'
LIMIT 1;
""";
            read.Parameters.AddWithValue("$jobId", jobId);
            read.Parameters.AddWithValue("$batchId", batchId);
            read.Parameters.AddWithValue("$documentId", correction.TargetId);
            if (read.ExecuteScalar() is string json)
                document = JsonSerializer.Deserialize<DocumentResult>(json, _json);
        }
        if (document is null || !document.DocumentTypeVerified || string.IsNullOrWhiteSpace(document.DocumentType))
        {
            if (tolerateMissingDurableDocument) return;
            throw new InvalidDataException("A document-type answer could not be reconciled to the saved document.");
        }
        var type = document.DocumentType.Trim();
        // Stored type names resolve against the job's live types and its schema history.
        var names = LearnedTypeNamesOf(jobId, _connection, transaction);
        (string Id, string Name)? TypeOf(string name, string typeId = "") =>
            names.TypeOf(name, typeId ?? "") is { } found ? (found.TypeId, found.TypeName) : null;
        // agrees receives the current type name when the stored prediction is spelled differently
        // but resolves to that type; everPredicted receives the previously verified type.
        string? agrees = null, everPredicted = null;
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = """
SELECT predicted_type, verified_type FROM document_type_observations
WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId;
""";
            read.Parameters.AddWithValue("$jobId", jobId);
            read.Parameters.AddWithValue("$batchId", batchId);
            read.Parameters.AddWithValue("$documentId", correction.TargetId);
            using var reader = read.ExecuteReader();
            if (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    var predicted = reader.GetString(0);
                    // For example, a stored prediction "Bill" that resolves, through the job's
                    // names and the document's type id, to a type named "Invoice" while the
                    // document's type is "Invoice" sets agrees to "Invoice".
                    if (!predicted.Trim().Equals(type, StringComparison.OrdinalIgnoreCase)
                        && TypeOf(predicted, document.DocumentTypeId) is { } assignedType
                        && assignedType.Name.Trim().Equals(type, StringComparison.OrdinalIgnoreCase))
                        agrees = type;
                }
                if (!reader.IsDBNull(1)) everPredicted = reader.GetString(1);
            }
        }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // COALESCE keeps the stored prediction unless agrees renames it; a document with no
        // observation row is left unchanged.
        command.CommandText = """
UPDATE document_type_observations
SET verified_type = $verifiedType, verification_source = $source, verified_at = $verifiedAt,
    predicted_type = COALESCE($predictedAs, predicted_type)
WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId;
""";
        command.Parameters.AddWithValue("$predictedAs", (object?)agrees ?? DBNull.Value);
        command.Parameters.AddWithValue("$verifiedType", type);
        command.Parameters.AddWithValue("$source", correction.Kind);
        command.Parameters.AddWithValue("$verifiedAt", (occurredAt ?? DateTimeOffset.UtcNow).ToString("O"));
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", correction.TargetId);
        command.ExecuteNonQuery();
        // Replay stops after the observation write and skips readmission and retype resets.
        if (replay)
            return;
        // A confirmation of the current type re-admits any withdrawn copies
        // like any other current answer.
        ReadmitLearningObservation(transaction, jobId, correction.TargetId, "document-type", "");
        // If the previously verified type resolves to a different type id than the current one, a
        // withdrawal reset is recorded for the old type. The current id is the resolved id, or
        // else DocumentTypeId. For example, Invoice verified earlier and Receipt now gives a reset
        // for Invoice's id.
        if (everPredicted is not null && TypeOf(everPredicted) is { } retyped
            && retyped.Id != (TypeOf(type, document.DocumentTypeId)?.Id ?? document.DocumentTypeId))
            RecordRetypedAway(transaction, jobId, retyped);
    }

    /// <summary>
    /// Inserts a learning_resets row with scope document-type, no field, origin withdrawal, and a
    /// scope_name of "retyped: " followed by the old type's name. The reset id is a new GUID in
    /// 32-digit form, and created_at is the current UTC time, not the answer's time.
    /// </summary>
    private void RecordRetypedAway(SqliteTransaction transaction, string jobId, (string Id, string Name) type)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO learning_resets(reset_id,job_id,type_id,scope,field_id,created_at,scope_name,origin)
VALUES($reset,$job,$type,'document-type',NULL,$at,$name,'withdrawal');
""";
        command.Parameters.AddWithValue("$reset", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", type.Id);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$name", "retyped: " + type.Name);
        command.ExecuteNonQuery();
    }

    /// <summary>Raw and canonical forms remain separately stored.</summary>
    private void ApplyFieldValueVerification(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        CorrectionInput correction,
        DateTimeOffset? occurredAt = null,
        bool replay = false)
    {
        // Only the field-value correction and verification kinds apply, and only when AfterJson
        // parses to a field answer.
        if (!correction.Kind.Equals("field-value-correction", StringComparison.OrdinalIgnoreCase)
            && !correction.Kind.Equals("field-value-verified", StringComparison.OrdinalIgnoreCase)) return;
        if (ReadFieldCorrection(correction.AfterJson) is not { } answer) return;
        // A recorded exception or an unverified reviewer write clears all five verification
        // columns for that document field. The OR filter skips rows that are already clear, so
        // those rows are not rewritten.
        if (IsRecordedException(transaction, jobId, answer) || UnverifiedReviewerWrite(correction))
        {
            // An exception is not an error label. Clearing the verification
            // leaves no confirmation evidence behind.
            using var retract = _connection.CreateCommand();
            retract.Transaction = transaction;
            retract.CommandText = """
UPDATE field_value_observations SET verified_value=NULL,canonical_value=NULL,
    validation_status=NULL,verification_source=NULL,verified_at=NULL
WHERE job_id = $jobId AND batch_id = $batchId
  AND document_id = $documentId AND field_name = $fieldName
  AND (verified_value IS NOT NULL OR canonical_value IS NOT NULL OR validation_status IS NOT NULL
       OR verification_source IS NOT NULL OR verified_at IS NOT NULL);
""";
            retract.Parameters.AddWithValue("$jobId", jobId);
            retract.Parameters.AddWithValue("$batchId", batchId);
            retract.Parameters.AddWithValue("$documentId", answer.DocumentId);
            retract.Parameters.AddWithValue("$fieldName", answer.FieldName);
            retract.ExecuteNonQuery();
            return;
        }
        // On replay, the UPDATE skips a row whose columns already equal the answer; SQLite's IS
        // NOT treats two NULLs as equal, so null canonical or status values count as unchanged.
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE field_value_observations
SET verified_value = $verifiedValue,
    canonical_value = $canonicalValue,
    validation_status = $validationStatus,
    verification_source = $source,
    verified_at = $verifiedAt
WHERE job_id = $jobId AND batch_id = $batchId
  AND document_id = $documentId AND field_name = $fieldName
"""
            + (replay ? """
 AND (verified_value IS NOT $verifiedValue OR canonical_value IS NOT $canonicalValue
      OR validation_status IS NOT $validationStatus OR verification_source IS NOT $source
      OR verified_at IS NOT $verifiedAt);
""" : ";");
        command.Parameters.AddWithValue("$verifiedValue", answer.Value);
        command.Parameters.AddWithValue("$canonicalValue", (object?)answer.CanonicalValue ?? DBNull.Value);
        command.Parameters.AddWithValue("$validationStatus", (object?)answer.ValidationStatus ?? DBNull.Value);
        command.Parameters.AddWithValue("$source", correction.Kind);
        command.Parameters.AddWithValue("$verifiedAt", (occurredAt ?? DateTimeOffset.UtcNow).ToString("O"));
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", answer.DocumentId);
        command.Parameters.AddWithValue("$fieldName", answer.FieldName);
        command.ExecuteNonQuery();
        // Readmission runs only for answers that are not replayed.
        if (!replay)
            ReadmitLearningObservation(transaction, jobId, answer.DocumentId, "field", answer.FieldName);
    }

    /// <summary>
    /// Returns the named top-level property as an int. It returns null for blank or unparseable
    /// JSON, a missing property, or a number that is not a 32-bit integer; callers also use it as a
    /// presence check for schemaVersion.
    /// </summary>
    private static int? ReadMetadataPage(string? json, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty(propertyName, out var page) && page.TryGetInt32(out var value)
                ? value : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Summarizes layout-map learning for scalar fields, meaning every field of the job's types
    /// except line-items fields and the field named Document type. Learning state is read before
    /// and after the counts. Status is failed when the later state has an error, settled only when
    /// both reads are caught up and equal, and checking otherwise, so a change during the reads is
    /// not reported as settled.
    /// </summary>
    private LearningAccelerationScalarFields GetLearningAccelerationScalarFields(string jobId)
    {
        var version = ReadLayoutLearningState(jobId);
        var snapshots = ScalarFieldLayouts(jobId);
        var job = ReadJob(jobId);
        var scalarFieldNames = (job?.DocumentTypes ?? [])
            .SelectMany(type => type.Fields)
            .Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)
                && !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))
            .Select(field => field.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts the maps across all entries whose field is scalar.
        var mapDocuments = ReadLayoutFieldMaps(jobId).Values.SelectMany(maps => maps)
            .Count(map => scalarFieldNames.Contains(map.FieldName));
        var isolatedDocuments = LayoutFieldEvidenceCounts(jobId, snapshots)
            .Where(route => scalarFieldNames.Contains(route.FieldName))
            .ToList();
        var evidenceDocuments = new HashSet<string>(StringComparer.Ordinal);
        var evidenceObservations = 0;
        using (EnterRead())
        {
            // With no scalar fields the query is skipped, and both evidence counts stay zero.
            if (scalarFieldNames.Count > 0)
            {
                using var evidence = _readConnection.CreateCommand();
                // A row counts as evidence when the source in its features_json starts with
                // "layout map ·"; the scalar-field filter is applied afterwards in C# with
                // case-insensitive matching.
                evidence.CommandText = """
SELECT document_id, field_name
FROM field_value_observations
WHERE job_id = $jobId
  AND COALESCE(json_extract(features_json, '$.source'), '') LIKE $source;
""";
                evidence.Parameters.AddWithValue("$jobId", jobId);
                evidence.Parameters.AddWithValue("$source", "layout map ·%");
                using var rows = evidence.ExecuteReader();
                while (rows.Read())
                {
                    if (!scalarFieldNames.Contains(rows.GetString(1))) continue;
                    // Each document is counted once, and each matching row adds one observation.
                    evidenceDocuments.Add(rows.GetString(0));
                    evidenceObservations++;
                }
            }
        }
        var after = ReadLayoutLearningState(jobId);
        var status = !string.IsNullOrWhiteSpace(after.LastError)
            ? "failed"
            : version.IsCaughtUp && after.IsCaughtUp && version == after
                ? "settled"
                : "checking";
        // The returned values are the highest evidence on any isolated route (0 when there are
        // none), the number of routes with evidence of at least 2, the scalar map count, the
        // distinct evidence documents and the evidence rows.
        return new(
            status,
            isolatedDocuments.Count == 0 ? 0 : isolatedDocuments.Max(route => route.Evidence),
            isolatedDocuments.Count(route => route.Evidence >= 2),
            mapDocuments,
            evidenceDocuments.Count,
            evidenceObservations);
    }

}
