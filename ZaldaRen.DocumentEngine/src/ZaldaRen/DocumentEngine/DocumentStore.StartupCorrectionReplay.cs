/*
 * Replays stored correction events at startup and plans which batches and documents need repair,
 * with fingerprints deciding what has changed. With a turn callback, events are read once and then
 * applied in slices of 200, each inside its own turn call. Before each slice, the ledger journal
 * is read from the point reached so far, and events whose job, document or batch another writer
 * has touched are skipped. Journal ranges written by the replay itself, and by OwnStartupWrite
 * once PlanStartupRepairs has reset _ownStartupWrites, are excluded from that check. Fingerprints
 * are SHA-256 hashes of job rows, definitions, settings and learning outcome counts, compared with
 * marks in startup_repair_marks.
 */
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Without a turn callback, every event is read and applied in one transaction with no journal
    /// check. With one, the read and each slice run inside separate turn calls.
    /// </summary>
    private void ReplayStartupCorrectionEvents(string phase, Microsoft.Data.Sqlite.SqliteCommand select, Func<Action, (long From, long To)>? turn, Action<Microsoft.Data.Sqlite.SqliteTransaction, string, string, CorrectionInput, DateTimeOffset> apply)
    {
        if (turn is null)
        {
            ReplayStartupCorrectionEvents(phase, ReadStartupCorrectionEvents(phase, select), apply);
            return;
        }

        var events = new List<(string JobId, string BatchId, DateTimeOffset At, CorrectionInput Input)>();
        var head = 0L;
        // The journal head and the event list are captured in the same turn, so journal rows after
        // head are changes made after the events were read.
        turn(() =>
        {
            head = LedgerJournalHead();
            events.AddRange(ReadStartupCorrectionEvents(phase, select));
        });

        // For boundary verifications the replay keys on the batch id itself; for other phases it
        // keys on the document part of the batch id.
        var byBatch = phase == "boundary-verifications";
        // Journal rows written by this replay itself, so they do not count
        // as outside changes to the rows it replays
        var own = new List<(long From, long To)>();
        int slices = 0;
        // soFar carries the read position and the touched sets across slices, so each slice reads
        // only journal rows it has not seen yet.
        var soFar = new ReplayTouchedSoFar(head);
        // For example, 450 events run as slices of 200, 200 and 50, each with its own journal
        // check and its own transaction.
        foreach (var slice in events.Chunk(200))
        {
            // Cancellation is checked only between slices; slices already applied stay committed.
            _deferredRepairsStopping.ThrowIfCancellationRequested();
            Diagnostics.BeforeReplaySlice?.Invoke(phase, slices++);
            turn(() =>
            {
                var touched = TouchedSince(soFar, own, byBatch);
                var fresh = new List<(string JobId, string BatchId, DateTimeOffset At, CorrectionInput Input)>();
                foreach (var (jobId, batchId, at, input) in slice)
                {
                    if (touched.Everything || touched.Jobs.Contains(jobId))
                        continue;
                    // For example, job "j1" with batch "doc7:3" gives the key "j1", separator,
                    // "doc7" when not keyed by batch.
                    var key = ReplayKey(jobId, byBatch ? batchId : ReplayDocument(batchId));
                    if (!touched.Keys.Contains(key))
                        fresh.Add((jobId, batchId, at, input));
                }
                // The journal maximum before and after applying marks the rows this slice wrote.
                // The range is recorded in finally, so it is kept even when apply throws.
                var before = NewestJournalRow();
                try
                {
                    ReplayStartupCorrectionEvents(phase, fresh, apply);
                }
                finally
                {
                    var after = NewestJournalRow();
                    if (after > before)
                    {
                        lock (own)
                            own.Add((before, after));
                    }
                }
            });
        }
    }

    /// <summary>
    /// The unit separator keeps the job and part apart, so the pairs ("a", "bc") and ("ab", "c")
    /// give different keys.
    /// </summary>
    private static string ReplayKey(string jobId, string part) => jobId + "\u001F" + part;

    /// <summary>
    /// Keeps the text before the first colon: "doc7:3" gives "doc7", and an id with no colon is
    /// returned whole.
    /// </summary>
    private static string ReplayDocument(string targetId) => targetId.Split(':', 2)[0];

    /// <summary>
    /// Yields 0 on an empty journal. The optional transaction lets the read run inside a caller's
    /// open transaction.
    /// </summary>
    private long LedgerJournalHead(Microsoft.Data.Sqlite.SqliteTransaction? transaction = null)
    {
        using var cmd = _connection.CreateCommand();
        if (transaction is not null)
            cmd.Transaction = transaction;
        cmd.CommandText = "SELECT IFNULL(MAX(sequence), 0) FROM ledger_journal;";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Starts a fresh read position at head, with no jobs or keys marked yet.
    /// </summary>
    private ReplayTouched TouchedSince(long head, IReadOnlyList<(long From, long To)> own, bool byBatch)
    {
        return TouchedSince(new ReplayTouchedSoFar(head), own, byBatch);
    }

    /// <summary>
    /// A journal row with no job marks everything, a row with a job but no document marks the whole
    /// job, and any other row marks its job and document. Everything never resets, and later calls
    /// then skip both queries.
    /// </summary>
    private ReplayTouched TouchedSince(ReplayTouchedSoFar soFar, IReadOnlyList<(long From, long To)> own, bool byBatch)
    {
        if (!soFar.Everything)
        {
            using var pruned = _connection.CreateCommand();
            pruned.CommandText = "SELECT IFNULL((SELECT through FROM ledger_journal_pruned WHERE singleton=1), 0);";
            // The prune point is compared with the read position, not with the start of this call.
            if (Convert.ToInt64(pruned.ExecuteScalar()) > soFar.ReadThrough)
                // The journal was pruned past the point already read, so the
                // rows in between can no longer be told apart
                soFar.Everything = true;
        }
        var rows = new HashSet<(string Job, string Document)>();
        if (!soFar.Everything)
        {
            using var cmd = _connection.CreateCommand();
            var after = soFar.ReadThrough;
            cmd.CommandText = "SELECT sequence, job_id, document_id FROM ledger_journal WHERE sequence > $after ORDER BY sequence;";
            cmd.Parameters.AddWithValue("$after", after);
            using var reader = cmd.ExecuteReader();
            // Reading stops at the first row with no job, so ReadThrough stays at that row.
            while (!soFar.Everything && reader.Read())
            {
                var sequence = reader.GetInt64(0);
                soFar.ReadThrough = sequence;
                // Ranges exclude From and include To. An own range (10, 14) hides rows 11 to 14,
                // because 10 was already the newest row before that write.
                if (own.Any(range => sequence > range.From && sequence <= range.To))
                    continue;
                if (reader.IsDBNull(1))
                    soFar.Everything = true;
                else if (reader.IsDBNull(2))
                    soFar.Jobs.Add(reader.GetString(1));
                else
                    rows.Add((reader.GetString(1), reader.GetString(2)));
            }
            Diagnostics.ReplayJournalRead?.Invoke(after, soFar.ReadThrough);
        }
        // When everything is touched, callers skip every event on the Everything flag, so the key
        // set returned is empty.
        if (soFar.Everything)
            return new ReplayTouched(true, soFar.Jobs, new HashSet<string>());
        // New keys are added to soFar.Keys, so keys found in earlier slices still apply to later
        // ones.
        foreach (var (job, document) in rows)
            if (!byBatch)
                soFar.Keys.Add(ReplayKey(job, document));
            else
            {
                // A row touches its document's batches, the batch it names
                // directly, and the batches of corrections on that document
                using var batches = _connection.CreateCommand();
                // Only the document column is spliced in by CorrectionDocument; job and document
                // values are passed as parameters.
                batches.CommandText = $"""
                    SELECT batch_id FROM batch_documents WHERE job_id=$job AND document_id=$document
                    UNION SELECT batch_id FROM batches WHERE job_id=$job AND batch_id=$document
                    UNION SELECT e.batch_id FROM correction_events e INDEXED BY ix_corrections_document_key
                        WHERE {CorrectionDocument("e")}=$document AND e.job_id=$job;
                    """;
                batches.Parameters.AddWithValue("$job", job);
                batches.Parameters.AddWithValue("$document", document);
                using var reader = batches.ExecuteReader();
                while (reader.Read())
                    if (!reader.IsDBNull(0))
                        soFar.Keys.Add(ReplayKey(job, reader.GetString(0)));
            }
        return new ReplayTouched(false, soFar.Jobs, soFar.Keys);
    }

    /// <summary>
    /// Each event is applied under a savepoint. A failure rolls back only that event's changes,
    /// reports it as skipped and moves on. All surviving changes commit together at the end.
    /// </summary>
    private void ReplayStartupCorrectionEvents(
        string phase,
        List<(string JobId, string BatchId, DateTimeOffset At, CorrectionInput Input)> events,
        Action<Microsoft.Data.Sqlite.SqliteTransaction, string, string, CorrectionInput, DateTimeOffset> apply)
    {
        // An empty slice opens no transaction.
        if (events.Count == 0)
            return;
        using var transaction = _connection.BeginTransaction();
        foreach (var (jobId, batchId, at, input) in events)
        {
            transaction.Save(StartupBatchSavepoint);
            try
            {
                apply(transaction, jobId, batchId, input, at);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // OutOfMemoryException is not caught, so it leaves this method with the
                // transaction still uncommitted.
                transaction.Rollback(StartupBatchSavepoint);
                StartupBatchSkipped(phase, batchId, exception);
            }
            // In SQLite, rolling back to a savepoint leaves it open, so it is released on both the
            // success and failure paths.
            transaction.Release(StartupBatchSavepoint);
        }
        transaction.Commit();
    }

    /// <summary>
    /// Creates the marks table, then runs the setup for pending repairs and boundary tracking.
    /// </summary>
    private void EnsureStartupRepairMarks()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS startup_repair_marks (
                scope TEXT PRIMARY KEY,
                fingerprint TEXT NOT NULL,
                marked_at TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
        EnsureStartupRepairPending();
        EnsureStartupBoundaryTracking();
    }

    /// <summary>
    /// null becomes a database NULL; otherwise the batch ids are sent as a JSON array and the job
    /// ids are dropped.
    /// </summary>
    private static object StartupBatchFilter(IReadOnlyCollection<(string JobId, string BatchId)>? only)
    {
        return only is null ? DBNull.Value : JsonSerializer.Serialize(only.Select(batch => batch.BatchId));
    }

    private long NewestJournalRow(Microsoft.Data.Sqlite.SqliteTransaction? transaction = null)
    {
        using var cmd = _connection.CreateCommand();
        // A null transaction is assigned as is, so the command runs outside any transaction.
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT COALESCE(MAX(sequence), 0) FROM ledger_journal;";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns 0 when no prune row exists.
    /// </summary>
    private long JournalPrunedThrough()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT IFNULL((SELECT through FROM ledger_journal_pruned WHERE singleton=1), 0);";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    // Journal rows spanned by this session's own startup writes, so the
    // replay does not read them as outside activity.
    private void OwnStartupWrite(Action write)
    {
        // _ownStartupWrites stays null until PlanStartupRepairs sets it; before that, writes run
        // without recording their journal range.
        var own = _ownStartupWrites;
        if (own is null)
        {
            write();
            return;
        }
        var before = NewestJournalRow();
        try
        {
            write();
        }
        finally
        {
            var after = NewestJournalRow();
            if (after > before)
                lock (own)
                    own.Add((before, after));
        }
    }

    private Dictionary<string, string> StartupRepairFingerprints(IEnumerable<(string JobId, string BatchId)> batches)
    {
        // A deferred transaction makes every job read below come from one consistent snapshot.
        using var transaction = _connection.BeginTransaction(deferred: true);
        var declaredStartup = (Diagnostics.StartupRepairLogic ?? StartupRepairLogic) + "\x1F" + SettleRules;
        // Batches of the same job share that job's fingerprint
        var perJob = new Dictionary<string, string>(StringComparer.Ordinal);
        var perBatch = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (jobId, batchId) in batches)
        {
            // The fingerprint is computed once per job and shared by each of that job's batches.
            if (!perJob.TryGetValue(jobId, out var jobFingerprint))
                perJob[jobId] = jobFingerprint = Fingerprint(declaredStartup, JobSettingsInputs(transaction, jobId));
            perBatch[batchId] = jobFingerprint;
        }
        return perBatch;
    }

    private string StartupRejudgeFingerprint(string jobId)
    {
        using var session = Enter(nameof(StartupRejudgeFingerprint));
        using var transaction = _connection.BeginTransaction(deferred: true);
        // The rejudge fingerprint also covers the newest job-less journal row, the job's own
        // journal head and its learning outcome signature.
        var declaredRejudge = (Diagnostics.StartupRepairLogic ?? StartupRepairLogic) + "\u001Frejudge\u001F" + JournalHead(transaction, null);
        return Fingerprint(declaredRejudge, JobRepairInputs(transaction, jobId, LearningOutcomeSignatures(transaction, jobId)));
    }

    /// <summary>
    /// Each part is followed by a 0x1E byte, so ("ab", "c") and ("a", "bc") hash differently. The
    /// result is uppercase hex.
    /// </summary>
    private static string Fingerprint(params string[] parts)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        foreach (var part in parts)
        {
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(part));
            hash.AppendData([(byte)0x1E]);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    // The newest journal row of the job's own stream, or of the rows that
    // belong to no job when jobId is null.
    private string JournalHead(Microsoft.Data.Sqlite.SqliteTransaction transaction, string? jobId)
    {
        using var cmd = transaction.Connection!.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = jobId is null
            ? "SELECT sequence, token FROM ledger_journal WHERE job_id IS NULL ORDER BY sequence DESC LIMIT 1;"
            : "SELECT sequence, token FROM ledger_journal WHERE job_id = $jobId ORDER BY sequence DESC LIMIT 1;";
        if (jobId is not null)
            cmd.Parameters.AddWithValue("$jobId", jobId);
        using var reader = cmd.ExecuteReader();
        // Returns "sequence:token" for the newest row, or "none" when the stream has no rows.
        return reader.Read() ? $"{reader.GetInt64(0)}:{reader.GetInt64(1)}" : "none";
    }

    private string JobRepairInputs(
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        string jobId,
        IReadOnlyDictionary<string, string>? learning)
    {
        // A missing job keeps "gone" as its row and "none" as its definition, so the fingerprint
        // changes when a job disappears.
        var row = "gone";
        using (var cmd = transaction.Connection!.CreateCommand())
        {
            cmd.Transaction = transaction;
            cmd.CommandText = "SELECT status, schema_version, updated_at, definition_json FROM jobs WHERE job_id = $jobId;";
            cmd.Parameters.AddWithValue("$jobId", jobId);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                row = $"{reader.GetString(0)}\x1F{reader.GetInt64(1)}\x1F{reader.GetString(2)}\x1F{reader.GetString(3)}";
        }
        var definition = row == "gone" ? "none" : JsonSerializer.Serialize(ReadJob(transaction, jobId), _json) + (IsDeletedJob(transaction, jobId) ? "\u001Fdeleted" : "");
        // Without learning data the inputs are job, row and definition. With it, the job's journal
        // head and its learning signature are added, using an empty string when the job has none.
        return learning is null
            ? string.Join("\x1F", jobId, row, definition)
            : string.Join("\x1F", jobId, row, definition, JournalHead(transaction, jobId), learning.GetValueOrDefault(jobId, ""));
    }

    /// <summary>
    /// For example, a job with 3 rows up to rowid 17 in table A and 1 row at rowid 4 in table B
    /// gives "A=3@17;B=1@4;", with tables in LearningOutcomeTables order.
    /// </summary>
    private static Dictionary<string, string> LearningOutcomeSignatures(
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        string? onlyJob = null)
    {
        // Per job, a count plus the highest rowid of each outcome table; a
        // table this store version lacks is left out of the signature.
        var signatures = new Dictionary<string, StringBuilder>(StringComparer.Ordinal);
        foreach (var table in LearningOutcomeTables)
        {
            using var cmd = transaction.Connection!.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = onlyJob is null
                ? $"SELECT job_id, COUNT(*), MAX(rowid) FROM \"{table}\" GROUP BY job_id;"
                : $"SELECT job_id, COUNT(*), MAX(rowid) FROM \"{table}\" WHERE job_id = $jobId GROUP BY job_id;";
            if (onlyJob is not null)
                cmd.Parameters.AddWithValue("$jobId", onlyJob);
            try
            {
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    // The job id is converted with the invariant culture, so a non-text job_id
                    // column still yields a stable key.
                    var job = Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    if (!signatures.TryGetValue(job, out var signature))
                    {
                        signature = new();
                        signatures[job] = signature;
                    }
                    signature.Append(table).Append('=').Append(reader.GetInt64(1)).Append('@').Append(reader.GetInt64(2)).Append(';');
                }
            }
            }
            catch (Microsoft.Data.Sqlite.SqliteException)
            {
                // Schema too old to have this table.
            }
        }
        return signatures.ToDictionary(pair => pair.Key, pair => pair.Value.ToString(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns marks whose scope starts with the given prefix, keyed by the rest of the scope. With
    /// prefix "s/", a row scoped "s/b1" returns under "b1".
    /// </summary>
    private Dictionary<string, string> StartupRepairMarks(string scope)
    {
        using var session = Enter(nameof(StartupRepairMarks));
        using var ledger = _connection.CreateCommand();
        ledger.CommandText = "SELECT substr(scope, $from), fingerprint FROM startup_repair_marks WHERE substr(scope, 1, $length) = $scope;";
        ledger.Parameters.AddWithValue("$from", scope.Length + 1);
        ledger.Parameters.AddWithValue("$length", scope.Length);
        ledger.Parameters.AddWithValue("$scope", scope);
        using var reader = ledger.ExecuteReader();
        var marks = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read())
            marks[reader.GetString(0)] = reader.GetString(1);
        return marks;
    }

    /// <summary>
    /// Collects batches whose resettle mark holds the ResettleUnderWay value, meaning a resettle
    /// began and was never finished.
    /// </summary>
    private HashSet<string> ResettlesUnderWay()
    {
        using var session = Enter(nameof(ResettlesUnderWay));
        EnsureResettleMarks();
        using var ledger = _connection.CreateCommand();
        ledger.CommandText = "SELECT batch_id FROM paige_resettle_marks WHERE fingerprint = $underWay;";
        ledger.Parameters.AddWithValue("$underWay", ResettleUnderWay);
        using var reader = ledger.ExecuteReader();
        var batches = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read())
            batches.Add(reader.GetString(0));
        return batches;
    }

    /// <summary>
    /// Returns pending batches, held batches with their documents, per-job document sets (null
    /// means repair the whole job), the journal floor, the skipped count, whether tracking is on,
    /// and job settings.
    /// </summary>
    private StartupRepairPlan PlanStartupRepairs(DocumentStore reader, List<(string JobId, string BatchId)> batches, bool everything = false)
    {
        // Without marks every batch is planned and every job repaired whole
        if (Diagnostics.StartupRepairMarksOff || everything)
        {
            // When marks are off or everything is forced, every batch is pending, each job is
            // repaired whole, the floor is 0 and tracking is off.
            return new(batches, [], batches.Select(batch => batch.JobId).Distinct(StringComparer.Ordinal).ToDictionary(job => job, _ => (HashSet<string>?)null, StringComparer.Ordinal), 0L, 0, false, []);
        }

        long floor;
        using (Enter(nameof(PlanStartupRepairs)))
            floor = Math.Max(NewestJournalRow(), JournalPrunedThrough());
        // From here on, OwnStartupWrite records its journal ranges in this list.
        _ownStartupWrites = [];
        var marks = StartupRepairMarks(BatchMarkScope);
        var resettlesUnderWay = ResettlesUnderWay();
        var pendingRepairs = ReadPendingRepairs();
        Dictionary<string, string> fingerprints;
        Dictionary<string, HashSet<string>> holders;
        using (reader.Enter(nameof(PlanStartupRepairs)))
        {
            fingerprints = reader.StartupRepairFingerprints(batches);
            holders = reader.BatchesHolding(pendingRepairs.Documents);
        }

        // Batches whose stored mark still matches their current fingerprint
        var current = batches
            .Where(batch => marks.GetValueOrDefault(batch.BatchId) == fingerprints[batch.BatchId])
            .Select(batch => batch.BatchId)
            .ToHashSet(StringComparer.Ordinal);

        var pending = new List<(string JobId, string BatchId)>();
        var held = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var (jobId, batchId) in batches)
        {
            // A batch is stale when its mark differs from its fingerprint, a resettle is under
            // way, or pending repairs cover everything or its job. A batch that is not stale but
            // holds documents with pending repairs is still planned, and its documents are kept in
            // held.
            var stale = !current.Contains(batchId) || resettlesUnderWay.Contains(batchId) || pendingRepairs.Everything || pendingRepairs.Jobs.Contains(jobId);
            if (stale || holders.ContainsKey(batchId))
            {
                pending.Add((jobId, batchId));
                if (!stale)
                    held[batchId] = holders[batchId];
            }
        }

        var documents = new Dictionary<string, HashSet<string>?>(StringComparer.Ordinal);
        foreach (var job in batches.GroupBy(batch => batch.JobId, StringComparer.Ordinal))
        {
            // A job is repaired whole when pending repairs cover it, none of its batches is
            // current, or any batch has a mark that no longer matches.
            if (pendingRepairs.Everything
                || pendingRepairs.Jobs.Contains(job.Key)
                || !job.Any(batch => current.Contains(batch.BatchId))
                || job.Any(batch => marks.ContainsKey(batch.BatchId) && !current.Contains(batch.BatchId)))
            {
                documents[job.Key] = null;
            }
            else
            {
                // Otherwise the repair set starts from the job's pending documents and adds
                // documents of batches that are unmarked or being resettled.
                var repair = new HashSet<string>(pendingRepairs.Documents.GetValueOrDefault(job.Key) ?? new HashSet<string>(), StringComparer.Ordinal);
                foreach (var (_, batchId) in job)
                {
                    if (!current.Contains(batchId) || resettlesUnderWay.Contains(batchId))
                    {
                        using (reader.Enter(nameof(PlanStartupRepairs)))
                            repair.UnionWith(reader.BatchDocumentIds(batchId));
                    }
                }
                // A job left with no documents to repair gets no entry.
                if (repair.Count > 0)
                    documents[job.Key] = repair;
            }
        }

        var jobs = pending.Select(batch => batch.JobId).Concat(documents.Keys).Distinct(StringComparer.Ordinal).ToList();
        Dictionary<string, string> settings;
        using (reader.Enter(nameof(PlanStartupRepairs)))
            settings = reader.StartupJobSettings(jobs);
        // The skipped count is the number of batches left out of pending; for example, 10 batches
        // with 3 pending give 7.
        return new(pending, held, documents, floor, batches.Count - pending.Count, true, settings);
    }

    private string JobSettingsInputs(Microsoft.Data.Sqlite.SqliteTransaction transaction, string jobId)
    {
        // A job with no filing adds an empty signature after the separator.
        return JobRepairInputs(transaction, jobId, learning: null) + "\x1F" + ReadJob(transaction, jobId)?.Filing?.Signature;
    }

    private Dictionary<string, string> StartupJobSettings(IEnumerable<string> jobs)
    {
        // One deferred transaction reads every job's settings, and duplicate job ids are computed
        // only once.
        using var transaction = _connection.BeginTransaction(deferred: true);
        return jobs.Distinct(StringComparer.Ordinal).ToDictionary(job => job, job => JobSettingsInputs(transaction, job), StringComparer.Ordinal);
    }
}
