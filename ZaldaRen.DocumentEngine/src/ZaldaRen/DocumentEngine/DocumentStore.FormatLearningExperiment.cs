/*
 * Runs one format-learning comparison for a single field of a job, from confirmed evidence to a
 * recorded or published result. It takes a read-only snapshot of the job and evidence revision,
 * swaps the requested plan for the current confirmed plan and then for an independent-originals
 * plan, builds candidates, and fingerprints every original document. Those fingerprints, the
 * candidates and the reader context are hashed into an evidence key that identifies the
 * comparison, guards earlier measurements and validation reservations, and ties the frozen
 * experiment to its reservation. After `FieldFormatExperiment.RunAsync`, a search-only result is
 * recorded, or the originals are re-fingerprinted under read locks before validation is completed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    public async Task<FieldFormatExperimentResult> RunFormatLearningExperimentAsync(
        string jobId,
        DedicatedFieldPlan requested,
        FrozenExperiment frozen,
        Func<bool> busy,
        Action<string> report,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<BarcodeBlindReading>> read,
        CancellationToken token,
        Func<string?>? readerIdentity = null,
        string? sessionId = null,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>>? readProduction = null,
        RetainedOriginalCoverage? coverage = null)
    {
        coverage ??= new RetainedOriginalCoverage();
        // Whenever `busy()` reports true, this throws an `OperationCanceledException`: the token's
        // own if it is cancelled, otherwise a new one.
        void CancelIfStopped()
        {
            if (busy()) { token.ThrowIfCancellationRequested(); throw new OperationCanceledException(); }
        }
        // Pass `guarded: true` only when the caller already holds `Enter`; otherwise the ownership
        // check takes the lock itself.
        void RequireOwnership(bool guarded)
        {
            CancelIfStopped();
            if (guarded)
            {
                RequireLearningExperimentOwner(sessionId!, jobId, null!);
                return;
            }
            using (Enter(nameof(RunFormatLearningExperimentAsync)))
                RequireLearningExperimentOwner(sessionId!, jobId, null!);
        }
        CancelIfStopped();
        string? productionContext = null;
        var readerStamp = readerIdentity?.Invoke();
        string openingJob;
        long openingEvidenceRevision;
        JobDocumentTypeDefinition type;
        // The transaction only gives the job read and the evidence revision one consistent view;
        // it is rolled back, so nothing is written. `openingJob` and `openingEvidenceRevision` are
        // compared again before reuse and adoption.
        using (Enter(nameof(RunFormatLearningExperimentAsync)))
        using (var transaction = _connection.BeginTransaction())
        {
            RequireLearningExperimentOwner(sessionId, jobId, transaction);
            openingJob = JsonSerializer.Serialize(ReadJob(transaction, jobId), _json);
            openingEvidenceRevision = ReadSuggestionEvidenceRevision(transaction, jobId);
            transaction.Rollback();
            var evidence = ReadDedicatedFieldPlans(jobId, true, false);
            // The caller's plan is replaced by the current confirmed plan for the same field and
            // document type; `SingleOrDefault` also throws when more than one plan matches.
            requested = evidence.SingleOrDefault(plan => plan.Field == requested.Field
                    && plan.DocumentType == requested.DocumentType)
                ?? throw new InvalidOperationException("The confirmed format evidence changed.");
            type = ReadJobTypeForExperiment(jobId, requested);
            // Without a production reader the barcode comparison must have coverage; with one, a
            // context key is kept and later folded into the evidence key.
            if (readProduction is null) RequireBarcodeComparisonCoverage(null, jobId);
            else productionContext = ProductionLearningContextKey(jobId, null);
            // Line-item fields can only be compared through the production reader, so they are
            // rejected when it is absent.
            if (readProduction is null &&
                type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(
                    "This format change needs a table-aware comparison.");
            // `Single` throws if the type has no field with the requested name; a refused change
            // is recorded and returned before any reading.
            if (FormatChangeRefused(null, jobId, type.Fields.Single(
                field => string.Equals(field.Name, requested.Field, StringComparison.OrdinalIgnoreCase)).Id))
            {
                var refused = new FieldFormatExperimentResult(
                    "operator-refused", null, [], null, 0);
                RecordFormatResult(sessionId, jobId, requested, refused, token);
                return refused;
            }
        }
        var independent = await ReadIndependentReadingPlanAsync(
            jobId, requested, () => CancelIfStopped(), token, coverage: coverage);
        // Unlike the other early exits, this outcome is returned without calling
        // `RecordFormatResult`.
        if (coverage.RefusesAdoption)
            return new FieldFormatExperimentResult("originals-missing", null, [], null, 0);
        if (independent is null)
        {
            var insufficient = new FieldFormatExperimentResult(
                "insufficient-independent-originals", null, [], null, 0);
            RecordFormatResult(sessionId, jobId, requested, insufficient, token);
            return insufficient;
        }
        // From here on, training, search and validation rows come from the independent plan.
        requested = independent;

        JobFieldDefinition target;
        IReadOnlyList<FieldFormatCandidate> candidates;
        using (Enter(nameof(RunFormatLearningExperimentAsync)))
        {
            target = type.Fields.Single(field => string.Equals(field.Name, requested.Field, StringComparison.OrdinalIgnoreCase));
            candidates = BuildFieldFormatCandidates(
                target, requested, IsAutomaticallyOwnedFormat(null, jobId, type.Id, target));
        }
        if (candidates.Count == 0)
        {
            var none = new FieldFormatExperimentResult("no-candidates", null, [], null, 0);
            RecordFormatResult(sessionId, jobId, requested, none, token);
            return none;
        }
        target = type.Fields.Single(field => string.Equals(field.Name, requested.Field, StringComparison.OrdinalIgnoreCase));
        var documentType = ToDocumentTypeSchema(type);
        // Keys are document ids, so `Add` throws if the same document appears in more than one of
        // the three row sets.
        var originals = new Dictionary<string, DocumentResult>(StringComparer.Ordinal);
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        var scoredTruth = ReadProductionFieldTruth(
            jobId, type,
            requested.Training.Concat(requested.Search).Concat(requested.Validation), transaction: null);
        foreach (var row in requested.Training.Concat(requested.Search).Concat(requested.Validation))
        {
            CancelIfStopped();
            var document = ReadDedicatedFieldDocument(jobId, row.BatchId, row.DocumentId)
                ?? throw new InvalidDataException("A confirmed format document is unavailable.");
            originals.Add(document.Id, document);
            // Each fingerprint is computed from the document's pages; it is checked again before
            // publication to detect changed originals.
            fingerprints.Add(document.Id, await BarcodeSourceIdentity.ComputeAsync(
                document.Pages, token));
        }

        // The table trial exists only with a production reader and is disposed in the outer
        // `finally`.
        ProductionTableTrial? tableTrial =
            readProduction is null
                ? null
                : await OpenProductionTableTrialAsync(
                    jobId, type, originals, token);
        try
        {
        // SHA-256 over the serialized inputs, rendered as 64 hex characters. A change to any
        // fingerprint, candidate, reader stamp, table key or truth identity gives a different key,
        // so a stale comparison cannot match an earlier reservation or held search result.
        var evidenceKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            kind = "field-format",
            version = 2,
            requested.EvidenceKey,
            requested.SchemaKey,
            fingerprints,
            candidates,
            productionContext,
            reader = readerStamp,
            table = tableTrial?.EvidenceKey,
            scoredTruth = ScoredTruthIdentity(scoredTruth)
        }, _json))));
        // Pairs each validation document with its fingerprint, so a reservation covers both the id
        // and the content.
        var barcodeFinalSources = requested.Validation
            .Select(row => new BarcodeFinalSource(row.DocumentId, fingerprints[row.DocumentId]))
            .ToArray();
        var productionFinalPages = tableTrial?.FinalPages(requested.Validation.Select(row => row.DocumentId).ToArray());
        // `resumed` is true when the frozen experiment continues an earlier pass; it decides below
        // whether reservation conflicts block the run.
        var resumed = BeginFrozen(
            frozen, sessionId, jobId, target.Id, evidenceKey, openingJob,
            requested, barcodeFinalSources, productionFinalPages);
        if (!resumed && !ProductionTablePagesAvailable(jobId, tableTrial))
            return new FieldFormatExperimentResult(
                "validation-already-reserved", null, [], null, 0);
        using (Enter(nameof(RunFormatLearningExperimentAsync)))
        using (var command = _connection.CreateCommand())
        {
            RequireOwnership(guarded: true);
            // Reusing a held search result needs a reader stamp and an unchanged job and evidence
            // revision since the opening snapshot.
            if (!string.IsNullOrWhiteSpace(readerStamp))
            {
                if (JsonSerializer.Serialize(ReadJob(jobId), _json) != openingJob ||
                    ReadSuggestionEvidenceRevision(null, jobId) != openingEvidenceRevision)
                    throw new InvalidOperationException(
                        "Confirmed format evidence changed before reusing the comparison.");
                // Matches the `SearchContextKey` that the search-only branch stores when a reader
                // stamp exists, so an identical search is not measured twice.
                command.CommandText = """
SELECT 1 FROM learning_field_results WHERE job_id=$job AND schema_key=$schema
  AND outcome='search-held' AND applied=0 AND evidence_key LIKE 'format:%'
  AND json_extract(result_json,'$.searchContextKey')=$key
  AND json_extract(result_json,'$.targetFieldId')=$field LIMIT 1;
""";
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$schema", requested.SchemaKey);
                command.Parameters.AddWithValue("$key", evidenceKey);
                command.Parameters.AddWithValue("$field", target.Id);
                if (command.ExecuteScalar() is not null)
                    return new FieldFormatExperimentResult(
                        "search-already-measured", null, [], null, 0);
                // The next query re-adds `$job`, `$field` and `$key`; without clearing, those
                // names would be added a second time.
                command.Parameters.Clear();
            }
            // Blocks a fresh run if this key is already reserved, or if any validation document id
            // or fingerprint (compared case-insensitively) is already a final source for this
            // field. For example, a validation document already held as a final source for the
            // field stops the run even under a new key.
            command.CommandText = """
SELECT 1 FROM learning_barcode_reservations WHERE job_id=$job AND field_id=$field AND evidence_key=$key
UNION ALL SELECT 1 FROM learning_barcode_final_sources WHERE job_id=$job AND field_id=$field
  AND (document_id IN (SELECT value FROM json_each($documents))
    OR source_fingerprint COLLATE NOCASE IN (SELECT value FROM json_each($sources))) LIMIT 1;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$field", target.Id);
            command.Parameters.AddWithValue("$key", evidenceKey);
            command.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(
                requested.Validation.Select(row => row.DocumentId)));
            command.Parameters.AddWithValue("$sources", JsonSerializer.Serialize(
                requested.Validation.Select(row => fingerprints[row.DocumentId])));
            // Because of the short circuit, the query is only executed for a fresh run; a resumed
            // run continues with its own reservation.
            if (!resumed && command.ExecuteScalar() is not null)
                return new FieldFormatExperimentResult(
                    "validation-already-reserved", null, [], null, 0);
        }

        var result = await FieldFormatExperiment.RunAsync(
            documentType,
            target.Id,
            requested.Training.Select(row => row.DocumentId).ToArray(),
            requested.Search.Select(row => row.DocumentId).ToArray(),
            requested.Validation.Select(row => row.DocumentId).ToArray(),
            fingerprints,
            scoredTruth,
            candidates,
            (documentId, schema, ct) => read(originals[documentId].Pages, schema, ct),
            (candidate, ids, ct) =>
            {
                // The final set is reserved for the winner before it is read. A resumed pass takes
                // over its own unfinished reservation; a fresh reservation seals the frozen
                // experiment to it.
                using var guard = Enter(nameof(RunFormatLearningExperimentAsync));
                RequireOwnership(guarded: true);
                // Only the documents the experiment asks to validate are reserved, not the whole
                // validation set.
                var finals = barcodeFinalSources.Where(row => ids.Contains(row.DocumentId)).ToArray();
                var pages = tableTrial?.FinalPages(ids);
                if (resumed)
                    return Task.FromResult(OwnUnfinishedScalarReservation(sessionId!, jobId, target.Id, evidenceKey,
                        frozen.Reservation!, JsonSerializer.Serialize(new { kind = "field-format", candidate }, _json),
                        finals, pages ?? new Dictionary<string, IReadOnlyList<string>>()));
                // `frozen.Seal` runs only when the reservation succeeded and its id can be read
                // back.
                var reserved = ReserveFormatValidation(sessionId!, jobId, target.Id, evidenceKey, candidate, finals, ct, pages);
                if (reserved && ScalarReservationId(sessionId!, jobId, target.Id, evidenceKey) is { } reservation)
                    frozen.Seal(reservation);
                return Task.FromResult(reserved);
            }, token,
            readProduction is null
                ? null
                : (documentId, schema, ct) => readProduction(originals[documentId].Pages, schema, ct),
            tableTrial?.Truth);
        // The experiment awaited readers for a long time, so ownership and the busy state are
        // checked again before anything is recorded.
        RequireOwnership(guarded: false);
        // The snapshot of job, context, table trial, type, rows and truth that must still hold in
        // the later record or adopt transaction.
        var measured = new MeasuredReadingEvidence(
            openingJob, productionContext, tableTrial, type,
            [.. requested.Training, .. requested.Search, .. requested.Validation],
            ScoredTruthIdentity(scoredTruth));
        // No validation result means nothing is published: the result is recorded as search
        // evidence, or marked as changed if the evidence moved during the run.
        if (result.Validation is null)
        {
            RequireOwnership(guarded: false);
            using var guard = Enter(nameof(RunFormatLearningExperimentAsync));
            bool current;
            using (var transaction = _connection.BeginTransaction())
            {
                current = MeasuredEvidenceUnchanged(
                    transaction, jobId, measured);
                transaction.Rollback();
            }
            result = current
                ? result with
                {
                    SearchContextKey = string.IsNullOrWhiteSpace(readerStamp)
                        ? null : evidenceKey
                }
                : result with { Outcome = MeasuredEvidenceChangedOutcome };
            RecordFormatResult(sessionId, jobId, requested, result, token);
            return result;
        }
        var sources = new List<FileStream>();
        try
        {
            // Each distinct source file is opened with `FileShare.Read`, so other handles may read
            // but not write it until completion ends; paths are made full and deduplicated
            // case-insensitively.
            foreach (var path in originals.Values.SelectMany(document => document.Pages)
                .Select(page => Path.GetFullPath(page.SourcePath)).Distinct(StringComparer.OrdinalIgnoreCase))
                sources.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            // With the files held, fingerprints are recomputed; any difference from the ones used
            // in the comparison stops publication.
            foreach (var (documentId, document) in originals)
            {
                if (await BarcodeSourceIdentity.ComputeAsync(document.Pages, token) !=
                    fingerprints[documentId])
                    throw new InvalidDataException(
                        "Original format documents changed before publication.");
            }
            RequireOwnership(guarded: false);
            // The callback re-checks the measured evidence inside the completion transaction, so
            // adoption and the check share one view. A false return means the validation was
            // already completed, and the result is returned with that outcome.
            if (!CompleteFormatValidationCore(
                    sessionId, jobId, target.Id, evidenceKey, result,
                    transaction =>
                    {
                        if (!MeasuredEvidenceUnchanged(transaction, jobId, measured))
                            throw new InvalidOperationException(
                                "Confirmed format evidence changed before adoption.");
                    }, token))
                return result with { Outcome = "validation-already-recorded" };
        }
        finally { foreach (var source in sources) source.Dispose(); }
        // Reached only after validation was completed under this call.
        return result;
        }
        finally { tableTrial?.Dispose(); }
    }
}
