/*
 * Publishes learned reading guidance, an instruction plus an optional table plan, into a job's
 * definition. It first checks that the job, the reading context and the table trial still match
 * what the learning run saw, and that no operator edit or refusal stands in the way. It then
 * records the guidance as a suggestion candidate, applies it, saves a new schema version, marks
 * the candidate applied and logs a self-apply decision, all inside the caller's SQLite
 * transaction. ProductionLearningContextKey links the two phases: ReadProductionLearningAsync
 * captures it before the long replay, and publication recomputes it, so a change to any hashed row
 * in between aborts publication. The remaining methods query decision history, compare earlier
 * validation documents with the current selection, and open or check table trials.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private void PublishInstructionRule(
        SqliteTransaction transaction, string jobId, string typeId, string fieldId,
        string openingJob, string evidenceKey, ProductionInstructionResult result,
        string? productionContext = null, ProductionTableTrial? tableTrial = null)
    {
        // The job's current serialization must equal openingJob, the serialization captured when
        // the learning work began, so any edit to the definition in the meantime aborts
        // publication; a deleted job throws InvalidDataException instead.
        var current = ReadJob(transaction, jobId) ?? throw new InvalidDataException("The job no longer exists.");
        if (JsonSerializer.Serialize(current, _json) != openingJob)
        {
            throw new InvalidOperationException("The setup changed before guidance publication.");
        }
        // Without a production context, barcode comparison coverage is required instead; with one,
        // the key is recomputed inside this same transaction, so the comparison and the later
        // write see one snapshot.
        if (productionContext is null)
        {
            RequireBarcodeComparisonCoverage(transaction, jobId);
        }
        else if (ProductionLearningContextKey(jobId, transaction) != productionContext)
        {
            throw new InvalidOperationException("The production reading context changed before guidance publication.");
        }
        // The table trial is rechecked against the transaction that is about to write, not against
        // the state at the time the trial was opened.
        RequireProductionTableTrialCurrent(jobId, tableTrial, transaction);
        var winner = result.Winner;
        // Single throws if the type id or field id is missing or appears twice, so a type or field
        // removed since the job was read cannot be published to.
        var type = current.DocumentTypes.Single(type => type.Id == typeId);
        // Identical guidance can still carry a new table layout, so stale-request protection follows
        // the field rather than raw instruction text alone.
        var currentField = type.Fields.Single(field => field.Id == fieldId);
        // Existing guidance that was not itself written by an earlier self-apply is left alone and
        // the whole publication fails.
        if (!CanAutomaticallyReplaceGuidance(transaction, jobId, typeId, currentField))
        {
            throw new InvalidOperationException("Operator-authored reading guidance must be preserved.");
        }
        // One earlier refusal of any instruction change for this field blocks every later one,
        // whatever its content.
        if (GuidanceChangeRefused(transaction, jobId, type, currentField))
        {
            throw new InvalidOperationException("An earlier operator decision prevents this guidance change.");
        }
        // ApplySuggestionPayload later reads the field name, the winning instruction, the type
        // name and the winning plan from this payload to build the new definition.
        var payload = JsonSerializer.Serialize(new FieldInstructionSuggestionPayload(
            currentField.Name,
            winner,
            type.Name,
            result.WinnerPlan), _json);
        // The candidate hash covers both the instruction and its table plan, so two candidates
        // with equal text but different plans get distinct keys; it is cut to
        // 16 hex characters.
        var candidateHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ProductionInstructionExperiment.CandidateIdentity(winner, result.WinnerPlan)))).Substring(0, 16).ToLowerInvariant();
        // evidenceKey is part of the key, so the same candidate validated on different evidence
        // gets its own candidate row rather than reusing the old one.
        var key = $"field-instruction:{typeId}:{fieldId}:{candidateHash}:{evidenceKey}";
        // The presentation layer shows independently measured text rather than the
        // learner's internal production score, so persist the same units here.
        var comparison = result.Validation;
        // For line-items fields, the count and the rate come from the validated tables. For other
        // fields, the count is this field's answers; the rate is comparison.AfterRight over every
        // answer. Example: 3 of 4 tables with Cells.AfterRight give 4 included pages and a rate of
        // 0.75.
        var linesFocus = currentField.Kind == "line-items";
        var includedPages = linesFocus ? comparison.Tables.Count : comparison.Answers.Count(answer => answer.FieldId == fieldId);
        var afterRight = linesFocus
            ? comparison.Tables.Count(table => table.Cells.AfterRight) / (double)comparison.Tables.Count
            : comparison.AfterRight / (double)comparison.Answers.Count;
        // The candidate's id is not returned here, so it is looked up again by job and key. The
        // null-forgiving cast relies on the upsert having created or kept that row.
        UpsertSuggestionCandidate(transaction, jobId, new(
            key, "field-instruction", "Improved field reading",
            "Validated against independent confirmed documents.", includedPages, afterRight,
            typeId, fieldId, payload, JsonSerializer.Serialize(new { evidenceKey, result }, _json)));
        using var select = _connection.CreateCommand(); select.Transaction = transaction;
        select.CommandText = "SELECT candidate_id FROM suggestion_candidates WHERE job_id=$job AND suggestion_key=$key;";
        select.Parameters.AddWithValue("$job", jobId); select.Parameters.AddWithValue("$key", key);
        var candidate = ReadSuggestionCandidate(transaction, jobId, (string)select.ExecuteScalar()!);
        // A key that was already applied, snoozed or dismissed keeps that status, so publishing it
        // again stops here instead of applying twice.
        if (candidate.Suggestion.Status != Pending) throw new InvalidOperationException("The guidance change is no longer pending.");
        // Snapshot/apply/decision behave as one operator transaction.
        var draft = ApplySuggestionPayload(current, candidate, null, null);
        ValidateJob(draft);
        // SaveJobCore yields the new schema version. The decision row below stores that version,
        // and CanAutomaticallyReplaceGuidance uses it later to recognise this guidance as
        // self-applied.
        var next = SaveJobCore(transaction, draft, "suggestion-applied:" + key);
        // One timestamp is shared by the status update and the decision row.
        var at = DateTimeOffset.UtcNow;
        using var update = _connection.CreateCommand(); update.Transaction = transaction;
        // Clearing snoozed_until stops an earlier snooze from resurfacing an applied candidate.
        update.CommandText = "UPDATE suggestion_candidates SET status='applied',snoozed_until=NULL,updated_at=$at WHERE candidate_id=$id;";
        update.Parameters.AddWithValue("$at", at.ToString("O")); update.Parameters.AddWithValue("$id", candidate.Suggestion.Id);
        update.ExecuteNonQuery();
        // The decision keeps full before and after job snapshots alongside the new schema version.
        InsertSuggestionDecision(transaction, candidate, next.SchemaVersion, "self-apply", JsonSerializer.Serialize(current, _json), JsonSerializer.Serialize(next, _json), at);
    }

    /// <summary>
    /// Besides the field id, matches older candidates whose keys were built from the lowercased
    /// field name, either alone or prefixed with the lowercased type name.
    /// </summary>
    private bool GuidanceChangeRefused(SqliteTransaction transaction, string jobId, JobDocumentTypeDefinition type, JobFieldDefinition field)
        => OperatorRefusedChange(transaction, jobId, field.Id, new[] { "field-instruction" },
            new[] { $"field-instruction:{field.Name.ToLowerInvariant()}", $"field-instruction:{type.Name.ToLowerInvariant()}:{field.Name.ToLowerInvariant()}" });

    /// <summary>
    /// Returns true if any candidate of the given kinds for this field, or with one of the legacy
    /// keys, was snoozed, marked never or dismissed, or has a not-now, dismiss, undo or never
    /// decision.
    /// </summary>
    internal bool OperatorRefusedChange(SqliteTransaction transaction, string jobId, string fieldId,
        IReadOnlyList<string> kinds, IReadOnlyList<string>? legacyKeys = null)
    {
        using var lease = Enter(nameof(OperatorRefusedChange));
        using var select = _connection.CreateCommand();
        select.Transaction = transaction;
        // The LEFT JOIN lets a candidate with no decision rows still match on its status alone.
        // The kind and key lists arrive as JSON arrays and are expanded with json_each.
        select.CommandText = """
            SELECT EXISTS(SELECT 1 FROM suggestion_candidates c LEFT JOIN suggestion_decisions d ON d.candidate_id=c.candidate_id
            WHERE c.job_id=$job AND c.kind IN (SELECT value FROM json_each($kinds))
            AND (c.target_field_id=$field OR c.suggestion_key IN (SELECT value FROM json_each($legacy)))
            AND (c.status IN ('snoozed','never','dismissed') OR d.decision IN ('not-now','dismiss','undo','never')));
            """;
        select.Parameters.AddWithValue("$job", jobId);
        select.Parameters.AddWithValue("$field", fieldId);
        select.Parameters.AddWithValue("$kinds", JsonSerializer.Serialize(kinds));
        // A null legacyKeys becomes an empty JSON array, so only the target field id can match.
        select.Parameters.AddWithValue("$legacy", JsonSerializer.Serialize(legacyKeys ?? Array.Empty<string>()));
        return Convert.ToInt64(select.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Learned guidance must not erase guidance or table customisation written by an operator
    /// outside this evidence-bound publication.
    /// </summary>
    internal bool CanAutomaticallyReplaceGuidance(SqliteTransaction transaction, string jobId, string typeId,
        JobFieldDefinition field)
    {
        // A field with no instruction and no table plan has nothing an operator could have
        // written, so replacing it is always allowed.
        if (string.IsNullOrWhiteSpace(field.ReadingInstruction) && field.TableReadingPlan is null)
        {
            return true;
        }
        using var definition = _connection.CreateCommand();
        definition.Transaction = transaction;
        // Edits to unrelated jobs, fields or document types must not change this lineage.
        definition.CommandText = """
            SELECT schema_version, (SELECT json_extract(f.value,'$.readingInstruction')
              FROM json_each(definition_json,'$.documentTypes') t, json_each(t.value,'$.fields') f
              WHERE json_extract(t.value,'$.id')=$type AND json_extract(f.value,'$.id')=$field),
              (SELECT json_extract(f.value,'$.tableReadingPlan')
              FROM json_each(definition_json,'$.documentTypes') t, json_each(t.value,'$.fields') f
              WHERE json_extract(t.value,'$.id')=$type AND json_extract(f.value,'$.id')=$field)
            FROM job_schema_versions WHERE job_id=$job ORDER BY schema_version DESC;
            """;
        definition.Parameters.AddWithValue("$job", jobId);
        definition.Parameters.AddWithValue("$type", typeId);
        definition.Parameters.AddWithValue("$field", field.Id);
        // Schema versions are walked from newest to oldest while the field's stored instruction
        // and plan still equal the current ones. current ends at the oldest version in that
        // unbroken run, the version where this guidance first appeared. Example: versions 7, 6 and
        // 5 match and 4 differs, so current is 5.
        int? current = null;
        using (var reader = definition.ExecuteReader())
        {
            while (reader.Read())
            {
                // A version where the field or its instruction is absent ends the run.
                if (reader.IsDBNull(1))
                {
                    break;
                }
                if (reader.GetString(1) != field.ReadingInstruction)
                {
                    break;
                }
                var stored = reader.IsDBNull(2) ? null : JsonSerializer.Deserialize<TableReadingPlan>(reader.GetString(2), _json);
                if (stored != field.TableReadingPlan)
                {
                    break;
                }
                current = reader.GetInt32(0);
            }
        }
        // If even the newest version differs from the given field, no version carries this
        // guidance, so replacement is refused.
        if (current is null)
        {
            return false;
        }
        // The guidance counts as machine-written only if a self-apply decision was recorded at
        // exactly the version where it first appeared, for an applied candidate with the same
        // type, field, instruction and plan. Any other origin is treated as operator-authored.
        using var exact = _connection.CreateCommand();
        exact.Transaction = transaction;
        exact.CommandText = """
            SELECT EXISTS(SELECT 1 FROM suggestion_decisions d
              JOIN suggestion_candidates c ON c.candidate_id=d.candidate_id AND c.job_id=d.job_id
              WHERE d.job_id=$job AND d.job_schema_version=$version AND d.decision='self-apply'
                AND c.kind='field-instruction' AND c.status='applied'
                AND c.target_type_id=$type AND c.target_field_id=$field
                AND json_extract(c.payload_json,'$.instruction')=$instruction
                AND json_extract(c.payload_json,'$.tableReadingPlan') IS $plan);
            """;
        exact.Parameters.AddWithValue("$job", jobId);
        exact.Parameters.AddWithValue("$version", current.Value);
        exact.Parameters.AddWithValue("$type", typeId);
        exact.Parameters.AddWithValue("$field", field.Id);
        exact.Parameters.AddWithValue("$instruction", field.ReadingInstruction);
        // SQL IS lets a missing plan match a NULL plan, which = would not.
        exact.Parameters.AddWithValue("$plan", field.TableReadingPlan is null ? DBNull.Value
            : JsonSerializer.Serialize(field.TableReadingPlan, _json));
        return Convert.ToInt64(exact.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Returns false if any document recorded for validation of this plan's type and field overlaps
    /// the current selection: by document id, by barcode source identity among the fingerprint
    /// values, or, when no identity can be computed, by a shared source file and page.
    /// </summary>
    private async Task<bool> LegacyInstructionFinalsAvailableAsync(
        string jobId, DedicatedFieldPlan plan,
        IReadOnlyDictionary<string, DocumentResult> documents,
        IReadOnlyDictionary<string, string> fingerprints,
        Action checkWork, CancellationToken token)
    {
        // Fingerprints compare case-insensitively. Page keys are uppercased by Pages, so an
        // ordinal set still matches paths regardless of case.
        var selected = fingerprints.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selectedPages = documents.Values.SelectMany(Pages).ToHashSet(StringComparer.Ordinal);
        var refused = new List<(string, string?)>();
        // All rows are read while the lease is held, and it is released before the asynchronous
        // identity hashing below.
        using (Enter(nameof(LegacyInstructionFinalsAvailableAsync)))
        using (var select = _connection.CreateCommand())
        {
            select.CommandText = """
                SELECT f.document_id, b.document_json FROM learning_field_validation_documents f
                LEFT JOIN batch_documents b ON b.job_id=f.job_id AND b.document_id=f.document_id
                WHERE f.job_id=$job AND f.document_type=$type AND f.field_name=$field;
                """;
            select.Parameters.AddWithValue("$job", jobId);
            select.Parameters.AddWithValue("$type", plan.DocumentType);
            select.Parameters.AddWithValue("$field", plan.Field);
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                refused.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
            }
        }
        foreach (var (documentId, raw) in refused)
        {
            // checkWork runs before each stored document, so a long list can be interrupted
            // between documents.
            checkWork();
            if (documents.ContainsKey(documentId))
            {
                return false;
            }
            DocumentResult? document = null;
            try { document = raw is null ? null : JsonSerializer.Deserialize<DocumentResult>(raw, _json); }
            catch (JsonException) { }
            // Rows with no stored batch document, or with JSON that will not deserialise, cannot
            // be compared and do not block.
            if (document is null)
            {
                continue;
            }
            string? identity = null;
            try
            {
                ProductionLearningSource.Validate(document.Pages);
                identity = await BarcodeSourceIdentity.ComputeAsync(document.Pages, token);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // A missing or damaged completed page image cannot prove distinctness.
            }
            // A computed identity is checked against the fingerprints; only when it is missing
            // does the page-location fallback apply.
            if (identity is not null ? selected.Contains(identity) : Pages(document).Any(selectedPages.Contains))
            {
                return false;
            }
        }
        return true;

        // A page's identity without its image: its original file and page in that file.
        static IEnumerable<string> Pages(DocumentResult document) => document.Pages.Select(page =>
            Path.GetFullPath(page.SourcePath).ToUpperInvariant() + ":" + page.SourcePageNumber);
    }
    
    /// <summary>
    /// Builds a LearningReplay execution context from the current processing-mode preference, then
    /// lets ProductionLearningSource localise it for the stored job. A missing job throws.
    /// </summary>
    internal SemanticWorkContext LearningExecutionFor(string jobId)
    {
        using var lease = Enter(nameof(LearningExecutionFor));
        var job = ReadJob(jobId) ?? throw new InvalidDataException("The learning job no longer exists.");
        return ProductionLearningSource.LocalExecution(
            new SemanticWorkContext(SemanticExecutionOrigin.LearningReplay,
                ExtractionPreference: ProcessingModePreference.Read()), job);
    }

    /// <summary>
    /// Replays the original pages through production reading with the candidate type, without holding a
    /// database transaction across the long semantic read.
    /// </summary>
    internal async Task<ProductionLearningReading> ReadProductionLearningAsync(
        DocumentPipeline pipeline, string jobId, IReadOnlyList<PageResult> originals,
        DocumentTypeSchema candidate, SemanticWorkContext execution, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var source = originals.ToArray();
        ProductionLearningSource.Validate(source);
        // Distinct full paths, compared case-insensitively and kept in order of first appearance;
        // each path's position becomes its source index in selections.
        var files = source.Select(page => Path.GetFullPath(page.SourcePath)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Each file is read on exactly the frames of its original pages; only the document's own
        // first page is forced to start it.
        var selections = files.Select((path, index) =>
        {
            var framePages = source.Where(page => Path.GetFullPath(page.SourcePath)
                .Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray();
            // A file with no occurrence id on its first page gets an empty string. Only the frame
            // for source[0] carries the true flag.
            return new ReviewedReprocessSource(path, index, framePages[0].SourceOccurrenceId ?? "",
                [.. framePages.Select(page => new ReviewedReprocessFrame(page.SourcePageNumber, page.Number,
                    ReviewedReprocessFrameState.Active, ReferenceEquals(page, source[0])))]);
        }).ToArray();
        var locks = new List<FileStream>();
        var roots = new HashSet<string>(StringComparer.Ordinal);
        LookupPlan? lookups = null;
        try
        {
            foreach (var path in files)
            {
                // Each file stays open with FileShare.Read until the finally block, so other
                // readers can open it but no writer can.
                locks.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            // This fingerprint is taken before the read and recomputed afterwards; a mismatch
            // means the bytes changed mid-read and the result is discarded.
            var fingerprint = await BarcodeSourceIdentity.ComputeAsync(source, token);
            JobDefinition job;
            string key;
            // The job, the context key and the lookup plan are read under one lease, which is then
            // released so the long pipeline call holds no lease or transaction. This key is what
            // publication later compares.
            using (Enter(nameof(ReadProductionLearningAsync)))
            {
                job = ReadJob(jobId) ?? throw new InvalidDataException("The learning job no longer exists.");
                key = ProductionLearningContextKey(jobId);
                lookups = OpenLookupPlan(jobId);
            }
            var (layout, fieldMaps, tableMaps, numericMaps, descriptionMaps) = ReadLayoutRuntimeRoutes(jobId);
            var types = job.DocumentTypes.Where(type => type.Status == "active").Select(ToDocumentTypeSchema).ToArray();
            var index = Array.FindIndex(types, type => type.Id == candidate.Id);
            // Only an active type with the candidate's id qualifies, and its fields must match the
            // candidate's in id, name, kind and order. Only instructions and plans may differ.
            if (index < 0 || string.IsNullOrWhiteSpace(candidate.Id)
                || !types[index].Fields.Select(field => (field.Id, field.Name, field.Kind))
                    .SequenceEqual(candidate.Fields.Select(field => (field.Id, field.Name, field.Kind))))
            {
                throw new InvalidDataException("The reading candidate must retain the configured type and field identities.");
            }
            // The candidate replaces the configured type for this run, using its own copy of the
            // field array.
            types[index] = candidate with { Fields = candidate.Fields.ToArray() };
            token.ThrowIfCancellationRequested();
            var plannedExecution = pipeline.ResolveProcessingMode(
                ProductionLearningSource.LocalExecution(execution, job));
            var result = await pipeline.ProcessAsync(
                files, types, token, job.SeparationMode, job.SeparationBarcodeText, null,
                job.BoundaryOpeningProfiles, job.BoundaryContinuationProfiles,
                LookupPlan: lookups, Layout: layout, Fields: fieldMaps, Tables: tableMaps,
                Numeric: numericMaps, Descriptions: descriptionMaps,
                BoundaryTuningSnapshot: BoundaryTuningFor(jobId),
                SourceSelections: selections, OnLayoutMutation: root => roots.Add(root),
                Notify: _ => { }, Execution: plannedExecution);
            result = FinalLineItemDescriptionProjection.Apply(result, descriptionMaps);
            token.ThrowIfCancellationRequested();
            if (!fingerprint.Equals(await BarcodeSourceIdentity.ComputeAsync(source, token),
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Original bytes changed during the production reading.");
            }
            // Ink is kept only for previews whose ink grid could be read; the others are dropped
            // rather than failing the reading.
            var selected = ProductionLearningSource.SelectExact(source, candidate, result.Documents);
            var ink = selected.Pages.Select(page => (page.PreviewPath, Skew: PageInkGrid.SkewOf(page)))
                .Select(item => (item.PreviewPath, item.Skew, Ink: PageInkGrid.Read(item.PreviewPath, item.Skew)))
                .Where(item => item.Ink is not null)
                .Select(item => (item.PreviewPath, item.Skew, item.Ink!))
                .ToArray();
            return new ProductionLearningReading(
                selected,
                fingerprint,
                key)
            {
                SourceImages = selected.Pages.Select(page => FilingAdvisorClient.TrainingPagePng(page.PreviewPath)).ToArray(),
                SourceInk = ink
            };
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation: the lookup plan is disposed, the
            // file locks are released and the collected roots are freed.
            lookups?.Dispose();
            foreach (var stream in locks)
            {
                stream.Dispose();
            }
            foreach (var root in roots)
            {
                BarcodeBlindReader.ReleaseTransientWork(this, jobId, root);
            }
        }
    }

    /// <summary>
    /// Fingerprint every persisted parameter the read processor uses.
    /// </summary>
    internal string ProductionLearningContextKey(string jobId, SqliteTransaction? transaction = null)
    {
        using var lease = Enter(nameof(ProductionLearningContextKey));
        // Without a caller transaction, a deferred one is opened here so every table is read from
        // one snapshot. It is never committed, and disposing it rolls it back, which is harmless
        // because nothing is written.
        using var ownsTransaction = transaction is null ? _connection.BeginTransaction(deferred: true) : null;
        transaction ??= ownsTransaction!;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The processing-mode preference is hashed too, so switching modes changes the key even
        // when no table row changes.
        hash.AppendData(Encoding.UTF8.GetBytes("processing-mode:" + ProcessingModePreference.Read()));
        // Each row becomes a JSON array of its column values. Rows are sorted ordinally so
        // SQLite's row order cannot change the hash, and each table is wrapped with its name so
        // identical rows in different tables hash differently.
        void Append(string name, string sql)
        {
            using var select = _connection.CreateCommand();
            select.Transaction = transaction;
            select.CommandText = sql;
            select.Parameters.AddWithValue("$job", jobId);
            using var reader = select.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
            {
                var values = new object?[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(JsonSerializer.Serialize(values, _json));
            }
            rows.Sort(StringComparer.Ordinal);
            hash.AppendData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { table = name, rows }, _json)));
        }
        foreach (var name in new[] { "jobs", "data_tables", "lookup_rules", "layout_learning_state",
            "layout_field_maps", "layout_table_maps", "layout_numeric_table_maps", "layout_line_item_description_maps", "learning_table_routes",
            "inherited_layouts", "inherited_layout_field_maps", "inherited_layout_table_maps",
            "inherited_layout_numeric_table_maps", "inherited_fast_reader_readings",
            "inherited_reader_comparisons", "inherited_confirmed_shapes", "scalar_recipe_lessons",
            "job_layout_tuning", "job_boundary_tuning", "job_type_tuning" })
        {
            // Table names come only from the fixed list above; the job id is the only parameter.
            Append(name, $"SELECT * FROM {name} WHERE job_id=$job");
        }
        // These rows carry no job_id of their own, so they are tied to the job through their rule.
        Append("lookup_rule_returns",
            "SELECT r.* FROM lookup_rule_returns r JOIN lookup_rules l ON l.rule_id=r.rule_id WHERE l.job_id=$job");
        // Cache metadata is part of the read/review engine, so a read and later cache write cannot replay as one
        // candidate.
        Append("layout_index_cache",
            """
            SELECT confirmations_key, document_count, mode, base_key, full_built_at, algorithm, confirmed_json,
            deferred_json, membership_mark, full_confirmed_count,publication_revision,built_at FROM layout_index_cache WHERE job_id=$job
            """);
        // Uppercase hex of the SHA-256 digest, 64 characters long.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Types with no line-items field, matched case-insensitively, need no table trial and get
    /// null.
    /// </summary>
    internal async Task<ProductionTableTrial?> OpenProductionTableTrialAsync(string jobId, JobDocumentTypeDefinition type,
        IReadOnlyDictionary<string, DocumentResult> documents, CancellationToken token)
    {
        if (!type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        // Missing table repair evidence is treated as ambiguous and stops the trial from opening.
        var evidence = ReadTableRepairEvidence(jobId, type.Id)
            ?? throw new InvalidDataException("The table schema cannot be compared unambiguously.");
        var trial = await ProductionTableTrial.OpenAsync(type.Id, ProductionTableEvidenceKey(evidence), evidence,
            documents, token);
        // If the currency check fails, the trial is disposed and the exception rethrown; on
        // success the caller owns the trial and must dispose it.
        try
        {
            using (Enter(nameof(OpenProductionTableTrialAsync)))
            using (var transaction = _connection.BeginTransaction())
            {
                RequireProductionTableTrialCurrent(jobId, trial, transaction);
                return trial;
            }
        }
        catch
        {
            trial.Dispose();
            throw;
        }
    }

    private bool ProductionTablePagesAvailable(string jobId, ProductionTableTrial? trial)
    {
        // No trial means no table pages to check, so the answer is yes.
        if (trial is null)
        {
            return true;
        }
        using (Enter(nameof(ProductionTablePagesAvailable)))
        using (var transaction = _connection.BeginTransaction())
        {
            // Pages are reported available only when no table finals are left unreconciled and the
            // final pages for the trial's original pages are still available, both read in one
            // transaction.
            return !HasUnreconciledTableFinals(jobId, transaction)
                && TableFinalPagesAvailable(jobId, trial.Originals.Pages, transaction);
        }
    }
}
