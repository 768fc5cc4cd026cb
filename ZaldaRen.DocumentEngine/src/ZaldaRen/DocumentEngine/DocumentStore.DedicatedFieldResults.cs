/*
 * Records the result of a dedicated field experiment and, when its evidence still holds, promotes
 * the chosen reading instruction onto the job. It also reports which documents have already been
 * spent as teaching or final-check material. CompleteDedicatedFieldExperiment rechecks the plan
 * against stored plans, retained documents and the stored experiment row. It then writes one
 * result row guarded by session ownership, or throws, and only after that promotes the instruction
 * and marks the row applied. TeachingFields supplies the normalized (type, field) keys that
 * ReadSpentFieldTeachingDocuments uses to map barcode field ids back to names. TableTeachingType
 * and ReadTableFinalDocuments answer the matching questions for line-item tables.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Security.Cryptography;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns whether the instruction was applied plus a user-facing message; the result row is
    /// written before any promotion, so a rejected or stale result is still recorded once.
    /// </summary>
    internal DedicatedFieldCompletion CompleteDedicatedFieldExperiment(
        string sessionId,
        string jobId,
        DedicatedFieldPlan plan,
        DedicatedFieldResult result)
    {
        using var guard = Enter();
        // Completed plans are included so a plan already finished still matches; a null here means
        // the field, baseline instruction or schema key no longer match any stored plan.
        var current = ReadDedicatedFieldPlans(jobId, includeCompleted: true)
            .SingleOrDefault(candidate =>
                candidate.Field == plan.Field &&
                candidate.BaselineInstruction == plan.BaselineInstruction &&
                candidate.SchemaKey == plan.SchemaKey);
        // Adoption is considered only when the plan still exists, the result was measured on the
        // planned evidence key, and the result itself says it can be adopted; the block below can
        // only narrow this further.
        var canApply = current is not null &&
                       result.EvidenceKey == plan.EvidenceKey &&
                       result.CanAdopt;
        if (canApply)
        {
            // DistinctBy reads a document that appears in both search and validation only once; a
            // document no longer retained comes back null and fails the check below.
            var finalDocuments = plan.Search.Concat(plan.Validation).DistinctBy(example => example.DocumentId)
                .Select(example => ReadDedicatedFieldDocument(jobId, example.BatchId, example.DocumentId)).ToArray();
            // The stored source key must match one rebuilt from the planned search and validation
            // documents, and every one of those documents must still be retained; otherwise the
            // evidence behind the result has moved.
            var finalSource = finalDocuments.All(document => document is not null)
                              && result.SourceKey == DedicatedSourceKey(finalDocuments!);
            canApply = finalSource;
            // The validation documents are compared as ordinally sorted multisets, so order does not
            // matter but a duplicate or missing answer does.
            var finalRightSetMatches = result.Validation.Instruction == result.SelectedInstruction &&
                                       result.Validation.Answers
                                           .Select(answer => answer.DocumentId)
                                           .Order(StringComparer.Ordinal)
                                           .SequenceEqual(plan.Validation
                                               .Select(example => example.DocumentId)
                                               .Order(StringComparer.Ordinal));
            canApply &= finalRightSetMatches;
            // The experiment row stored for this session, field and evidence key must hold the
            // same instruction the result selected; when no row exists the scalar is null and the
            // comparison fails.
            using var verify = _connection.CreateCommand();
            verify.CommandText = """
SELECT instruction FROM learning_field_experiments WHERE session_id=$session AND job_id=$job
  AND document_type=$type AND field_name=$field AND evidence_key=$key;
""";
            verify.Parameters.AddWithValue("$session", sessionId);
            verify.Parameters.AddWithValue("$job", jobId);
            verify.Parameters.AddWithValue("$type", plan.DocumentType);
            verify.Parameters.AddWithValue("$field", plan.Field);
            verify.Parameters.AddWithValue("$key", plan.EvidenceKey);
            canApply &= verify.ExecuteScalar() as string == result.SelectedInstruction;
        }

        var validation = result.Validation;
        using var recorded = _connection.CreateCommand();
        // The insert runs only while the session is still running and owned by this process,
        // identified by process id and start ticks; a missing session or an existing row gives
        // zero rows and the throw below.
        recorded.CommandText = """
INSERT INTO learning_field_results(session_id,job_id,document_type,field_name,evidence_key,schema_key,
    recorded_at,outcome,model_reads,judged,before_right,after_right,regressions,plan_json,result_json)
SELECT $session,$job,$type,$field,$key,$schema,$at,$outcome,$reads,$judged,$before,$after,$regressions,$plan,$result
WHERE EXISTS (SELECT 1 FROM learning_sessions WHERE session_id=$session AND job_id=$job
  AND owner_process_id=$pid AND owner_started_ticks=$ticks AND state='running')
ON CONFLICT DO NOTHING;
""";
        recorded.Parameters.AddWithValue("$session", sessionId);
        recorded.Parameters.AddWithValue("$job", jobId);
        recorded.Parameters.AddWithValue("$type", plan.DocumentType);
        recorded.Parameters.AddWithValue("$field", plan.Field);
        recorded.Parameters.AddWithValue("$key", plan.EvidenceKey);
        recorded.Parameters.AddWithValue("$schema", plan.SchemaKey);
        recorded.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        // For example, a plan that still exists with CanAdopt true but a changed source key
        // records "validation-stale" instead of the result's own outcome.
        recorded.Parameters.AddWithValue("$outcome", current is null
            ? MeasuredEvidenceChangedOutcome
            : result.CanAdopt && !canApply ? "validation-stale" : result.Outcome);
        recorded.Parameters.AddWithValue("$reads", result.ModelReads);
        // Missing validation is recorded as zeros so the row can still be written for outcomes
        // that never reached a final check.
        recorded.Parameters.AddWithValue("$judged", validation?.Judged ?? 0);
        recorded.Parameters.AddWithValue("$before", validation?.BeforeRight ?? 0);
        recorded.Parameters.AddWithValue("$after", validation?.AfterRight ?? 0);
        recorded.Parameters.AddWithValue("$regressions", validation?.Regressions ?? 0);
        recorded.Parameters.AddWithValue("$plan", JsonSerializer.Serialize(plan, _json));
        recorded.Parameters.AddWithValue("$result", JsonSerializer.Serialize(result, _json));
        recorded.Parameters.AddWithValue("$pid", WorkOwnerProcessId);
        recorded.Parameters.AddWithValue("$ticks", WorkOwnerProcessStartedUtcTicks);
        if (recorded.ExecuteNonQuery() != 1)
            throw new InvalidOperationException(
                "The session no longer owns this result, or it was already recorded.");
        if (!canApply)
        {
            // Both a vanished plan and an adoptable result that failed the rechecks are reported
            // as changed evidence; only a result that was never adoptable gets an outcome-specific
            // explanation.
            if (current is null || result.CanAdopt)
                return new DedicatedFieldCompletion(
                    false,
                    $"{plan.Field} on {plan.DocumentType}: the evidence or setup changed. No guidance applied.");
            // Unrecognized outcomes fall to the last message, which reports how many search
            // entries the result carries.
            var title = result.Outcome switch
            {
                "no-candidates" => "No new reading guidance emerged from these confirmations.",
                "validation-already-reserved" => "The final-check documents have already been used. More confirmations are needed.",
                "validation-held" =>
                    $"The independent final check did not pass ({validation?.BeforeRight} right before, {validation?.AfterRight} after; {validation?.Regressions} previously correct answers lost).",
                _ => $"None of the {result.Search.Count} candidates safely improved the search documents."
            };
            return new DedicatedFieldCompletion(
                false,
                $"{plan.Field} on {plan.DocumentType}: no guidance applied. {title}");
        }

        // The trial passes the same validation before and after counts in both pairs of count
        // positions and has no example lists.
        var trial = new FieldInstructionTrial(
            plan.Field,
            result.SelectedInstruction,
            validation.Judged,
            validation.BeforeRight,
            validation.AfterRight,
            validation.BeforeRight,
            validation.AfterRight,
            validation.Regressions,
            [],
            [],
            false);
        var outcome = PromoteFieldInstruction(jobId, plan.Field, plan.DocumentType, result.SelectedInstruction, trial);
        // Success is judged by re-reading the job rather than trusting the promotion message; a
        // missing job yields false, and Single throws unless exactly one type and one field match
        // by case-insensitive name.
        var applied = ReadJob(jobId)?.DocumentTypes
            .Single(type => type.Name.Equals(plan.DocumentType, StringComparison.OrdinalIgnoreCase))
            .Fields.Single(field => field.Name.Equals(plan.Field, StringComparison.OrdinalIgnoreCase))
            .ReadingInstruction == result.SelectedInstruction;
        // Marks the already-inserted result row with whether the instruction actually took effect.
        using var updateRecorded = _connection.CreateCommand();
        updateRecorded.CommandText = """
UPDATE learning_field_results SET applied=$applied WHERE job_id=$job AND document_type=$type
  AND field_name=$field AND evidence_key=$key AND schema_key=$schema;
""";
        updateRecorded.Parameters.AddWithValue("$applied", applied ? 1 : 0);
        updateRecorded.Parameters.AddWithValue("$job", jobId);
        updateRecorded.Parameters.AddWithValue("$type", plan.DocumentType);
        updateRecorded.Parameters.AddWithValue("$field", plan.Field);
        updateRecorded.Parameters.AddWithValue("$key", plan.EvidenceKey);
        updateRecorded.Parameters.AddWithValue("$schema", plan.SchemaKey);
        updateRecorded.ExecuteNonQuery();
        return new DedicatedFieldCompletion(applied, outcome);
    }

    /// <summary>
    /// Keeps only active types whose trimmed names are unique ignoring case, and within them only
    /// uniquely named fields that read text or barcodes and are not line-items or document-type
    /// kinds; keys are upper-cased invariantly, so "Invoice"/"total" becomes ("INVOICE","TOTAL").
    /// </summary>
    static Dictionary<(string Type, string Field), JobFieldDefinition> TeachingFields(JobDefinition job)
        => job.DocumentTypes
            .Where(type => type.Status == "active")
            .GroupBy(type => type.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .SelectMany(group => group.Single().Fields
                .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
                .Where(fields => fields.Count() == 1)
                .Select(fields => fields.Single())
                .Where(field => (field.ReadText || field.ReadBarcode) &&
                                field.Kind is not ("line-items" or "document-type"))
                .Select(field => ((group.Key.ToUpperInvariant(), field.Name.ToUpperInvariant()), field)))
            .ToDictionary(item => item.Item1, item => item.field);

    /// <summary>
    /// Builds the set of (type, field, document) triples already used for final checks, normalized
    /// the same way as the TeachingFields keys so callers can test membership without regard to
    /// case.
    /// </summary>
    HashSet<(string DocumentType, string Field, string DocumentId)> ReadSpentFieldTeachingDocuments(
        JobDefinition job,
        SqliteTransaction? transaction = null,
        bool productionOnly = false)
    {
        var fields = TeachingFields(job);
        var spent = new HashSet<(string DocumentType, string Field, string DocumentId)>();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_type,field_name,document_id FROM learning_field_validation_documents WHERE job_id=$job;";
        command.Parameters.AddWithValue("$job", job.Id);
        // With productionOnly set, field validation documents are skipped and only barcode final
        // sources count.
        if (!productionOnly)
        {
            using var reader = command.ExecuteReader();
            while (reader.Read())
                spent.Add((reader.GetString(0).Trim().ToUpperInvariant(), reader.GetString(1).ToUpperInvariant(), reader.GetString(2)));
        }
        // The same command and $job parameter are reused; the earlier reader has been disposed at
        // the end of its block, so the second query can run.
        command.CommandText = "SELECT field_id,document_id FROM learning_barcode_final_sources WHERE job_id=$job;";
        using var barcodes = command.ExecuteReader();
        // Each barcode row's field id is matched against the teaching fields; ids of fields
        // filtered out of TeachingFields add nothing.
        while (barcodes.Read())
            foreach (var pair in fields.Where(pair => pair.Value.Id == barcodes.GetString(0)))
            {
                var (type, _) = pair.Key;
                spent.Add((type, pair.Key.Field, barcodes.GetString(1)));
            }
        return spent;
    }

    /// <summary>
    /// typeKey must already be trimmed and upper-cased; the result is true only when the first
    /// matching active type has exactly one line-items field, and false when no type matches.
    /// </summary>
    static bool TableTeachingType(JobDefinition job, string typeKey)
        => job.DocumentTypes.FirstOrDefault(type =>
            type.Status == "active" &&
            type.Name.Trim().ToUpperInvariant() == typeKey)?.Fields
                .Count(item => item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) == 1;

    /// <summary>
    /// Collects distinct document ids with final-check table pages for the job, compared ordinally,
    /// optionally inside the caller's transaction.
    /// </summary>
    HashSet<string> ReadTableFinalDocuments(string jobId, SqliteTransaction? transaction)
    {
        var documents = new HashSet<string>(StringComparer.Ordinal);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT DISTINCT document_id FROM learning_table_final_pages WHERE job_id=$job;
""";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read()) documents.Add(reader.GetString(0));
        return documents;
    }

}
