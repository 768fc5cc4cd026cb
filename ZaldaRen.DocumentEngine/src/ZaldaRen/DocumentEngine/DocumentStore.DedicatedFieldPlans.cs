/*
 * Turns confirmed field answers stored in SQLite into learning plans, one per uniquely named
 * active document type and field, and supplies the callbacks that run them.
 * ReadDedicatedFieldPlans groups confirmed observations by upper-cased type and field name. It
 * asks DedicatedFieldExperiment to build each plan, stamps the plan with a SHA-256 fingerprint of
 * the type setup, and drops plans already measured. DedicatedFields packs planning, running and
 * completion into a DedicatedFieldArea. A run first loads every search and validation document,
 * then before each model read checks that the job setup still hashes to the plan's SchemaKey.
 * Documents are read twice around a confirmation proof, and ConfirmedAsWhole is judged against the
 * second read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Plans one learning experiment for each uniquely named active document type and uniquely named field that has
    /// confirmed answers.
    /// </summary>
    internal IReadOnlyList<DedicatedFieldPlan> ReadDedicatedFieldPlans(
        string jobId,
        bool includeCompleted = false,
        bool includeBarcodeOnly = false,
        Dictionary<(string DocumentType, string Field), int>? evidenceCounts = null)
    {
        using var guard = Enter(nameof(ReadDedicatedFieldPlans));
        var job = ReadJob(jobId)
            ?? throw new InvalidDataException("That job no longer exists.");
        // An inactive job yields no plans rather than an error; only a missing job throws.
        if (job.Status != "active") return Array.Empty<DedicatedFieldPlan>();
        // Types whose trimmed names collide ignoring case are all dropped, not merged. With active
        // types "Invoice" and "invoice ", neither gets a plan, because both would share one
        // observation key. Blank names are dropped too.
        var types = job.DocumentTypes
            .Where(type => type.Status == "active")
            .GroupBy(type => type.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Key.Length > 0 && group.Count() == 1)
            .Select(group => group.Single())
            .ToArray();
        var observations = ReadDedicatedFieldObservations(jobId);
        var plans = new List<DedicatedFieldPlan>();
        foreach (var type in types)
        {
            // Fields follow the same uniqueness rule on untrimmed names. A field must be read as
            // text, or as a barcode when includeBarcodeOnly is set. Line-item fields are never
            // planned.
            foreach (var field in type.Fields
                .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() == 1)
                .Select(group => group.Single())
                .Where(field => (field.ReadText
                    || (includeBarcodeOnly && field.ReadBarcode))
                    && !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
            {
                // Keys take the trimmed type name and the field name, both upper-cased
                // invariantly. A field with no confirmed answers is skipped.
                if (!observations.TryGetValue((type.Name.Trim().ToUpperInvariant(),
                        field.Name.ToUpperInvariant()), out var examples)) continue;
                // The count is written before Create and the measured check, so callers see counts
                // even for fields that end up without a plan.
                evidenceCounts?[(type.Name.Trim().ToUpperInvariant(), field.Name.ToUpperInvariant())]
                    = DedicatedFieldExperiment.EligibleAnswers(field.Name, examples).Count;
                var plan = DedicatedFieldExperiment.Create(
                    jobId, type.Name, field.Name, field.Kind, field.ReadingInstruction, examples);
                // A null plan from Create is skipped without error.
                if (plan is null) continue;
                // The schema key ties the plan to this exact type setup. ReadJobTypeForExperiment
                // later refuses to run the plan if the setup hashes differently.
                plan = plan with {SchemaKey = DedicatedSchemaKey(type)};
                // Unless includeCompleted is set, plans whose results or validation documents are
                // already on record are left out.
                if (!includeCompleted && FieldExperimentAlreadyMeasured(jobId, plan)) continue;
                plans.Add(plan);
            }
        }
        return plans;
    }

    /// <summary>
    /// Test entry point that takes the Enter guard around the private read, which does not take it
    /// itself.
    /// </summary>
    internal Dictionary<(string DocumentType, string Field), List<FieldValueExample>>
        ReadDedicatedFieldObservationsInFullForTests(string jobId, bool includeEmpty)
    {
        using var guard = Enter(nameof(ReadDedicatedFieldObservationsInFullForTests));
        return ReadDedicatedFieldObservationsInFull(jobId, includeEmpty: includeEmpty);
    }

    /// <summary>
    /// Test entry point for ReadDedicatedFieldObservations under the same guard.
    /// </summary>
    internal Dictionary<(string DocumentType, string Field), List<FieldValueExample>>
        ReadDedicatedFieldObservationsForTests(string jobId, bool includeEmpty)
    {
        using var guard = Enter(nameof(ReadDedicatedFieldObservationsForTests));
        return ReadDedicatedFieldObservations(jobId, includeEmpty: includeEmpty);
    }

    /// <summary>
    /// Groups every confirmed field value of the job under its confirmed document type. A row
    /// qualifies only when both the value and the type were confirmed by correction or
    /// verification, and the document is still in batch_documents with at least one page. It also
    /// needs no other confirmed type record for the same document id, in any batch, naming a
    /// different type ignoring case. Blank answers are kept only with includeEmpty.
    /// </summary>
    private Dictionary<(string DocumentType, string Field), List<FieldValueExample>>
        ReadDedicatedFieldObservationsInFull(
            string jobId,
            SqliteTransaction? transaction = null,
            bool includeEmpty = false)
    {
        var observations = new Dictionary<(string DocumentType, string Field), List<FieldValueExample>>();
        using var command = _connection.CreateCommand();
        // Lets the read join a caller's transaction; null runs it without one.
        command.Transaction = transaction;
        // The conflict subquery matches on document id alone, so a document typed differently in
        // another batch is excluded everywhere. Rows come oldest confirmation first, with ties
        // broken by document id, so each list is in confirmation order.
        command.CommandText = $@"SELECT TRIM(d.verified_type),f.batch_id,f.document_id,f.field_name,f.predicted_value,
       f.predicted_confidence,f.verified_value,f.verification_source,f.verified_at,f.features_json
FROM field_value_observations f
JOIN document_type_observations d ON d.job_id=f.job_id AND d.batch_id=f.batch_id AND d.document_id=f.document_id
WHERE f.job_id=$job AND f.verified_at IS NOT NULL AND f.verified_value IS NOT NULL
  AND ($includeEmpty=1 OR TRIM(f.verified_value)<>'')
  AND {TeachesField("f", "$job")}
  AND f.verification_source IN ($fc,$fv) AND d.verified_at IS NOT NULL
  AND d.verification_source IN ($tc,$tv) AND TRIM(d.verified_type)<>''
  AND EXISTS (SELECT 1 FROM batch_documents b WHERE b.job_id=f.job_id
    AND b.batch_id=f.batch_id AND b.document_id=f.document_id AND b.page_count>0)
  AND NOT EXISTS (SELECT 1 FROM document_type_observations conflict
    WHERE conflict.job_id=d.job_id AND conflict.document_id=d.document_id
      AND conflict.verified_at IS NOT NULL AND conflict.verification_source IN ($tc,$tv)
      AND TRIM(conflict.verified_type)<>TRIM(d.verified_type) COLLATE NOCASE)
ORDER BY f.verified_at,f.document_id;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$includeEmpty", includeEmpty ? 1 : 0);
        // Source labels are bound as parameters; only these four labels count as confirmation.
        command.Parameters.AddWithValue("$fc", "field-value-correction");
        command.Parameters.AddWithValue("$fv", "field-value-verified");
        command.Parameters.AddWithValue("$tc", "document-type-correction");
        command.Parameters.AddWithValue("$tv", "document-type-verified");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Types differing only in case or surrounding spaces share one list: " invoice" and
            // "INVOICE" both key as INVOICE.
            var key = (reader.GetString(0).ToUpperInvariant(), reader.GetString(3).ToUpperInvariant());
            if (!observations.TryGetValue(key, out var examples))
                observations[key] = examples = new List<FieldValueExample>();
            // CanonicalValue and ValidationStatus are not read here and stay null.
            examples.Add(new FieldValueExample(
                DocumentId: reader.GetString(2),
                BatchId: reader.GetString(1),
                FieldName: reader.GetString(3),
                PredictedValue: reader.GetString(4),
                PredictedConfidence: reader.GetDouble(5),
                VerifiedValue: reader.GetString(6),
                CanonicalValue: null,
                ValidationStatus: null,
                VerificationSource: reader.GetString(7),
                VerifiedAt: DateTimeOffset.Parse(reader.GetString(8), CultureInfo.InvariantCulture),
                FeaturesJson: reader.GetString(9)));
        }
        return observations;
    }

    /// <summary>
    /// Reads the confirmed answer of every non-line-item field for each example document, keyed by field id. A field
    /// whose confirmed answers for the same document disagree is left out.
    /// </summary>
    internal Dictionary<string, IReadOnlyDictionary<string, string>> ReadProductionFieldTruth(
        string jobId,
        JobDocumentTypeDefinition type,
        IEnumerable<FieldValueExample> examples,
        SqliteTransaction? transaction = null)
    {
        using var guard = Enter(nameof(ReadProductionFieldTruth));
        // Reads with includeEmpty: true, where planning uses the default.
        var complete = ReadDedicatedFieldObservations(jobId, transaction, includeEmpty: true);
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        foreach (var example in examples)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in type.Fields.Where(field =>
                !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
            {
                // A field with no observation list under this key is left out of the document's
                // values.
                var answers = complete.GetValueOrDefault(
                    (type.Name.Trim().ToUpperInvariant(), field.Name.ToUpperInvariant()));
                // The answer must come from the example's own document and batch; SingleOrDefault
                // throws if that batch holds two rows for the document.
                var answer = answers?.SingleOrDefault(e => e.DocumentId == example.DocumentId
                    && e.BatchId == example.BatchId);
                // Disagreement is checked across all batches by document id on trimmed values.
                // "42" in one batch and " 42" in another agree, and the stored answer keeps its
                // spaces; "42" against "43" drops the field. With no answer in this batch, the
                // field is dropped as well.
                if (answers is not null
                    && !answers.Any(other => other.DocumentId == example.DocumentId
                        && other.VerifiedValue?.Trim() != answer?.VerifiedValue?.Trim())
                    && answer?.VerifiedValue is not null)
                    values.Add(field.Id, answer.VerifiedValue);
            }
            // Every example gets an entry, possibly empty. A document id repeated in examples
            // makes Add throw.
            result.Add(example.DocumentId, values);
        }
        return result;
    }

    /// <summary>
    /// The fingerprint covers the whole document-type setup, so any change to it yields a different key.
    /// </summary>
    private static string DedicatedSchemaKey(JobDocumentTypeDefinition type)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(type, (JsonSerializerOptions?)null))));

    /// <summary>
    /// True when this plan already ran with the same evidence and schema keys, or when any of its
    /// validation documents already validated the same type and field. LIMIT 1 caps the UNION ALL
    /// at one row, and ExecuteScalar returns null when there is none.
    /// </summary>
    private bool FieldExperimentAlreadyMeasured(string jobId, DedicatedFieldPlan plan)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = @"SELECT 1 FROM learning_field_results WHERE job_id=$job AND document_type=$type AND field_name=$field
  AND evidence_key=$key AND schema_key=$schema
UNION ALL
SELECT 1 FROM learning_field_validation_documents WHERE job_id=$job AND document_type=$type
  AND field_name=$field AND document_id IN ($d0,$d1,$d2,$d3) LIMIT 1;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", plan.DocumentType);
        command.Parameters.AddWithValue("$field", plan.Field);
        command.Parameters.AddWithValue("$key", plan.EvidenceKey);
        command.Parameters.AddWithValue("$schema", plan.SchemaKey);
        // Binds $d0 onward, one per validation document, to the four slots the query names.
        for (var index = 0; index < plan.Validation.Count; index++)
            command.Parameters.AddWithValue($"$d{index}", plan.Validation[index].DocumentId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Wires this store into a DedicatedFieldArea. Planning reads the default plans. Running loads
    /// documents and drives RunAsync with a model-read callback and a validation-reservation
    /// callback. Completion hands the result to CompleteDedicatedFieldExperiment. The busy delegate
    /// is polled before every document load, model read and validation; true throws
    /// DedicatedLearningYieldException and stops the run.
    /// </summary>
    private DedicatedFieldArea DedicatedFields(
        string sessionId, string jobId,
        Func<DocumentResult, DocumentTypeSchema, string, CancellationToken, Task<string>> read,
        Func<bool> busy)
    {
        return new DedicatedFieldArea(
            () => ReadDedicatedFieldPlans(jobId),
            async (plan, report, token) =>
            {
                // Counts model reads within this run only, for the progress text.
                var reads = 0;
                // Documents are loaded once up front and reused for every candidate instruction. A
                // document id in both search and validation is loaded twice, and the later copy is
                // kept.
                var sources = new Dictionary<string, DocumentResult>(StringComparer.Ordinal);
                foreach (var identity in plan.Search.Concat(plan.Validation))
                {
                    token.ThrowIfCancellationRequested();
                    if (busy()) throw new DedicatedLearningYieldException();
                    sources[identity.DocumentId] = ReadDedicatedFieldDocument(
                        jobId, identity.BatchId, identity.DocumentId)
                        ?? throw new InvalidDataException("A confirmed document is no longer available for learning.");
                }
                // Fingerprint of exactly the document content this run used, attached to the
                // result below.
                var sourceKey = DedicatedSourceKey(sources.Values);
                return await DedicatedFieldExperiment.RunAsync(
                    plan, DedicatedFieldExperiment.Propose(plan),
                    async (identity, instruction, cancellation) =>
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (busy()) throw new DedicatedLearningYieldException();
                        // Reloading the type for every read makes an edited setup abort the run
                        // between reads, instead of mixing old and new fields.
                        var type = ReadJobTypeForExperiment(jobId, plan);
                        var source = sources[identity.DocumentId];
                        if (source.Pages.Count == 0)
                            throw new InvalidDataException("A confirmed document has no retained pages.");
                        report($"Reading {plan.Field} on {plan.DocumentType} · model read {++reads}");
                        // Every non-line-item field is copied unchanged except the plan's field,
                        // whose reading instruction is swapped for the candidate under test.
                        // Candidates therefore differ only in that instruction.
                        var schema = new DocumentTypeSchema(
                            type.Name,
                            type.Fields
                                .Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
                                .Select(field => new FieldSchema(field.Name, field.Kind, field.Required, field.ReadText,
                                    field.ReadBarcode, field.Description, field.Multiple, field.Id, field.SemanticId,
                                    field.BarcodeSymbology, field.BarcodeValuePrefix, field.ValuePattern,
                                    field.FormatExample, field.Name.Equals(plan.Field, StringComparison.OrdinalIgnoreCase)
                                        ? instruction : field.ReadingInstruction,
                                    field.LearnedFromCount, field.ShiftLineItemColumns, field.RepairUnbalancedQuantity))
                                .ToArray(),
                            type.Description, type.Id, type.SchemaVersion, type.SemanticId);
                        return await read(source, schema, plan.Field, cancellation);
                    },
                    (key, winner, cancellation) =>
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (busy()) throw new DedicatedLearningYieldException();
                        report($"Final independent check · {plan.Field} on {plan.DocumentType}");
                        // Validation is reserved synchronously and wrapped in a completed task to
                        // fit the async callback.
                        return Task.FromResult(ReserveFieldValidation(sessionId, jobId, plan, winner));
                    }, token) with { SourceKey = sourceKey };
            },
            (plan, result) => CompleteDedicatedFieldExperiment(sessionId, jobId, plan, result));
    }

    /// <summary>
    /// Sorting by ordinal id makes the hash independent of dictionary order. It uses default
    /// serializer options, not _json.
    /// </summary>
    private static string DedicatedSourceKey(IEnumerable<DocumentResult> documents)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            documents.OrderBy(document => document.Id, StringComparer.Ordinal)))));

    /// <summary>
    /// Reads the retained document before and after capturing its confirmation proof. It counts as confirmed whole only
    /// when the proof still matches the second read and seals its confirmation.
    /// </summary>
    internal DocumentResult? ReadDedicatedFieldDocument(string jobId, string batchId, string documentId)
    {
        // The first snapshot supplies the job and document the proof is captured against; a
        // missing document or job returns null.
        var before = ReadDedicatedFieldSnapshot(jobId, batchId, documentId);
        if (before is null) return null;
        var (beforeJob, beforeDocument, beforeSeal) = before.Value;

        // Without a seal on record no proof is captured, so the document is still returned but
        // cannot count as confirmed whole.
        using var proof = string.IsNullOrWhiteSpace(beforeSeal)
            ? null
            : TryCaptureDocumentConfirmationProof(beforeJob, beforeDocument, false);
        var after = ReadDedicatedFieldSnapshot(jobId, batchId, documentId);
        if (after is null) return null;
        var (afterJob, afterDocument, afterSeal) = after.Value;
        // All four checks must hold: a proof exists, the second read still has a seal, the proof
        // matches the second read's job and document, and it seals that second seal. Judging
        // against the second read ties the flag to the content actually returned.
        var confirmedWhole = proof is not null
            && !string.IsNullOrWhiteSpace(afterSeal)
            && proof.Matches(afterJob, afterDocument, _json)
            && proof.Seals(afterSeal);
        // The second read is returned, so callers get the latest stored content.
        return afterDocument with {ConfirmedAsWhole = confirmedWhole};
    }

    // One consistent read of an active retained document, its job and the fingerprint its latest
    // confirmation on record stands for; null when the document or its job is gone.
    private (JobDefinition Job, DocumentResult Document, string? Seal)? ReadDedicatedFieldSnapshot(
        string jobId, string batchId, string documentId) => ReadSnapshot((connection, transaction) =>
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT document_json FROM batch_documents
            WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'active'
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", documentId);
        // Only a row in the active workflow state counts. JSON that deserializes to null is
        // treated as a missing document, and a missing job also yields null.
        if (command.ExecuteScalar() is not string json
            || JsonSerializer.Deserialize<DocumentResult>(json, _json) is not { } document
            || ReadJob(transaction, jobId) is not { } job)
            return ((JobDefinition, DocumentResult, string?)?)null;
        return (job, document, ReadDocumentConfirmationFingerprint(transaction, jobId, batchId, documentId));
    });

    /// <summary>
    /// Throws instead of returning setup when the job is no longer active, the type is gone, or the
    /// type's fingerprint differs from the plan's. Two types whose names match ignoring case also
    /// make SingleOrDefault throw.
    /// </summary>
    private JobDocumentTypeDefinition ReadJobTypeForExperiment(string jobId, DedicatedFieldPlan plan)
    {
        using var guard = Enter(nameof(ReadJobTypeForExperiment));
        var job = ReadJob(jobId);
        var type = job?.DocumentTypes.SingleOrDefault(type
            => type.Name.Equals(plan.DocumentType, StringComparison.OrdinalIgnoreCase));
        if (job?.Status != "active" || type is null || DedicatedSchemaKey(type) != plan.SchemaKey)
            throw new InvalidOperationException("The job setup changed during learning; this experiment cannot change it.");
        return type;
    }

}
