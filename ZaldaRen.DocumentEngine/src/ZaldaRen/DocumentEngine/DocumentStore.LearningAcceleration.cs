/*
 * Builds a per-job learning-acceleration report from SQLite and supplies helpers that read
 * correction and metadata JSON, forget adopted rules, read learning-reset marks, and check
 * ownership of unfinished table and scalar experiment reservations. GetLearningAcceleration first
 * gathers several cached pieces and then takes the read guard for two grouped queries. It merges
 * their results into one row per document type, matching names after trimming and without regard
 * to case. The JSON readers return false, empty or null for blank or unparsable text instead of
 * letting JsonException escape. The rule, reset and reservation methods take the store guard from
 * Enter(), and several open their own transaction for a run of dependent reads.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    public LearningAccelerationReport GetLearningAcceleration(string jobId)
    {
                // Mark reports the time since the previous mark and then restarts the clock, so
                // each phase is timed on its own. It writes a log line only when
                // ZALDAREN_TRACE_CALLS is exactly "1".
                long phaseStarted = System.Diagnostics.Stopwatch.GetTimestamp(); void Mark(string phase) { double elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(phaseStarted).TotalMilliseconds; phaseStarted = System.Diagnostics.Stopwatch.GetTimestamp(); if (Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1") EngineLog.Write($"Learning acceleration report phase={EngineLogTerm.Word(phase)} elapsed_ms={(long)elapsed}"); }
        var policy = TypeTuningFor(jobId);
        Mark("type-policy");
        var cachedLayouts = ReadLearnedLayouts(jobId, forSetup: true);
        Mark("layouts");
        var cachedScalarFields = GetLearningAccelerationScalarFields(jobId);
        Mark("scalar-fields");
        var cachedCapability = ReadLearningCapability(jobId);
        Mark("capability");
        var cachedTableUse = TableImprovementUse(jobId);
        Mark("table-use");
        // The using declaration holds the read guard until the method returns, so it also covers
        // the example-page and use-count reads after the two queries.
        using var read = EnterRead();
        var types = new List<LearningAccelerationType>();
        using (var command = _readConnection.CreateCommand())
        {
            // observed takes the verified type when it is non-blank and otherwise the predicted
            // type. confirmed counts distinct documents that have a verified type and pass
            // TeachesType; waiting counts documents with no verified type. For example, doc A
            // verified "Invoice" and doc B only predicted "Invoice" give confirmed 1 (if A passes
            // TeachesType) and waiting 1. used counts documents typed from confirmed examples,
            // reading the JSON documentTypeSource only when the column is null, and joins
            // case-insensitively.
            command.CommandText = $"""
WITH observed AS (
    SELECT COALESCE(NULLIF(TRIM(verified_type), ''), TRIM(predicted_type)) AS document_type,
           COUNT(DISTINCT CASE WHEN TRIM(COALESCE(verified_type, '')) <> '' AND {TeachesType("document_type_observations", "$jobId")} THEN document_id END) AS confirmed,
           COUNT(DISTINCT CASE WHEN TRIM(COALESCE(verified_type, '')) = '' THEN document_id END) AS waiting
    FROM document_type_observations
    WHERE job_id = $jobId
    GROUP BY document_type
    HAVING document_type IS NOT NULL AND document_type <> ''
), used AS (
    SELECT TRIM(document_type) AS document_type,
           COUNT(DISTINCT document_id) AS recognised
    FROM batch_documents
    WHERE job_id = $jobId
      AND (document_type_source = 'confirmed-examples'
           OR (document_type_source IS NULL AND json_valid(document_json)
               AND json_extract(document_json, '$.documentTypeSource') = 'confirmed-examples'))
    GROUP BY LOWER(TRIM(document_type))
)
SELECT observed.document_type, observed.confirmed, observed.waiting,
       COALESCE(used.recognised, 0)
FROM observed
LEFT JOIN used ON LOWER(used.document_type) = LOWER(observed.document_type)
ORDER BY observed.confirmed DESC, observed.waiting DESC, observed.document_type;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            // Each row takes ExamplesNeeded from the job's type-tuning policy. The trailing 0, 0
            // and null stay unless a later pass finds this type.
            while (reader.Read())
                types.Add(new LearningAccelerationType(reader.GetString(0), reader.GetInt32(1), policy.ExamplesNeeded, reader.GetInt32(2), reader.GetInt32(3), 0, 0, null));
            Mark("type-observations");
        }
        // The query groups by TRIM, which keeps case, so "Invoice" and "INVOICE" arrive as
        // separate rows. This case-insensitive map adds them together: 3 + 2 documents become 5
        // under one key.
        var reviewRows = new Dictionary<string, (int Documents, int Unchecked)>(StringComparer.OrdinalIgnoreCase);
        using (var command = _readConnection.CreateCommand())
        {
            // The unchecked sum counts documents that are not flagged for review, whose type is
            // not verified, and that have no verified field value observed in the same batch.
            command.CommandText = """
SELECT TRIM(d.document_type), COUNT(*),
       SUM(CASE WHEN d.needs_review = 0 AND COALESCE(d.document_type_verified, 0) = 0
                 AND NOT EXISTS (SELECT 1 FROM field_value_observations o
                                 WHERE o.job_id = d.job_id AND o.batch_id = d.batch_id
                                   AND o.document_id = d.document_id AND o.verified_value IS NOT NULL)
                THEN 1 ELSE 0 END)
FROM batch_documents d
WHERE d.job_id = $jobId AND TRIM(COALESCE(d.document_type, '')) <> ''
GROUP BY TRIM(d.document_type);
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var typeName = reader.GetString(0);
                var current = reviewRows.GetValueOrDefault(typeName);
                reviewRows[typeName] = (current.Documents + reader.GetInt32(1), current.Unchecked + reader.GetInt32(2));
            }
        }
        // Types observed only in document_type_observations, with no typed batch documents, keep
        // the zero defaults from the first query.
        for (var i = 0; i < types.Count; i++)
            if (reviewRows.TryGetValue(types[i].DocumentType.Trim(), out var row))
                types[i] = types[i] with { Documents = row.Documents, ReadWithoutReview = row.Unchecked };
        Mark("type-review");
        // Example pages are matched on the trimmed type name in the same way as the review counts.
        var typePages = ReadTypeExamplePages(jobId);
        for (var i = 0; i < types.Count; i++)
            if (typePages.TryGetValue(types[i].DocumentType.Trim(), out LayoutExamplePage page))
                types[i] = types[i] with { ExamplePage = page };
        Mark("type-pages");
        var fieldUse = ReadFieldInstructionUse(jobId);
        var typeTuningUse = ReadTypeTuningUse(jobId);
        var layoutUse = ReadLayoutImprovementUse(jobId);
        var boundaryUse = ReadBoundaryImprovementUse(jobId);
        return new LearningAccelerationReport(types, cachedLayouts, cachedScalarFields, cachedCapability,
            new LearningImprovementUse(
                5,
                cachedTableUse.Experiments, cachedTableUse.Documents, cachedTableUse.Lines,
                fieldUse.Found, fieldUse.Fields, fieldUse.Uses,
                typeTuningUse.Judgements, typeTuningUse.Receipts,
                layoutUse.laws, layoutUse.uses,
                boundaryUse.BoundaryMethods, boundaryUse.ProcessedPages));
    }

    /// <summary>
    /// Returns true only for a JSON true literal; a string "true", a number or a missing property
    /// gives false.
    /// </summary>
    private static bool ReadMetadataBoolean(string json, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Entries that are not whole numbers become 0 and are then dropped together with non-positive
    /// values and repeats, keeping first-seen order. For example, [3, 2.5, 3, 0, 5] yields [3, 5].
    /// </summary>
    private static List<int> ReadMetadataPages(string json, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Array) return [];
            return value.EnumerateArray().Select(value => value.TryGetInt32(out var page) ? page : 0).Where(page => page > 0).Distinct().ToList();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Collects the first page of each entry in "documents" and keeps only pages above 1. For
    /// example, {"documents":[{"pages":[1,2]},{"pages":[3,4]},{"pages":[]}]} yields {3}.
    /// </summary>
    private static HashSet<int> ReadDocumentStarts(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("documents", out var documents)) return [];
            return documents.EnumerateArray().Select(item => item.TryGetProperty("pages", out var pages) && pages.GetArrayLength() > 0 ? pages[0].GetInt32() : 0)
                .Where(page => page > 1).ToHashSet();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Returns null when the property is absent or holds anything other than a JSON string.
    /// </summary>
    private static string? ReadJsonString(string json, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// True only for a field-value correction whose metadata names "ai-reviewer" as confirmer and
    /// whose after-payload lacks field.verified set to true. A blank or unparsable after-payload
    /// gives false.
    /// </summary>
    internal static bool UnverifiedReviewerWrite(CorrectionInput correction)
    {
        if (!correction.Kind.Equals("field-value-correction", StringComparison.OrdinalIgnoreCase)
            || ReadJsonString(correction.MetadataJson, "confirmedBy") != "ai-reviewer"
            || string.IsNullOrWhiteSpace(correction.AfterJson)) return false;
        try
        {
            using var document = JsonDocument.Parse(correction.AfterJson);
            return !document.RootElement.TryGetProperty("field", out var field) || !field.TryGetProperty("verified", out var verified) || verified.ValueKind != JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// documentId, fieldName and field.value must all be JSON strings, or the result is null.
    /// canonicalValue and validationStatus are optional and become null when absent or not strings.
    /// </summary>
    private static FieldCorrectionValue? ReadFieldCorrection(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("documentId", out var documentId) || !root.TryGetProperty("fieldName", out var fieldName) || !root.TryGetProperty("field", out var field) || !field.TryGetProperty("value", out var value) || documentId.ValueKind != JsonValueKind.String || fieldName.ValueKind != JsonValueKind.String || value.ValueKind != JsonValueKind.String) return null;
            string? canonical = field.TryGetProperty("canonicalValue", out var canonicalValue) && canonicalValue.ValueKind == JsonValueKind.String ? canonicalValue.GetString() : null;
            string? status = field.TryGetProperty("validationStatus", out var statusValue) && statusValue.ValueKind == JsonValueKind.String ? statusValue.GetString() : null;
            return new FieldCorrectionValue(documentId.GetString()!, fieldName.GetString()!, value.GetString()!, canonical, status, Text(field, "fieldId"), Text(field, "fieldKind"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns false straight away unless the value is outside the date kind or outside the number
    /// kind. Otherwise it finds the field's definitions by id, falling back to a case-insensitive
    /// name match. One distinct kind is used directly, no match falls back to the answer's own
    /// kind, and several kinds pass null. For example, two "Total" fields of kinds "number" and
    /// "date" give null.
    /// </summary>
    private bool IsRecordedException(SqliteTransaction? transaction, string jobId, FieldCorrectionValue answer)
    {
        if (!FieldValueInterpreter.OutsideKind("date", answer.Value) && !FieldValueInterpreter.OutsideKind("number", answer.Value)) return false;
        var definitions = (ReadJob(transaction, jobId)?.DocumentTypes.SelectMany(type => type.Fields) ?? [])
            .ToList();
        var matching = answer.FieldId is { Length: > 0 } id ? definitions.Where(field => field.Id == id).ToList() : [];
        if (matching.Count == 0) matching = definitions.Where(field => field.Name.Equals(answer.FieldName, StringComparison.OrdinalIgnoreCase)).ToList();
        var kinds = matching.Select(field => field.Kind).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return FieldValueInterpreter.OutsideKind(kinds.Count == 1 ? kinds[0] : kinds.Count == 0 ? answer.Kind : null, answer.Value);
    }

    /// <summary>
    /// Returns 0 when the type id is not in the job. An unknown FieldId leaves field null, so a
    /// "field" scope then deletes nothing. The per-job gate is created under the dictionary lock,
    /// so concurrent callers for one job share a single gate object.
    /// </summary>
    internal int ForgetAdoptedRules(string jobId, LearningResetRequest request, JobDefinition job)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(job);
        var type = job.DocumentTypes.FirstOrDefault(item => item.Id == request.TypeId);
        if (type is null) return 0;
        var field = request.FieldId is null ? null : type.Fields.FirstOrDefault(item => item.Id == request.FieldId);
        object? gate;
        lock (_barrageGates)
            if (!_barrageGates.TryGetValue(jobId, out gate)) _barrageGates[jobId] = gate = new object();
        lock (gate) return Forget(null, jobId, request.Scope, type, field);
    }

    /// <summary>
    /// Only "field" with a resolved field and "line-items" delete rows; any other scope runs a
    /// statement that matches nothing. All four parameters are bound whichever statement is chosen.
    /// Math.Max keeps a negative result from ExecuteNonQuery out of the returned count.
    /// </summary>
    private int Forget(SqliteTransaction? transaction, string jobId, string scope, JobDocumentTypeDefinition type, JobFieldDefinition? field)
    {
        using var guard = Enter();
        EnsureTableRuleSchema();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = scope switch
        {
            "field" when field is not null =>
                "DELETE FROM searched_rules WHERE job_id=$job AND document_type=$type COLLATE NOCASE AND field_name=$field COLLATE NOCASE;",
            "line-items" =>
                "DELETE FROM table_barrage_rules WHERE job_id=$job AND type_id=$typeId;",
            _ => "SELECT 0 WHERE 0;"
        };
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", type.Name);
        command.Parameters.AddWithValue("$typeId", type.Id);
        command.Parameters.AddWithValue("$field", field?.Name ?? string.Empty);
        var removed = Math.Max(0, command.ExecuteNonQuery());
        // Field search state is cleared only after a field-scoped delete, and it runs within the
        // same transaction when one is passed.
        if (scope == "field" && field is not null) ForgetFieldSearchState(transaction, jobId, type.Name, field.Name);
        return removed;
    }
    /// <summary>
    /// Returns the rowid of the newest reset for the job, or 0 when there is none.
    /// FieldAnswersRetiredAfter compares later resets against this value.
    /// </summary>
    private long LearningResetMark(string jobId)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT IFNULL(MAX(rowid), 0) FROM learning_resets WHERE job_id=$job;";
        command.Parameters.AddWithValue("$job", jobId);
        return Convert.ToInt64(command.ExecuteScalar());
    }
    /// <summary>
    /// Takes no guard and runs on the caller's transaction. It is true when a reset newer than the
    /// mark targets this field, or when a document-type reset for this type has an origin other
    /// than 'reset'.
    /// </summary>
    private bool FieldAnswersRetiredAfter(SqliteTransaction transaction, string jobId, string typeId, string fieldId, long mark)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM learning_resets WHERE job_id=$job AND type_id=$type AND rowid > $mark\n    AND ((scope='field' AND field_id=$field) OR (scope='document-type' AND origin<>'reset')));";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", typeId);
        command.Parameters.AddWithValue("$field", fieldId);
        command.Parameters.AddWithValue("$mark", mark);
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }
    /// <summary>
    /// Returns "count:maxrowid", for example "2:17", over line-item resets and non-'reset'
    /// document-type resets. A newly added matching reset changes the string; an empty string is
    /// returned only when the scalar is not text.
    /// </summary>
    private string TableLearningRetirements(string jobId, string typeId)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) || ':' || IFNULL(MAX(rowid), 0) FROM learning_resets WHERE job_id=$job AND type_id=$type AND (scope='line-items' OR (scope='document-type' AND origin<>'reset'));";
        command.Parameters.AddWithValue("$job", jobId); command.Parameters.AddWithValue("$type", typeId);
        return command.ExecuteScalar() as string ?? "";
    }
    /// <summary>
    /// Returns the experiment id only when every check passes, and null otherwise. The session must
    /// own the experiment, and an unfinished experiment must match the plan keys. When a rule is
    /// given, its serialized JSON must equal the stored text exactly. The recorded validation
    /// documents must equal the plan's set, and the reserved final pages must match. The
    /// transaction is only read from and is disposed without a commit.
    /// </summary>
    private string? OwnUnfinishedTableExperiment(string sessionId, string jobId, DedicatedTablePlan plan, DedicatedTableExperiment.Rule? rule, IReadOnlyDictionary<string, IReadOnlyList<string>> finalPages)
    {
        using var guard = Enter(); using var transaction = _connection.BeginTransaction();
        try { RequireLearningExperimentOwner(sessionId, jobId, transaction); } catch (InvalidOperationException) { return null; }
        string id; using (var command = _connection.CreateCommand()) {
            command.Transaction = transaction;
            command.CommandText = "SELECT experiment_id,rule_json FROM learning_table_experiments\nWHERE session_id=$session AND job_id=$job AND document_type=$type AND layout_id=$layout\n  AND evidence_key=$evidence AND schema_key=$schema AND source_key=$source AND completed_at IS NULL;";
            AddTablePlanParameters(command, jobId, plan); command.Parameters.AddWithValue("$session", sessionId);
            using var reader = command.ExecuteReader(); if (!reader.Read()) return null;
            if (rule is not null && reader.GetString(1) != JsonSerializer.Serialize(rule, _json)) return null;
            id = reader.GetString(0);
        }
        var recorded = new HashSet<string>(StringComparer.Ordinal); using (var command = _connection.CreateCommand()) {
            command.Transaction = transaction; command.CommandText = "SELECT document_id FROM learning_table_validation_documents WHERE experiment_id=$id;";
            command.Parameters.AddWithValue("$id", id); using var reader = command.ExecuteReader(); while (reader.Read()) recorded.Add(reader.GetString(0)); }
        if (!recorded.SetEquals(plan.Validation.Select(x => x.DocumentId))) return null;
        return ReservedTablePagesEqual(transaction, "column_experiment_id", id, finalPages) ? id : null;
    }
    /// <summary>
    /// Hashes the evidence key, the opening job and the three document-id lists in their plan order
    /// with SHA-256, giving 64 uppercase hex characters. Reordering any list changes the key.
    /// </summary>
    private static string ResumeKey(string evidenceKey, string openingJob, DedicatedFieldPlan plan) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new object[]
        {
            evidenceKey,
            openingJob,
            plan.Training.Select(row => row.DocumentId).ToArray(),
            plan.Search.Select(row => row.DocumentId).ToArray(),
            plan.Validation.Select(row => row.DocumentId).ToArray()
        }))));
    /// <summary>
    /// Returns true only when frozen.Begin accepts the key and the scalar reservation is still
    /// owned. Otherwise it clears the frozen state and begins again with the same key, so the
    /// caller starts fresh.
    /// </summary>
    private bool BeginFrozen(FrozenExperiment? frozen, string sessionId, string jobId, string fieldId, string evidenceKey, string openingJob, DedicatedFieldPlan plan, IReadOnlyList<BarcodeFinalSource> finalSources, IReadOnlyDictionary<string, IReadOnlyList<string>> finalPages)
    {
        if (frozen is null) return false;
        var key = ResumeKey(evidenceKey, openingJob, plan);
        if (frozen.Begin(key) && OwnUnfinishedScalarReservation(sessionId, jobId, fieldId, evidenceKey, frozen.Reservation, null, finalSources, finalPages)) return true;
        frozen.Clear(); frozen.Begin(key); return false;
    }
    /// <summary>
    /// Both reservation candidates are wrapped with a form tag so the field-format and
    /// field-instruction kinds serialize distinctly.
    /// </summary>
    private string FormatReservationCandidate(FieldFormatCandidate candidate)
        => JsonSerializer.Serialize(new { form = "field-format", candidate }, _json);
    private string InstructionReservationCandidate(string candidate) => JsonSerializer.Serialize(new { form = "field-instruction", candidate }, _json);
    /// <summary>
    /// Without an own reservation the overload without one decides, and a null trial always counts
    /// as available. Otherwise unreconciled table finals block availability. So does any original
    /// page fingerprint already recorded with no reservation or with another reservation.
    /// </summary>
    private bool ProductionTablePagesAvailable(string jobId, ProductionTableTrial? trial, string? ownReservation)
    {
        if (ownReservation is null) return ProductionTablePagesAvailable(jobId, trial);
        if (trial is null) return true;
        using var guard = Enter();
        using var transaction = _connection.BeginTransaction();
        if (HasUnreconciledTableFinals(jobId, transaction))
            return false;
        foreach (var page in trial.Originals.Pages.Values.SelectMany(pages => pages))
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT 1 FROM learning_table_final_pages WHERE job_id=$job AND page_fingerprint=$page
  AND (repair_reservation_id IS NULL OR repair_reservation_id<>$own);
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$page", page);
            command.Parameters.AddWithValue("$own", ownReservation);
            if (command.ExecuteScalar() is not null)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Throws InvalidOperationException when no reservation row exists for this session, job, field
    /// and evidence key.
    /// </summary>
    private string? ScalarReservationId(string sessionId, string jobId, string fieldId, string evidenceKey)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT reservation_id FROM learning_barcode_reservations
WHERE session_id=$session AND job_id=$job AND field_id=$field AND evidence_key=$key;
""";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$field", fieldId);
        command.Parameters.AddWithValue("$key", evidenceKey);
        return command.ExecuteScalar() as string ?? throw new InvalidOperationException("The final reservation was not recorded.");
    }
}
