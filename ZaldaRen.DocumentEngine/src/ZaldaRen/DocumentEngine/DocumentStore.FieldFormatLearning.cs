using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.DocumentEngine;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Records, per job, which derived documents belong to the whole job and
    /// which to each of the given batches, for the disclosure.
    /// </summary>
    private void NoteSaveReadingNames(
        IReadOnlyList<DocumentStore> snapshots, JobDefinition job,
        IReadOnlyCollection<string> batchIds, bool wholeJob,
        IReadOnlySet<string> keptNothing)
    {
        // Derivations are copied under each snapshot's own lock before _saveReadingNames is taken,
        // so no two of these locks are ever held at once.
        var derivations = new List<(string Document, string Context)>();
        foreach (var snapshot in snapshots)
            lock (snapshot._documentDerivations)
                derivations.AddRange(snapshot._documentDerivations
                    .Where(pair => pair.Key.Job == job.Id)
                    .Select(pair => (pair.Key.Name, pair.Value.Context)));
        lock (_saveReadingNames)
        {
            if (!_saveReadingNames.TryGetValue(job.Id, out var entry))
                _saveReadingNames[job.Id] = entry = new SaveReadingNames();
            var expectedBatchContexts = batchIds.ToDictionary(
                batchId => batchId, _ => new Dictionary<string, string>(StringComparer.Ordinal),
                StringComparer.Ordinal);
            var jobContexts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (document, context) in derivations)
            {
                // A document belongs to a batch only when the text after its first colon is one of
                // the given batch ids. Ids with no colon, a leading colon or an unknown suffix
                // count toward the whole job.
                var separator = document.IndexOf(':');
                if (separator > 0 && expectedBatchContexts.TryGetValue(document[(separator + 1)..], out var batchContexts))
                    batchContexts[document] = context;
                else jobContexts[document] = context;
            }
            // Job-level contexts and the ledger context are recorded only for a whole-job save.
            // Batch saves leave them as they were.
            if (wholeJob)
            {
                entry.LedgerContext = LedgerContext(job);
                foreach (var (document, context) in jobContexts) entry.Job[document] = context;
            }
            // A batch is recorded when it has contexts or appears in keptNothing, so an
            // intentionally empty batch still replaces its earlier entry.
            foreach (var (batchId, batchContexts) in expectedBatchContexts)
                if (batchContexts.Count > 0 || keptNothing.Contains(batchId))
                    entry.Batches[batchId] = batchContexts;
        }
    }

    internal string DataRootPath => _dataRoot;

    internal SqliteConnection WriterConnectionForTests => _writerConnection;

    /// <summary>
    /// Test hook fired immediately before the writer is cleared — a second exception
    /// thrown here proves a transaction that dies mid-clear reads as Unusable rather
    /// than surfacing the clear's own failure.
    /// </summary>
    internal Action? ClearingDeadWriterForTests { get; set; }

    /// <summary>
    /// Rolls back a writer transaction that died earlier.
    /// <para>
    /// A failed protected step (for example `BEGIN IMMEDIATE` announcing SQLITE_FULL)
    /// rolls the transaction back but leaves it attached to the writer, so the saves
    /// that follow fail with SQLITE_ERROR — "cannot start a transaction within a
    /// transaction" — while the disk is still full. Clearing it here lets the save
    /// fail on its real cause. Once the writer cannot be cleared, every later call
    /// reports it as unusable.
    /// </para>
    /// </summary>
    void ClearDeadWriterTransaction()
    {
        // Once clearing has failed, the writer is reported unusable for good, with the first
        // cause.
        if (_writerUnusable is { } unusable)
            throw new StoreWriterUnusableException(unusable);
        var transaction = _writerConnection.AttachedTransaction;
        if (transaction is null) return;
        var handle = _writerConnection.Handle;
        // A nonzero autocommit means SQLite itself has no open transaction while the ADO.NET
        // wrapper still holds one, which is the dead state this method clears. A live transaction
        // (autocommit 0) is left alone.
        if (handle is null || raw.sqlite3_get_autocommit(handle) == 0) return;
        try
        {
            // This runs inside the try, so an exception thrown here is reported as unusable like
            // any other failure to clear.
            ClearingDeadWriterForTests?.Invoke();
            void Execute(string sql)
            {
                var result = raw.sqlite3_exec(handle, sql);
                if (result != raw.SQLITE_OK)
                    throw new SqliteException("The writer could not be cleared.", result);
            }
            // A fresh BEGIN gives the wrapper's Dispose a real transaction to roll back. Without
            // it, the rollback that Dispose issues would find no active transaction and fail.
            Execute("BEGIN;");
            transaction.Dispose();
            // If Dispose did not end the transaction opened just above, it is rolled back here so
            // the connection returns to autocommit.
            if (raw.sqlite3_get_autocommit(handle) == 0)
                Execute("ROLLBACK;");
            if (_writerConnection.AttachedTransaction is not null)
                throw new InvalidOperationException("The writer still holds the dead transaction.");
            // A synchronous setting changed earlier is put back only after the clear succeeds. It
            // is dropped once applied so it is not replayed.
            if (_synchronousToRestore is { } synchronous)
            {
                Execute(synchronous);
                _synchronousToRestore = null;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The failure is remembered, so every later call throws at the top without trying to
            // clear again. Out-of-memory is not caught, so it is never recorded as an unusable
            // writer.
            _writerUnusable = exception;
            throw new StoreWriterUnusableException(exception);
        }
        EngineLog.Write($"A write had failed and left the store's writer in a transaction " +
            $"that was already rolled back; it was cleared and saving goes on.");
    }

    /// <summary>
    /// The next format-learning comparison over the job's dedicated field plans,
    /// or <c>null</c> when none is waiting; a busy engine yields.
    /// </summary>
    internal Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome?>> FormatLearningWork(
        string sessionId, string jobId,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken,
            Task<BarcodeBlindReading>> read, Func<bool> busy,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken,
            Task<ProductionLearningReading>>? readProduction = null,
        Func<string>? readerIdentity = null)
    {
        // The failures and the attempted keys are captured once when the work is built. Within
        // this returned delegate, each evidence key is tried at most once, however many times it
        // is invoked.
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        var failures = LearnerFailures(sessionId);
        var frozen = new FrozenExperiment();
        return (report, token) => LearnOneFormatAsync(sessionId, jobId, read, readProduction, readerIdentity,
            attempted, failures, frozen, busy, report, token);
    }

    /// <summary>
    /// The session's reading-learning work, whole: barcode first, format
    /// second, boundary third.
    /// </summary>
    internal Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome?>>
        ScalarLearningWork(
            string sessionId, string jobId,
            Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken,
                Task<BarcodeBlindReading>> read, Func<bool> busy,
            Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken,
                Task<ProductionLearningReading>>? readProduction = null,
            Func<string>? readerIdentity = null,
            Func<IReadOnlyList<PageResult>, CancellationToken, Task<BoundaryImageReading>>? readBoundaryImages = null,
            Func<string>? boundaryReaderIdentity = null)
    {
        var barcodeLearning = BarcodeLearningWork(sessionId, jobId, read, busy, readProduction, readerIdentity);
        var formatLearning = FormatLearningWork(sessionId, jobId, read, busy, readProduction, readerIdentity);
        var boundaryLearning = BoundaryLearningWork(sessionId, jobId, busy, readBoundaryImages,
            boundaryReaderIdentity, null);
        return RotateReadingLearners(barcodeLearning, formatLearning, boundaryLearning);
    }

    /// <summary>
    /// One step, one learner: each call gives the next learner a turn, so
    /// every diagnostics cycle starts at the next kind and a kind with
    /// endless overruns cannot starve the others of sessions.
    /// </summary>
    internal static Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome?>>
        RotateReadingLearners(
            params Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome?>>[] learners)
    {
        // The rotation index lives in the closure and carries across calls. It advances after
        // every learner tried, even one that returned work. With three learners and next at 1, a
        // call tries 1, then 2, then 0, and stops at the first non-null outcome.
        var next = 0;
        return async (report, token) =>
        {
            // Each learner gets at most one turn per call, so a call ends after a full cycle with
            // nothing found.
            for (var checkedCount = 0; checkedCount < learners.Length; checkedCount++)
            {
                token.ThrowIfCancellationRequested();
                var outcome = await learners[next](report, token);
                next = (next + 1) % learners.Length;
                if (outcome is not null) return outcome;
            }
            return null;
        };
    }

    /// <summary>
    /// Records a finished pass — published or refused — with the read count
    /// and the full proof, so neither attempts nor evidence is lost.
    /// </summary>
    private void RecordFormatResult(string sessionId, string jobId, DedicatedFieldPlan plan,
        FieldFormatExperimentResult result, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var guard = Enter("RecordFormatResult");
        // The ownership check and the insert share one transaction, and cancellation is checked
        // again before commit. A cancelled pass therefore leaves no row.
        using var transaction = _connection.BeginTransaction();
        RequireLearningExperimentOwner(sessionId, jobId, transaction);
        RecordFormatResultCore(transaction, sessionId, jobId, plan, result);
        token.ThrowIfCancellationRequested();
        transaction.Commit();
    }

    /// <summary>
    /// The insert itself, caller holding the surface guard and an open
    /// transaction.
    /// </summary>
    private void RecordFormatResultCore(SqliteTransaction transaction,
        string sessionId, string jobId, DedicatedFieldPlan plan, FieldFormatExperimentResult result)
    {
        var replayMeasurement = result.Validation;
        var summary = JsonSerializer.Serialize(result, _json);
        // The key hashes the whole serialized result. Repeating an identical result for the same
        // plan hits ON CONFLICT DO NOTHING, while any differing result gets its own row.
        var experimentKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(summary)));
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO learning_field_results(session_id,job_id,document_type,field_name,evidence_key,schema_key,
                recorded_at,outcome,model_reads,judged,before_right,after_right,regressions,applied,plan_json,result_json)
            VALUES($session,$job,$type,$field,$key,$schema,$at,$outcome,$reads,$judged,$before,$after,$regressions,$applied,$plan,$result)
            ON CONFLICT DO NOTHING;
            """;
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", plan.DocumentType);
        command.Parameters.AddWithValue("$field", plan.Field);
        command.Parameters.AddWithValue("$key", "format:" + plan.EvidenceKey + ":" + experimentKey);
        command.Parameters.AddWithValue("$schema", plan.SchemaKey);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$outcome", result.Outcome);
        command.Parameters.AddWithValue("$reads", result.ReaderCalls);
        // Without a replay measurement, all counts are stored as zero.
        command.Parameters.AddWithValue("$judged", replayMeasurement?.Answers.Count ?? 0);
        command.Parameters.AddWithValue("$before", replayMeasurement?.BeforeRight ?? 0);
        command.Parameters.AddWithValue("$after", replayMeasurement?.AfterRight ?? 0);
        command.Parameters.AddWithValue("$regressions", replayMeasurement?.Regressions ?? 0);
        // Only the "validated" outcome is marked applied; every other outcome is kept for the
        // record.
        command.Parameters.AddWithValue("$applied", result.Outcome == "validated" ? 1 : 0);
        command.Parameters.AddWithValue("$plan", JsonSerializer.Serialize(plan, _json));
        command.Parameters.AddWithValue("$result", summary);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Publishes an accepted format as an ordinary pending suggestion and
    /// self-applies it immediately under the same gates as every other
    /// automatic change; the decision is the standard auditable kind,
    /// so the existing undo path covers it like any other apply. The
    /// recorded evidence is the full proof (schema key, field stats, round
    /// verdicts, replay numbers), so surfacing the suggestion later is
    /// lossless.
    /// </summary>
    private void PublishFormatRule(SqliteTransaction transaction, string jobId, string typeId,
        string fieldId, string openingJob,
        string evidenceKey, FieldFormatExperimentResult result, string? productionContext = null, ProductionTableTrial? tableTrial = null)
    {
        var current = ReadJob(transaction, jobId)
            ?? throw new InvalidDataException("The job no longer exists.");
        // The job as serialized at the start of the experiment must match exactly. Any setup edit
        // made in between aborts publication, and the whole transaction with it.
        if (JsonSerializer.Serialize(current, _json) != openingJob)
            throw new InvalidOperationException("The setup changed before format publication.");
        // Without a production context, barcode comparison coverage is required instead. With one,
        // the context key must be unchanged since the experiment started.
        if (productionContext is null) RequireBarcodeComparisonCoverage(transaction, jobId);
        else if (ProductionLearningContextKey(jobId, transaction) != productionContext)
            throw new InvalidOperationException("The production reading context changed before format publication.");
        RequireProductionTableTrialCurrent(jobId, tableTrial, transaction);
        var winner = result.Winner;
        var suggestionPayload = JsonSerializer.Serialize(new FieldFormatSuggestionPayload(
            typeId, fieldId, winner.Pattern, winner.Example), _json);
        if (!FieldFormatStillSupported(transaction, current, suggestionPayload, true))
            throw new InvalidOperationException("Confirmed alternatives veto this format.");
        if (FormatChangeRefused(transaction, jobId, fieldId))
            throw new InvalidOperationException("An earlier operator decision prevents this format change.");
        // The key joins the type, the field, the first 16 hex characters
        // of the pattern's SHA-256 in lower case, and the evidence key. The same pattern and
        // evidence therefore always maps to the same candidate.
        var suggestionKey = $"field-format:{typeId}:{fieldId}:{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(winner.Pattern))).Substring(0, 16).ToLowerInvariant()}:{evidenceKey}";
        var replayMeasurement = result.Validation;
        UpsertSuggestionCandidate(transaction, jobId, new SuggestionCandidateDraft(
            suggestionKey, "field-format", "Improved field reading",
            "Validated against independent confirmed documents.",
            replayMeasurement!.Answers.Count(answer => answer.FieldId == fieldId),
            (double)replayMeasurement.AfterRight / replayMeasurement.Answers.Count, typeId,
            fieldId, suggestionPayload, JsonSerializer.Serialize(new
            {
                evidenceKey,
                result
            }, _json)));
        // The candidate id is read back after the upsert, so the rest of the step works with
        // whichever row the key now names, new or existing.
        using var find = _connection.CreateCommand();
        find.Transaction = transaction;
        find.CommandText = "SELECT candidate_id FROM suggestion_candidates WHERE job_id=$job AND suggestion_key=$key;";
        find.Parameters.AddWithValue("$job", jobId);
        find.Parameters.AddWithValue("$key", suggestionKey);
        var candidate = ReadSuggestionCandidate(transaction, jobId, (string)find.ExecuteScalar()!);
        // A candidate already decided under this key is not applied again.
        if (candidate.Suggestion.Status != Pending)
            throw new InvalidOperationException("The format change is no longer pending.");
        var updated = ApplySuggestionPayload(current, candidate);
        ValidateJob(updated);
        // The job save, the status change and the decision record happen in the caller's
        // transaction. They become visible together or not at all.
        var saved = SaveJobCore(transaction, updated, "suggestion-applied:" + suggestionKey);
        var now = DateTimeOffset.UtcNow;
        using var apply = _connection.CreateCommand();
        apply.Transaction = transaction;
        apply.CommandText = "UPDATE suggestion_candidates SET status='applied',snoozed_until=NULL,updated_at=$at WHERE candidate_id=$id;";
        apply.Parameters.AddWithValue("$at", now.ToString("O"));
        apply.Parameters.AddWithValue("$id", candidate.Suggestion.Id);
        apply.ExecuteNonQuery();
        // The decision stores the job before and after the change, which is what the undo path
        // uses to revert it.
        InsertSuggestionDecision(transaction, candidate, saved.SchemaVersion, "self-apply",
            JsonSerializer.Serialize(current, _json), JsonSerializer.Serialize(saved, _json), now);
    }

    /// <summary>
    /// Whether the operator has refused a format change for this field.
    /// </summary>
    private bool FormatChangeRefused(SqliteTransaction transaction, string jobId, string fieldId)
    {
        return OperatorRefusedChange(transaction, jobId, fieldId,
            ["field-format"], null);
    }

    internal IReadOnlyList<FieldFormatCandidate> ReadFieldFormatCandidates(
        string jobId, DedicatedFieldPlan requested)
    {
        using var guard = Enter("ReadFieldFormatCandidates");
        // The plan must still match on both evidence key and schema key. Otherwise the confirmed
        // values have moved on and nothing is proposed.
        var plan = ReadDedicatedFieldPlans(jobId, true, false, null)
            .SingleOrDefault(plan => plan.EvidenceKey == requested.EvidenceKey
                && plan.SchemaKey == requested.SchemaKey)
            ?? throw new InvalidOperationException(
                "The confirmed field evidence changed before proposing a format.");
        var type = ReadJobTypeForExperiment(jobId, plan);
        var field = type.Fields.Single(field => field.Name == plan.Field);
        // No transaction is passed here, so ownership is read outside any write.
        return BuildFieldFormatCandidates(field, plan, IsAutomaticallyOwnedFormat(null, jobId, type.Id, field));
    }

    private bool IsAutomaticallyOwnedFormat(SqliteTransaction? transaction, string jobId, string typeId,
        JobFieldDefinition field)
    {
        if (string.IsNullOrWhiteSpace(field.ValuePattern)) return false;
        using var equal = _connection.CreateCommand();
        equal.Transaction = transaction;
        equal.CommandText = """
            SELECT schema_version, (SELECT json_extract(f.value,'$.valuePattern')
              FROM json_each(definition_json,'$.documentTypes') t,
                   json_each(t.value,'$.fields') f
              WHERE json_extract(t.value,'$.id')=$type AND json_extract(f.value,'$.id')=$field)
            FROM job_schema_versions WHERE job_id=$job ORDER BY schema_version DESC;
            """;
        equal.Parameters.AddWithValue("$job", jobId);
        equal.Parameters.AddWithValue("$type", typeId);
        equal.Parameters.AddWithValue("$field", field.Id);
        // Versions are read newest first, and the walk stops at the first one whose pattern is
        // missing or different. The result is the oldest version in the unbroken run that still
        // carries the current pattern. For example, with versions 7, 6, 5 holding P, P, Q, the
        // result is 6.
        int? order = null;
        using (var reader = equal.ExecuteReader())
            while (reader.Read()) { if (reader.IsDBNull(1)) break;
                if (reader.GetString(1) != field.ValuePattern) break;
                order = reader.GetInt32(0); }
        // If even the newest version lacks the current pattern, the format is not owned.
        if (order is null) return false;
        // Ownership lasts only while the self-applied format is the job's live
        // state and no operator has snoozed, dismissed, undone or refused a
        // format change for this field.
        using var unsuperseded = _connection.CreateCommand();
        unsuperseded.Transaction = transaction;
        unsuperseded.CommandText = """
            SELECT EXISTS(SELECT 1 FROM suggestion_decisions d
              JOIN suggestion_candidates c ON c.candidate_id=d.candidate_id AND c.job_id=d.job_id
              WHERE d.job_id=$job AND d.job_schema_version=$version AND d.decision='self-apply'
                AND c.kind='field-format' AND c.status='applied'
                AND c.target_type_id=$type AND c.target_field_id=$field
                AND json_extract(c.payload_json,'$.valuePattern')=$pattern)
              AND NOT EXISTS(SELECT 1 FROM suggestion_candidates c
                LEFT JOIN suggestion_decisions d ON d.candidate_id=c.candidate_id
                WHERE c.job_id=$job AND c.kind='field-format' AND c.target_field_id=$field
                  AND (c.status IN ('snoozed','never','dismissed') OR d.decision IN ('not-now','dismiss','undo','never')));
            """;
        unsuperseded.Parameters.AddWithValue("$job", jobId);
        // The self-apply decision must sit at exactly the version where the current pattern began,
        // so an operator edit that happens to set the same pattern does not count as automatic
        // ownership.
        unsuperseded.Parameters.AddWithValue("$version", order.Value);
        unsuperseded.Parameters.AddWithValue("$type", typeId);
        unsuperseded.Parameters.AddWithValue("$field", field.Id);
        unsuperseded.Parameters.AddWithValue("$pattern", field.ValuePattern);
        return Convert.ToInt64(unsuperseded.ExecuteScalar()) != 0;
    }

    private static IReadOnlyList<FieldFormatCandidate> BuildFieldFormatCandidates(
        JobFieldDefinition field, DedicatedFieldPlan plan,
        bool automaticallyOwned = false)
    {
        // A pattern the operator set is never replaced. Only a pattern this engine still owns may
        // be relearned.
        if (!CanLearnIdentifierFormat(field)
            || (!string.IsNullOrWhiteSpace(field.ValuePattern) && !automaticallyOwned)) return [];
        // Values are trimmed for the distinctness test, but each shape is built from the untrimmed
        // value.
        var shapes = plan.Training.Select(answer => new
        {
            answer.DocumentId,
            Value = answer.VerifiedValue?.Trim(),
            Shape = TryBuildValueShape(answer.VerifiedValue ?? "")
        }).ToArray();
        // Held back when too few examples, any value has no regular shape, a
        // document repeats, or fewer than three distinct values were confirmed.
        if (shapes.Length < 4
            || shapes.Any(row => row.Shape is null)
            || shapes.Select(row => row.DocumentId).Distinct(StringComparer.Ordinal).Count() != shapes.Length
            || shapes.Select(row => row.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 3)
            return [];
        // One candidate whose pattern accepts each distinct shape, capped at
        // four: past that the printed shapes are too irregular to validate.
        var constructs = shapes.Select(row => row.Shape!.Pattern)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        if (constructs.Length > 4) return [];
        // Two shapes S1 and S2 become "(?:S1|S2)"; a single shape is used as it stands.
        var pattern = constructs.Length == 1 ? constructs[0]
            : "(?:" + string.Join("|", constructs) + ")";
        // Overlong patterns are not proposed, and neither is one equal to the current pattern,
        // since that would change nothing.
        if (pattern.Length > 256 || pattern == field.ValuePattern)
            return [];
        // The example is taken from the first training value, whichever shape it has.
        return [new FieldFormatCandidate(pattern, shapes[0].Shape!.Example)];
    }
}
