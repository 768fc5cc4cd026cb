/*
 * Checks a table-repair experiment result for internal consistency and records it once against a
 * reservation made earlier, and works out which batch documents to recommend for table teaching.
 * ReserveTableRepairValidation stores candidate JSON built from the champion and winner settings.
 * CompleteTableRepairValidationCore later finds that reservation by session, job, field and
 * evidence key, requires the same candidate JSON and the same final document set, and writes the
 * result inside one transaction held under the Enter guard. The teaching methods do no work unless
 * layout learning is caught up and has no recorded error.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Returns false when the reservation already holds a result and true when this call wrote it.
    /// Any inconsistency throws before the guard or transaction is taken. After that, a throw or a
    /// cancellation leaves the transaction uncommitted.
    /// </summary>
    private bool CompleteTableRepairValidationCore(
        string sessionId, string jobId, string fieldId, string evidenceKey,
        TableRepairReplay.Settings champion, TableRepairExperiment.Result result,
        CancellationToken token, TableRepairEvidence? expectedEvidence,
        Action? beforeTransaction,
        Action<SqliteTransaction, TableRepairExperiment.Result>? onCompleted)
    {
        // Serialized now so it can be compared as text with the evidence re-read inside the
        // transaction.
        var expectedEvidenceJson = expectedEvidence is null
            ? null : JsonSerializer.Serialize(expectedEvidence, _json);
        var expectedTypeId = expectedEvidence?.Type.Id;
        // This JSON, with Adopted forced to false, is what gets stored. Reading it back means
        // every later check sees exactly the stored values.
        var preResultJson = JsonSerializer.Serialize(result with { Adopted = false }, _json);
        result = JsonSerializer.Deserialize<TableRepairExperiment.Result>(preResultJson, _json)
            ?? throw new InvalidDataException("Table repair results are unavailable.");
        // A result is rejected when it has no winner or its winner is the champion. It is also
        // rejected when its outcome is not one of the three names, or when its search does not
        // hold one to three entries.
        var noOp = result.Winner is null || result.Winner == champion;
        var rejected = noOp ||
            result.Outcome is not ("validated" or "validation-held" or "collateral-held") ||
            result.Search.Count is < 1 or > 3;
        // Unless the outcome is collateral-held, "validated" must match Passes(Final). For
        // example, "validation-held" with passing final scores throws here.
        if (rejected || result.Search.Any(x => x.Candidate == champion || !ValidTableRepairScores(x.Scores)) ||
            result.Search.Select(x => x.Candidate).Distinct().Count() != result.Search.Count ||
            !ValidTableRepairScores(result.Final) ||
            result.Outcome != "collateral-held" && (result.Outcome == "validated") != TableRepairExperiment.Passes(result.Final))
            throw new InvalidDataException("The table repair result is incomplete or inconsistent.");
        // A null collateral list counts as empty, which then requires that the outcome is not
        // collateral-held.
        var collateral = result.Collateral ?? [];
        var positive = collateral.Any(x => x.RegressedFields > 0 || x.NewFindings > 0);
        // Collateral-held must hold exactly when some collateral document regressed or gained
        // findings. Each document must also stay within its bounds: with ConfirmedFields 10 and
        // AfterCorrectFields 8, RegressedFields may be at most 2, and never more than
        // BeforeCorrectFields. When evidence is given, the collateral documents must be exactly
        // the evidence's scalar collateral documents.
        if (result.Outcome == "collateral-held" != positive ||
            collateral.Select(x => x.DocumentId).Distinct(StringComparer.Ordinal).Count() != collateral.Count ||
            collateral.Any(x => x.ConfirmedFields <= 0 || x.BeforeCorrectFields < 0 ||
                x.AfterCorrectFields < 0 || x.BeforeCorrectFields > x.ConfirmedFields ||
                x.AfterCorrectFields > x.ConfirmedFields || x.RegressedFields < 0 ||
                x.RegressedFields > x.BeforeCorrectFields ||
                x.RegressedFields > x.ConfirmedFields - x.AfterCorrectFields ||
                x.UnconfirmedFields < 0 || x.NewFindings < 0) ||
            expectedEvidence is not null && !expectedEvidence.ScalarCollateral
                .Select(x => x.DocumentId).ToHashSet(StringComparer.Ordinal)
                .SetEquals(collateral.Select(x => x.DocumentId)) ||
            expectedEvidence is not null && collateral.Any(x =>
            {
                // The set check before this lambda guarantees a match. A document id listed twice
                // in the evidence would make Single throw InvalidOperationException.
                var truth = expectedEvidence.ScalarCollateral.Single(
                    d => d.DocumentId == x.DocumentId).Truth;
                // Only non-line-items fields count, compared case-insensitively. With 7 such
                // fields and 5 truth fields, ConfirmedFields must be 5 and UnconfirmedFields 2.
                var schemaFields = expectedEvidence.Type.Fields.Count(
                    f => !f.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase));
                return x.ConfirmedFields != truth.Fields.Count ||
                    x.UnconfirmedFields != schemaFields - truth.Fields.Count;
            }))
            throw new InvalidDataException("The table repair collateral coverage is incomplete or inconsistent.");
        // Search candidates were checked as distinct above, so at most one entry can match the
        // winner. That entry must pass on its own scores.
        var winner = result.Search.SingleOrDefault(x => x.Candidate == result.Winner);
        if (winner is null || !TableRepairExperiment.Passes(winner.Scores))
            throw new InvalidDataException("The table repair result has no successful search winner.");
        // The baseline key is the scored document; every candidate must score this same
        // population so the comparison is fair.
        var baseline = winner.Scores.Select(x => x.Table.DocumentId).ToHashSet(StringComparer.Ordinal);
        var searched = winner.Scores.Select(x => x.Table.DocumentId).ToHashSet(StringComparer.Ordinal);
        // This is the set of final documents, which must later equal the reserved final sources
        // exactly.
        var final = result.Final.Select(x => x.Table.DocumentId).ToHashSet(StringComparer.Ordinal);
        // Whenever evidence is supplied, a training comparison is required.
        if (expectedEvidence is not null && result.Training is null)
            throw new InvalidDataException("A stored table experiment must retain its training comparison.");
        // Training scores must be valid, must pass, and must use no search or final document.
        if (result.Training is { } training &&
            (!ValidTableRepairScores(training) || !TableRepairExperiment.Passes(training) ||
             training.Any(x => searched.Contains(x.Table.DocumentId) || final.Contains(x.Table.DocumentId))))
            throw new InvalidDataException("Table training must pass independently of search and final documents.");
        // ReaderCalls must equal the searched plus final document counts, for example 4 + 5 = 9.
        // Every search entry must also score exactly the winner's document set.
        if (searched.Overlaps(final) || result.ReaderCalls != searched.Count + final.Count ||
            result.Search.Any(x => !baseline.SetEquals(x.Scores.Select(
                y => y.Table.DocumentId))))
            throw new InvalidDataException("Table repair candidates must share one independent search population and champion.");
        // This is the last point where cancellation stops the call without taking the guard.
        token.ThrowIfCancellationRequested();
        // The guard is held until the method returns. beforeTransaction runs under it, before the
        // transaction begins.
        using var guard = Enter("CompleteTableRepairValidationCore");
        beforeTransaction?.Invoke();
        using var transaction = _connection.BeginTransaction();
        RequireLearningExperimentOwner(sessionId, jobId, transaction);
        // The stored evidence is re-read inside the transaction, and any difference in its
        // serialized form means it changed after the caller captured it.
        if (expectedEvidenceJson is not null &&
            JsonSerializer.Serialize(ReadTableRepairEvidence(transaction, jobId, expectedTypeId), _json) != expectedEvidenceJson)
            throw new InvalidOperationException("The table learning setup or operator evidence changed before recording its result.");
        // This has the same anonymous shape and property order as ReserveTableRepairValidation, so
        // plain string equality with candidate_json confirms the settings match.
        var candidateJson = JsonSerializer.Serialize(
            new { kind = "table-repair", champion, winner = result.Winner }, _json);
        string id;
        using (var find = _connection.CreateCommand())
        {
            find.Transaction = transaction;
            find.CommandText = """
                SELECT reservation_id,candidate_json,result_json FROM learning_barcode_reservations
                WHERE session_id=$session AND job_id=$job AND field_id=$field AND evidence_key=$key;
                """;
            find.Parameters.AddWithValue("$session", sessionId);
            find.Parameters.AddWithValue("$job", jobId);
            find.Parameters.AddWithValue("$field", fieldId);
            find.Parameters.AddWithValue("$key", evidenceKey);
            using var reader = find.ExecuteReader();
            // A missing row or different settings throws. A row that already has a result returns
            // false, and nothing is committed.
            if (!reader.Read() || reader.GetString(1) != candidateJson)
                throw new InvalidDataException("The table repair result does not match its reserved settings.");
            if (!reader.IsDBNull(2)) return false;
            id = reader.GetString(0);
        }
        // Holds the final source documents recorded for this reservation.
        var decided = new HashSet<string>(StringComparer.Ordinal);
        using (var sources = _connection.CreateCommand())
        {
            sources.Transaction = transaction;
            sources.CommandText = "SELECT document_id FROM learning_barcode_final_sources WHERE reservation_id=$id;";
            sources.Parameters.AddWithValue("$id", id);
            using var reader = sources.ExecuteReader();
            while (reader.Read()) decided.Add(reader.GetString(0));
        }
        if (!decided.SetEquals(final))
            throw new InvalidDataException("The table repair result must cover exactly its reserved final documents.");
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        // The IS NULL condition lets only one completion write the result. A concurrent earlier
        // write leaves completed false.
        update.CommandText = """
            UPDATE learning_barcode_reservations SET result_json=$result,completed_at=$at
            WHERE reservation_id=$id AND result_json IS NULL;
            """;
        update.Parameters.AddWithValue("$result", preResultJson);
        // The timestamp is written in UTC using the round-trip "O" format.
        update.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        update.Parameters.AddWithValue("$id", id);
        // Cancelling here disposes the transaction before anything is committed.
        token.ThrowIfCancellationRequested();
        var completed = update.ExecuteNonQuery() == 1;
        // Only a newly completed "validated" result runs onCompleted, inside the same transaction.
        // The stored result is then rewritten with Adopted true, reusing the command and its $id
        // parameter.
        if (completed && result.Outcome == "validated" && onCompleted is not null)
        {
            onCompleted(transaction, result);
            update.CommandText = """
                UPDATE learning_barcode_reservations SET result_json=$result
                WHERE reservation_id=$id;
                """;
            update.Parameters["$result"].Value = JsonSerializer.Serialize(
                result with { Adopted = true }, _json);
            update.ExecuteNonQuery();
        }
        // Cancelling here also rolls back onCompleted's work and the Adopted rewrite.
        token.ThrowIfCancellationRequested();
        transaction.Commit();
        return completed;
    }

    /// <summary>
    /// Needs at least four entries with distinct, non-blank document ids, and TruthCells positive
    /// and divisible by 4. Cell counts must stay within TruthCells: with 12 truth cells, 10 correct
    /// before and 9 after, at most min(10, 12 - 9) = 3 cells may regress. BeforeRight or AfterRight
    /// requires that count to equal TruthCells.
    /// </summary>
    private static bool ValidTableRepairScores(
        IReadOnlyList<TableRepairReplay.PipelineScore> scores) =>
        scores.Count >= 4 && scores.Select(x => x.Table.DocumentId).Distinct(StringComparer.Ordinal)
            .Count() == scores.Count && scores.All(x =>
                !string.IsNullOrWhiteSpace(x.Table.DocumentId) &&
                x.Table.TruthCells > 0 && x.Table.TruthCells % 4 == 0 &&
                x.Table.BeforeCorrectCells is >= 0 and var beforeCells &&
                beforeCells <= x.Table.TruthCells &&
                x.Table.AfterCorrectCells is >= 0 and var afterCells &&
                afterCells <= x.Table.TruthCells &&
                x.Table.RegressedCells is >= 0 and var regressedCells &&
                regressedCells <= beforeCells &&
                regressedCells <= x.Table.TruthCells - afterCells &&
                (!x.Table.BeforeRight || beforeCells == x.Table.TruthCells) &&
                (!x.Table.AfterRight || afterCells == x.Table.TruthCells) &&
                x.BeforeCorrectFields >= 0 && x.AfterCorrectFields >= 0 &&
                x.RegressedFields >= 0 && x.RegressedFields <= x.BeforeCorrectFields &&
                x.UnconfirmedFields >= 0 && x.NewFindings >= 0);

    /// <summary>
    /// Refuses a candidate equal to the champion. The candidate JSON shape here must stay identical
    /// to the one the completion compares against. Final sources are carried over with their
    /// fingerprints.
    /// </summary>
    internal bool ReserveTableRepairValidation(
        string sessionId, string jobId, string fieldId, string evidenceKey,
        TableRepairReplay.Settings champion,
        TableRepairReplay.Settings candidate,
        IReadOnlyList<TableRepairReplay.FinalSource> final,
        CancellationToken token = default,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? pageFingerprints = null)
    {
        if (champion == candidate)
            throw new InvalidDataException("Table repair validation requires a changed frozen configuration.");
        return ReserveScalarReadingValidation(
            sessionId, jobId, fieldId, evidenceKey,
            JsonSerializer.Serialize(new { kind = "table-repair", champion, winner = candidate }, _json),
            final.Select(source => new BarcodeFinalSource(
                source.DocumentId, source.SourceFingerprint)).ToArray(), token,
            true, pageFingerprints);
    }

    /// <summary>
    /// Does nothing unless layout learning is caught up, has no error and the job exists. For each
    /// batch it recomputes teaching checkpoints and re-saves the batch only when the stored
    /// teaching requests differ.
    /// </summary>
    private void RefreshTeachingAfterPublication(SqliteTransaction transaction, string jobId)
    {
        var state = ReadLayoutLearningStateUnlocked(jobId, transaction);
        if (!state.IsCaughtUp || state.LastError is not null ||
            ReadJob(transaction, jobId) is not { } job) return;
        foreach (var batchId in BatchIdsOf(transaction, jobId))
        {
            // Gets a fresh empty set for each batch. Document ids are passed as skeleton ids only
            // when the batch allows a layout refresh.
            var batch = ReadBatchForCorrections(
                transaction, jobId, batchId, new HashSet<string>(StringComparer.Ordinal),
                out var canRefreshLayout, out _);
            if (batch is null || batch.Documents.Count == 0) continue;
            var skeletonIds = canRefreshLayout ? batch.Documents.Select(d => d.Id).ToArray() : null;
            var checkpoints = EvidenceTeachingCheckpoints(transaction, job, batch, skeletonIds);
            var unchanged = TeachingRequestsMatch(
                transaction, jobId, batch, checkpoints);
            if (!unchanged) SaveBatch(
                transaction, jobId, batch, [], null, skeletonIds, true, null, false);
        }
    }

    /// <summary>
    /// Returns positions in batch.Documents to recommend for table teaching. The set is empty when
    /// no active type has a line-items field, when learning is not caught up, when there are no
    /// candidates, or when combined is given; in that last case readiness goes into combined
    /// instead.
    /// </summary>
    private IReadOnlySet<int> TableTeachingCheckpoints(
        SqliteTransaction transaction, JobDefinition job, ProcessResult batch,
        IReadOnlyCollection<string>? skeletonIds = null,
        List<TeachingOpportunity>? combined = null)
    {
        // No table-bearing type, no work at all.
        if (!job.DocumentTypes.Any(t => t.Status == "active" &&
            t.Fields.Any(f => f.Kind == "line-items")))
            return new HashSet<int>();
        var state = ReadLayoutLearningStateUnlocked(job.Id, transaction);
        if (!state.IsCaughtUp || state.LastError is not null)
            return new HashSet<int>();
        // Skeleton documents are rechecked against their stored projections instead of their
        // current line items.
        var recheck = skeletonIds?.ToHashSet(StringComparer.Ordinal) ?? [];
        var confirmed = new HashSet<string>(StringComparer.Ordinal);
        var confirmedTables = new Dictionary<string, IReadOnlyList<LineItemRow>>(StringComparer.Ordinal);
        // Projections are loaded only when something needs rechecking.
        var projections = recheck.Count > 0 ? TeachingProjections(job.Id, batch.BatchId, transaction) : null;
        if (projections is not null)
            foreach (var (id, projection) in projections)
                if (projection.Active && projection.TableSuitable && recheck.Contains(id))
                {
                    confirmed.Add(id);
                    if (projection.LineItems is { } rows) confirmedTables[id] = rows;
                }
        // When the variable is "1", the time each phase took since the previous one is written to
        // standard error, and phaseDone restarts the stopwatch.
        var phase = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1"
            ? Stopwatch.StartNew() : null;
        void phaseDone(string name) { if (phase is not null) { Console.Error.WriteLine($"[phase] {name}={phase.ElapsedMilliseconds}ms"); phase.Restart(); } }
        // One corpus-wide replay, reused for every document in the call.
        var truth = ReadConfirmedTableTruth(job.Id, transaction);
        phaseDone("table-truth");
        var replay = ReadTeachingProof(job, transaction, truth);
        phaseDone("table-proof");
        var candidates = new List<TeachingCandidate>();
        var signatureTypes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Documents already flagged by IsTeachingConcern are skipped. A new document qualifies
        // when it has one page and at least two line items, all on that page. A rechecked document
        // uses its confirmed projection rows, or none. Either becomes a candidate only if the
        // replay does not already prove its table.
        for (var position = 0; position < batch.Documents.Count; position++)
        {
            var document = batch.Documents[position];
            var checkExisting = recheck.Contains(document.Id);
            if (!IsTeachingConcern(document, position, job, checkExisting, projections))
            {
                var suitableMerged = !checkExisting && document.Pages.Count == 1 &&
                    document.LineItems.Count >= 2 && document.LineItems.All(row =>
                        row.PageNumber == document.Pages[0].Number);
                var source = checkExisting ? confirmedTables.GetValueOrDefault(document.Id) ?? [] : document.LineItems;
                if ((checkExisting ? confirmed.Contains(document.Id) : suitableMerged) &&
                    !replay.ProvesTable(source))
                {
                    candidates.Add(TeachingSelection.Candidate(document.Id, position,
                        document.Pages.Select(page => (page.SourcePath, page.SourcePageNumber, page.TeachingSourceHash))));
                    // Maps each candidate to its document type for the readiness read.
                    signatureTypes[document.Id] = document.DocumentType;
                }
            }
        }
        phaseDone("table-candidates");
        // With no candidates, the readiness query is skipped.
        if (candidates.Count == 0) return new HashSet<int>();
        var readiness = new List<TeachingOpportunity>();
        ReadDedicatedTableReadiness(
            job.Id, job.DocumentTypes, truth, readiness, signatureTypes, transaction,
            candidates, replay);
        phaseDone("table-readiness");
        if (combined is not null)
        {
            combined.AddRange(readiness);
            return new HashSet<int>();
        }
        // Keeps at most MaximumRecommendations winners, matched by document id.
        var selected = TeachingSelection.Select(candidates, readiness, TeachingSelection.MaximumRecommendations)
            .Select(recommendation => recommendation.DocumentId).ToHashSet(StringComparer.Ordinal);
        // Skeleton confirmations are returned alongside the selected winners.
        return candidates.Where(c => c.Skeleton || selected.Contains(c.DocumentId))
            .Select(c => c.Position).ToHashSet();
    }

    /// <summary>
    /// Fewer than two candidates, learning that is not caught up, or no membership data return the
    /// list unchanged. Otherwise each candidate gets its layout from the membership map, or the
    /// default value when it has none.
    /// </summary>
    private IReadOnlyList<TeachingCandidate> WithTeachingLayouts(
        string jobId, IReadOnlyList<TeachingCandidate> candidates, SqliteTransaction? transaction = null)
    {
        if (candidates.Count < 2) return candidates;
        var state = ReadLayoutLearningStateUnlocked(jobId, transaction);
        if (!state.IsCaughtUp || state.LastError is not null) return candidates;
        var membership = TeachingLayoutMembership(jobId, transaction);
        return membership is null ? candidates
            : candidates.Select(candidate => candidate with
            {
                LayoutId = membership.GetValueOrDefault(candidate.DocumentId)
            }).ToArray();
    }
}
