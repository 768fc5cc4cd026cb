using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The system of record for one production user and all of their documents.
/// Each store opens its server's single database — the local form opens
/// exactly one store; the networked form opens one per user.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Documents committed as separable journal records and not yet
    /// visible as a batch content version: the durable remainder of
    /// SaveBatch's foreground phase. A recovering pipeline joins them rather
    /// than leaving pages committed-but-unlearnable until daemon restart.</summary>
    public IReadOnlyList<ArrivingDocument> ArrivingDocuments(string jobId, string? acquisitionId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        var recordsRows = ReadSnapshot((connection, transaction) =>
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
                SELECT journal.acquisition_id, journal.payload_json, journal.written_at
                FROM wave_journal AS journal
                WHERE journal.job_id = $jobId AND journal.kind = $kind
                  AND ($acquisitionId IS NULL OR journal.acquisition_id = $acquisitionId)
                  AND NOT EXISTS (
                      SELECT 1 FROM acquisition_commits AS committed
                      WHERE committed.job_id = journal.job_id AND committed.acquisition_id = journal.acquisition_id);
                """;
            cmd.Parameters.AddWithValue("$jobId", jobId);
            // Only document records are read; source and page records are not turned into arriving
            // documents.
            cmd.Parameters.AddWithValue("$kind", "document");
            // A null acquisition id binds as SQL NULL, making the IS NULL test true, so every
            // uncommitted acquisition of the job is returned.
            cmd.Parameters.AddWithValue("$acquisitionId", (object?)acquisitionId ?? DBNull.Value);
            // Materialize before the caller's finally disposes the command: the
            // rows must be kept as a list, not a lazy sequence bound to reader
            // and command lifetimes.
            var output = new List<(string AcquisitionId, string Payload, string WrittenAt)>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                output.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            return output;
        });

        var arriving = new List<ArrivingDocument>(recordsRows.Count);
        foreach (var (rowAcquisitionId, payloadJson, writtenAt) in recordsRows)
        {
            // An undeserializable or page-less payload is skipped, not fatal: it
            // can do nothing useful, and DaemonRecovery is handed this read inside
            // a daemon start whose outer catch abandons the thread — one corrupt
            // sibling row must not cost the entire sibling set its pages.
            var document = FromJournalJson<DocumentResult>(payloadJson);
            if (document is { Pages.Count: > 0 })
                arriving.Add(new ArrivingDocument(rowAcquisitionId, document, writtenAt));
        }
        // Ordering is by acquisition, then lowest page number, then write time, so repeated reads
        // of the same rows give the same sequence. Pages are known non-empty here, so Min cannot
        // throw.
        return
        [
            .. arriving
                .OrderBy(item => item.AcquisitionId, StringComparer.Ordinal)
                .ThenBy(item => item.Document.Pages.Min(page => page.Number))
                .ThenBy(item => item.WrittenAt, StringComparer.Ordinal),
        ];
    }

    public WaveJournalSummary SummarizeWaveJournal(string jobId, string acquisitionId)
    {
        using var guard = Enter();
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            SELECT kind, COUNT(*), MAX(written_at) FROM wave_journal
            WHERE job_id = $jobId AND acquisition_id = $acquisitionId
            GROUP BY kind;
            """;
        cmd.Parameters.AddWithValue("$jobId", jobId);
        cmd.Parameters.AddWithValue("$acquisitionId", acquisitionId);
        int source = 0, page = 0, document = 0;
        string? lastWrittenAt = null;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Counts are per kind. A kind not in the switch still contributes its latest
            // timestamp.
            var count = (int)reader.GetInt64(1);
            switch (reader.GetString(0))
            {
                case "source": source = count; break;
                case "page": page = count; break;
                case "document": document = count; break;
            }
            var writtenAt = reader.IsDBNull(2) ? null : reader.GetString(2);
            // ISO-8601 timestamps of equal offset sort lexically in time order.
            if (writtenAt is not null && (lastWrittenAt is null
                    || string.CompareOrdinal(writtenAt, lastWrittenAt) > 0))
                lastWrittenAt = writtenAt;
        }
        return new WaveJournalSummary(source, page, document, lastWrittenAt);
    }

    /// <summary>Deletes journal records written more than olderThan ago,
    /// whether or not their acquisition has committed. Called by the serving
    /// host's startup sweep so a kill between the journal's foreground commit
    /// and its async-drain deletion cannot strand records forever.</summary>
    public int SweepWaveJournal(TimeSpan olderThan)
    {
        using var guard = Enter();
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM wave_journal WHERE written_at < $cutoff;";
        cmd.Parameters.AddWithValue("$cutoff",
            DateTimeOffset.UtcNow.Subtract(olderThan).ToString("O"));
        return cmd.ExecuteNonQuery();
    }

    /// <summary>The one serialization for journal payloads: it reuses
    /// DocumentStore's own JsonSerializerOptions so payloads written by one
    /// commit read back by another.</summary>
    public string ToJournalJson<T>(T payload) => JsonSerializer.Serialize(payload, _json);

    /// <summary>Null on a corrupt payload rather than throwing: callers treat
    /// a corrupt record as one to skip, not a reason to stop.</summary>
    public T? FromJournalJson<T>(string payloadJson)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(payloadJson, _json);
        }
        catch (JsonException)
        {
            // Only JSON errors become null; other exceptions still propagate.
            return default;
        }
    }

    /// <summary>The pages of the job's active documents among the given ids, as stored.</summary>
    private IEnumerable<(string DocumentId, IReadOnlyList<PageResult> Pages)> LoadContentPages(
        SqliteConnection connection, SqliteTransaction transaction, string jobId, IReadOnlyList<string> documentIds)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT document_id, document_json FROM batch_documents
            WHERE job_id = $jobId AND workflow_state = 'active'
              AND document_id IN (SELECT value FROM json_each($ids));
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(documentIds));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(1)) continue;
            var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(1), _json);
            if (document is not null) yield return (reader.GetString(0), document.Pages);
        }
    }

    /// <summary>First rendered text of each asked document's leading page, in
    /// the asked sequence, omitting ids with no readable first page. Request
    /// order bounds the read (take inspects only the asked prefix).</summary>
    internal IReadOnlyList<string> FirstPageTexts(
        string jobId, IReadOnlyList<string> documentIds, int take)
    {
        var wanted = documentIds
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // An empty id list or a non-positive take returns without opening a read.
        if (wanted.Count == 0 || take <= 0) return [];
        // For example, take 10 with 3 distinct ids stops after 3 documents are found.
        var enough = Math.Min(take, wanted.Count);
        var asked = wanted.ToHashSet(StringComparer.Ordinal);
        return ReadSnapshot((connection, transaction) =>
        {
            var firstTexts = new Dictionary<string, string>(wanted.Count, StringComparer.Ordinal);
            foreach (var (documentId, pages) in LoadContentPages(connection, transaction, jobId, wanted))
            {
                // Rows for ids that were not asked for are ignored.
                if (!asked.Contains(documentId)) continue;
                // A document's leading page is its first; its recognised text is what it reads
                // as. First occurrence wins, empty text included.
                if (pages.Count > 0) firstTexts.TryAdd(documentId, pages[0].Text);
                // The scan stops once enough first pages are found. Ids with no page never count
                // toward it.
                if (firstTexts.Count == enough) break;
            }
            // Each asked document's first page, in request order.
            return wanted.Where(firstTexts.ContainsKey).Select(id => firstTexts[id]).ToList();
        });
    }

    /// <summary>
    /// Adds the batch's documents to permanent storage in one transaction,
    /// together with the capture's commit marker and its sources.
    /// </summary>
    public ProcessResult SaveBatch(
        string jobId,
        ProcessResult result,
        string? acquisitionId = null,
        IReadOnlyCollection<string>? changedDocumentIds = null,
        int? firstNewPageNumber = null,
        IReadOnlyCollection<string>? skeletonDocumentIds = null,
        bool answerWholeBatch = true)
    {
        using var phases = GatePhases.Begin(this, "save-batch");
        // The line checks are prepared before the gate is taken; a caller that
        // already holds the gate has prepared them itself.
        if (!Monitor.IsEntered(_gate))
            ReviewState.PrepareLineChecks(result.Documents, CancellationToken.None);
        phases.Mark("prepare-line-checks");
        using var guard = EnterWarmed(jobId, [result.BatchId], () => Enter(), false, false);
        phases.Mark("gate-wait");
        // A retried acquisition that already committed returns its stored result before any
        // transaction is opened, so it is never written twice.
        if (!string.IsNullOrWhiteSpace(acquisitionId)
            && GetCommittedAcquisitionCore(jobId, acquisitionId) is { } committed)
            return committed;
        // The durable hand-off is taken only for a capture with an identity; anonymous saves have
        // no commit marker to protect.
        using var durableHandOff = string.IsNullOrWhiteSpace(acquisitionId)
            ? null
            : DurableHandOff("acquisition-commit");
        using var tx = _connection.BeginTransaction();
        phases.Mark("begin");
        SaveBatch(tx, jobId, result, changedDocumentIds,
            firstNewPageNumber, skeletonDocumentIds);
        var commitWatch = Stopwatch.StartNew();
        // The commit marker and sources go into the same transaction as the documents, so a crash
        // leaves either all of them or none.
        CommitAcquisition(tx, jobId, result.BatchId, acquisitionId);
        RecordAcquisitionSources(tx, jobId, acquisitionId, result, firstNewPageNumber);
        if (Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1")
            EngineLog.Write($"@@SAVE-BATCH-PHASE@@ phase=acquisition-commit duration_ms={commitWatch.ElapsedMilliseconds}");
        phases.Mark("acquisition-commit");
        commitWatch.Restart();
        tx.Commit();
        phases.Mark("commit");
        if (Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1")
            EngineLog.Write($"@@SAVE-BATCH-PHASE@@ phase=transaction-commit duration_ms={commitWatch.ElapsedMilliseconds}");
        // Pruning runs only after the commit, so it never sees the batch half-written.
        PruneLedgerJournalIfGrown();
        phases.Mark("prune-ledger-journal");
        // Scalar readings refresh after the batch transaction has committed,
        // and only for a job that has scalar recipe lessons at all.
        if (HasScalarRecipeLessons(jobId))
        {
            phases.Mark("scalar-lessons-check");
            RefreshScalarRecipeReadingsAfterCommit(
                jobId,
                result.BatchId,
                changedDocumentIds ?? result.Documents.Select(d => d.Id).ToArray());
            phases.Mark("scalar-readings-refresh");
            // The whole batch is read back only when the caller asks for it;
            // otherwise the in-memory result just committed is the answer.
            var answer = answerWholeBatch
                ? GetBatch(jobId, result.BatchId) ?? result
                : result;
            phases.Mark("answer-read");
            return answer;
        }
        phases.Mark("scalar-lessons-check");
        return result;
    }

    private ProcessResult? GetCommittedAcquisitionCore(string jobId, string acquisitionId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            SELECT b.result_json
            FROM acquisition_commits AS a
            JOIN batches AS b ON b.batch_id = a.batch_id
            WHERE a.job_id = $jobId AND a.acquisition_id = $acquisitionId
            LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$jobId", jobId);
        cmd.Parameters.AddWithValue("$acquisitionId", acquisitionId);
        // Null when no commit marker exists or its batch row is absent; the caller then goes on to
        // write.
        if (cmd.ExecuteScalar() is not string payload) return null;
        var committed = HydrateBatch(JsonSerializer.Deserialize<ProcessResult>(payload, _json), _connection, null);
        // A held wave's recorded consumed count replaces the one in the stored batch payload.
        if (committed is not null && ConsumedSourceCount(jobId, acquisitionId) is { } consumed)
            return committed with { ConsumedSourceCount = consumed };
        return committed;
    }

    public ProcessResult AppendToBatchLatest(
        string jobId,
        string batchId,
        ProcessResult addition,
        string? acquisitionId = null,
        int wholeDocumentThreshold = int.MaxValue,
        WaveHold? hold = null,
        bool answerWholeBatch = true)
    {
        using var phases = GatePhases.Begin(this, "append-to-batch-latest");
        ReviewState.PrepareLineChecks(addition.Documents, CancellationToken.None);
        phases.Mark("prepare-line-checks");
        using var guard = EnterWarmed(jobId, [batchId], () => Enter(), false, false);
        phases.Mark("gate-wait");
        var held = HeldWave(addition, acquisitionId, hold);
        if (held is null) return AppendToBatchLatestCore(jobId, batchId, addition, acquisitionId, wholeDocumentThreshold, answerWholeBatch);
        if (held.Answer is { } retained) return retained;
        return CommitHeldWave(jobId, acquisitionId!, held, () =>
            AppendToBatchLatestCore(jobId, batchId, held.Committed, acquisitionId, wholeDocumentThreshold, answerWholeBatch));
    }

    /// <summary>
    /// One wave, one gate hold, and the store decides whether it appends to
    /// the workbench's own batch or commits a batch of its own.
    ///
    /// The deciding read belongs inside the gate hold: begun inside the gate it
    /// cannot disagree with the write that follows, so a closed, deleted, or
    /// discarded workbench — or a workbench with nothing worked into it yet —
    /// falls to SaveBatch. Reading "batch not found, so save" out here instead
    /// was check-then-act: the batch could commit or drain between the
    /// existence read and the gate hold. The atomicity is the commit decision
    /// made once, under the same hold that commits it.
    ///
    /// A retried acquisition is still the same wave: after a lock
    /// loss the client re-sends the wave it may already have committed
    /// in full, and the committed acquisition is answered before any
    /// decision is made.
    /// </summary>
    public ProcessResult SaveOrAppendWave(
        string jobId,
        ProcessResult result,
        string? acquisitionId = null,
        int wholeDocumentThreshold = int.MaxValue,
        WaveHold? hold = null,
        int? sessionBatchDocuments = null)
    {
        using var phases = GatePhases.Begin(this, "save-or-append-wave");
        // Prepared before entering the gate, not after: lines verifiably
        // derive from source bytes, and that is content-only. The checks
        // travel with the document to whichever batch the decision below
        // reaches.
        ReviewState.PrepareLineChecks(result.Documents, CancellationToken.None);
        phases.Mark("prepare-line-checks");
        // Warm-first before the deciding read: a batch appearing after the
        // warm is the LatestWorkBatchId recheck's job inside the gate.
        using var guard = EnterWarmed(jobId, LatestWorkBatchOutsideGate(jobId), () => Enter(), false, false);
        phases.Mark("gate-wait");
        // A wave that lost the race another holder won must find its answer
        // before the decision reaches AppendToBatchLatestCore.
        if (!string.IsNullOrWhiteSpace(acquisitionId)
            && GetCommittedAcquisitionCore(jobId, acquisitionId) is { } committed)
            return committed;
        phases.Mark("acquisition-check");
        var held = HeldWave(result, acquisitionId, hold);
        // With no hold, the whole wave goes straight to the decision.
        if (held is null) return SaveOrNewSessionBatchLatest(result);
        if (held.Answer is { } retained) return retained;
        return CommitHeldWave(jobId, acquisitionId!, held,
            () => SaveOrNewSessionBatchLatest(held.Committed));

        ProcessResult SaveOrNewSessionBatchLatest(ProcessResult wave)
        {
            // One open workbench remains one durable batch until its
            // document cap is met.
            var active = LatestWorkBatchId(jobId);
            // A new batch is started when there is no open workbench, when the open one is the
            // training batch, or when a positive cap is reached. A null, zero or negative cap
            // never forces a new batch.
            if (active is null
                || JobTrainingSets.IsTrainingBatch(active)
                || (sessionBatchDocuments is { } cap && cap > 0 && BatchDocumentCount(jobId, active) >= cap))
            {
                var batch = wave.BatchId;
                // A wave whose batch id is blank or equal to a journal record kind name cannot be
                // stored under that id, so a fresh one is minted instead.
                if (string.IsNullOrWhiteSpace(batch) || batch == WaveJournalKind.Source
                    || batch == WaveJournalKind.Page || batch == WaveJournalKind.Document)
                    batch = $"batch-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..31];
                return SaveBatch(jobId, wave with { BatchId = batch },
                    acquisitionId, answerWholeBatch: false);
            }
            return AppendToBatchLatestCore(jobId, active, wave, acquisitionId, wholeDocumentThreshold, answerWholeBatch: false);
        }
    }

    internal IReadOnlyDictionary<string, int> BatchDocumentStates(string jobId, string batchId) => ReadSnapshot((connection, transaction) =>
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT workflow_state, COUNT(*) FROM batch_documents WHERE job_id = $jobId AND batch_id = $batchId GROUP BY workflow_state;";
        cmd.Parameters.AddWithValue("$jobId", jobId);
        cmd.Parameters.AddWithValue("$batchId", batchId);
        using var reader = cmd.ExecuteReader();
        var states = new SortedDictionary<string, int>(StringComparer.Ordinal);
        while (reader.Read())
            states[reader.IsDBNull(0) ? "none" : reader.GetString(0)] = Convert.ToInt32(reader.GetInt64(1));
        return states;
    });

    private int BatchDocumentCount(string jobId, string batchId)
    {
        using var cmd = _connection.CreateCommand();
        // Deleted documents do not count toward the session cap.
        cmd.CommandText = "SELECT COUNT(*) FROM batch_documents WHERE job_id = $jobId AND batch_id = $batchId AND workflow_state <> 'deleted';";
        cmd.Parameters.AddWithValue("$jobId", jobId);
        cmd.Parameters.AddWithValue("$batchId", batchId);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static HeldWaveCommit? HeldWave(ProcessResult wave, string? acquisitionId, WaveHold? hold)
    {
        // Without both a hold and an acquisition id there is nothing to key a hold row on, so the
        // wave is committed whole.
        if (hold is null || string.IsNullOrWhiteSpace(acquisitionId)) return null;
        var (committed, consumed) = WaveSeam.HoldTrailingDocument(wave, hold.Files);
        // When holding back the trailing document leaves nothing to commit, the answer is prepared
        // here with zero consumed sources. The caller returns it without writing anything.
        return committed.Documents.Count > 0
            ? new HeldWaveCommit(committed, consumed, null)
            : new HeldWaveCommit(committed, 0, committed with { ConsumedSourceCount = 0 });
    }

    private ProcessResult CommitHeldWave(string jobId, string acquisitionId, HeldWaveCommit held, Func<ProcessResult> commit)
    {
        // This is rechecked under the same gate hold that commits, so a wave already committed by
        // another holder returns that answer and writes no hold row.
        if (GetCommittedAcquisitionCore(jobId, acquisitionId) is { } committed) return committed;
        using (var write = _connection.CreateCommand())
        {
            write.CommandText = """
                INSERT INTO acquisition_wave_holds(acquisition_id, job_id, consumed_source_count)
                VALUES ($acquisitionId, $jobId, $consumed)
                ON CONFLICT(acquisition_id) DO UPDATE SET
                    consumed_source_count = excluded.consumed_source_count
                WHERE acquisition_wave_holds.job_id = excluded.job_id;
                """;
            write.Parameters.AddWithValue("$acquisitionId", acquisitionId);
            write.Parameters.AddWithValue("$jobId", jobId);
            write.Parameters.AddWithValue("$consumed", held.ConsumedSourceCount);
            // The upsert only updates when the stored job matches. Zero affected rows means the
            // acquisition id already belongs to a different job, and nothing is written for this
            // wave.
            if (write.ExecuteNonQuery() == 0)
                throw new InvalidDataException("This capture's identity belongs to another job.");
        }
        // The stored hold count wins over the in-memory one. A retried wave therefore reports the
        // count recorded by whichever attempt wrote it first.
        return commit() with { ConsumedSourceCount = ConsumedSourceCount(jobId, acquisitionId) ?? held.ConsumedSourceCount };
    }

    private int? ConsumedSourceCount(string jobId, string acquisitionId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            SELECT consumed_source_count FROM acquisition_wave_holds
            WHERE job_id = $jobId AND acquisition_id = $acquisitionId LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$jobId", jobId);
        cmd.Parameters.AddWithValue("$acquisitionId", acquisitionId);
        // The checked cast throws on a stored count beyond int range instead of wrapping. A
        // missing row yields null.
        return cmd.ExecuteScalar() is long count ? checked((int)count) : null;
    }

    private ProcessResult AppendToBatchLatestCore(
        string jobId,
        string batchId,
        ProcessResult addition,
        string? acquisitionId,
        int wholeDocumentThreshold,
        bool answerWholeBatch = true)
    {
        if (JobTrainingSets.IsTrainingBatch(batchId))
            return SaveBatch(
                jobId,
                // A training wave never appends to the training batch: it is
                // saved as a batch of its own.
                  addition with { BatchId = JobTrainingSets.IsTrainingBatch(addition.BatchId) ? $"batch-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..31] : addition.BatchId },
                acquisitionId,
                firstNewPageNumber: null);
        // The header read first: result_json and document_count decide whether
        // the full batch is hydrated or only its document skeletons are read.
        using var probe = _connection.CreateCommand();
        probe.CommandText = "SELECT result_json, document_count FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
        probe.Parameters.AddWithValue("$jobId", jobId);
        probe.Parameters.AddWithValue("$batchId", batchId);
        ProcessResult? probedHeader = null;
        // -1 marks "no stored count" and forces the full-hydration path below.
        var probedCount = -1L;
        using (var reader = probe.ExecuteReader())
            if (reader.Read())
            {
                probedHeader = JsonSerializer.Deserialize<ProcessResult>(reader.GetString(0), _json);
                probedCount = reader.IsDBNull(1) ? -1 : reader.GetInt64(1);
            }
        if (probedHeader is null)
            // The batch this wave was worked into closed before this read:
            // filing the wave as new documents on a closed batch is refused.
            throw new InvalidDataException("The active batch was closed while pages were being recognized.");
        GatePhases.MarkCurrent("append-header-read");
        // The whole batch is hydrated when the header still embeds its documents, when the count
        // column is null (probedCount stays -1), or when the combined size stays within the
        // threshold. For example, 40 stored plus 5 new with a threshold of 50 hydrates fully.
        // Otherwise only skeletons are read.
        if (probedHeader.Documents.Count > 0 || probedCount < 0 || probedCount + addition.Documents.Count <= wholeDocumentThreshold)
        {
            var fullPrevious = HydrateBatch(probedHeader, _connection, null);
            return AppendToBatchCore(jobId, fullPrevious, addition, acquisitionId,
                skeletonDocumentIds: null, answerWholeBatch);
        }

        var documentSkeletons = ReadDocumentSkeletons(_connection, transaction: null, batchId);
        // The skeleton read is checked against the header's promised document count before it is
        // trusted as the batch's document list.
        VerifyPromisedDocumentCount(_connection, transaction: null, batchId, documentSkeletons.Count);
        GatePhases.MarkCurrent("append-skeleton-read");
        GatePhases.NoteCurrent("batch_documents", documentSkeletons.Count);
        // The skeleton ids are passed as the neighborhood so the append works against those
        // documents rather than a fully hydrated batch.
        return AppendToBatchCore(jobId, probedHeader with { Documents = documentSkeletons }, addition, acquisitionId,
            skeletonDocumentIds: [.. documentSkeletons.Select(document => document.Id)], answerWholeBatch);
    }

    /// <summary>
    /// The job's most recently completed batch, training batches aside: the open workbench a wave
    /// is filed into. The same choice <see cref="LatestWorkBatchOutsideGate"/> makes before the gate.
    /// </summary>
    private string? LatestWorkBatchId(string jobId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId AND batch_id NOT LIKE $training ORDER BY completed_at DESC LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$training", "training-%");
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// A batch-targeted convenience for callers that already hold the full prior
    /// result. It performs one append and answers with the whole batch.
    /// </summary>
    public ProcessResult AppendToBatch(string jobId, ProcessResult previous, ProcessResult addition, string? acquisitionId = null)
    {
        using var guard = EnterWarmed(jobId, [previous.BatchId], () => Enter(), false, false);
        return AppendToBatchCore(jobId, previous, addition, acquisitionId, skeletonDocumentIds: null, answerWholeBatch: true);
    }
}
