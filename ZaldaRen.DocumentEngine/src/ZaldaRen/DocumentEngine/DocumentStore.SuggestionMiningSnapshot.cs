/*
 * Gathers, inside one deferred SQLite read transaction, everything the suggestion miners need for
 * a job: its definition, verified field values, hydrated batch results, boundary observations,
 * line-item corrections, dismissed new-field candidates and, in full mode, unclassified named
 * documents. A per-job evidence revision counter is bumped in a caller's write transaction and
 * read first inside the snapshot, so the snapshot carries the revision matching the rows it read.
 * MineSuggestions then feeds that snapshot through each miner in a fixed order. Doubted-layout
 * builds are serialized per job by a gate object, and each build is bracketed by begin and end
 * calls.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns 0 when the job has no revision row yet. Without a transaction the query runs on the
    /// store's main connection.
    /// </summary>
    private long ReadSuggestionEvidenceRevision(
        SqliteTransaction? transaction,
        string jobId)
    {
        // A command must use the connection that owns its transaction, so the connection comes
        // from the transaction whenever one is given.
        SqliteConnection connection = transaction?.Connection ?? _connection;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT revision FROM suggestion_evidence_state WHERE job_id=$jobId LIMIT 1;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        return command.ExecuteScalar() is long revision ? revision : 0;
    }

    /// <summary>
    /// Upsert on job_id: the first bump for a job stores 1, and each later bump adds one (1, then
    /// 2, then 3). The command is created on _connection, so the transaction passed in must belong
    /// to it.
    /// </summary>
    private void BumpSuggestionEvidenceRevision(
        SqliteTransaction transaction,
        string jobId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO suggestion_evidence_state(job_id,revision)
            VALUES($jobId,1)
            ON CONFLICT(job_id) DO UPDATE SET revision=revision+1;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens one SQLite transaction for every independent read the mining
    /// algorithms perform. SQLite gives deferred read transactions a snapshot at
    /// their first table access, so loading and hydrating all rows here forecloses
    /// the torn-read window between separately opened connections.
    /// </summary>
    private SuggestionMiningSnapshot ReadSuggestionMiningSnapshot(
        string jobId,
        bool inFull = false)
    {
        // The import flag is read while holding the scope returned by Enter. It decides below
        // whether a job that has a job_imports row is visible.
        bool imported;
        using (var _ = Enter(nameof(ReadSuggestionMiningSnapshot)))
            imported = _activeJobImports.Contains(jobId);

        // Full mode passes a null job id to MiningTurn. The turn is disposed last, after the
        // transaction and the connection it outlives.
        using var _miner = new MiningTurn(this, inFull ? null : jobId);

        using var connection = OpenReadSnapshotConnection(inFull ? "suggestion-mining-full" : "suggestion-mining");
        // With a deferred transaction the snapshot starts at the first table read, which is the
        // revision query on the next line, so the revision and every later row come from the same
        // snapshot.
        using var transaction = connection.BeginTransaction(deferred: true);
        long evidenceRevision = ReadSuggestionEvidenceRevision(transaction, jobId);
        // The test hook runs only after the snapshot has been fixed by the revision read.
        AfterSuggestionSnapshotOpenedForTests?.Invoke(jobId);

        JobDefinition? jobFromDb;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Unless an import of this job is active, a job with any job_imports row reads as
            // absent, and the method then returns null.
            command.CommandText = imported
                ? "SELECT definition_json FROM jobs WHERE job_id=$jobId LIMIT 1;"
                : """
                    SELECT definition_json FROM jobs WHERE job_id=$jobId
                    AND NOT EXISTS (SELECT 1 FROM job_imports WHERE job_imports.job_id=jobs.job_id)
                    LIMIT 1;
                    """;
            command.Parameters.AddWithValue("$jobId", jobId);
            var definitionJson = command.ExecuteScalar() as string;
            jobFromDb = definitionJson is null
                ? null
                : JsonSerializer.Deserialize<JobDefinition>(definitionJson, _json);
        }
        // A missing or hidden job yields null despite the non-nullable return type. The
        // uncommitted transaction is rolled back when it is disposed.
        if (jobFromDb is null)
            return null!;

        var verified = new List<VerifiedFieldValueRow>();
        var results = new List<BatchResultRow>();
        var namedStrangers = new List<NamedStrangerRow>();
        // In incremental mode ReadMiningParts fills all three lists. Full mode reads them below
        // instead, so the batch loop that follows runs only in full mode.
        if (!inFull) ReadMiningParts(connection, transaction, jobFromDb.Id, _miner, verified, results, namedStrangers);
        if (inFull)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Rows whose verified_value is NULL or made only of spaces are left out, because
            // SQLite's trim with no arguments strips spaces only.
            command.CommandText =
                $$"""
                SELECT batch_id, document_id, field_name, verified_value
                FROM field_value_observations
                WHERE job_id = $jobId
                  AND verified_value IS NOT NULL
                  AND trim(verified_value) <> ''
                  AND {{TeachesField("field_value_observations", "$jobId")}}
                -- Oldest first, so a miner can hold the newest answers back and
                -- test itself on them. Unordered, "recent" has no meaning and
                -- every rule is scored on the same examples that produced it,
                -- which is the in-sample promotion adaptive-learning.md forbids.
                ORDER BY verified_at, batch_id, document_id, field_name;
                """;
            command.Parameters.AddWithValue("$jobId", jobFromDb.Id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                verified.Add(new VerifiedFieldValueRow(
                    reader.GetString(0), reader.GetString(1),
                    reader.GetString(2), reader.GetString(3)));
        }

        // Each distinct batch named by the verified rows is loaded once, in order of first
        // appearance. A batch with no row or a NULL result_json is skipped. Hydration runs on the
        // same transaction, so it sees the same snapshot.
        foreach (var batchId in inFull
            ? verified.Select(row => row.BatchId).Distinct(StringComparer.Ordinal).ToList()
            : new List<string>())
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT result_json FROM batches WHERE batch_id = $batchId;";
            command.Parameters.AddWithValue("$batchId", batchId);
            var resultJson = command.ExecuteScalar() as string;
            if (resultJson is not null)
                results.Add(new BatchResultRow(
                    batchId,
                    HydrateBatch(JsonSerializer.Deserialize<ProcessResult>(resultJson, _json)!, connection, transaction)));
        }

        var boundaryObservations = new List<BoundaryObservationRow>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // verified_start is returned only where the TeachesBoundary condition holds and is
            // NULL otherwise. The reader maps NULL to null, 0 to false and any other value to
            // true.
            command.CommandText =
                $$"""
                SELECT batch_id, right_page_number,
                       CASE
                           WHEN {{TeachesBoundary("boundary_observations", "$jobId")}}
                           THEN verified_start
                       END,
                       features_json
                FROM boundary_observations
                WHERE job_id = $jobId
                -- Oldest first, so the boundary miners can hold the newest
                -- rulings back and test themselves on them, the same way the
                -- field miners now do.
                ORDER BY verified_at, batch_id, right_page_number;
                """;
            command.Parameters.AddWithValue("$jobId", jobFromDb.Id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                boundaryObservations.Add(new BoundaryObservationRow(
                    reader.GetString(0),
                    reader.GetInt32(1),
                    reader.IsDBNull(2) ? null : reader.GetInt32(2) != 0,
                    reader.GetString(3)));
        }

        var lineItemCorrections = new List<LineItemCorrectionRow>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The join key is the part of target_id before its first colon. When there is no
            // colon, instr returns 0 and substr yields an empty string, so no document matches and
            // the type falls back to ''.
            command.CommandText =
                $$"""
                SELECT c.target_id, c.before_json, c.after_json,
                       COALESCE(d.document_type_id, '')
                FROM learning_correction_events c
                LEFT JOIN batch_documents d
                  ON d.job_id = c.job_id
                 AND d.document_id = substr(c.target_id, 1, instr(c.target_id, ':') - 1)
                WHERE c.job_id = $jobId AND c.kind = 'line-item-correction' AND {{TeachesEvent("c", "$jobId")}}
                ORDER BY c.occurred_at;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var before = ReadCorrectedRow(reader.IsDBNull(1) ? null : reader.GetString(1));
                var after = ReadCorrectedRow(reader.IsDBNull(2) ? null : reader.GetString(2));
                // A correction is dropped when either side's JSON does not give a row. Individual
                // quantities, prices or amounts inside a kept row may still be null.
                if (before is not null && after is not null)
                {
                    var target = reader.GetString(0);
                    lineItemCorrections.Add(new LineItemCorrectionRow(
                        target.Split(':')[0],
                        reader.IsDBNull(3) ? "" : reader.GetString(3),
                        target,
                        before.Value.Quantity, before.Value.UnitPrice, before.Value.Amount,
                        after.Value.Quantity, after.Value.UnitPrice, after.Value.Amount));
                }
            }
        }

        // Keyed ordinally by suggestion_key. Only new-field candidates with status never,
        // dismissed or snoozed are kept, and snoozed_until stays a raw string or null.
        var recentDismissals = new Dictionary<string, (string Status, int Support, string? SnoozedUntil)>(
            StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT suggestion_key, status, support_count, snoozed_until
                FROM suggestion_candidates
                WHERE job_id = $jobId AND kind = 'new-field'
                  AND status IN ('never','dismissed','snoozed');
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                recentDismissals[reader.GetString(0)] = (
                    reader.GetString(1),
                    reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3));
        }

        if (inFull)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Takes at most the 5000 newest documents by rowid. Each must be unverified, typed
            // blank or "Unclassified document" (trimmed, case-insensitive), have valid JSON with a
            // non-blank readerTypeName, and be either deleted or carry an exceptionRoute. The
            // readerTypeName filter guarantees column 1 is never NULL.
            command.CommandText =
                """
                SELECT document_id, json_extract(document_json, '$.readerTypeName'),
                       COALESCE(json_extract(document_json, '$.pages[0].text'), ''), workflow_state
                FROM batch_documents
                WHERE job_id = $jobId AND document_type_verified = 0
                  AND LOWER(TRIM(document_type)) IN ('', LOWER($unclassified))
                  AND json_valid(document_json)
                  AND TRIM(COALESCE(json_extract(document_json, '$.readerTypeName'), '')) <> ''
                  AND (workflow_state = 'deleted' OR json_extract(document_json, '$.exceptionRoute') IS NOT NULL)
                ORDER BY rowid DESC
                LIMIT 5000;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$unclassified", "Unclassified document");
            using var reader = command.ExecuteReader();
            while (reader.Read())
                namedStrangers.Add(new NamedStrangerRow(
                    reader.GetString(0),
                    reader.GetString(1),
                    HeadTextOf(reader.GetString(2)),
                    reader.GetString(3) == DeletedState));
        }

        // Nothing was written, so rolling back simply ends the read transaction.
        transaction.Rollback();

        // Layout type answers and doubted layout members are always empty in a snapshot built
        // here.
        return new SuggestionMiningSnapshot(
            jobFromDb, verified, results, boundaryObservations,
            lineItemCorrections, evidenceRevision,
            Array.Empty<LayoutTypeAnswerRow>(),
            new Dictionary<string, (string, string)>(StringComparer.Ordinal),
            recentDismissals, namedStrangers);
    }

    /// <summary>
    /// Returns null for empty text, malformed JSON or a missing "row". Each number is null when
    /// absent, not a JSON number or outside the decimal range, e.g. {"row":{"quantity":"2"}} gives a null quantity.
    /// </summary>
    private static (decimal? Quantity, decimal? UnitPrice, decimal? Amount)? ReadCorrectedRow(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            // A "row" that exists but is not a JSON object also gives null.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("row", out var row)
                || row.ValueKind != JsonValueKind.Object)
                return null;
            return (Number(row, "quantity"), Number(row, "unitPrice"), Number(row, "amount"));
        }
        catch (JsonException)
        {
            return null;
        }

        static decimal? Number(JsonElement owner, string name) =>
            owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
                && value.TryGetDecimal(out var number)
                ? number
                : null;
    }

    /// <summary>
    /// Batches are indexed by id, and a later row with the same id replaces an earlier one. Drafts
    /// from every miner are concatenated in call order without merging duplicates.
    /// </summary>
    private IReadOnlyList<SuggestionCandidateDraft> MineSuggestions(SuggestionMiningSnapshot snapshot)
    {
        var batches = new Dictionary<string, ProcessResult>(StringComparer.Ordinal);
        foreach (var row in snapshot.BatchResults)
            batches[row.BatchId] = row.Result;

        var drafts = new List<SuggestionCandidateDraft>();
        var minedDocuments = IndexMinedDocuments(batches);
        drafts.AddRange(MineBarcodeFieldSuggestions(snapshot.Job, snapshot.FieldValues, minedDocuments));
        // The four boundary miners run only when SeparationMode.IsFilePerDocument is false for the
        // job's separation mode.
        if (!SeparationMode.IsFilePerDocument(snapshot.Job.SeparationMode))
        {
            drafts.AddRange(MineBoundaryBarcodeSuggestions(snapshot.Job, snapshot.BoundaryObservations));
            drafts.AddRange(MineSeparatorSheetSuggestions(snapshot.Job, snapshot.BoundaryObservations));
            drafts.AddRange(MineBoundaryOpeningSuggestions(snapshot.Job, snapshot.BoundaryObservations));
            drafts.AddRange(MineBoundaryContinuationSuggestions(snapshot.Job, snapshot.BoundaryObservations));
        }
        drafts.AddRange(MineFieldFormatSuggestions(snapshot.Job, snapshot.FieldValues, minedDocuments));
        drafts.AddRange(MineLineItemShiftSuggestions(snapshot.Job, snapshot.LineItemCorrections));
        drafts.AddRange(MineLineItemQuantityBalanceSuggestions(snapshot.Job, snapshot.LineItemCorrections));
        drafts.AddRange(MineDocumentTypeSuggestions(
            snapshot.Job, batches, snapshot.LayoutTypeAnswers,
            snapshot.DoubtedLayoutMembers, snapshot.NamedStrangersOutsideBatches));
        drafts.AddRange(MineNewFieldSuggestions(snapshot.Job, batches, snapshot.NewFieldDecisions));
        return drafts;
    }

    /// <summary>
    /// GetOrAdd stores a single gate object per job, even if its factory runs more than once under
    /// a race, so every caller for that job locks the same object. While the gate is held,
    /// t_heldBuildGate points to it, and the finally block clears it even when the build throws.
    /// </summary>
    private (IReadOnlyList<DoubtedLayoutCandidate> Candidates, IReadOnlyDictionary<string, (string, string)> Members) DoubtedLayoutsUnlocked(string jobId)
    {
        var gate = _doubtedLayoutBuildGates.GetOrAdd(jobId, _ => new object());
        lock (gate)
        {
            t_heldBuildGate = gate;
            try
            {
                return BuildDoubtedLayoutsUnlocked(jobId);
            }
            finally
            {
                t_heldBuildGate = null;
            }
        }
    }

    /// <summary>
    /// Only BeginDoubtedLayoutBuild runs under the _doubtedLayouts lock, while the build itself
    /// runs outside it. EndDoubtedLayoutBuild is in a finally block, so a build that throws still
    /// ends. The three values from the begin call are passed on as they are to the four-argument
    /// overload.
    /// </summary>
    private (IReadOnlyList<DoubtedLayoutCandidate>, IReadOnlyDictionary<string, (string, string)>) BuildDoubtedLayoutsUnlocked(string jobId)
    {
        (DoubtedLayoutMemo, long, long) build;
        lock (_doubtedLayouts)
            build = BeginDoubtedLayoutBuild(jobId);

        try
        {
            return BuildDoubtedLayoutsUnlocked(jobId, build.Item1, build.Item2, build.Item3);
        }
        finally
        {
            EndDoubtedLayoutBuild(jobId);
        }
    }
}
