/*
 * Runs background barcode-reading learning for a job. Each turn picks one confirmed field plan,
 * measures barcode symbology candidates against independent confirmed originals, and narrates what
 * happened. The experiment first takes a snapshot of the job setup and evidence revision under the
 * store guard. It then reads and fingerprints the originals and derives a SHA-256 evidence key
 * from every input, which it uses to skip work already measured or reserved. When validation
 * succeeds, it pins the source files and re-checks their fingerprints before completing
 * validation. With adoption on, PublishBarcodeRule runs inside that same transaction to apply the
 * rule to the job as a self-applied suggestion.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Returns the background learning work for a session. Candidates this work
    /// has already attempted are not attempted again.
    /// </summary>
    /// <param name="read">
    /// Reads the retained original documents through whichever model the operator
    /// confirmed.
    /// </param>
    internal Func<Action<string>?, CancellationToken, Task<ReadingLearningOutcome?>> BarcodeLearningWork(
        string sessionId, string jobId, Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<BarcodeBlindReading>> read,
        Func<bool> busy, Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken,
            Task<ProductionLearningReading>>? readProduction = null, Func<string>? readerIdentity = null)
    {
        // The failure ledger is read once, and the attempted set is created once. The returned
        // delegate captures both, so every later call of it shares them: a plan that finished in
        // one turn is skipped in later turns of the same work.
        var failures = LearnerFailures(sessionId);
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        // Each call of the returned delegate is one learning turn, taking a progress reporter and
        // a cancellation token.
        return (report, token) => BarcodeLearningWork(report, token, sessionId, jobId,
            read, busy, readProduction, failures, readerIdentity, attempted);
    }

    /// <summary>
    /// One barcode-learning turn: the first plan that was neither measured in this session nor is
    /// held by the session's learner failures runs, adopting a validated reading. Null when the
    /// engine is busy or nothing is waiting.
    /// </summary>
    private async Task<ReadingLearningOutcome?> BarcodeLearningWork(Action<string>? report, CancellationToken token,
        string sessionId, string jobId,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<BarcodeBlindReading>> read,
        Func<bool> busy, Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken,
            Task<ProductionLearningReading>>? readProduction, LearnerFailureLedger failures,
        Func<string>? readerIdentity, HashSet<string> attempted)
    {
        // Cancellation is checked first. A busy engine then makes the turn yield null rather than
        // throw.
        token.ThrowIfCancellationRequested();
        if (busy()) return null;
        // For example, a plan with EvidenceKey "e1" and SchemaKey "s1" gives the key "e1:s1". A
        // changed schema key therefore counts as a new attempt.
        static string AttemptKey(DedicatedFieldPlan plan) => plan.EvidenceKey + ":" + plan.SchemaKey;
        // Plans are taken in the order they are returned. A plan is skipped if this work already
        // finished it, or if the ledger holds it under the "barcode" category.
        var plan = ReadDedicatedFieldPlans(jobId, true, true).FirstOrDefault(candidate =>
            !attempted.Contains(AttemptKey(candidate)) && !failures.IsHeld("barcode", WorkKeyFor(candidate)));
        // Having nothing to do gives the same null result as being busy.
        if (plan is null) return null;
        var learnedWhat = "Barcode reading for " + plan.Field + " on " + plan.DocumentType;
        // Collects originals that could not be used. Its sentence is appended to either narration,
        // and LeftOut is reported as MissingOriginals.
        var retained = new RetainedOriginalCoverage();
        try
        {
            // Adoption is requested here, so a validated result may publish the rule.
            var result = await RunBarcodeLearningExperimentAsync(sessionId, jobId, plan, read, busy, report, token,
                true, readProduction, readerIdentity, retained);
            // Marked only after a finished run, so a yield or a fault leaves the plan retryable.
            attempted.Add(AttemptKey(plan));
            // Only a "validated" outcome that carries a Validation counts as an improvement. For
            // example, BeforeRight 3, AfterRight 5 and 6 answers read "3 to 5 correct values on 6
            // final checked values". Any other outcome counts as Measured only if at least one
            // document was read.
            var outcome = result.Outcome == "validated" && result.Validation is { } validation
                ? new ReadingLearningOutcome(true, "Improved barcode reading for " + plan.Field + ": "
                    + validation.BeforeRight + " to " + validation.AfterRight + " correct values on "
                    + validation.Answers.Count + " final checked values." + retained.Sentence())
                : new ReadingLearningOutcome(false, plan.Field + ": " + LearningHoldNarration.Explain(result.Outcome)
                    + " The current reading is unchanged." + retained.Sentence()) { Measured = result.DocumentsRead > 0 };
            // The with-expression attaches the left-out originals to whichever outcome was built.
            return outcome with { MissingOriginals = retained.LeftOut };
        }
        catch (Exception failure) when (failure is InvalidOperationException or InvalidDataException or IOException
            or TimeoutException)
        {
            // A failure the ledger holds ends this plan for the session; any other is thrown on.
            var kind = LearnerFailureLedger.Kind(failure);
            // OperationCanceledException, including the one raised when the engine becomes busy,
            // is outside the filter. It propagates without marking the plan, so the plan is tried
            // again in a later turn.
            if (!failures.Record("barcode", WorkKeyFor(plan), learnedWhat, kind)) throw;
            attempted.Add(AttemptKey(plan));
            // Measured is false because the failure ended the turn before any measurement could be
            // reported.
            return new ReadingLearningOutcome(false, LearnerFailureLedger.HeldSummary(learnedWhat, kind)) { Measured = false };
        }
    }

    /// <summary>Runs one barcode learning experiment for the requested plan.</summary>
    internal Task<BarcodeExperimentResult> RunBarcodeLearningExperimentAsync(
        string sessionId, string jobId, DedicatedFieldPlan requested, DocumentPipeline pipeline, Func<bool> busy,
        Action<string>? report, CancellationToken token, bool adopt = false) =>
        RunBarcodeLearningExperimentAsync(sessionId, jobId, requested,
            (pages, schema, cancellation) => BarcodeBlindReader.ReadAsync(pipeline, this, jobId, pages, schema, cancellation),
            busy, report, token, adopt);

    /// <summary>
    /// The main experiment. It returns a short outcome string such as "operator-refused",
    /// "originals-missing", "insufficient-independent-originals", "validation-already-reserved" or
    /// "search-already-measured" when it stops early. Otherwise it returns the result of
    /// BarcodeFieldExperiment, with the outcome replaced when the evidence moved or the validation
    /// was already recorded.
    /// </summary>
    internal async Task<BarcodeExperimentResult> RunBarcodeLearningExperimentAsync(
        string sessionId, string jobId, DedicatedFieldPlan requested,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<BarcodeBlindReading>> read,
        Func<bool> busy, Action<string>? report, CancellationToken token, bool adopt = false,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>>? readProduction = null,
        Func<string>? readerIdentity = null, RetainedOriginalCoverage? coverage = null)
    {
        // Treats a busy engine as cancellation, so the experiment yields to foreground work. It
        // throws OperationCanceledException even when the token itself is not cancelled.
        void ThrowIfStopped()
        {
            token.ThrowIfCancellationRequested();
            if (busy()) throw new OperationCanceledException(token);
        }

        // Checks only the token. It is used at points where a busy engine must not abandon work
        // that has already been measured.
        void ThrowIfCancelled() => token.ThrowIfCancellationRequested();

        // A default coverage lets callers that pass none still stop on missing originals.
        coverage ??= new RetainedOriginalCoverage();
        ThrowIfStopped();
        string? productionContext = null;
        // The reader identity is taken once. It feeds the evidence key and turns on the check for
        // reusing a search.
        var readerStamp = readerIdentity?.Invoke();
        string openingJob;
        long openingRevision;
        JobDocumentTypeDefinition type;
        // The transaction is used only to take a consistent snapshot of the owner, the job
        // serialization and the evidence revision, and is rolled back. Publication later compares
        // the snapshot against the current state.
        using (Enter(nameof(RunBarcodeLearningExperimentAsync)))
        {
            using var transaction = _connection.BeginTransaction();
            RequireLearningExperimentOwner(sessionId, jobId, transaction);
            openingJob = JsonSerializer.Serialize(ReadJob(transaction, jobId), _json);
            openingRevision = ReadSuggestionEvidenceRevision(transaction, jobId);
            transaction.Rollback();
            // The plan is resolved again by both keys. If exactly one plan no longer matches, the
            // experiment stops with InvalidOperationException, which the learner ledger may then
            // hold.
            var plans = ReadDedicatedFieldPlans(jobId, true, true).ToArray();
            requested = plans.SingleOrDefault(plan => plan.EvidenceKey == requested.EvidenceKey && plan.SchemaKey == requested.SchemaKey)
                ?? throw new InvalidOperationException("The confirmed learning evidence changed before the experiment.");
            type = ReadJobTypeForExperiment(jobId, requested);
            // The production context key is captured now so publication can refuse the rule if the
            // context changed in between.
            if (readProduction is not null)
                productionContext = ProductionLearningContextKey(jobId, null);
            // These adoption gates apply only without a production reader: lookup rules or maps
            // must be absent, and so must line-items fields. An operator refusal of this field's
            // barcode change ends the experiment before any document is read.
            if (adopt)
            {
                if (readProduction is null)
                    RequireBarcodeComparisonCoverage(null, jobId);
                if (readProduction is null && type.Fields.Any(definition => definition.Kind == "line-items"))
                    throw new InvalidOperationException("This reading change needs a table-aware comparison before adoption.");
                // Single throws unless the job type has exactly one field with the plan's field
                // name.
                if (BarcodeChangeRefused(null, jobId, type.Fields.Single(definition => definition.Name == requested.Field).Id))
                    return new BarcodeExperimentResult("operator-refused", null, [], null, 0);
            }
        }
        // Missing originals are checked before the null plan, so they report "originals-missing"
        // rather than "insufficient-independent-originals". ThrowIfStopped lets this step yield to
        // a busy engine.
        var independent = await ReadIndependentReadingPlanAsync(jobId, requested, ThrowIfStopped, token, false, coverage);
        if (coverage.RefusesAdoption)
            return new BarcodeExperimentResult("originals-missing", null, [], null, 0);
        if (independent is null)
            return new BarcodeExperimentResult("insufficient-independent-originals", null, [], null, 0);
        requested = independent;
        var target = type.Fields.Single(definition => definition.Name == requested.Field);
        var schema = ToDocumentTypeSchema(type);
        // Examples combine the training, search and validation sets. Each document must appear
        // only once across them, because Add throws on a repeated id.
        FieldValueExample[] examples = [.. requested.Training.Concat(requested.Search).Concat(requested.Validation)];
        var originals = new Dictionary<string, DocumentResult>(StringComparer.Ordinal);
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        // Truth is read once for all examples. It is reused both for scoring and for the truth
        // identity in the evidence key.
        var truth = ReadProductionFieldTruth(jobId, type, examples, null);
        foreach (var example in examples)
        {
            ThrowIfStopped();
            // A document that is gone throws InvalidDataException, which the learner ledger may
            // hold.
            var original = ReadDedicatedFieldDocument(jobId, example.BatchId, example.DocumentId)
                ?? throw new InvalidDataException("A confirmed learning document is no longer available.");
            originals.Add(original.Id, original);
            // A fingerprint of each document's pages. It is used to detect holdouts that were
            // already spent and to check that originals are unchanged before publication.
            fingerprints.Add(original.Id, await BarcodeSourceIdentity.ComputeAsync(original.Pages, token));
        }
        // A table trial exists only with a production reader. The using below disposes it at
        // method end and accepts null.
        var tableTrial = readProduction is null
            ? null
            : await OpenProductionTableTrialAsync(jobId, type, originals, token);
        using var tableTrialLease = tableTrial;
        // Unavailable table pages end the run with the same outcome as an already-reserved
        // holdout.
        if (!ProductionTablePagesAvailable(jobId, tableTrial))
            return new BarcodeExperimentResult("validation-already-reserved", null, [], null, 0);
        // Ascending symbology, at most six candidates.
        BarcodeReadingCandidate[] candidates = [.. requested.Training
            .SelectMany(answer => originals[answer.DocumentId].Pages.SelectMany(page => page.Barcodes))
            .Select(barcode => barcode.Symbology)
            .Where(symbology => !string.IsNullOrWhiteSpace(symbology))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(6)
            .Select(symbology => new BarcodeReadingCandidate(symbology, null))];
        // The candidates above come only from barcodes in the training documents, with blanks
        // dropped. For example, training symbologies "QR", "EAN13", "QR" and "" give EAN13 and
        // then QR, each with no prefix.
        var sourceKey = DedicatedSourceKey(originals.Values);
        // Hashes everything the measurement depends on. A different plan, schema, source visit,
        // fingerprint, candidate list, production context, reader, table trial or truth gives a
        // new key, so earlier searches and reservations under the old key no longer match.
        var evidenceKey = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                v = 2,
                plan = requested.EvidenceKey,
                schema = requested.SchemaKey,
                visit = sourceKey,
                fingerprints,
                candidates,
                production = productionContext,
                reader = readerStamp,
                table = tableTrial?.EvidenceKey,
                truth = ScoredTruthIdentity(truth)
            }, _json))));
        // The prefix separates search-only rows from the plain evidence key used for holdout
        // reservations.
        var searchKey = "barcode-search:" + evidenceKey;
        using (Enter(nameof(RunBarcodeLearningExperimentAsync)))
        using (var statement = _connection.CreateCommand())
        {
            ThrowIfCancelled();
            // A search is reused only when a reader identity exists. Before that, the job
            // serialization and evidence revision must still equal the opening snapshot, or the
            // experiment throws rather than trust a stale row.
            if (!string.IsNullOrWhiteSpace(readerStamp))
            {
                if (JsonSerializer.Serialize(ReadJob(jobId), _json) != openingJob
                    || ReadSuggestionEvidenceRevision(null, jobId) != openingRevision)
                    throw new InvalidOperationException(
                        "Confirmed barcode evidence changed before reusing the comparison.");
                // Looks for an unapplied 'search-held' row with the same search key and schema
                // whose stored targetFieldId is this field. A match returns without any reads,
                // with ReaderInvocations set to 0.
                statement.CommandText = """
                    SELECT 1 FROM learning_field_results WHERE job_id=$job AND evidence_key=$search
                      AND schema_key=$schema AND outcome='search-held' AND applied=0
                      AND json_extract(result_json,'$.targetFieldId')=$field LIMIT 1;
                    """;
                statement.Parameters.AddWithValue("$job", jobId);
                statement.Parameters.AddWithValue("$search", searchKey);
                statement.Parameters.AddWithValue("$schema", requested.SchemaKey);
                statement.Parameters.AddWithValue("$field", target.Id);
                if (statement.ExecuteScalar() is not null)
                    return new BarcodeExperimentResult("search-already-measured", null, [], null, 0) { ReaderInvocations = 0 };
                // The command is reused for the reservation query, so the previous parameters must
                // be cleared first.
                statement.Parameters.Clear();
            }
            // Matches either a reservation for this field and evidence key, or any validation
            // document already used as a final source for this field. A final source matches by id
            // or by fingerprint, and the fingerprint is compared without case. Either match keeps
            // the holdout from being spent twice.
            statement.CommandText = """
                SELECT 1 FROM learning_barcode_reservations WHERE job_id=$job AND field_id=$field AND evidence_key=$key
                UNION ALL SELECT 1 FROM learning_barcode_final_sources WHERE job_id=$job AND field_id=$field
                  AND (document_id IN (SELECT value FROM json_each($documents))
                    OR source_fingerprint COLLATE NOCASE IN (SELECT value FROM json_each($sources))) LIMIT 1;
                """;
            statement.Parameters.AddWithValue("$job", jobId);
            statement.Parameters.AddWithValue("$field", target.Id);
            statement.Parameters.AddWithValue("$key", evidenceKey);
            // Serialized as JSON arrays so that json_each can expand them inside the IN clauses.
            statement.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(requested.Validation.Select(row => row.DocumentId)));
            statement.Parameters.AddWithValue("$sources", JsonSerializer.Serialize(requested.Validation.Select(row => fingerprints[row.DocumentId])));
            if (statement.ExecuteScalar() is not null)
                return new BarcodeExperimentResult("validation-already-reserved", null, [], null, 0);
        }
        // Two callbacks are passed: one reads a document with the supplied reader, and the other
        // reserves the validation holdout for a winning candidate. The production reader and table
        // truth are passed only when they exist.
        var result = await BarcodeFieldExperiment.RunAsync(
            schema, target.Id,
            [.. requested.Training.Select(answer => answer.DocumentId)], [.. requested.Search.Select(answer => answer.DocumentId)],
            [.. requested.Validation.Select(answer => answer.DocumentId)], fingerprints,
            candidates,
            async (documentId, cancellation) =>
            {
                // Each document read can yield to a busy engine before any work starts.
                ThrowIfStopped();
                report?.Invoke("Checking a reading improvement for " + requested.Field);
                var reading = await read(originals[documentId].Pages, schema, cancellation);
                // Pairs the fresh reading with the stored truth for that document and with the
                // fingerprint the reader reports.
                return new BarcodeReplayDocument(documentId, reading.Pages, reading.Answer, truth[documentId], reading.SourceFingerprint);
            },
            (winner, documentIds, cancellation) =>
            {
                // The holdout is reserved under the store guard, once the table trial is known
                // to be current, so the reservation matches the state that was checked.
                using var guard = Enter(nameof(RunBarcodeLearningExperimentAsync));
                ThrowIfStopped();
                RequireProductionTableTrialCurrent(jobId, tableTrial);
                // Each final source is recorded as a document id with its fingerprint, which is
                // the pair that the reservation query above matches on. Task.FromResult wraps the
                // result because the reservation runs synchronously while the guard is held.
                return Task.FromResult(ReserveBarcodeValidation(sessionId, jobId, target.Id, evidenceKey, winner,
                    [.. documentIds.Select(id => new BarcodeFinalSource(id, fingerprints[id]))], cancellation,
                    tableTrial?.FinalPages(documentIds)));
            }, token,
            readProduction is null ? null : (string documentId, DocumentTypeSchema productionSchema, CancellationToken cancellation) =>
                readProduction(originals[documentId].Pages, productionSchema, cancellation),
            truth,
            tableTrial?.Truth);
        // A busy engine here abandons the run before anything is written.
        ThrowIfStopped();
        // Captures what the measurement rested on: the opening job, the production context, the
        // table trial, the type, the examples and the truth identity. MeasuredEvidenceUnchanged
        // can then compare these inside later transactions.
        var measured = new MeasuredReadingEvidence(openingJob, productionContext,
            tableTrial, type, examples, ScoredTruthIdentity(truth));
        // A search that measured something but produced no validation is still recorded. If the
        // evidence moved meanwhile, it is recorded under MeasuredEvidenceChangedOutcome, and that
        // outcome is returned.
        if (result.Validation is null && result.Search.Count > 0)
        {
            ThrowIfCancelled();
            using (Enter(nameof(RunBarcodeLearningExperimentAsync)))
            using (var transaction = _connection.BeginTransaction())
            {
                RequireLearningExperimentOwner(sessionId, jobId, transaction);
                if (!MeasuredEvidenceUnchanged(transaction, jobId, measured))
                    result = result with { Outcome = MeasuredEvidenceChangedOutcome };
                using var statement = _connection.CreateCommand();
                statement.Transaction = transaction;
                // Judged, before_right, after_right, regressions and applied are all stored as 0
                // for a search-only row. ON CONFLICT DO NOTHING keeps the first row when the
                // table's constraints already hold one for it.
                statement.CommandText = """
                    INSERT INTO learning_field_results(session_id,job_id,document_type,field_name,evidence_key,schema_key,
                        recorded_at,outcome,model_reads,judged,before_right,after_right,regressions,applied,plan_json,result_json)
                    VALUES($session,$job,$type,$field,$key,$schema,$at,$outcome,$reads,0,0,0,0,0,$plan,$result)
                    ON CONFLICT DO NOTHING;
                    """;
                statement.Parameters.AddWithValue("$session", sessionId);
                statement.Parameters.AddWithValue("$job", jobId);
                statement.Parameters.AddWithValue("$type", requested.DocumentType);
                statement.Parameters.AddWithValue("$field", requested.Field);
                statement.Parameters.AddWithValue("$key", searchKey);
                statement.Parameters.AddWithValue("$schema", requested.SchemaKey);
                statement.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
                statement.Parameters.AddWithValue("$outcome", result.Outcome);
                // A search row must carry its reader count. A missing count throws instead of
                // recording an unknown cost.
                statement.Parameters.AddWithValue("$reads",
                    result.ReaderInvocations ?? throw new InvalidDataException("The barcode search did not record its reader invocations."));
                statement.Parameters.AddWithValue("$plan", JsonSerializer.Serialize(requested, _json));
                statement.Parameters.AddWithValue("$result", JsonSerializer.Serialize(new BarcodeSearchReceipt(
                    target.Id, result), _json));
                statement.ExecuteNonQuery();
                // Cancellation after the insert but before Commit leaves the row uncommitted.
                token.ThrowIfCancellationRequested();
                transaction.Commit();
            }
        }
        if (result.Validation is not null)
        {
            // Each distinct source file, with paths normalized to full form and compared without
            // case, is held open read-only with FileShare.Read. The fingerprint re-check and
            // publication below then see files that cannot be opened for writing.
            var readers = new List<FileStream>();
            try
            {
                foreach (var path in originals.Values.SelectMany(document => document.Pages)
                    .Select(page => Path.GetFullPath(page.SourcePath))
                    .Distinct(StringComparer.OrdinalIgnoreCase))
                    readers.Add(new(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                // Fingerprints are recomputed from the pinned files. Any difference from those
                // measured earlier stops publication with InvalidDataException.
                foreach (var (documentId, document) in originals)
                    if (await BarcodeSourceIdentity.ComputeAsync(document.Pages, token) != fingerprints[documentId])
                        throw new InvalidDataException("Original learning documents changed before publication.");
                ThrowIfStopped();
                var measuredChanged = false;
                // The publish callback is supplied only when adopting. It re-checks the measured
                // evidence inside the transaction and publishes the rule only if that evidence is
                // unchanged. If the core call returns false, the result becomes
                // "validation-already-recorded" before the flag is considered.
                if (!CompleteBarcodeValidationCore(sessionId, jobId, target.Id, evidenceKey, result,
                    adopt ? (SqliteTransaction transaction) =>
                    {
                        if (!MeasuredEvidenceUnchanged(transaction, jobId, measured))
                        {
                            measuredChanged = true;
                            return false;
                        }
                        PublishBarcodeRule(transaction, jobId, type.Id, target.Id, openingJob, evidenceKey, result,
                            productionContext, tableTrial);
                        return true;
                    } : null, token))
                    return result with { Outcome = "validation-already-recorded" };
                // The callback's changed-evidence flag is read only after the core call returned
                // true.
                if (measuredChanged)
                    return result with { Outcome = MeasuredEvidenceChangedOutcome };
            }
            finally
            {
                // The streams are released whether publication succeeds or throws.
                foreach (var stream in readers) stream.Dispose();
            }
        }
        // Covers search-only runs, runs without a winner and successful validations.
        return result;
    }

    /// <summary>
    /// Runs inside the caller's validation transaction. It repeats the opening gates against
    /// committed state, then creates the suggestion, applies it to the job, saves a new job version
    /// and records the decision.
    /// </summary>
    private void PublishBarcodeRule(
        SqliteTransaction transaction, string jobId, string typeId, string fieldId, string openingJob, string evidenceKey,
        BarcodeExperimentResult result, string? productionContext = null, ProductionTableTrial? tableTrial = null)
    {
        // A job that disappeared since the experiment began throws instead of publishing.
        var job = ReadJob(transaction, jobId)
            ?? throw new InvalidDataException("The learning job no longer exists.");
        // Whole serialized setup — also what a reading makes visible — not only
        // its fields: a declared layout_fields edit in between (or its version
        // metadata) would otherwise be silently overwritten below.
        if (JsonSerializer.Serialize(job, _json) != openingJob)
            throw new InvalidOperationException("The setup changed. No barcode rule was adopted.");
        // The same adoption gate as at the start, now checked within the transaction. Without a
        // production context, lookups and maps must be absent; with one, the context key must
        // still match.
        if (productionContext is null)
            RequireBarcodeComparisonCoverage(transaction, jobId);
        else if (ProductionLearningContextKey(jobId, transaction) != productionContext)
            throw new InvalidOperationException("The production reading context changed before barcode publication.");
        RequireProductionTableTrialCurrent(jobId, tableTrial, transaction);
        var barcode = result.Winner;
        // An operator refusal recorded during the experiment still blocks publication.
        if (BarcodeChangeRefused(transaction, jobId, fieldId))
            throw new InvalidOperationException("An earlier operator decision prevents this automatic reading change.");
        // The candidate identity and truth denominator are field specific.
        var key = $"barcode-field:{typeId}:{fieldId}:{barcode.Symbology.ToLowerInvariant()}:{evidenceKey}";
        var measurement = result.Validation!;
        // Support counts only the answers for this field, and the rate divides AfterRight by the
        // answer count. For example, 4 right among 5 answers gives 0.8. With type "t1", field "f1"
        // and symbology "QR", the key becomes "barcode-field:t1:f1:qr:" followed by the evidence
        // key.
        var candidate = new SuggestionCandidateDraft(key, "barcode-field", "Improved barcode reading",
            "Validated against independent confirmed documents.",
            measurement.Answers.Count(answer => answer.FieldId == fieldId),
            (double)measurement.AfterRight / measurement.Answers.Count, typeId, fieldId,
            JsonSerializer.Serialize(new BarcodeFieldSuggestionPayload(typeId, fieldId, barcode.Symbology, barcode.Prefix), _json),
            JsonSerializer.Serialize(new { evidenceKey, measured = result }, _json));
        // After the upsert, the candidate's id is read back by job and key, because the upsert may
        // have matched an existing row.
        UpsertSuggestionCandidate(transaction, jobId, candidate);

        using var statement = _connection.CreateCommand();
        statement.Transaction = transaction;
        statement.CommandText = "SELECT candidate_id FROM suggestion_candidates WHERE job_id=$job AND suggestion_key=$key;";
        statement.Parameters.AddWithValue("$job", jobId);
        statement.Parameters.AddWithValue("$key", key);
        var id = (string?)statement.ExecuteScalar()!;
        var row = ReadSuggestionCandidate(transaction, jobId, id);
        // Only a pending candidate may be applied. The exception aborts publication.
        if (row.Suggestion.Status != Pending)
            throw new InvalidOperationException("The reading rule is no longer pending.");
        // The payload is applied to the job read in this transaction, validated, and saved as a
        // new version whose reason names the suggestion key.
        var changed = ApplySuggestionPayload(job, row);
        ValidateJob(changed);
        var version = SaveJobCore(transaction, changed, "suggestion-applied:" + key);
        var at = DateTimeOffset.UtcNow;
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        // Marking the candidate applied also clears any snooze.
        update.CommandText = "UPDATE suggestion_candidates SET status='applied',snoozed_until=NULL,updated_at=$at WHERE candidate_id=$id;";
        update.Parameters.AddWithValue("$at", at.ToString("O"));
        update.Parameters.AddWithValue("$id", id);
        update.ExecuteNonQuery();
        // The decision stores the job as it was before the change together with the new version,
        // marked as "self-apply".
        InsertSuggestionDecision(transaction, row, version.SchemaVersion, "self-apply", JsonSerializer.Serialize(job, _json), JsonSerializer.Serialize(version, _json), at);
    }

    /// <summary>
    /// Only earlier refusals of "barcode-field" changes for this field count. A null transaction is
    /// used for the check made before the experiment starts.
    /// </summary>
    private bool BarcodeChangeRefused(SqliteTransaction transaction, string jobId, string fieldId) =>
        OperatorRefusedChange(transaction, jobId, fieldId, ["barcode-field"], null);

    /// <summary>
    /// A reading change must be reviewable blind: sample matching
    /// and lookup seeding apply barcode evidence to job mappings the lookup-free
    /// comparison never judged, and the bundle replay fillers evaluate barcode
    /// lookups from their own rules — which the replay frame excludes outright.
    /// </summary>
    private void RequireBarcodeComparisonCoverage(SqliteTransaction transaction, string jobId)
    {
        // Adds up lookup rules, the job's own layout field maps and inherited layout field maps.
        // Any nonzero total blocks adoption.
        using var statement = _connection.CreateCommand();
        statement.Transaction = transaction;
        statement.CommandText = """
            SELECT (SELECT COUNT(*) FROM lookup_rules WHERE job_id=$job)
                 + (SELECT COUNT(*) FROM layout_field_maps WHERE job_id=$job)
                 + (SELECT COUNT(*) FROM inherited_layout_field_maps WHERE job_id=$job);
            """;
        statement.Parameters.AddWithValue("$job", jobId);
        if (Convert.ToInt64(statement.ExecuteScalar()) != 0)
            throw new InvalidOperationException(
                "This reading path needs a lookup/map-aware comparison before adoption.");
    }

    /// <summary>
    /// Validation is account-bound: the claimed document identities and their
    /// source names commit atomically, so an abandoned work item cannot later
    /// spend the holdout. Returns true if this caller's reservation
    /// committed, false if the work item re-ran against already-reserved pages.
    /// </summary>
    internal bool CompleteBarcodeValidation(
        string sessionId, string jobId, string fieldId, string evidenceKey, BarcodeExperimentResult result,
        CancellationToken cancellationToken = default) =>
        CompleteBarcodeValidationCore(sessionId, jobId, fieldId, evidenceKey, result, null, cancellationToken);
}
