/*
 * Learns a reading instruction for a document type's line-items table from confirmed table
 * evidence, and tracks which page fingerprints are reserved as final validation pages for each
 * job. TableInstructionLearningWork wraps RunTableInstructionLearningAsync's caller in a delegate
 * with per-work state, while RunTableInstructionLearningAsync checks ownership and reservations,
 * leases the original pages, reads training examples, develops candidate instructions, runs the
 * experiment, and then scores scalar collateral before recording the validation. The three private
 * helpers validate, check and insert rows in learning_table_final_pages under a caller's
 * transaction. All database work goes through the shared _connection, entered through Enter and,
 * at several points, after waiting on _gate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Copies each document's page list into a new array and validates the whole map. Keys must
    /// equal the document set exactly, no list may be empty, and each page must be 64 hex digits.
    /// No page may repeat anywhere, compared case-insensitively, so one page listed under two
    /// documents as "AB…" and "ab…" is rejected.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> FreezeTableFinalPages(
        IEnumerable<string> documents,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pages)
    {
        // ToArray copies each list, so later changes to the caller's lists do not reach the
        // returned map. A null list throws instead of being copied.
        var frozen = pages.ToDictionary(static pair => pair.Key,
            static pair => (IReadOnlyList<string>)(pair.Value?.ToArray()
                ?? throw new InvalidDataException("Final table pages cannot be missing.")),
            StringComparer.Ordinal);
        var expected = documents.ToHashSet(StringComparer.Ordinal);
        var all = frozen.Values.SelectMany(static list => list).ToArray();
        // The duplicate test compares the distinct count with the full count. For three pages of
        // which two differ only in case, that is 2 against 3, so it throws.
        if (!expected.SetEquals(frozen.Keys) ||
            frozen.Values.Any(static list => list.Count == 0) ||
            all.Any(static page => page == null || page.Length != 64 || !page.All(Uri.IsHexDigit)) ||
            all.Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Length)
            throw new InvalidDataException(
                "Final table pages must identify every reserved document exactly once without overlap.");
        return frozen;
    }

    /// <summary>
    /// Returns false as soon as any page fingerprint already has a row for this job, and true when
    /// none do, including for an empty map. It runs one query per page inside the caller's
    /// transaction.
    /// </summary>
    private bool TableFinalPagesAvailable(
        string jobId,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pages,
        SqliteTransaction transaction)
    {
        foreach (var page in pages.Values.SelectMany(static list => list))
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT 1 FROM learning_table_final_pages WHERE job_id=$job AND page_fingerprint=$page;";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$page", page);
            if (command.ExecuteScalar() != null) return false;
        }
        return true;
    }

    /// <summary>
    /// Inserts one row per document page. The repair flag decides which column receives ownerId: a
    /// repair reservation fills repair_reservation_id and leaves column_experiment_id NULL, and any
    /// other owner does the reverse.
    /// </summary>
    private void InsertTableFinalPages(
        string jobId, string ownerId, bool repair,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pages,
        SqliteTransaction transaction, CancellationToken token)
    {
        foreach (var (documentId, fingerprints) in pages)
        {
            foreach (var page in fingerprints)
            {
                // Cancellation is checked before each insert. Rows already inserted remain in the
                // caller's transaction, and the caller decides whether to keep them.
                token.ThrowIfCancellationRequested();
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "INSERT INTO learning_table_final_pages(job_id,page_fingerprint,document_id,repair_reservation_id,column_experiment_id)\nVALUES($job,$page,$document,$repair,$column);";
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$page", page);
                command.Parameters.AddWithValue("$document", documentId);
                command.Parameters.AddWithValue("$repair", repair ? ownerId : DBNull.Value);
                command.Parameters.AddWithValue("$column", repair ? DBNull.Value : ownerId);
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Builds the learning work once and returns a delegate that takes a progress callback and a
    /// token. Every call of the delegate shares the same attempted set, failure record and memo.
    /// </summary>
    internal Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome?>>
        TableInstructionLearningWork(
        string sessionId, string jobId, Func<bool> busy,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema,
            CancellationToken, Task<ProductionLearningReading>> read,
        Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>> reason,
        Func<string>? readerIdentity = null)
    {
        // The attempted keys, the failures and the memo are captured once when the work is built,
        // so each evidence key is tried at most once for the lifetime of the returned delegate.
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        var failures = LearnerFailures(sessionId);
        var memo = new LearningRuleMemo();
        return (report, token) => LearnTableInstructionAsync(sessionId, jobId, busy, read, reason, report,
            memo, readerIdentity, token, attempted, failures);
    }

    /// Runs one coherent trial family from its original pages. Training may
    /// revise its proposals. Every survivor is then measured across the table
    /// and its current scalar fields; row quality and non-regression share one pass.
    internal async Task<ProductionInstructionResult> RunTableInstructionLearningAsync(
        string sessionId, string jobId,
        TableRepairEvidence evidence,
        Func<bool> busy,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>> read,
        Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>> reason,
        Action<string> report,
        LearningRuleMemo memo,
        Func<string>? readerIdentity,
        CancellationToken token)
    {
        // The evidence is serialized before any reading is done. This JSON forms part of the
        // validation key, so different evidence produces a different key.
        var openingEvidence = JsonSerializer.Serialize(evidence, _json);
        // The reader identity is evaluated once. When none is given it is null, and it adds
        // nothing to the key string.
        var reader = readerIdentity?.Invoke();
        string openingJob; string context;
        // The learning experiment's ownership is checked and the job's context key is read inside
        // a single transaction before any reading starts.
        using (Enter("RunTableInstructionLearningAsync"))
        {
            using var transaction = _connection.BeginTransaction();
            RequireLearningExperimentOwner(sessionId, jobId, transaction);
            openingJob = JsonSerializer.Serialize(ReadJob(transaction, jobId), _json);
            context = ProductionLearningContextKey(jobId, transaction);
        }
        // Takes _gate and the Enter guard and releases them immediately, so execution waits here
        // until any work holding them has finished.
        lock (_gate) using (Enter("RunTableInstructionLearningAsync")) { }
        // Single requires exactly one line-items field in the type and throws if there are none or
        // several.
        var table = evidence.Type.Fields.Single(static field => field.Kind == "line-items");
        // When the guidance may not be replaced automatically, the method returns
        // "operator-guidance" without reading any document.
        if (!CanAutomaticallyReplaceGuidance(
                null, jobId, evidence.Type.Id, table))
            return new("operator-guidance", null,
                [], null, 0);

        // Collects every page fingerprint already reserved as a final page for this job,
        // case-insensitively. The set is handed to the source planner as its held-out pages.
        var heldOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (Enter("RunTableInstructionLearningAsync"))
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT page_fingerprint FROM learning_table_final_pages WHERE job_id=$job;";
            command.Parameters.AddWithValue("$job", jobId);
            using var rows = command.ExecuteReader();
            while (rows.Read()) heldOut.Add(rows.GetString(0));
        }
        var source = await TableRepairSourcePlanner.BuildAsync(
            evidence,
            token,
            heldOut);
        if (source.Held.Count > 0)
            EngineLog.Write(
                $"Table instruction learning for {EngineLogTerm.Word(evidence.Type.Id)}: {source.Held.Count} confirmed table(s) left out, their imports disagree or share pages.");
        var plan = source.Plan;
        // If the planner produced no plan, its outcome is returned unchanged and no originals are
        // leased.
        if (plan == null) return new(source.Outcome, null, [], null, 0);
        // Only the most recent training documents, up to 32, are kept. The search
        // and final sets are used in full.
        var training = plan.Training.TakeLast(32).ToArray();
        // ToDictionary uses the document id as key, so the same id appearing in more than one of
        // the training, search and final sets throws.
        var documents = training.Concat(plan.Search).Concat(plan.Final)
            .ToDictionary(static document => document.DocumentId);
        // The fingerprints are limited to the kept documents. Training documents dropped by
        // TakeLast therefore take no part in the key or the experiment.
        var fingerprints = new ReadOnlyDictionary<string, string>(
            plan.Fingerprints.Where(pair => documents.ContainsKey(pair.Key))
                .ToDictionary(static pair => pair.Key, static pair => pair.Value,
                    StringComparer.Ordinal));
        // Leases the original pages of the planned documents and of the scalar collateral, with
        // the collateral ids passed separately.
        TableOriginalLease originals = await TableOriginalLease.OpenAsync(
            documents.Values.Concat(evidence.ScalarCollateral)
            .Select(static document => new KeyValuePair<string,
                IReadOnlyList<PageResult>>(document.DocumentId, document.Originals)),
            token, evidence.ScalarCollateral.Select(static document => document.DocumentId)
            .ToHashSet(StringComparer.Ordinal));
        // The lease is disposed in the finally block on every exit, including each early return
        // below.
        try
        {
            // Each planned document's leased page fingerprints must match those recorded at
            // planning time, in order and ignoring case. Otherwise the run stops before reading
            // anything.
            if (plan.PageFingerprints.Where(pair => documents.ContainsKey(pair.Key))
                .Any(pair => !originals.Pages.TryGetValue(pair.Key, out var pages)
                    || !pages.SequenceEqual(pair.Value, StringComparer.OrdinalIgnoreCase)))
                throw new InvalidDataException("Table instruction originals changed after planning.");
            using (Enter("RunTableInstructionLearningAsync"))
            {
                using var transaction = _connection.BeginTransaction();
                // The check covers the pages of every kept document, not only the finals. Any page
                // already reserved, or any unreconciled final, ends the run with
                // "validation-already-reserved".
                if (HasUnreconciledTableFinals(jobId, transaction)
                    || !TableFinalPagesAvailable(
                        jobId,
                        documents.Keys.ToDictionary(static id => id,
                            id => originals.Pages[id]),
                        transaction))
                    return new("validation-already-reserved", null, [], null, 0);
            }
            var schema = ToDocumentTypeSchema(evidence.Type);
            // The key is the uppercase hex SHA-256 of the context, the reader, the evidence JSON,
            // a fixed tag and the fingerprint JSON. Identical inputs give the same 64-character
            // key, and a change to any of them gives a new one.
            var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(context + reader + openingEvidence +
                                       "training-rule-reasoning-v12-review-feedback" +
                                       JsonSerializer.Serialize(fingerprints))));
            var examples = new List<LearningRuleExample>();
            // Each training document is read once under the current schema to pair its predicted
            // table with its confirmed rows.
            foreach (var document in training)
            {
                report("Checking the current table reading for " + evidence.Type.Name +
                       " on teaching examples");
                var current = await read(document.Originals, schema, token);
                examples.Add(new(document.DocumentId,
                    string.Join("\n", document.Originals.Select(DocumentPipeline.BuildSpatialText)),
                    LearningRuleReasoning.TableValue(current.Document.LineItems),
                    LearningRuleReasoning.TableValue(document.Truth.Rows))
                {
                    SourcePages = document.Originals
                });
            }
            // All is true for an empty list, so a plan with no training documents also returns
            // "current-training-correct".
            if (examples.All(example => LearningRuleReasoning.Matches(
                    example.PredictedValue, example.ConfirmedValue, "line-items")))
            {
                return new ProductionInstructionResult("current-training-correct", null, [], null, 0) with
                {
                    TrainingBaselineReads = examples.Count
                };
            }
            // Only typed proposals are accepted. The untyped reader throws, and typed proposals
            // are read through ReadPlannedTrainingAsync.
            var reasoning = await LearningRuleReasoning.DevelopAsync(
                new(evidence.Type.Name, table.Name, "line-items",
                    table.ReadingInstruction, examples)
                {
                    CurrentTableReadingPlan = table.TableReadingPlan
                },
                reason,
                (_, _, _) => throw new InvalidOperationException("Table training requires a typed proposal."),
                token,
                ReadPlannedTrainingAsync);
            // The experiment receives the training, search and final ids, the truth fields and
            // rows for every kept document, and the candidate instructions. Reads are bound to the
            // leased originals, and final reservations go through ReserveFinalsAsync.
            var result = await ProductionInstructionExperiment.RunAsync(
                schema, table.Id,
                training.Select(static y => y.DocumentId).ToArray(),
                plan.Search.Select(static @as => @as.DocumentId).ToArray(),
                plan.Final.Select(static at => at.DocumentId).ToArray(),
                fingerprints,
                documents.ToDictionary(static pair => pair.Key,
                    static pair => (IReadOnlyDictionary<string,string>)pair.Value.Truth.Fields),
                reasoning.Candidates.Select(static candidate => candidate.Instruction).ToArray(),
                (document, experiment, cancel) => read(
                    documents[document].Originals, experiment, cancel),
                ReserveFinalsAsync,
                token,
                documents.ToDictionary(static pair => pair.Key,
                    static pair => (IReadOnlyList<LineItemRow>)pair.Value.Truth.Rows), null,
                reasoning.Candidates.ToArray());
            result = result with { Reasoning = reasoning, TrainingBaselineReads = examples.Count };
            // The originals must still be unchanged after the experiment, before its result is
            // used any further.
            await originals.RequireUnchangedAsync(token);
            lock (_gate) using (Enter("RunTableInstructionLearningAsync")) { }
            // Without a validation there is nothing to record, so the collateral check is skipped.
            if (result.Validation == null) return result;
            var collateral = new List<TableRepairReplay.ScalarCollateralScore>();
            // The challenger differs from the schema only in that every line-items field is marked
            // required.
            var challenger = schema with
            {
                Fields = [.. schema.Fields.Select(static @field => @field with
                {
                    Required = @field.Kind == "line-items" ||
                        @field.Required
                })]
            };
            foreach (var document in evidence.ScalarCollateral)
            {
                lock (_gate) using (Enter("RunTableInstructionLearningAsync")) { }
                report("Checking other taught values before keeping table guidance for " +
                       evidence.Type.Name);
                var before = await read(document.Originals, schema, token);
                var after = await read(document.Originals, challenger, token);
                lock (_gate) using (Enter("RunTableInstructionLearningAsync")) { }
                var originalDescription = await BarcodeSourceIdentity.DescribeAsync(
                    document.Originals, token);
                // Both readings must report the context captured at the start and the source
                // fingerprint of a fresh description, and the described pages must equal the
                // leased ones. Otherwise the collateral score would not belong to this original.
                if (before.ContextKey != context || after.ContextKey != context ||
                    before.SourceFingerprint != originalDescription.Document ||
                    after.SourceFingerprint != originalDescription.Document ||
                    !originalDescription.Pages.SequenceEqual(originals.Pages[document.DocumentId]))
                    throw new InvalidDataException("The table collateral reading lost its original or context.");
                // Only scalar fields are scored, because the line-items fields are removed from
                // the schema passed to Measure.
                var measured = ProductionScalarReplay.Measure(
                    schema with { Fields = [.. schema.Fields.Where(static field => field.Kind != "line-items")] },
                    [new(document.DocumentId, before, after, document.Truth.Fields)],
                    token);
                // A finding counts as new when its code, severity and message triple is absent
                // before. If before has (A, warning, "x") and after has that plus (B, error, "y"),
                // the count is 1.
                var oldFindings = before.Document.ValidationFindings
                    .Select(finding => (finding.Code, finding.Severity, finding.Message)).ToHashSet();
                collateral.Add(new TableRepairReplay.ScalarCollateralScore(
                    document.DocumentId,
                    measured.Answers.Count,
                    measured.BeforeRight,
                    measured.AfterRight,
                    measured.Regressions,
                    measured.UnconfirmedFields,
                    after.Document.ValidationFindings.Count(finding =>
                        !oldFindings.Contains((finding.Code, finding.Severity, finding.Message)))));
            }
            result = result with { ScalarCollateral = collateral };
            // A single regressed field or new finding on any collateral document holds the result.
            // The validation is still completed below.
            if (collateral.Any(static score => score.RegressedFields > 0 || score.NewFindings > 0))
                result = result with { Outcome = "collateral-held" };
            await originals.RequireUnchangedAsync(token);
            lock (_gate) using (Enter("RunTableInstructionLearningAsync")) { }
            // A false return means the validation was already recorded, so the result is returned
            // under that outcome.
            if (!CompleteInstructionValidationCore(sessionId, jobId, table.Id, key,
                    result, _ => { }, token, evidence.Type.Id))
                return result with { Outcome = "validation-already-recorded" };
            return result;

            // A training document read under a typed proposal: its instruction and, when it
            // carries one, its table reading plan replace the table field's own.
            async Task<LearningRuleFeedback> ReadPlannedTrainingAsync(string documentId,
                LearningRuleProposal proposal, CancellationToken cancel)
            {
                var reading = await read(documents[documentId].Originals, schema with
                {
                    Fields = [.. schema.Fields.Select(field => field.Id == table.Id
                        ? field with { ReadingInstruction = proposal.Instruction,
                            TableReadingPlan = proposal.TableReadingPlan ?? field.TableReadingPlan }
                        : field)]
                }, cancel);
                // The feedback carries only the table value read under the proposal, with an empty
                // second list.
                return new(LearningRuleReasoning.TableValue(reading.Document.LineItems), []);
            }

            // The final documents and their leased pages are reserved for the winner before they
            // are read, under the same key the validation is later completed with.
            Task<bool> ReserveFinalsAsync(string winner, IReadOnlyList<string> ids, CancellationToken cancel)
            {
                // Runs synchronously and wraps the answer in a completed task. fingerprints[id]
                // throws for an id outside the kept documents.
                using (Enter("RunTableInstructionLearningAsync"))
                    return Task.FromResult(ReserveInstructionValidation(sessionId, jobId, table.Id, key, winner,
                        ids.Select(id => new BarcodeFinalSource(id, fingerprints[id])).ToArray(), cancel,
                        ids.ToDictionary(id => id, id => originals.Pages[id], StringComparer.Ordinal)));
            }
        }
        finally { originals?.Dispose(); }
    }

    /// <summary>
    /// If this thread already holds _gate, the evidence is read under a new transaction on the
    /// shared connection. Otherwise the read goes through ReadSnapshot.
    /// </summary>
    internal TableRepairEvidence ReadTableRepairEvidence(string jobId, string typeId)
    {
        if (Monitor.IsEntered(_gate))
        {
            using var guard = Enter(nameof(ReadTableRepairEvidence));
            using var transaction = _connection.BeginTransaction();
            return ReadTableRepairEvidence(transaction, jobId, typeId);
        }
        return ReadSnapshot((_, transaction) => ReadTableRepairEvidence(transaction, jobId, typeId));
    }
}
