/*
 * Runs a table-repair learning experiment for one document type of a job and records its outcome
 * in SQLite. It snapshots the table evidence as JSON, plans training, search and final sources,
 * and opens a lease on the original pages. It then proposes alternative column-shift and
 * quantity-repair settings, scores them, and either saves a check row or completes a validation,
 * publishing the winner when adoption was requested. Database work runs under `Enter` guards in
 * short transactions, while reads happen outside them. Before anything is written, the saved JSON
 * snapshot and the page fingerprints are compared again so that evidence changed mid-run is not
 * recorded.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// `read` supplies a reading of one document's original pages under a given schema, and `busy`
    /// reports whether organization work is running. With `adopt` set, a validated winner is also
    /// written into the job's table field; without it, only the validation and check records
    /// change.
    /// </summary>
    internal async Task<TableRepairLearningResult> RunTableRepairLearningExperimentAsync(string sessionId, string jobId, string typeId, Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<TableRepairExperiment.Reading>> read, Func<bool> busy, Action<string> report, CancellationToken token = default, Action? requireContextCurrent = null, string? contextKey = null, bool adopt = false, string? readerIdentity = null)
    {
        // Adoption must be able to re-check the production reading context, so it needs both the
        // callback and a non-blank context key.
        if (adopt && (requireContextCurrent is null || string.IsNullOrWhiteSpace(contextKey))) throw new InvalidDataException("Table adoption requires the current production reading context.");
        token.ThrowIfCancellationRequested();
        if (busy()) throw new InvalidOperationException("Wait for the current organization to finish before studying a document type.");
        TableRepairEvidence? evidence;
        // The owner check, the evidence read and the reconciliation check share one guard, so
        // nothing else under the guard runs between them; each transaction is disposed without
        // commit and only frames its reads.
        using (var guard = Enter(nameof(RunTableRepairLearningExperimentAsync)))
        {
            using (var transaction = _connection.BeginTransaction()) RequireLearningExperimentOwner(sessionId, jobId, transaction);
            evidence = ReadTableRepairEvidence(jobId, typeId) ?? throw new InvalidDataException("That document type has no unambiguous table-learning scope.");
            // Earlier final-stage evidence that is still unreconciled stops the run with an
            // outcome string rather than an exception.
            using (var transaction = _connection.BeginTransaction()) if (HasUnreconciledTableFinals(jobId, transaction)) return new("prior-table-final-evidence-needs-reconciliation");
        }
        // `tableId` may be null here; the refusal check is skipped then, and the later `Single`
        // call throws if the type has no line-items field.
        var tableId = evidence.Type.Fields.FirstOrDefault(x => x.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))?.Id;
        if (adopt && tableId is not null && OperatorRefusedChange(null, jobId, tableId, TableReadingChangeKinds)) return new("operator-refused");
        // This JSON is the baseline that `SaveCheck` compares the re-read evidence against, and it
        // also feeds both hash keys below.
        var opening = JsonSerializer.Serialize(evidence, _json);
        // The fingerprints of pages already used as final evidence are passed to the planner,
        // which receives them as eligible pages.
        var eligiblePages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var guard = Enter(nameof(RunTableRepairLearningExperimentAsync)))
        using (var command = _connection.CreateCommand()) { command.CommandText = "SELECT page_fingerprint FROM learning_table_final_pages WHERE job_id=$job;"; command.Parameters.AddWithValue("$job", jobId); using var reader = command.ExecuteReader(); while (reader.Read()) eligiblePages.Add(reader.GetString(0)); }
        var initialPlan = await TableRepairSourcePlanner.BuildAsync(evidence, token, eligiblePages);
        // Held tables are only logged; planning continues with the rest.
        if (initialPlan.Held.Count > 0) EngineLog.Write($"""Table repair learning for {EngineLogTerm.Word(evidence.Type.Id)}: {initialPlan.Held.Count} confirmed table(s) left out, their imports disagree or share pages.""");
        var plan = initialPlan.Plan;
        // A null plan means no experiment can run, so the planner's outcome string is returned
        // without writing anything.
        if (plan is null) return new TableRepairLearningResult(initialPlan.Outcome);
        token.ThrowIfCancellationRequested();
        var type = evidence.Type;
        // `Single` throws when the type has zero or several line-items fields, so the experiment
        // needs exactly one table.
        var table = type.Fields.Single(x => x.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase));
        // The champion is the field's current shift and quantity-repair settings, which candidates
        // are compared against.
        var champion = new TableRepairReplay.Settings(table.ShiftLineItemColumns, table.RepairUnbalancedQuantity);
        // The schema copies every field of the type, including the current table settings, so
        // readings start from the production configuration.
        var schema = new DocumentTypeSchema(type.Name, [.. type.Fields.Select(field => new FieldSchema(field.Name, field.Kind, field.Required, field.ReadText, field.ReadBarcode, field.Description, field.Multiple, field.Id, field.SemanticId, field.BarcodeSymbology, field.BarcodeValuePrefix, field.ValuePattern, field.FormatExample, field.ReadingInstruction, field.LearnedFromCount, field.ShiftLineItemColumns, field.RepairUnbalancedQuantity))], type.Description, type.Id, type.SchemaVersion, type.SemanticId);
        // `ToDictionary` throws if a document appears in more than one of the training, search and
        // final sets.
        var documents = plan.Training.Concat(plan.Search).Concat(plan.Final).ToDictionary(x => x.DocumentId, StringComparer.Ordinal);
        // Scalar collateral documents join the lease next to the table documents, and their ids
        // are passed as a separate set.
        using var originals = await TableOriginalLease.OpenAsync(documents.Values.Concat(evidence.ScalarCollateral).ToDictionary(x => x.DocumentId, StringComparer.Ordinal).Select(x => new KeyValuePair<string, IReadOnlyList<PageResult>>(x.Key, x.Value.Originals)), token, evidence.ScalarCollateral.Select(document => document.DocumentId).ToHashSet(StringComparer.Ordinal));
        // Each planned document's page fingerprints must equal the leased pages in order, ignoring
        // case; otherwise the plan rests on stale pages and the run stops.
        if (plan.PageFingerprints.Any(pair => !originals.Pages[pair.Key].SequenceEqual(pair.Value, StringComparer.OrdinalIgnoreCase))) throw new InvalidDataException("Original table evidence changed after planning.");
        // Without a reader identity there is no input key, so earlier results cannot be reused.
        // The key hashes the evidence snapshot, context key, fingerprints and reader identity, and
        // any change to these gives a new key.
        var inputKey = string.IsNullOrWhiteSpace(readerIdentity) ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { version = "table-training-input-v1", opening, contextKey, fingerprints = plan.Fingerprints, readerIdentity }, _json))));
        if (inputKey is not null)
        {
            string? completed;
            using (var guard = Enter(nameof(RunTableRepairLearningExperimentAsync)))
            using (var check = _connection.CreateCommand())
            {
                // Only the two settled negative outcomes are reused: no improvement at training,
                // or a hold at search. Later outcomes are never short-circuited.
                check.CommandText = "SELECT outcome FROM learning_table_checks WHERE job_id=$job AND evidence_key=$key\nAND ((stage='training' AND outcome='no-training-improvement')\n    OR (stage='search' AND outcome='search-held')) LIMIT 1;";
                check.Parameters.AddWithValue("$job", jobId); check.Parameters.AddWithValue("$key", inputKey);
                completed = check.ExecuteScalar() as string;
            }
            // A cached outcome is returned only after confirming that the original pages are still
            // unchanged. The fourth argument is set only on this path.
            if (completed is not null) { await originals.RequireUnchangedAsync(token); token.ThrowIfCancellationRequested(); return new(completed, null, null, true); }
        }
        var truth = documents.ToDictionary(x => x.Key, x => x.Value.Truth, StringComparer.Ordinal);
        // Every experiment read goes through this helper, so any document id outside the planned
        // sets throws a `KeyNotFoundException`.
        Task<TableRepairExperiment.Reading> ReadDocument(string documentId, DocumentTypeSchema readSchema, CancellationToken cancel) => read(documents[documentId].Originals, readSchema, cancel);
        report("Checking table-reading ideas for " + type.Name);
        // Proposals see only training documents, each with its fingerprints and truth; search and
        // final documents stay held out.
        var proposals = await TableRepairExperiment.ProposeAsync(schema, plan.Training.Select(x => x.DocumentId).ToArray(), plan.Training.ToDictionary(x => x.DocumentId, x => plan.Fingerprints[x.DocumentId], StringComparer.Ordinal), plan.Training.ToDictionary(x => x.DocumentId, x => x.Truth, StringComparer.Ordinal), ReadDocument, token);
        token.ThrowIfCancellationRequested();
        // Unlike `inputKey`, this key includes the proposed candidates and becomes the validation
        // key. `SaveCheck` falls back to it when no reader identity was given.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { version = 2, opening, contextKey, fingerprints = plan.Fingerprints, proposals.Candidates }, _json))));
        // With no candidates, the run records a training-stage check covering every training
        // document and stops.
        if (proposals.Candidates.Count == 0) { await originals.RequireUnchangedAsync(token); SaveCheck("no-training-improvement", TrainingState, plan.Training.Count, proposals.ReaderCalls, proposals.Measurements); return new TableRepairLearningResult("no-training-improvement", proposals); }
        report("Testing table-reading improvements for " + type.Name);
        string? winnerSettled = null;
        // Before a winner is persisted, the callback checks whether the operator refused the
        // change or an equal applied suggestion exists. If so, `winnerSettled` records why, and
        // the callback returns true only for a refusal; otherwise it reserves the validation.
        var result = await TableRepairExperiment.RunAsync(schema, plan.Training.Select(x => x.DocumentId).ToArray(), plan.Search.Select(x => x.DocumentId).ToArray(), plan.Final.Select(x => x.DocumentId).ToArray(), plan.Fingerprints, truth, proposals.Candidates, ReadDocument, async (winner, selected, cancel) => (winnerSettled = TableReadingWinnerSettled(jobId, typeId, table.Id, winner)) is not null ? winnerSettled == "operator-refused" : await PersistTableValidationAsync(key, winner, selected, cancel), token);
        // A settled reason replaces whatever outcome the experiment reported.
        if (winnerSettled is not null) result = result with { Outcome = winnerSettled };
        var chosen = result.Winner;
        // The winner's training scores come from the proposal stage, which `PublishTableRepair`
        // later requires to pass.
        if (chosen is not null) result = result with { Training = proposals.Measurements.Single(x => x.Candidate == chosen).Scores };
        token.ThrowIfCancellationRequested();
        // Without final scores the run records a search-stage check. Its document count is the
        // number of distinct documents scored across all search candidates, and the reader calls
        // add the proposal and run totals.
        if (result.Final.Count == 0) { await originals.RequireUnchangedAsync(token); SaveCheck(result.Outcome, "search", result.Search.SelectMany(x => x.Scores).Select(x => x.Table.DocumentId).Distinct(StringComparer.Ordinal).Count(), proposals.ReaderCalls + result.ReaderCalls, result.Search); }
        if (result.Final.Count > 0)
        {
            var collateral = new List<TableRepairReplay.ScalarCollateralScore>();
            // Each collateral document is read with the champion schema. Its fingerprints must
            // match the leased pages and its source fingerprint, or the run throws. The winner's
            // effect on its scalar fields is then measured against the document's truth.
            foreach (var document in evidence.ScalarCollateral) { token.ThrowIfCancellationRequested(); var collateralRead = await read(document.Originals, schema, token); token.ThrowIfCancellationRequested(); var collateralIdentity = await BarcodeSourceIdentity.DescribeAsync(collateralRead.Raw.Pages, token); if (!collateralIdentity.Pages.SequenceEqual(originals.Pages[document.DocumentId], StringComparer.OrdinalIgnoreCase) || !collateralIdentity.Document.Equals(collateralRead.Raw.SourceFingerprint, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The collateral reader returned different original pages."); collateral.Add(TableRepairReplay.MeasureScalarCollateral(document.DocumentId, schema, result.Winner!, collateralRead.Raw.Pages, collateralRead.Raw.Answer, document.Truth.Fields, collateralRead.Lookups, collateralRead.SupplementalTable, collateralRead.DescriptionMap)); }
            result = result with { Collateral = collateral.AsReadOnly() };
            // Any regressed field or new finding in collateral holds the winner, even when table
            // scores improved.
            if (collateral.Any(x => x.RegressedFields > 0 || x.NewFindings > 0)) result = result with { Outcome = "collateral-held" };
            // This last check of the originals comes right before the validation is written, so
            // changed pages are not recorded.
            await originals.RequireUnchangedAsync(token); token.ThrowIfCancellationRequested();
            // When adopting, publishing runs inside the same transaction as the validation record.
            // A refused publication throws, so neither the validation nor the adoption is
            // kept. A false return from validation means the record already existed.
            if (!CompleteTableRepairValidationCore(sessionId, jobId, table.Id, key, champion, result, token, evidence, () => token.ThrowIfCancellationRequested(), adopt ? (transaction, selected) => PublishTableRepair(transaction, jobId, type.Id, table.Id, key, selected) : null))
            return new TableRepairLearningResult("validation-already-recorded", proposals, result);
        }
        // Returned when final scores existed and validation completed, or after a check was saved
        // when they did not.
        return new TableRepairLearningResult(result.Outcome, proposals, result);

        // Writes one check row under its own guard and transaction. The row is saved only when the
        // owner is unchanged and the re-read evidence serializes exactly as `opening` did.
        void SaveCheck(string outcome, string stage, int documentsRead, int readerCalls, IReadOnlyList<TableRepairExperiment.Measurement> trials)
        {
            using var guard = Enter(nameof(RunTableRepairLearningExperimentAsync));
            // With adoption, this lets the caller throw when the production context moved on,
            // before any transaction starts.
            requireContextCurrent?.Invoke();
            using var transaction = _connection.BeginTransaction();
            RequireLearningExperimentOwner(sessionId, jobId, transaction);
            if (JsonSerializer.Serialize(ReadTableRepairEvidence(transaction, jobId, typeId), _json) != opening)
                throw new InvalidOperationException("The table evidence changed before saving its check.");
            using var check = _connection.CreateCommand();
            check.Transaction = transaction;
            // `INSERT OR IGNORE` keeps an existing row, so repeating a run with the same key saves
            // nothing new.
            check.CommandText = "INSERT OR IGNORE INTO learning_table_checks\n(job_id,session_id,evidence_key,document_type,recorded_at,outcome,stage,documents_read,reader_calls,trials_json)\nVALUES($job,$session,$key,$type,$at,$outcome,$stage,$documents,$calls,$trials);";
            check.Parameters.AddWithValue("$job", jobId);
            check.Parameters.AddWithValue("$session", sessionId);
            // The input key is preferred so that the reuse lookup above can find this row on a
            // later run.
            check.Parameters.AddWithValue("$key", inputKey ?? key);
            check.Parameters.AddWithValue("$type", type.Name);
            check.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            check.Parameters.AddWithValue("$outcome", outcome);
            check.Parameters.AddWithValue("$stage", stage);
            check.Parameters.AddWithValue("$documents", documentsRead);
            check.Parameters.AddWithValue("$calls", readerCalls);
            check.Parameters.AddWithValue("$trials", JsonSerializer.Serialize(trials, _json));
            // A cancellation here disposes the uncommitted transaction, so no partial check is
            // kept.
            token.ThrowIfCancellationRequested();
            check.ExecuteNonQuery();
            transaction.Commit();
        }

        // `ToDictionary` throws if two final sources share a `DocumentId`, so the final list
        // must name each document only once.
        Task<bool> PersistTableValidationAsync(string validationKey, TableRepairReplay.Settings winner, IReadOnlyList<TableRepairReplay.FinalSource> final, CancellationToken cancellation)
        {
            // The reservation runs synchronously, and its result is wrapped in a completed task to
            // match the callback signature; each final document's fingerprints come from the plan.
            requireContextCurrent?.Invoke();
            return Task.FromResult(ReserveTableRepairValidation(sessionId, jobId, table.Id, validationKey, champion, winner, final, cancellation,
                final.ToDictionary(x => x.DocumentId, x => plan.PageFingerprints[x.DocumentId], StringComparer.Ordinal)));
        }
    }

    /// <summary>
    /// Returns "operator-refused", "validation-already-recorded" when an applied, unretired
    /// suggestion with the same settings exists, or null when the winner is still open.
    /// </summary>
    private string? TableReadingWinnerSettled(string jobId, string typeId, string fieldId, TableRepairReplay.Settings winner)
    {
        if (OperatorRefusedChange(null, jobId, fieldId, TableReadingChangeKinds)) return "operator-refused";
        using var guard = Enter(nameof(TableReadingWinnerSettled));
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM suggestion_candidates c WHERE c.job_id=$job AND c.suggestion_key=$key AND c.status='applied'\n  AND NOT EXISTS (SELECT 1 FROM learning_retired_suggestions r WHERE r.candidate_id=c.candidate_id));";
        // This key format matches the `suggestionKey` built in `PublishTableRepair`. For example,
        // shift true and repair false give `table-reading:{type}:{field}:True:False`.
        command.Parameters.AddWithValue("$job", jobId); command.Parameters.AddWithValue("$key", $"table-reading:{typeId}:{fieldId}:{winner.ShiftColumns}:{winner.RepairQuantity}");
        return Convert.ToInt64(command.ExecuteScalar()) != 0L ? "validation-already-recorded" : null;
    }

    /// <summary>
    /// Applies a winner to the job inside the caller's transaction. Every failed check throws, so
    /// the caller's transaction is not committed.
    /// </summary>
    private void PublishTableRepair(SqliteTransaction transaction, string jobId, string typeId, string fieldId, string evidenceKey, TableRepairExperiment.Result result)
    {
        var job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("The job no longer exists.");
        var winner = result.Winner ?? throw new InvalidDataException("The table experiment has no winner.");
        var documentType = job.DocumentTypes.SingleOrDefault(x => x.Id == typeId) ?? throw new InvalidDataException("The table's document type no longer exists.");
        var target = documentType.Fields.SingleOrDefault(x => x.Id == fieldId);
        // Throws if the target field is gone or is not a table. It also throws when the winner
        // equals the field's current settings, since then there is nothing to change.
        if (target is null || !target.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) || target.ShiftLineItemColumns == winner.ShiftColumns && target.RepairUnbalancedQuantity == winner.RepairQuantity) throw new InvalidDataException("The table experiment no longer changes a valid table target.");
        // Both the training scores and the final scores must pass; search scores are not rechecked
        // here.
        if (result.Training is null || !TableRepairExperiment.Passes(result.Training) || !TableRepairExperiment.Passes(result.Final)) throw new InvalidDataException("The table experiment is not proven.");
        using var refused = _connection.CreateCommand();
        refused.Transaction = transaction;
        // Any earlier snooze, dismissal, undo or never decision on any table-reading kind for this
        // field blocks the change, whatever settings it concerned.
        refused.CommandText = "SELECT EXISTS(SELECT 1 FROM suggestion_candidates c LEFT JOIN suggestion_decisions d ON d.candidate_id=c.candidate_id\nWHERE c.job_id=$job AND c.target_field_id=$field AND c.kind IN ('table-reading','line-item-shift','line-item-quantity-balance')\nAND (c.status IN ('snoozed','never','dismissed') OR d.decision IN ('not-now','dismiss','undo','never')));";
        refused.Parameters.AddWithValue("$job", jobId); refused.Parameters.AddWithValue("$field", fieldId);
        if (Convert.ToInt64(refused.ExecuteScalar()) != 0L) throw new InvalidOperationException("An earlier operator decision prevents this table-reading change.");
        var payload = new TableReadingSuggestionPayload(typeId, fieldId, winner.ShiftColumns, winner.RepairQuantity);
        var suggestionKey = $"table-reading:{typeId}:{fieldId}:{winner.ShiftColumns}:{winner.RepairQuantity}";
        // Support counts training, winning search and final scores. For example, 4 + 3 + 2 = 9,
        // and that number also becomes `LearnedFromCount`.
        var support = result.Training.Count + result.Search.Single(x => x.Candidate == winner).Scores.Count + result.Final.Count;
        // Confidence is the share of final tables that are right after repair. For example, 2 of 2
        // gives 1.0. The evidence key and full result are stored as the candidate's evidence JSON.
        UpsertSuggestionCandidate(transaction, jobId, new SuggestionCandidateDraft(suggestionKey, "table-reading", "Improved table reading", "Tested against independent confirmed documents.", support, (double)result.Final.Count(x => x.Table.AfterRight) / result.Final.Count, typeId, fieldId, JsonSerializer.Serialize(payload, _json), JsonSerializer.Serialize(new { evidenceKey, result }, _json)));
        using var lookup = _connection.CreateCommand();
        lookup.Transaction = transaction;
        lookup.CommandText = "SELECT candidate_id FROM suggestion_candidates WHERE job_id=$job AND suggestion_key=$key;";
        lookup.Parameters.AddWithValue("$job", jobId); lookup.Parameters.AddWithValue("$key", suggestionKey);
        // The candidate id is read back by suggestion key because the upsert does not return it.
        var candidate = ReadSuggestionCandidate(transaction, jobId, (string)lookup.ExecuteScalar()!);
        // A candidate that exists already but is no longer pending cannot be applied again.
        if (candidate.Suggestion.Status != Pending) throw new InvalidOperationException("The table-reading change is no longer pending.");
        // Only the one field of the one type changes; every other type and field is carried over
        // as it was.
        var changed = job with { DocumentTypes = job.DocumentTypes.Select(type => type.Id != typeId ? type : type with { Fields = type.Fields.Select(item => item.Id != fieldId ? item : item with { ShiftLineItemColumns = winner.ShiftColumns, RepairUnbalancedQuantity = winner.RepairQuantity, LearnedFromCount = support }).ToList() }).ToList() };
        ValidateJob(changed);
        // The save is tagged with the suggestion key, and the saved job supplies the schema
        // version for the decision row.
        var saved = SaveJobCore(transaction, changed, "suggestion-applied:" + suggestionKey, null);
        var at = DateTimeOffset.UtcNow;
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE suggestion_candidates SET status='applied',snoozed_until=NULL,updated_at=$at WHERE candidate_id=$id;";
        update.Parameters.AddWithValue("$at", at.ToString("O")); update.Parameters.AddWithValue("$id", candidate.Suggestion.Id);
        update.ExecuteNonQuery();
        // The decision keeps the before and after job JSON together with the shared timestamp.
        InsertSuggestionDecision(transaction, candidate, saved.SchemaVersion, "self-apply", JsonSerializer.Serialize(job, _json), JsonSerializer.Serialize(saved, _json), at);
    }

    /// <summary>
    /// Passes no cancellation callback and no publisher, so validations completed through this
    /// entry point never adopt a winner.
    /// </summary>
    internal bool CompleteTableRepairValidation(string sessionId, string jobId, string fieldId, string evidenceKey, TableRepairReplay.Settings champion, TableRepairExperiment.Result result, CancellationToken token = default, TableRepairEvidence? expectedEvidence = null) => CompleteTableRepairValidationCore(sessionId, jobId, fieldId, evidenceKey, champion, result, token, expectedEvidence, null, null);
}
