/*
 * Turns verified documents that have confirmed table rows into dedicated table-learning plans,
 * records how each trial ends, and publishes passing column rules as per-layout routes.
 * ReadDedicatedTableWork groups documents into cohorts and splits each into training, search and
 * four validation examples keyed by a hashed evidence key. DedicatedTables wraps a
 * DedicatedTableLearning instance in a callback. TableFinalCouldBeReserved and
 * TableTrialAlreadySpent check the experiment and search tables for earlier use of the same plan.
 * RecordInterruptedTableFinal marks an abandoned final, and CompleteTableWork re-reads the work to
 * detect changed evidence before it writes the search outcome and, on an unchanged pass, the
 * route. AddDedicatedTableRoutes and AddDedicatedTableAvailability read routes back for the
 * current generation and renderer version 3.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Rejects a plan whose type, layout or any of its three keys is null, empty or whitespace, or
    /// whose training, search and validation sets fail DedicatedTableExperiment.EvidenceProblem.
    /// Both cases throw the same InvalidOperationException.
    /// </summary>
    private static void ValidateTablePlan(DedicatedTablePlan plan)
    {
        if (new[] { plan.DocumentType, plan.LayoutId, plan.EvidenceKey, plan.SchemaKey, plan.SourceKey }.Any(string.IsNullOrWhiteSpace) ||
            DedicatedTableExperiment.EvidenceProblem(plan.Training, plan.Search, plan.Validation) is not null)
            throw new InvalidOperationException("Independent table evidence and its scope are required.");
    }
    /// <summary>
    /// Binds the six parameters shared by the plan-keyed queries below. Only the document type is
    /// trimmed, so the other keys are compared exactly as given.
    /// </summary>
    private static void AddTablePlanParameters(SqliteCommand command, string jobId, DedicatedTablePlan plan)
    {
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", plan.DocumentType.Trim());
        command.Parameters.AddWithValue("$layout", plan.LayoutId);
        command.Parameters.AddWithValue("$evidence", plan.EvidenceKey);
        command.Parameters.AddWithValue("$schema", plan.SchemaKey);
        command.Parameters.AddWithValue("$source", plan.SourceKey);
    }
    /// <summary>
    /// Builds one TableWork per eligible cohort under the store guard. It returns nothing while
    /// layout learning is behind or has an error, when the job is missing or not active, or when no
    /// layout list snapshot exists. Otherwise, documents with verified types and confirmed table
    /// rows become sources, DedicatedTableCohorts groups them, and each kept cohort becomes a plan
    /// stamped with the learning generation.
    /// </summary>
    private IReadOnlyList<TableWork> ReadDedicatedTableWork(string jobId)
    {
        using var guard = Enter();
        var state = ReadLayoutLearningStateUnlocked(jobId);
        var job = ReadJob(jobId);
        // A null job fails the status test, so job is non-null from here on.
        if (!state.IsCaughtUp || state.LastError is not null || job?.Status != "active")
            return Array.Empty<TableWork>();
        var group = LoadLayoutIndexCacheUnlocked(jobId, LayoutIndexParts.List)?.Snapshot;
        if (group is null)
            return Array.Empty<TableWork>();
        var truth = ReadConfirmedTableTruth(jobId);
        // Keyed by document id. A document seen in more than one verified observation keeps its
        // first row here and is also added to duplicatedSources, which is passed to
        // DedicatedTableCohorts.
        var sources = new Dictionary<string, (DocumentResult Document, string Type)>(StringComparer.Ordinal);
        var duplicatedSources = new HashSet<string>(StringComparer.Ordinal);
        // Holds first-seen ids in verified_at order, then document_id order.
        var order = new List<string>();
        using (var command = _connection.CreateCommand())
        {
            // Counts only observations that pass the TeachesType filter and were verified through
            // a correction or an explicit verification. Ordering by verification time makes the
            // source order repeatable.
            command.CommandText = "SELECT d.document_json,o.verified_type FROM batch_documents d\nJOIN document_type_observations o ON o.job_id=d.job_id AND o.batch_id=d.batch_id AND o.document_id=d.document_id\nWHERE d.job_id=$job AND o.verified_at IS NOT NULL AND " +
                TeachesType("o", "$job") + "\n  AND o.verification_source IN ($corrected,$verified)\nORDER BY o.verified_at,d.document_id;";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$corrected", "document-type-correction");
            command.Parameters.AddWithValue("$verified", "document-type-verified");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json);
                // Documents that fail to deserialize or have no confirmed table rows are skipped
                // before any duplicate tracking.
                if (document is null || !truth.RowsByDocument.ContainsKey(document.Id))
                    continue;
                if (!sources.TryAdd(document.Id, (document, reader.GetString(1).Trim())))
                    duplicatedSources.Add(document.Id);
                else
                    order.Add(document.Id);
            }
        }
        var work = new List<TableWork>();
        // Builds a per-document shape for cohort grouping: verified type, page count, first page
        // number, and the source pages chosen by TeachingSelection.Candidate, called here with 0
        // as its second argument.
        var shapes = sources.ToDictionary(
            x => x.Key,
            x => new TableSourceShape(
                x.Value.Type,
                x.Value.Document.Pages.Count,
                x.Value.Document.Pages.FirstOrDefault()?.Number,
                TeachingSelection.Candidate(x.Key, 0,
                    x.Value.Document.Pages.Select(page =>
                        (page.SourcePath, page.SourcePageNumber, page.TeachingSourceHash))).SourcePages),
            StringComparer.Ordinal);
        foreach (var cohort in DedicatedTableCohorts(group.Layouts, job.DocumentTypes, truth, shapes,
            duplicatedSources, order))
        {
            // Cohorts on hold, or with fewer than 11 documents, are skipped. With 11 documents the
            // split below gives 3 training, 4 search and 4 validation examples.
            if (cohort.HoldReason is not null || cohort.Documents.Length < 11)
                continue;
            var ordered = cohort.Documents.Select(id => sources[id]).ToArray();
            // Each example pairs the first page's spatial text with the confirmed rows mapped to
            // description, quantity, unit price and amount. The last two arguments are null and
            // false for every example.
            var examples = ordered.Select(x => new DedicatedTableExperiment.Example(
                x.Document.Id,
                DocumentPipeline.BuildSpatialText(x.Document.Pages[0]),
                truth.RowsByDocument[x.Document.Id].Select(row =>
                    new LayoutTableMapper.MappedRow(row.Description, row.Quantity, row.UnitPrice, row.Amount)).ToArray(),
                null, false)).ToArray();
            var source = DedicatedSourceKey(ordered.Select(x => x.Document));
            // The evidence key is the uppercase hex SHA-256 of a versioned prefix plus the
            // serialized examples. Any change to text, rows or cohort order therefore yields a new
            // key, which CompleteTableWork treats as changed work.
            var evidence = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                "columns-quantity-unit-v3:" + JsonSerializer.Serialize(examples))));
            // The range slices follow cohort order: everything before the last 8 trains, the next
            // 4 are searched and the last 4 validate. For 15 documents that is 7, 4 and 4.
            var plan = new DedicatedTablePlan(
                cohort.Type.Name, cohort.Layout.Id, evidence, DedicatedSchemaKey(cohort.Type), source,
                examples[..^8], examples[^8..^4], examples[^4..]);
            // The generation stamp and the document dictionary let CompleteTableWork compare
            // against a fresh read and record built_from.
            work.Add(new TableWork(plan, state.Generation, cohort.Type, ordered.ToDictionary(x => x.Document.Id, x => x.Document)));
        }
        return work;
    }
    private Func<Action<string>?, CancellationToken, Task<TableLearningOutcome?>> DedicatedTables(
        string sessionId, string jobId,
        Func<DocumentResult, DocumentTypeSchema, CancellationToken, Task<IReadOnlyList<LayoutTableMapper.MappedRow>?>> read,
        Func<bool> busy)
    {
        // One table's work per call, run by DedicatedTableLearning (DocumentStore.Tables.cs),
        // which keeps the queue, its stamp and the frozen experiment between calls.
        var learning = new DedicatedTableLearning
        {
            busy = busy, store = this, jobId = jobId, sessionId = sessionId,
            frozen = new FrozenExperiment(), read = read!
        };
        // A null progress callback is replaced by a no-op before LearnNextTableAsync is called.
        return (progress, cancel) => learning.LearnNextTableAsync(progress ?? (_ => { }), cancel);
    }
    /// <summary>
    /// Returns true only when all of these hold: the job has no unreconciled table finals, the
    /// fingerprinted pages are available, none of the plan's four validation documents has been
    /// used for this document type, and no experiment row has the same type, layout and keys. All
    /// checks read inside one transaction that is never committed.
    /// </summary>
    private bool TableFinalCouldBeReserved(string jobId, DedicatedTablePlan plan,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pageFingerprints)
    {
        using var guard = Enter();
        using var transaction = _connection.BeginTransaction();
        if (HasUnreconciledTableFinals(jobId, transaction) ||
            !TableFinalPagesAvailable(jobId, pageFingerprints, transaction))
            return false;
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM learning_table_validation_documents WHERE job_id=$job AND document_type=$type\n  AND document_id IN ($d0,$d1,$d2,$d3)\nUNION ALL\nSELECT 1 FROM learning_table_experiments WHERE job_id=$job AND document_type=$type\n  AND layout_id=$layout AND evidence_key=$evidence AND schema_key=$schema AND source_key=$source LIMIT 1;";
        AddTablePlanParameters(command, jobId, plan);
        // Plan.Validation must hold at least four examples; only the first four are bound.
        for (var index = 0; index < 4; index++)
            command.Parameters.AddWithValue($"$d{index}", plan.Validation[index].DocumentId);
        var used = command.ExecuteScalar() is not null;
        return !used;
    }
    /// <summary>
    /// Runs the same validation-document check as above, but against recorded searches instead of
    /// experiments, and without a transaction. True means a search with these keys exists or a
    /// validation document was already used for this type.
    /// </summary>
    private bool TableTrialAlreadySpent(string jobId, DedicatedTablePlan plan)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM learning_table_validation_documents WHERE job_id=$job AND document_type=$type\n  AND document_id IN ($d0,$d1,$d2,$d3)\nUNION ALL\nSELECT 1 FROM learning_table_searches WHERE job_id=$job AND document_type=$type AND layout_id=$layout\n  AND evidence_key=$evidence AND schema_key=$schema AND source_key=$source LIMIT 1;";
        AddTablePlanParameters(command, jobId, plan);
        for (var index = 0; index < 4; index++)
            command.Parameters.AddWithValue($"$d{index}", plan.Validation[index].DocumentId);
        return command.ExecuteScalar() is not null;
    }
    /// <summary>
    /// Stores an 'interrupted' search row with the rule and the reader call count but no
    /// measurements. If this session no longer owns the learning experiment, nothing is written.
    /// </summary>
    private void RecordInterruptedTableFinal(string sessionId, string jobId, DedicatedTablePlan plan,
        DedicatedTableExperiment.Rule rule, int readerInvocations)
    {
        using var guard = Enter();
        using var transaction = _connection.BeginTransaction();
        try { RequireLearningExperimentOwner(sessionId, jobId, transaction); }
        catch (InvalidOperationException) { return; }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // INSERT OR IGNORE keeps any row already recorded for these keys. A later
        // CompleteTableWork call with resumed set can overwrite an interrupted row.
        command.CommandText = "INSERT OR IGNORE INTO learning_table_searches(job_id,document_type,layout_id,evidence_key,schema_key,source_key,\n    session_id,outcome,result_json,recorded_at)\nVALUES($job,$type,$layout,$evidence,$schema,$source,$session,'interrupted',$result,$at);";
        AddTablePlanParameters(command, jobId, plan);
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$result", JsonSerializer.Serialize(new DedicatedTableExperiment.Result(
            "interrupted", rule, Array.Empty<DedicatedTableExperiment.Measurement>(), Array.Empty<DedicatedTableExperiment.Measurement>())
        { ReaderInvocations = readerInvocations }, _json));
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        transaction.Commit();
    }
    /// <summary>
    /// Records a finished trial and, if it still applies, publishes its route, all in one
    /// transaction. It re-reads the work for the same layout and counts it unchanged only when the
    /// generation and the evidence, schema and source keys all match. Otherwise the search row gets
    /// MeasuredEvidenceChangedOutcome and no route is published. Loss of ownership throws before
    /// anything is written.
    /// </summary>
    private TableLearningOutcome CompleteTableWork(string sessionId, string jobId, TableWork work,
        DedicatedTableExperiment.Result result, bool resumed = false)
    {
        using var guard = Enter();
        var plan = work.Plan;
        var currentWork = ReadDedicatedTableWork(jobId).FirstOrDefault(
            x => x.Plan.LayoutId == plan.LayoutId);
        var unchanged = currentWork is not null &&
            currentWork.Generation == work.Generation &&
            currentWork.Plan.EvidenceKey == plan.EvidenceKey &&
            currentWork.Plan.SchemaKey == plan.SchemaKey &&
            currentWork.Plan.SourceKey == plan.SourceKey;
        using var transaction = _connection.BeginTransaction();
        RequireLearningExperimentOwner(sessionId, jobId, transaction);
        // Experiment results are saved only when validation measurements exist; the route query
        // below needs that validated experiment row.
        if (result.Validation.Count > 0)
            SaveTableExperimentResult(sessionId, jobId, plan, result, transaction);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // When resuming, the upsert overwrites an existing row only if it is 'interrupted' and
            // came from this session. Without resuming, any existing row wins.
            command.CommandText = resumed
                ? "INSERT INTO learning_table_searches(job_id,document_type,layout_id,evidence_key,schema_key,source_key,\n    session_id,outcome,result_json,recorded_at)\nVALUES($job,$type,$layout,$evidence,$schema,$source,$session,$outcome,$result,$at)\nON CONFLICT(job_id,document_type,layout_id,evidence_key,schema_key,source_key) DO UPDATE SET\n    outcome=excluded.outcome,result_json=excluded.result_json,recorded_at=excluded.recorded_at\nWHERE learning_table_searches.outcome='interrupted' AND learning_table_searches.session_id=excluded.session_id;"
                : "INSERT OR IGNORE INTO learning_table_searches(job_id,document_type,layout_id,evidence_key,schema_key,source_key,\n    session_id,outcome,result_json,recorded_at)\nVALUES($job,$type,$layout,$evidence,$schema,$source,$session,$outcome,$result,$at);";
            AddTablePlanParameters(command, jobId, plan);
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$outcome", unchanged ? result.Outcome : MeasuredEvidenceChangedOutcome);
            command.Parameters.AddWithValue("$result", JsonSerializer.Serialize(result, _json));
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
        var published = unchanged && result.Passed;
        if (published)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Copies the rule from this session's validated, completed experiment into the
            // per-layout route, replacing any earlier route for that layout. Exactly one row must
            // be affected. Otherwise the throw skips the commit, so the search row is not kept
            // either.
            command.CommandText = "INSERT INTO learning_table_routes(job_id,layout_id,document_type,experiment_id,schema_key,generation,\n    renderer_version,rule_json,built_from,updated_at)\nSELECT job_id,layout_id,document_type,experiment_id,schema_key,$generation,$renderer,rule_json,$from,$at\nFROM learning_table_experiments WHERE session_id=$session AND job_id=$job AND document_type=$type\n  AND layout_id=$layout AND evidence_key=$evidence AND schema_key=$schema AND source_key=$source\n  AND outcome='validated' AND completed_at IS NOT NULL\nON CONFLICT(job_id,layout_id) DO UPDATE SET document_type=excluded.document_type,experiment_id=excluded.experiment_id,\n    schema_key=excluded.schema_key,generation=excluded.generation,renderer_version=excluded.renderer_version,\n    rule_json=excluded.rule_json,built_from=excluded.built_from,updated_at=excluded.updated_at;";
            AddTablePlanParameters(command, jobId, plan);
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$generation", work.Generation);
            // Renderer version 3 must match the readers below, which ignore routes with any other
            // version.
            command.Parameters.AddWithValue("$renderer", 3);
            // built_from is the number of documents in the cohort.
            command.Parameters.AddWithValue("$from", work.Documents.Count);
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The reserved table proof could not publish its route.");
        }
        transaction.Commit();
        return new TableLearningOutcome(published,
            published
                ? plan.DocumentType + ": a table-column route is ready · " +
                    "4/4 final tables exact, no regressions. Production speed is not measured yet."
                : unchanged
                    ? plan.DocumentType + ": " + LearningHoldNarration.Explain(result.Outcome) +
                        " The current table reading is unchanged."
                    : plan.DocumentType + ": evidence changed; table rule was not applied.")
        {
            Measured = unchanged &&
                (result.Search.Count > 0 ||
                 result.Attempts?.Any(trial => trial.Scores.Count > 0) == true)
        };
    }

    /// <summary>
    /// Attaches published column rules to the layout maps for the current generation. It returns
    /// early when the job has no routes, or when layout learning is behind or has failed. A route
    /// applies only when exactly one active job type matches its name case-insensitively and that
    /// type's schema key still equals the stored one.
    /// </summary>
    private void AddDedicatedTableRoutes(string jobId,
        Dictionary<string, LayoutTableMapper.TableMap> maps)
    {
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT 1 FROM learning_table_routes WHERE job_id=$job LIMIT 1;";
            command.Parameters.AddWithValue("$job", jobId);
            if (command.ExecuteScalar() is null)
                return;
        }
        var state = ReadLayoutLearningStateUnlocked(jobId);
        if (!state.IsCaughtUp || state.LastError is not null)
            return;
        var job = ReadJob(jobId);
        using var routes = _connection.CreateCommand();
        routes.CommandText = "SELECT layout_id,document_type,schema_key,rule_json,built_from,experiment_id FROM learning_table_routes WHERE job_id=$job AND generation=$generation AND renderer_version=$renderer;";
        routes.Parameters.AddWithValue("$job", jobId);
        routes.Parameters.AddWithValue("$generation", state.Generation);
        routes.Parameters.AddWithValue("$renderer", 3);
        using var reader = routes.ExecuteReader();
        while (reader.Read())
        {
            var active = job?.DocumentTypes.Where(x => x.Status == "active" &&
                x.Name.Equals(reader.GetString(1), StringComparison.OrdinalIgnoreCase)).ToArray() ?? [];
            if (active.Length != 1 || DedicatedSchemaKey(active[0]) != reader.GetString(2))
                continue;
            DedicatedTableExperiment.Rule rule;
            // A rule that fails to parse, or parses to null, skips only that route.
            try { rule = JsonSerializer.Deserialize<DedicatedTableExperiment.Rule>(reader.GetString(3), _json)!; }
            catch (JsonException) { continue; }
            if (rule is null)
                continue;
            var layout = reader.GetString(0);
            // A layout without a map gets a new one with empty text fields and the route's
            // built_from count. Either way, the map is replaced by a copy that carries the rule
            // and experiment id.
            var map = maps.GetValueOrDefault(layout) ?? new LayoutTableMapper.TableMap(layout, "", "", reader.GetInt32(4));
            maps[layout] = map with { ColumnRule = rule, ColumnExperimentId = reader.GetString(5) };
        }
    }

    /// <summary>
    /// Raises each routed layout's count in maps to at least the route's built_from, using the read
    /// connection. Routes are kept only when the route and the learning state are both at the given
    /// generation, the state has no error, membership and map publishing have caught up, and no
    /// import is running. The same active-type and schema-key checks as in AddDedicatedTableRoutes
    /// follow, using the job definition from the row.
    /// </summary>
    private void AddDedicatedTableAvailability(string jobId, long generation, Dictionary<string, int> maps)
    {
        using var command = _readConnection.CreateCommand();
        command.CommandText = "SELECT route.layout_id,route.document_type,route.schema_key,route.rule_json,route.built_from,job.definition_json\nFROM learning_table_routes route\nJOIN layout_learning_state state ON state.job_id=route.job_id\nJOIN jobs job ON job.job_id=route.job_id\nWHERE route.job_id=$job AND route.generation=$generation AND state.generation=$generation\n  AND route.renderer_version=$renderer AND state.last_error IS NULL\n  AND state.membership_requested_generation<=state.membership_published_generation\n  AND state.maps_requested_generation<=state.maps_published_generation\n  AND NOT EXISTS (SELECT 1 FROM job_imports importing WHERE importing.job_id=route.job_id);";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$generation", generation);
        command.Parameters.AddWithValue("$renderer", 3);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A malformed job definition or rule drops only that row.
            try
            {
                var job = JsonSerializer.Deserialize<JobDefinition>(reader.GetString(5), _json);
                var active = job?.DocumentTypes.Where(x => x.Status == "active" &&
                    x.Name.Equals(reader.GetString(1), StringComparison.OrdinalIgnoreCase)).ToArray() ?? [];
                if (active.Length != 1 || DedicatedSchemaKey(active[0]) != reader.GetString(2) ||
                    JsonSerializer.Deserialize<DedicatedTableExperiment.Rule>(reader.GetString(3), _json) is null)
                    continue;
                var layout = reader.GetString(0);
                // Keeps the larger value: an existing 7 and a built_from of 12 give 12, and a
                // layout not yet present starts from 0.
                maps[layout] = Math.Max(maps.GetValueOrDefault(layout), reader.GetInt32(4));
            }
            catch (JsonException) { }
        }
    }
}
