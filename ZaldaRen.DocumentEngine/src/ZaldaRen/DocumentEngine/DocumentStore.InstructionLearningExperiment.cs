/*
 * Runs one experiment that looks for a better reading instruction for a single field of a job. It
 * first checks the requested plan against the stored job, its evidence revision and the guidance
 * settings, then takes an independent reading plan, either from a sealed frozen experiment or read
 * fresh. Candidate instructions come from DedicatedFieldExperiment.Propose and, when a reasoner is
 * given, from rules developed on the training examples. Before and after that work, the method
 * checks that no final source for these originals is already reserved or published.
 * ProductionInstructionExperiment.RunAsync then compares the candidates, reserving the validation
 * finals through a callback before it reads them. Every database step runs inside an Enter scope,
 * and the busy callback and the token are polled between steps so the pass can yield.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// The Outcome string of the returned result names the exit that was taken. The reading helpers
    /// call readProduction with the ! operator, so any path that reaches a training or candidate
    /// read needs a non-null readProduction.
    /// </summary>
    public async Task<ProductionInstructionResult> RunInstructionLearningExperimentAsync(
        string sessionId, string jobId, DedicatedFieldPlan requested,
        Func<bool> busy, Action<string> report, CancellationToken token,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>>? readProduction = null,
        Func<string?>? readerIdentity = null,
        Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>>? reason = null, LearningRuleMemo? memo = null,
        RetainedOriginalCoverage? coverage = null, FrozenExperiment? frozen = null)
    {
        // requested is reassigned twice below, first to the stored plan and then to the
        // independent plan; the restart near the end needs the request exactly as the caller
        // passed it.
        DedicatedFieldPlan originalRequested = requested;
        // adoption is filled either from a decoded frozen plan or by
        // ReadIndependentReadingPlanAsync, and RefusesAdoption is read after that.
        RetainedOriginalCoverage adoption = coverage ?? new();
        ThrowIfStale();
        string? productionContext = null;
        // Read once so the memo context, the evidence key and the SearchContextKey decision all
        // use the same stamp.
        string? readerStamp = readerIdentity?.Invoke();
        string openingJob;
        long evidenceRevision;
        JobDocumentTypeDefinition type;
        using (Enter(nameof(RunInstructionLearningExperimentAsync)))
        {
            using SqliteTransaction opening = _connection.BeginTransaction();
            // The transaction only gives a consistent read of owner, job and revision; it is
            // rolled back, so nothing is written here.
            RequireLearningExperimentOwner(sessionId, jobId, opening);
            // The job is kept as serialized JSON so later checks can compare it as a plain string;
            // any difference in the job counts as a change.
            openingJob = JsonSerializer.Serialize(ReadJob(opening, jobId), _json);
            evidenceRevision = ReadSuggestionEvidenceRevision(opening, jobId);
            opening.Rollback();
            DedicatedFieldPlan[] plans = ReadDedicatedFieldPlans(jobId, true, false).ToArray();
            // A plan with a missing SchemaKey means the confirmed evidence moved on since the
            // request was built. SingleOrDefault also throws if two stored plans share the key.
            requested = plans.SingleOrDefault(value => value.SchemaKey == requested.SchemaKey)
                ?? throw new InvalidOperationException("The confirmed guidance evidence changed.");
            type = ReadJobTypeForExperiment(jobId, requested);
            double reviewBelow = type.Fields.Single(value => value.Id == requested.Field).ReviewBelow
                ?? ReadJob(jobId)?.ReviewPolicy?.Fields ?? .5;
            // Readings whose ContextKey differs from this key are rejected in ReadCandidateAsync.
            productionContext = ProductionLearningContextKey(jobId);
            JobFieldDefinition guided = type.Fields.Single(value => value.Id == requested.Field);
            // When the guidance may not be replaced automatically, the pass records
            // "operator-guidance" and stops before any document is read.
            if (!CanAutomaticallyReplaceGuidance(null, jobId, type.Id, guided))
            {
                ProductionInstructionResult operatorGuidance = new("operator-guidance", null, [], null);
                RecordInstructionResult(sessionId, jobId, requested, operatorGuidance,
                    token);
                return operatorGuidance;
            }
            // An operator refusal is recorded the same way and also ends the pass before reading.
            if (GuidanceChangeRefused(null, jobId, type, guided))
            {
                ProductionInstructionResult refused = new("operator-refused", null, [], null);
                RecordInstructionResult(sessionId, jobId, requested, refused,
                    token);
                return refused;
            }
        }
        // Ties a frozen plan to this evidence and schema pair. For example, EvidenceKey "e1" and
        // SchemaKey "s2" give "e1:s2", and only a sealed frozen state whose Target is exactly
        // "e1:s2" is reused.
        string planTarget = $"{requested.EvidenceKey}:{requested.SchemaKey}";
        FrozenReadingPlan? decoded = frozen is { Sealed: true } &&
            frozen.State is FrozenReadingPlan plan && plan.Target == planTarget
                ? plan : null;
        // The sealed reservation id is passed to the final-source checks so that this experiment's
        // own earlier reservation does not block it.
        string? sealedReservation = decoded is null ? null : frozen!.Reservation;
        decoded?.CopyTo(adoption);
        // A decoded plan skips the fresh read of independent originals; a null plan from the fresh
        // read is handled just below.
        DedicatedFieldPlan independent = decoded?.Plan
            ?? await ReadIndependentReadingPlanAsync(jobId, requested,
                ThrowIfStale, token, true, adoption)!;
        // This exit returns without recording a result.
        if (adoption.RefusesAdoption)
            return new("originals-missing", null, [], null);
        if (independent is null)
        {
            ProductionInstructionResult blocked = new("insufficient-independent-originals", null, [], null);
            RecordInstructionResult(sessionId, jobId, requested, blocked,
                token);
            return blocked;
        }
        // From here on, the Training, Search and Validation sets come from the independent plan,
        // not from the stored one.
        requested = independent;
        var target = type.Fields.Single(value => value.Id == requested.Field);
        var schema = ToDocumentTypeSchema(type);
        IReadOnlyList<string> candidates = DedicatedFieldExperiment.Propose(requested);
        LearningRuleProposals? reasoning = null;
        int trainingBaselineReads = 0;
        List<LearningRuleReading> trainingBaseline = new();
        // Assistant rule development runs only when a reasoner is supplied and at least one
        // training example's prediction differs in content from its confirmed value.
        bool trainingRules = reason is not null && requested.Training.Any(value =>
            !FieldRules.SameInstructionContent(value.PredictedValue, value.VerifiedValue,
                requested.Kind));
        if (candidates.Count == 0 && (reason is null || !trainingRules))
        {
            ProductionInstructionResult none = new("no-candidates", null, [], null);
            RecordInstructionResult(sessionId, jobId, requested, none,
                token);
            return none;
        }
        // Dictionary.Add throws when a document id repeats, so one document cannot appear twice
        // across the three sets.
        var originals = new Dictionary<string, DocumentResult>(StringComparer.Ordinal);
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        // Truth for all three sets feeds the experiment, and its identity is part of both the
        // evidence key and the measured evidence checks.
        var exactTruth = ReadProductionFieldTruth(
            jobId, type, requested.Training.Concat(requested.Search).Concat(requested.Validation));
        foreach (var exact in requested.Training.Concat(requested.Search).Concat(requested.Validation))
        {
            ThrowIfStale();
            DocumentResult document = ReadDedicatedFieldDocument(
                jobId, exact.BatchId, exact.DocumentId)
                ?? throw new InvalidDataException(
                    "A confirmed guidance document is unavailable.");
            originals.Add(document.Id, document);
            // The page fingerprint is used to match final sources by content and to detect changed
            // originals before publication.
            fingerprints.Add(document.Id, await BarcodeSourceIdentity.ComputeAsync(
                document.Pages, token));
        }
        // tableTrial may be null, hence the ?. uses; the outer finally disposes it on every exit.
        ProductionTableTrial tableTrial =
            await OpenProductionTableTrialAsync(jobId, type, originals, token);
        try
        {
        // This check runs before the costly reasoning work; the same checks repeat after it
        // because they may change while the reasoner runs.
        if (!ProductionTablePagesAvailable(jobId, tableTrial, sealedReservation) ||
            !await LegacyInstructionFinalsAvailableAsync(jobId, requested,
                originals, fingerprints, ThrowIfStale, token))
        {
            return AdoptionRequiredResult();
        }
        using (Enter(nameof(RunInstructionLearningExperimentAsync)))
        {
            using var current = _connection.CreateCommand();
            ThrowIfUnowned(true);
            // Looks for any final source of this job and field, recorded under a reservation other
            // than the sealed one, that matches one of these documents by id or by fingerprint
            // ignoring case. json_each expands the serialized arrays; a NULL $own excludes
            // nothing.
            current.CommandText = """
                SELECT 1 FROM learning_barcode_final_sources WHERE job_id=$job AND field_id=$field
                  AND ($own IS NULL OR reservation_id<>$own)
                  AND (document_id IN (SELECT value FROM json_each($documents))
                    OR source_fingerprint COLLATE NOCASE IN (SELECT value FROM json_each($sources))) LIMIT 1;
                """;
            current.Parameters.AddWithValue("$own", (object?)sealedReservation ?? DBNull.Value);
            current.Parameters.AddWithValue("$job", jobId);
            current.Parameters.AddWithValue("$field", target.Id);
            current.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(originals.Keys));
            current.Parameters.AddWithValue("$sources", JsonSerializer.Serialize(fingerprints.Values));
            // Any match means the originals' finals are already taken.
            if (current.ExecuteScalar() is not null) return AdoptionRequiredResult();
        }
        if (reason is not null && trainingRules)
        {
            List<LearningRuleExample> trainingExamples = new();
            Dictionary<string, DocumentResult> trainingOriginals = new(StringComparer.Ordinal);
            Dictionary<string, string> trainingFingerprints = new(StringComparer.Ordinal);
            var trainingTruth = ReadProductionFieldTruth(
                jobId, type, requested.Training);
            foreach (FieldValueExample example in requested.Training)
            {
                ThrowIfUnowned(true);
                // Every training document was loaded in the loop above, so this lookup always
                // finds it.
                DocumentResult document = originals[example.DocumentId];
                trainingOriginals.Add(document.Id, document);
                trainingFingerprints.Add(document.Id, fingerprints[document.Id]);
                // The text joins pages as "PAGE n", a newline, then the page text, with a blank
                // line between pages. Two pages give "PAGE 1\n…\n\nPAGE 2\n…".
                trainingExamples.Add(new(example.DocumentId,
                    string.Join("\n\n", document.Pages.Select(page => $"PAGE {page.Number}\n{page.Text}")),
                    example.PredictedValue, example.VerifiedValue)
                { SourcePages = document.Pages });
            }
            ThrowIfUnowned(true);
            report($"Developing better reading approaches for {requested.Field}");
            // The memo context holds the evidence, schema, revision, production context, reader
            // stamp, training fingerprints and an implementation tag. A memoized baseline is
            // reused only when all of these match.
            string trainingMemoContext = JsonSerializer.Serialize(new
            {
                evidence = requested.EvidenceKey,
                schema = requested.SchemaKey,
                revision = evidenceRevision,
                production = productionContext,
                reader = readerStamp,
                sources = trainingFingerprints,
                implementation = "training-rule-reasoning-v12-review-feedback"
            }, _json);
            for (int index = 0; index < trainingExamples.Count; index++)
            {
                ThrowIfUnowned(true);
                LearningRuleExample example = trainingExamples[index];
                report($"Checking the current reading for {requested.Field} on teaching examples");
                // With a memo, each baseline is keyed by the context, ":baseline:" and the
                // document id; without one, the document is read directly.
                var feedback = memo is null
                    ? await FeedbackAsync(example, token)
                    : await memo.ReadAsync($"{trainingMemoContext}:baseline:{example.DocumentId}",
                        async ct => await FeedbackAsync(example, ct), token);
                ThrowIfUnowned(true);
                trainingBaselineReads++;
                // The stored prediction is replaced by today's reading, so rule development starts
                // from what the current reader produces.
                trainingExamples[index] = example with
                {
                    PredictedValue = feedback.Value,
                    TargetReviewIssues = feedback.TargetReviewIssues
                };
                trainingBaseline.Add(new(example.DocumentId, feedback.Value,
                    FieldRules.SameInstructionContent(feedback.Value,
                        example.ConfirmedValue, requested.Kind))
                { TargetReviewIssues = feedback.TargetReviewIssues });
            }
            // When today's reader already gets every training example right, there is nothing to
            // learn; the check is recorded only if the job and revision still match the opening
            // snapshot.
            if (trainingExamples.All(example => FieldRules.SameInstructionContent(
                example.PredictedValue, example.ConfirmedValue, requested.Kind)))
            {
                using (Enter(nameof(RunInstructionLearningExperimentAsync)))
                {
                    ThrowIfUnowned(true);
                    if (JsonSerializer.Serialize(ReadJob(jobId), _json) != openingJob ||
                        ReadSuggestionEvidenceRevision(null, jobId) != evidenceRevision)
                        throw new InvalidOperationException(
                            "Training evidence changed before saving the current-reader check.");
                    ProductionInstructionResult already = new(
                        "current-training-correct", null, [], null)
                    {
                        TargetFieldId = target.Id,
                        TrainingBaselineReads = trainingBaselineReads,
                        TrainingBaseline = trainingBaseline
                    };
                    RecordInstructionResult(sessionId, jobId, requested, already,
                        token);
                    return already;
                }
            }
            // The reasoner can test its proposals on the training documents through
            // ReadTrainingAsync.
            LearningRuleProposals rules = await LearningRuleReasoning.DevelopAsync(new(
                    requested.DocumentType, requested.Field, requested.Kind,
                    requested.BaselineInstruction, trainingExamples),
                reason, ReadTrainingAsync, token);
            reasoning = rules;
            ThrowIfUnowned(true);
            // Reasoner candidates come first, then proposer candidates. The baseline instruction
            // is dropped, duplicates keep their first position, and at most six are kept. Example:
            // reasoner A, B with proposer B, C, X, where X is the baseline, gives A, B, C.
            candidates = rules.Candidates
                .Select(candidate => candidate.Instruction)
                .Concat(candidates)
                .Where(candidate => !string.Equals(candidate,
                    requested.BaselineInstruction, StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal).Take(6).ToArray();
        }
        // The list can be empty after the reasoner ran, since the filter removes the baseline and
        // duplicates.
        if (candidates.Count == 0)
        {
            ProductionInstructionResult noRule = new("no-candidates", null, [], null)
            {
                Reasoning = reasoning,
                TrainingBaselineReads = trainingBaselineReads,
                TrainingBaseline = trainingBaseline
            };
            RecordInstructionResult(sessionId, jobId, requested, noRule,
                token);
            return noRule;
        }
        // Rechecked because rule development can take long enough for finals to be reserved
        // elsewhere.
        if (!ProductionTablePagesAvailable(jobId, tableTrial, sealedReservation))
        {
            return AdoptionRequiredResult();
        }
        if (!await LegacyInstructionFinalsAvailableAsync(jobId, requested,
            originals, fingerprints, ThrowIfStale, token))
        {
            return AdoptionRequiredResult();
        }
        // SHA-256 over everything a comparison depends on, written as 64 uppercase hex characters.
        // A change in candidates, sources, reader stamp, table trial key, reasoning or truth gives
        // a new key, so reservations and stored results belong to exactly one experiment.
        string evidenceKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new
            {
                kind = "field-instruction",
                version = 2,
                evidence = requested.EvidenceKey,
                schema = requested.SchemaKey,
                sources = fingerprints,
                candidates,
                production = productionContext,
                reader = readerStamp,
                learning = tableTrial?.EvidenceKey,
                reasoning,
                truth = ScoredTruthIdentity(exactTruth)
            }, _json))));
        // The validation documents with their fingerprints are handed to BeginFrozen as the
        // sources this experiment protects.
        BarcodeFinalSource[] protectedSources = requested.Validation.Select(value =>
            new BarcodeFinalSource(value.DocumentId, fingerprints[value.DocumentId])).ToArray();

        // The returned value tells whether this pass resumes an existing frozen experiment rather
        // than starting one.
        bool resumed = BeginFrozen(frozen, sessionId, jobId, target.Id, evidenceKey,
            openingJob, requested, protectedSources, tableTrial?.FinalPages(
                requested.Validation.Select(row => row.DocumentId).ToArray()));
        // A sealed plan was decoded but could not be resumed under this evidence key. The frozen
        // state is cleared, the trial disposed and adoption reset, and the whole method restarts
        // with the caller's original request.
        if (decoded is not null && !resumed)
        {
            frozen!.Clear();
            tableTrial?.Dispose();
            FrozenReadingPlan.Empty.CopyTo(adoption);
            return await RunInstructionLearningExperimentAsync(sessionId, jobId, originalRequested,
                busy, report, token, readProduction, readerIdentity,
                reason, memo, adoption, frozen);
        }
        using (Enter(nameof(RunInstructionLearningExperimentAsync)))
        {
            using var validated = _connection.CreateCommand();
            ThrowIfUnowned(true);
            // An earlier "search-held" result can only be reused when a reader stamp exists,
            // because SearchContextKey is stored only in that case.
            if (!string.IsNullOrWhiteSpace(readerStamp))
            {
                if (JsonSerializer.Serialize(ReadJob(jobId), _json) != openingJob ||
                    ReadSuggestionEvidenceRevision(null, jobId) != evidenceRevision)
                    throw new InvalidOperationException(
                        "Confirmed guidance evidence changed before reusing the comparison.");
                // Finds an unapplied "search-held" instruction result with the same evidence key
                // and target field.
                validated.CommandText = """
                    SELECT 1 FROM learning_field_results WHERE job_id=$job AND schema_key=$schema
                      AND outcome='search-held' AND applied=0 AND evidence_key LIKE 'instruction:%'
                      AND json_extract(result_json,'$.searchContextKey')=$key
                      AND json_extract(result_json,'$.targetFieldId')=$field LIMIT 1;
                    """;
                validated.Parameters.AddWithValue("$job", jobId);
                validated.Parameters.AddWithValue("$schema", requested.SchemaKey);
                validated.Parameters.AddWithValue("$key", evidenceKey);
                validated.Parameters.AddWithValue("$field", target.Id);
                // The comparison was already measured, so this returns the training findings
                // without recording again.
                if (validated.ExecuteScalar() is not null)
                    return new("search-already-measured", null, [], null)
                    {
                        Reasoning = reasoning,
                        TrainingBaselineReads = trainingBaselineReads,
                        TrainingBaseline = trainingBaseline
                    };
                // The command is reused with new text, so the old parameters must go first.
                validated.Parameters.Clear();
            }
            // Matches either a reservation for this exact evidence key or any final source for
            // these documents. A resumed pass skips the check, since its own reservation would
            // always match.
            validated.CommandText = """
                SELECT 1 FROM learning_barcode_reservations WHERE job_id=$job AND field_id=$field AND evidence_key=$key
                UNION ALL SELECT 1 FROM learning_barcode_final_sources WHERE job_id=$job AND field_id=$field
                  AND (document_id IN (SELECT value FROM json_each($documents))
                    OR source_fingerprint COLLATE NOCASE IN (SELECT value FROM json_each($sources))) LIMIT 1;
                """;
            validated.Parameters.AddWithValue("$job", jobId);
            validated.Parameters.AddWithValue("$field", target.Id);
            validated.Parameters.AddWithValue("$key", evidenceKey);
            validated.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(originals.Keys));
            validated.Parameters.AddWithValue("$sources", JsonSerializer.Serialize(fingerprints.Values));
            if (!resumed && validated.ExecuteScalar() is not null) return AdoptionRequiredResult();
        }
        // The final set is reserved for the winner before it is read. A resumed pass takes over its
        // own unfinished reservation; a fresh reservation seals the frozen experiment to it.
        Task<bool> ReserveValidationAsync(string winner, IReadOnlyList<string> ids, CancellationToken ct)
        {
            // Runs as a callback from RunAsync, so it takes the store scope itself and checks that
            // the table trial is still current.
            using var edit = Enter(nameof(RunInstructionLearningExperimentAsync));
            ThrowIfStale();
            RequireProductionTableTrialCurrent(jobId, tableTrial);
            BarcodeFinalSource[] finals = ids.Select(id => new BarcodeFinalSource(id, fingerprints[id])).ToArray();
            // A resumed pass takes over the unfinished reservation saved in the frozen state
            // instead of creating a second one.
            if (resumed)
                return Task.FromResult(OwnUnfinishedScalarReservation(sessionId, jobId, target.Id, evidenceKey,
                    frozen!.Reservation, InstructionReservationCandidate(winner), finals, tableTrial?.FinalPages(ids)));
            bool reserved = ReserveInstructionValidation(sessionId, jobId, target.Id, evidenceKey,
                winner, finals, ct, tableTrial?.FinalPages(ids));
            // A fresh reservation seals the frozen experiment with the reservation id and a plan
            // snapshot, so a later pass can decode it and resume.
            if (reserved)
                frozen?.Seal(ScalarReservationId(sessionId, jobId, target.Id, evidenceKey),
                    FrozenReadingPlan.Of(planTarget, requested, adoption));
            return Task.FromResult(reserved);
        }
        // RunAsync reads through ReadCandidateAsync and reserves the validation finals through
        // ReserveValidationAsync before it reads them.
        ProductionInstructionResult result = await ProductionInstructionExperiment.RunAsync(
            schema, target.Id,
            requested.Training.Select(row => row.DocumentId).ToArray(),
            requested.Search.Select(row => row.DocumentId).ToArray(),
            requested.Validation.Select(row => row.DocumentId).ToArray(),
            fingerprints, exactTruth, candidates,
            ReadCandidateAsync,
            ReserveValidationAsync,
            token, tableTrial?.Truth);
        result = result with { Reasoning = reasoning, TrainingBaselineReads = trainingBaselineReads,
            TrainingBaseline = trainingBaseline };
        // From here, only the busy callback is checked; cancellation no longer interrupts the pass
        // once candidates have been read.
        ThrowIfUnowned(false);
        // No validated winner: the result is recorded after checking that the measured evidence is
        // unchanged. The transaction only gives a consistent read and is rolled back.
        if (result.Validation is null)
        {
            using var sourceGuard = Enter(nameof(RunInstructionLearningExperimentAsync));
            ThrowIfUnowned(false);
            using var consumed = _connection.BeginTransaction();
            var documentsAreUnchanged = MeasuredEvidenceUnchanged(consumed, jobId,
                new(openingJob, productionContext, tableTrial, type,
                [.. requested.Training, .. requested.Search, .. requested.Validation],
                ScoredTruthIdentity(exactTruth)));
            consumed.Rollback();
            // Unchanged evidence stores the evidence key as SearchContextKey, when a reader stamp
            // exists, so the lookup above can reuse it; changed evidence replaces the outcome.
            result = documentsAreUnchanged
                ? result with { SearchContextKey = string.IsNullOrWhiteSpace(readerStamp)
                    ? null
                    : evidenceKey }
                : result with { Outcome = MeasuredEvidenceChangedOutcome };
            RecordInstructionResult(sessionId, jobId, requested, result,
                token);
            return result;
        }
        var documentSources = new List<FileStream>();
        try
        {
            // Each distinct source file, compared by full path ignoring case, is held open with
            // FileShare.Read, so no other handle can open it for writing while fingerprints are
            // rechecked and validation is published.
            foreach (string sourcePath in originals.Values.SelectMany(document => document.Pages)
                .Select(page => Path.GetFullPath(page.SourcePath)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                documentSources.Add(new(sourcePath, FileMode.Open,
                    FileAccess.Read, FileShare.Read));
            }
            foreach (var sealedOriginal in originals)
            {
                // Any original whose pages now hash differently from the fingerprint taken earlier
                // stops publication.
                if (await BarcodeSourceIdentity.ComputeAsync(
                        sealedOriginal.Value.Pages, token) !=
                    fingerprints[sealedOriginal.Key])
                {
                    throw new InvalidDataException(
                        "Original guidance documents changed before publication.");
                }
            }
            ThrowIfUnowned(false);
            MeasuredReadingEvidence measured = new(openingJob, productionContext, tableTrial, type,
                [.. requested.Training, .. requested.Search, .. requested.Validation],
                ScoredTruthIdentity(exactTruth));
            // The callback runs inside the validation transaction: it records the finals and
            // rechecks the evidence, and throwing there aborts it. A false return means the
            // validation was already recorded.
            if (!CompleteInstructionValidationCore(sessionId, jobId,
                target.Id, evidenceKey, result,
                validation =>
                {
                    ThrowIfUnowned(false);
                    RecordFinalSource(validation, instructionScope: true);
                    if (!MeasuredEvidenceUnchanged(validation, jobId, measured))
                        throw new InvalidOperationException(
                            "Confirmed guidance evidence changed before validation.");
                }, token))
                return result with { Outcome = "validation-already-recorded" };
        }
        finally
        {
            foreach (FileStream source in documentSources) source.Dispose();
        }
        return result;

        // The validated finals are recorded as this field's guidance finals, so a later reading
        // comparison can leave them out; an instruction-scoped record names the production pass.
        void RecordFinalSource(SqliteTransaction transaction, bool instructionScope)
        {
            // One row is written per validation document, all in the caller's transaction.
            foreach (var document in requested.Validation)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
INSERT INTO learning_field_validation_documents(job_id,document_type,field_name,document_id,experiment_id)
VALUES($job,$type,$field,$document,$experiment);
""";
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$type", requested.DocumentType);
                command.Parameters.AddWithValue("$field", requested.Field);
                command.Parameters.AddWithValue("$document", document.DocumentId);
                // An instruction-scoped row names the production pass as "production:", the
                // session id, ":" and the evidence key; otherwise the bare evidence key is stored.
                command.Parameters.AddWithValue("$experiment", instructionScope
                    ? $"production:{sessionId}:{evidenceKey}" : evidenceKey);
                command.ExecuteNonQuery();
            }
        }
        }
        finally { tableTrial?.Dispose(); }

        // The cancellable form, used wherever stopping mid-way leaves nothing half written.
        void ThrowIfStale() => ThrowIfUnowned(true);

        void ThrowIfUnowned(bool cancellable)
        {
            if (cancellable) token.ThrowIfCancellationRequested();
            // When busy() returns true, the pass stops with DedicatedLearningYieldException.
            if (busy()) throw new DedicatedLearningYieldException();
        }

        // The originals' finals are already reserved or published: the block is recorded with what
        // the training pass learned so far.
        ProductionInstructionResult AdoptionRequiredResult()
        {
            // The block is recorded together with the reasoning and baseline reads gathered so
            // far.
            ProductionInstructionResult blocked = new("validation-already-reserved", null, [])
            {
                Reasoning = reasoning,
                TrainingBaselineReads = trainingBaselineReads,
                TrainingBaseline = trainingBaseline
            };
            RecordInstructionResult(sessionId, jobId, requested, blocked, token);
            return blocked;
        }

        // A teaching example read as the job reads it today, and read again under a proposed rule:
        // the target field's value is what the rule proposals are judged against.
        Task<LearningRuleFeedback> FeedbackAsync(LearningRuleExample example, CancellationToken ct) =>
            ReadTargetAsync(example.DocumentId, schema, ct);

        // Only the target field's ReadingInstruction is replaced; every other field keeps its
        // schema settings.
        Task<LearningRuleFeedback> ReadTrainingAsync(string documentId, string instruction, CancellationToken ct) =>
            ReadTargetAsync(documentId, schema with { Fields = [.. schema.Fields.Select(field => field.Id == target.Id
                ? field with { ReadingInstruction = instruction } : field)] }, ct);

        // One original read under a candidate's schema. Inside a frozen experiment identical reads
        // run once, so a resumed pass reuses them; a reading from another job context is refused.
        async Task<ProductionLearningReading> ReadCandidateAsync(string id, DocumentTypeSchema settings, CancellationToken ct)
        {
            ThrowIfStale();
            report($"Comparing complete reading guidance for {requested.Field}");
            // Inside a frozen experiment, reads are keyed by the JSON of id and settings, so the
            // same document under the same schema is read once.
            return frozen is null ? await ReadAsync(ct)
                : await frozen.ReadAsync(JsonSerializer.Serialize(new { id, settings }, _json), ReadAsync, ct);

            async Task<ProductionLearningReading> ReadAsync(CancellationToken cancel)
            {
                ProductionLearningReading reading = await readProduction!(originals[id].Pages, settings, cancel);
                // A reading from another production context would compare results from different
                // jobs, so it is refused.
                if (reading.ContextKey != productionContext)
                    throw new InvalidDataException("The reader returned another job context.");
                return reading;
            }
        }

        async Task<LearningRuleFeedback> ReadTargetAsync(string documentId, DocumentTypeSchema settings, CancellationToken ct)
        {
            ProductionLearningReading reading = await readProduction!(originals[documentId].Pages, settings, ct);
            // A missing target field reads as an empty string, and the feedback always carries an
            // empty issue list.
            return new(reading.Document.Fields.FirstOrDefault(field => field.Name == requested.Field)?.Value ?? "", []);
        }
    }
}
