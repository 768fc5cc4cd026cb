/*
 * Checks that stored table-repair evidence still matches what was confirmed, builds a reading
 * source plan, caches a background reviewed-accuracy estimate per job, and replays reviewed scalar
 * values. The estimate cache lives in _reviewedAccuracy, keyed by job id and holding a state key,
 * the time the work was queued and the running task. A result is used only while its state key is
 * unchanged. The replay rebuilds fields from the retained values, then applies layout answers,
 * scalar recipes and lookups in that order. Each later step reads the fields produced by the
 * earlier ones.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Coverage is enforced only when the reservation has rows in learning_table_final_pages;
    /// otherwise the method returns at once. For each measurement, the required set is the answer
    /// document ids plus the table document ids.
    /// </summary>
    private void RequireReservedTableCoverage(SqliteTransaction transaction, string reservation, IEnumerable<BarcodeReplayMeasurement> measurements)
    {
        using var reserved = _connection.CreateCommand();
        reserved.Transaction = transaction;
        reserved.CommandText = "SELECT 1 FROM learning_table_final_pages WHERE repair_reservation_id=$id LIMIT 1;";
        reserved.Parameters.AddWithValue("$id", reservation);
        if (reserved.ExecuteScalar() is null) return;
        foreach (var measurement in measurements)
        {
            var answers = measurement.Answers.Select(answer => answer.DocumentId);
            var tables = (measurement.Tables?.Select(table => table.Cells.DocumentId))
                ?? Array.Empty<string>();
            var required = answers.Concat(tables).ToHashSet(StringComparer.Ordinal);
            var supplied = measurement.Tables;
            // Tables must be present, and their count must equal the distinct required count, so a
            // duplicated table fails. Example: answers {A,B} with tables {A} gives required {A,B},
            // 2 against 1 supplied, so this throws.
            if (supplied is not null
                && supplied.Count == required.Count
                && required.SetEquals(supplied.Select(table => table.Cells.DocumentId))
                && ValidTableRepairScores(supplied.Select(table =>
                    new TableRepairReplay.PipelineScore(table.Cells, 0, 0, 0, 0, table.NewFindings)).ToArray()))
                continue;
            throw new InvalidDataException("The reading verdict must include every reserved table comparison.");
        }
    }
    /// <summary>
    /// Hex SHA-256 of the evidence serialized with _json. Two reads match only if they serialize to
    /// identical JSON.
    /// </summary>
    private string ProductionTableEvidenceKey(TableRepairEvidence evidence)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(evidence, _json))));
    private void RequireProductionTableTrialCurrent(string jobId, ProductionTableTrial trial,
        SqliteTransaction? transaction = null)
    {
        // A null trial means there is no confirmed table evidence to compare, so nothing is
        // checked.
        if (trial is null) return;
        // With a transaction, the evidence is read through it, so the comparison sees that
        // transaction's own uncommitted view.
        var evidence = transaction is null
            ? ReadTableRepairEvidence(jobId, trial.TypeId)
            : ReadTableRepairEvidence(transaction, jobId, trial.TypeId);
        if (ProductionTableEvidenceKey(evidence) != trial.EvidenceKey)
            throw new InvalidOperationException("The confirmed table evidence changed during reading learning.");
    }
    internal async Task<DedicatedFieldPlan?> ReadIndependentReadingPlanAsync(string jobId,
        DedicatedFieldPlan plan, Action? checkWork, CancellationToken token, bool excludeInstructionFinals = false,
        RetainedOriginalCoverage? coverage = null)
    {
        var evidence = await ConfirmedBarcodeSourcesAsync(plan, jobId, false, checkWork ?? (() => { }), token,
            excludeInstructionFinals, coverage);
        var unfinishedTables = await TableUncoveredSourcesAsync(jobId, plan,
            evidence.Sources, checkWork ?? (() => { }), token);
        // First tries a plan that excludes confirmed finals and unfinished tables, matched
        // case-insensitively. If Create yields null, it retries excluding only unfinished tables,
        // or excluding nothing when there are none.
        var specific = ReadingSourcePlan.Create(jobId, plan, evidence.Sources,
            evidence.ConfirmedFinals.Concat(unfinishedTables)
                .ToHashSet(StringComparer.OrdinalIgnoreCase));
        return specific ?? ReadingSourcePlan.Create(jobId, plan, evidence.Sources,
            unfinishedTables.Count == 0 ? null : unfinishedTables);
    }

    private string ReviewedAccuracyKey(string jobId)
    {
        using var guard = Enter("ReviewedAccuracyKey");
        using var command = _connection.CreateCommand();
        // Each batch contributes "id:revision", with 0 for batches without a snapshot revision.
        // Ordering by batch id keeps the key stable for unchanged data.
        command.CommandText = @"SELECT b.batch_id,coalesce(r.revision,0) FROM batches b
LEFT JOIN export_batch_snapshot_revisions r ON r.batch_id=b.batch_id
WHERE b.job_id=$job ORDER BY b.batch_id;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var batches = new List<string>();
        while (reader.Read()) batches.Add(reader.GetString(0) + ":" + reader.GetInt64(1));
        // Closes the reader before the following helpers run their own reads on the same
        // connection.
        reader.Close();
        // Any change to the learning context, the suggestion revision, the layout fingerprint or a
        // batch revision yields a different key. That difference invalidates a cached estimate.
        return ProductionLearningContextKey(jobId) + ":" + ReadSuggestionEvidenceRevision(null, jobId) + ":" +
            ReadLayoutIndexFingerprint(_connection, null, jobId) + ":" + string.Join("|", batches);
    }

    private ReviewedAccuracyEstimate? GetReviewedAccuracyEstimate(string jobId)
    {
        using var guard = Enter("GetReviewedAccuracyEstimate");
        var key = ReviewedAccuracyKey(jobId);
        if (_reviewedAccuracy.TryGetValue(jobId, out var current))
        {
            // While an estimate is still running, callers get null rather than starting duplicate
            // work.
            if (!current.Estimate.IsCompleted) return null;
            if (current.Key == key)
            {
                if (current.Estimate.IsCompletedSuccessfully && current.Estimate.Result is not null)
                    return current.Estimate.Result;
                // Reading Exception marks a faulted task's error as observed.
                _ = current.Estimate.Exception;
                // A failed or null estimate for an unchanged key is retried only 10 seconds after
                // it was queued. Example: queued at t, call at t+5 returns null, call at t+12
                // re-queues. A changed key re-queues immediately.
                if (DateTimeOffset.UtcNow - current.Queued < TimeSpan.FromSeconds(10)) return null;
            }
        }
        // The background work reads through the read connection's connection string, so it opens
        // its own connection.
        var connectionString = _readConnection.ConnectionString;
        _reviewedAccuracy[jobId] = (key, DateTimeOffset.UtcNow, Task.Run(() =>
        {
            try
            {
                var result = ReadReviewedAccuracyInOneReading(connectionString, jobId);
                // The key is recomputed after reading, and the result is dropped if the job
                // changed meanwhile.
                return ReviewedAccuracyKey(jobId) == key
                    ? result with { Basis = "reviewed-estimate" }
                    : null;
            }
            catch (Exception ex) when (ex is ObjectDisposedException
                or SqliteException or IOException or InvalidOperationException)
            {
                return null;
            }
        }));
        return null;
    }
internal ReviewedAccuracyReplay ReplayReviewedScalarValues(string jobId, string batchId,
        string documentId, IReadOnlyDictionary<string, string> originalValues)
    {
        using var guard = Enter("ReplayReviewedScalarValues");
        // Context and revision are captured before replay and compared again at the end.
        var context = ProductionLearningContextKey(jobId);
        var revision = ReadSuggestionEvidenceRevision(null, jobId);
        var source = ReadDedicatedFieldDocument(jobId, batchId, documentId);
        var type = ReadJob(jobId)?.DocumentTypes
            .SingleOrDefault(t => t.Id == source?.DocumentTypeId && t.Status == "active");
        var suggestions = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing document, a missing or inactive type, or a document without pages yields an
        // empty replay.
        if (source is null || type is null || source.Pages.Count == 0)
            return new(suggestions, null);
        ReviewedAccuracyDocumentReplayForTests?.Invoke();
        // Replay starts from the retained machine values. Line items, confirmations and findings
        // are cleared so that earlier review output does not feed back in.
        var fields = ReconstructReviewedMachineFields(type, originalValues);
        IReadOnlyList<LineItemRow>? cachedTableRows = null;
        var document = source with
        {
            Fields = fields, LineItems = Array.Empty<LineItemRow>(), ConfirmedAsWhole = false,
            DocumentTypeVerified = false, ValidationFindings = Array.Empty<ValidationFinding>()
        };
        var (layout, mappings, tableMaps, numericMaps, descriptionMaps) = ReadLayoutRuntimeRoutes(jobId);
        var grids = new List<(string Fingerprint, double WhiteFraction, byte[] Values)>();
        // The layout matches on the first page only. grids is handed to InkGridUnlocked as a
        // shared collection for the computed ink grids.
        var match = layout?.Match(source.Pages[0], page => InkGridUnlocked(page, grids));
        // Cached table rows come only from single-page documents whose matched layout type equals
        // this type and which define a line-items field. Rows are numbered from 1 and tagged with
        // their layout id.
        if (source.Pages.Count == 1 && match?.RuleLayoutId is { } tableLayout
            && match.DocumentType == type.Name
            && type.Fields.Any(f => f.Kind == "line-items")
            && tableMaps.TryGetValue(tableLayout, out var tableMap)
            && LayoutTableMapper.Extract(tableMap,
                DocumentPipeline.BuildSpatialText(source.Pages[0])) is { } numericRows)
            cachedTableRows = numericRows.Select((row, index) => new LineItemRow(index + 1,
                row.Description, row.Quantity, row.UnitPrice, row.Amount, .9, false, source.Pages[0].Number,
                Array.Empty<int>(), false, "layout-table:" + tableLayout,
                (LineItemCellEvidence?)null)).ToArray();
        if (match?.RuleLayoutId is { } layoutId
            && match.DocumentType == type.Name
            && mappings.TryGetValue(layoutId, out var typeMappings))
        {
            var typeSchema = ToDocumentTypeSchema(type);
            foreach (var map in typeMappings)
            {
                // Fields are matched by case-insensitive name and limited to non-table fields that
                // have an original value. SingleOrDefault throws if two fields match.
                var field = typeSchema.Fields.SingleOrDefault(field =>
                    field.Name.Equals(map.FieldName, StringComparison.OrdinalIgnoreCase)
                    && field.Kind != "line-items"
                    && field.Id is not null && originalValues.ContainsKey(field.Id));
                if (field is null) continue;
                var answer = LayoutFieldMapper.Answer(map, field, source.Pages[0]);
                if (answer is null || !LayoutFieldMapper.CanReplaceReader(answer)) continue;
                suggestions[field.Id!] = answer.Value;
                // An accepted layout answer replaces the field in the document so the recipes
                // below read it.
                document = document with
                {
                    Fields = document.Fields.Select(item =>
                        item.FieldId == field.Id ? answer : item).ToArray()
                };
            }
        }
        var recipes = ReadUsingScalarRecipes(jobId, document, false);
        // A recipe use overwrites any layout suggestion for the same field.
        foreach (var use in recipes.Reading.Uses) suggestions[use.FieldId] = use.After.Value;
        using var openLookup = OpenLookupPlan(jobId);
        var lookupApplied = openLookup is null ? recipes.Reading.Document.Fields
            : LookupApplication.Apply(openLookup, type.Id, type.Name, recipes.Reading.Document.Fields);

        IncludeReviewedLookupResults(recipes.Reading.Document.Fields, lookupApplied,
            originalValues, suggestions);
        // If learning evidence changed during replay, the suggestions are discarded and an empty
        // result is returned.
        if (context != ProductionLearningContextKey(jobId)
            || revision != ReadSuggestionEvidenceRevision(null, jobId))
            return new(new Dictionary<string, string>(), null);
        return new(suggestions, cachedTableRows);
    }

    internal static FieldResult[] ReconstructReviewedMachineFields(JobDocumentTypeDefinition type,
        IReadOnlyDictionary<string, string> originalValues) => ToDocumentTypeSchema(type).Fields
        .Where(field => field.Id is not null && originalValues.ContainsKey(field.Id))
        .Select(field =>
        {
            var original = originalValues[field.Id!];
            // Each original value is interpreted by field kind, then adjusted to the field's
            // expected format, which supplies its canonical value and status.
            var interpretation = DocumentPipeline.ApplyExpectedFormat(FieldValueInterpreter
                .Interpret(field.Kind, original), original, field);
            return new FieldResult(field.Name, original, 0,
                "retained machine observation", true, 1, null,
                interpretation.CanonicalValue, interpretation.Status, interpretation.Message,
                false, null, field.Id, field.Kind);
        }).ToArray();

    internal static void IncludeReviewedLookupResults(IReadOnlyList<FieldResult> before,
        IReadOnlyList<FieldResult> after, IReadOnlyDictionary<string, string> originalValues,
        Dictionary<string, string> answers)
    {
        // A lookup result counts only for fields with an original value. It is taken when the
        // field already has an answer or when it differs from the pre-lookup field. Example: a
        // field unchanged by the lookup and not yet answered stays out.
        foreach (var result in after)
        {
            if (result.FieldId is not { } id || !originalValues.ContainsKey(id)) continue;
            var previous = before.SingleOrDefault(item => item.FieldId == id);
            if (answers.ContainsKey(id) || (previous is not null && result != previous))
                answers[id] = result.Value;
        }
    }
}
