/*
 * Runs shared layout learns and keeps their results within a memory budget. It also replays
 * recorded boundary answers at startup, so the verifications they imply are reapplied when repair
 * logic changes or when observations change under them. Triggers set up by
 * EnsureStartupBoundaryTracking record which answers arrived and which batch pages are owed since
 * the last replay. ReadBoundaryReplayWork turns those rows and the stored mark into a work set,
 * and BackfillBoundaryVerifications picks a full or targeted replay through ReplayBoundaryAnswers.
 * CompleteBoundaryReplay then clears what was handled and writes the new mark in one transaction,
 * while failing batches collect in _startupSkippedBatches through StartupBatchSkipped.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Runs one learn for a flight and publishes its outcome to the flight and its job. Every path
    /// ends by marking the flight finished, detaching it from job.Running and setting flight.Done,
    /// so a waiter is released even when the learn or the publishing throws.
    /// </summary>
    private void RunFlight(SharedLearnJob job, SharedLearnFlight flight, string corpusKey, Func<CorpusForLearn> readPages, IReadOnlyCollection<string> seeds, LayoutTuning bars)
    {
        // These stay null unless the learn returns, declines or throws. A decline is any non-null
        // corpus handed back through ReadAndLearn's out parameter.
        SharedLayoutLearnResult result = null;
        CorpusForLearn decline = null;
        Exception error = null;
        try
        {
            // Counted before the cancellation check, so a flight stopped before it starts still
            // counts as a run.
            Interlocked.Increment(ref _sharedLearnRuns);
            BeforeSharedLayoutLearnForTests?.Invoke(flight.Key);
            // A flight already stopped skips the read; the cancellation exception lands in error
            // like any other failure.
            flight.Stop.Token.ThrowIfCancellationRequested();
            result = ReadAndLearn(flight, corpusKey, readPages, seeds, bars, out decline);
        }
        catch (Exception exception)
        {
            // The corpus reaches RunLearn through a progress hook, so no exception may
            // leave this method: it would fault the flight (or die on its thread) with
            // the decline flags, retention and Done never set — and a published flight
            // whose Done never sets wedges every later pass.
            error = exception;
        }
        try
        {
            long bytes = 0;
            if (result != null)
            try
            {
                // Sizing walks the whole result, so it runs before the job lock is taken.
                bytes = ApproximateBytesOf(result);
            }
            catch (Exception)
            {
                // A result that can't be sized counts as a quarter of long.MaxValue. While the
                // budget is below that, the total can't fit until it is dropped, so the budget
                // pass drops every result used before it and then this one.
                bytes = long.MaxValue / 4;
            }
            lock (job)
            {
                // All outcome fields are written together under the job lock, so a reader holding
                // that lock sees them as one update.
                flight.Result = result;
                flight.Error = error;
                flight.Declined = decline != null;
                flight.Reread = decline;
                flight.Finished = true;

                // Only this flight is detached; a newer flight already placed in job.Running
                // stays.
                if (ReferenceEquals(job.Running, flight))
                    job.Running = null;

                // A result becomes the job's Last only while the flight isn't forgotten and the
                // job isn't removed; otherwise it lives on the flight alone.
                if (result != null && !flight.Forgotten && !job.Removed)
                {
                    try
                    {
                        // A throw from the test hook takes the same path as a failure in KeepLast.
                        WhileKeepingSharedLayoutLearnForTests?.Invoke(job.JobId);
                        job.LastKey = flight.Key;
                        job.Last = result;
                        job.LastBytes = bytes;
                        KeepLast(job);
                    }
                    catch (Exception exception)
                    {
                        // A failed keep goes through DropLast and logs the first eight characters
                        // of the flight key with the exception type; the flight still carries its
                        // result.
                        DropLast(job);
                        EngineLog.Write($"Shared layout learn {EngineLogTerm.Word(flight.Key[..8])}: not kept, {EngineLogTerm.Word(exception.GetType().Name)}.");
                    }
                }
                else if (flight.Forgotten && !job.Removed)
                    RemoveSharedLearnJob(job);
            }
        }
        catch (Exception storeFailure)
        {
            // If publishing failed, the flight reports that failure instead of looking finished
            // with no result and no error; an earlier result or learn error is kept.
            lock (job)
            if (flight.Result == null && flight.Error == null)
                flight.Error = storeFailure;
        }
        finally
        {
            // Repeated here because the publishing block may have thrown before reaching the same
            // lines.
            lock (job)
            {
                flight.Finished = true;
                if (ReferenceEquals(job.Running, flight))
                    job.Running = null;
            }
            try
            {
                // Disposal and the budget pass are each guarded so neither can keep Done from
                // being set.
                flight.Stop.Dispose();
            }
            catch (Exception)
            {
            }
            try
            {
                KeepSharedLearnsWithinBudget();
            }
            catch (Exception)
            {
            }
            // Set last, after the token is disposed and the budget applied, so a waiter woken by
            // Done sees the final state.
            flight.Done.Set();
        }
    }

    /// <summary>
    /// Evicts kept learn results, least recently used first, until their estimated total fits
    /// EngineHostDefaults.SharedLayoutLearn.KeptBytes. The budget gate serialises passes; the job
    /// dictionary lock is held only to copy the jobs, and each job lock only while reading or
    /// dropping that job.
    /// </summary>
    private void KeepSharedLearnsWithinBudget()
    {
        long budget = EngineHostDefaults.SharedLayoutLearn.KeptBytes;
        lock (_sharedLearnBudgetGate)
        {
            List<SharedLearnJob> jobs;
            lock (_sharedLayoutLearns)
                jobs = _sharedLayoutLearns.Values.ToList();

            // The snapshot records LastUsed so that a job used or replaced after it can be
            // recognised and left alone.
            List<(SharedLearnJob Job, long Bytes, long Used)> held = [];
            foreach (SharedLearnJob job in jobs)
            lock (job)
            if (job.Last != null)
            held.Add((job, job.LastBytes, job.LastUsed));

            // Summed as double so several huge estimates can't overflow. Example: budget 100, A
            // holding 60 bytes used at tick 1 and B holding 70 used at tick 5 give 130; A is
            // dropped, the total falls to 70 and B stays.
            double total = held.Sum(h => (double)h.Bytes);
            foreach (var (job, bytes, used) in held.OrderBy(h => h.Used))
            {
                if (total <= budget)
                    return;

                lock (job)
                {
                    // A job dropped or used since the snapshot is skipped with its bytes still
                    // counted, so the pass goes on to the next result.
                    if (job.Last == null || job.LastUsed != used) continue;
                    DropLast(job);
                }
                total -= bytes;
            }
        }
    }

    /// <summary>
    /// An estimate of how much memory keeping <paramref name="result"/> holds.
    /// </summary>
    internal static long ApproximateBytesOf(SharedLayoutLearnResult result)
    {
        // Each table costs 100 bytes plus 32 per entry and the key's string size; the double
        // values add nothing beyond the 32.
        static long Weights(Dictionary<string, double> table)
        {
            long bytes = 100;
            foreach (KeyValuePair<string, double> weight in table)
                bytes += 32 + StringBytes(weight.Key);
            return bytes;
        }

        // The result, each layout and each member entry add a flat 100 bytes on top of whatever
        // StringBytes and StringListBytes give for their strings. Split and Naming may be null,
        // and their marks are then passed on as null.
        long total = 100 + Weights(result.LinkWeights) + Weights(result.TestWeights);
        foreach (LayoutFingerprint.LearnedLayout layout in result.Layouts)
        {
            total += 100 + StringBytes(layout.Id) + StringBytes(layout.DocumentType)
                + StringListBytes(layout.Shared) + StringListBytes(layout.Copies)
                + StringListBytes(layout.Split?.Marks) + StringListBytes(layout.Naming?.Marks);
            foreach ((string key, HashSet<string> groups) in layout.Members)
                total += 100 + StringBytes(key) + StringListBytes(groups);
        }

        return total;
    }

    /// <summary>
    /// Runs the fingerprint learn and packs its layouts and both weight tables into a result; the
    /// two nulls and the cancellation token go straight to LayoutFingerprint.Learn.
    /// </summary>
    static SharedLayoutLearnResult RunLearn(IReadOnlyList<(string PageId, string DocumentId, PageResult Page)> documents,
        IReadOnlyCollection<string> seeds, IReadOnlyCollection<string> settled, LayoutTuning bars, CancellationToken stop)
    {
        var layouts = LayoutFingerprint.Learn(documents, seeds, settled, bars, out Dictionary<string, double> links, out Dictionary<string, double> tests, null, null, stop);
        return new SharedLayoutLearnResult(layouts, links, tests);
    }

    /// <summary>
    /// SQL predicate for a boundary answer: one of four boundary kinds, or metadata whose
    /// confirmedWithDocument extracts as 1, which JSON true does. Null or invalid metadata is
    /// replaced by the text {} (the {"{}"} interpolation), so json_extract yields null instead of
    /// raising an error that would end the query. IS 1 keeps a null from matching. The row alias is
    /// spliced in, so triggers (NEW) and queries share the same test.
    /// </summary>
    static string IsBoundaryAnswer(string row) =>
        $"""
        ({row}.kind IN ('boundary-split', 'boundary-merge', 'boundary-undo', 'boundary-verified')
         OR json_extract(CASE WHEN json_valid({row}.metadata_json) THEN {row}.metadata_json ELSE '{"{}"}' END,
             '$.confirmedWithDocument') IS 1)
        """;

    /// <summary>
    /// Excludes events listed in learning_retired_events.
    /// </summary>
    static string NotRetired(string row) =>
        $"NOT EXISTS (SELECT 1 FROM learning_retired_events r WHERE r.event_id = {row}.event_id)";

    /// <summary>
    /// Creates the tables and triggers that let a later start replay only what changed.
    /// startup_boundary_answers lists boundary answers not yet replayed, startup_boundary_owed
    /// lists batch pages whose observations changed, and startup_boundary_seen holds each batch's
    /// highest right page. An answer with a null event id is recorded as UnnamedAnswer, which
    /// ReadBoundaryReplayWork turns into a full replay.
    /// </summary>
    private void EnsureStartupBoundaryTracking()
    {
        // Correct on every open, migrated store or not.
        using (var create = _connection.CreateCommand())
        {
            create.CommandText =
                """
                CREATE TABLE IF NOT EXISTS startup_boundary_answers (event_id TEXT PRIMARY KEY) WITHOUT ROWID;
                CREATE TABLE IF NOT EXISTS startup_boundary_owed (
                    batch_id TEXT NOT NULL, page_number INTEGER NOT NULL, PRIMARY KEY (batch_id, page_number)
                ) WITHOUT ROWID;
                CREATE TABLE IF NOT EXISTS startup_boundary_seen (batch_id TEXT PRIMARY KEY, page_number INTEGER NOT NULL) WITHOUT ROWID;
                """;
            create.ExecuteNonQuery();
        }

        // Each owe skips a pair already listed, since a primary key clash inside a trigger would
        // abort the statement that fired it.
        string Owe(string row) =>
            $"""
             INSERT INTO startup_boundary_owed(batch_id, page_number)
               SELECT {row}.batch_id, {row}.right_page_number
               WHERE NOT EXISTS (SELECT 1 FROM startup_boundary_owed o
                                 WHERE o.batch_id = {row}.batch_id AND o.page_number = {row}.right_page_number)
             """;

        // An inserted observation is owed only when its page isn't above the batch's highest seen
        // page, so a batch growing page by page owes nothing. Example: with seen at 5, inserting
        // page 3 owes (batch, 3) and leaves seen at 5, while page 6 owes nothing and raises seen
        // to 6. A batch with no seen row compares against 0. The page condition is appended to
        // Owe's WHERE clause.
        EnsureStartupTrigger("startup_boundary_observation_insert",
            $"""
            CREATE TRIGGER startup_boundary_observation_insert AFTER INSERT ON boundary_observations
            BEGIN
            {Owe("NEW")} AND NEW.right_page_number <= IFNULL((SELECT s.page_number FROM startup_boundary_seen s WHERE s.batch_id = NEW.batch_id), 0);
            UPDATE startup_boundary_seen SET page_number = NEW.right_page_number
              WHERE batch_id = NEW.batch_id AND page_number < NEW.right_page_number;
            INSERT INTO startup_boundary_seen(batch_id, page_number)
              SELECT NEW.batch_id, NEW.right_page_number
              WHERE NOT EXISTS (SELECT 1 FROM startup_boundary_seen s WHERE s.batch_id = NEW.batch_id);
            END
            """);
        // Deleting an observation always owes its page.
        EnsureStartupTrigger("startup_boundary_observation_delete",
            $"""
            CREATE TRIGGER startup_boundary_observation_delete AFTER DELETE ON boundary_observations
            BEGIN
            {Owe("OLD")};
            END
            """);
        // Only losing a verified start owes the page; setting or changing one does not.
        EnsureStartupTrigger("startup_boundary_observation_label_lost",
            $"""
            CREATE TRIGGER startup_boundary_observation_label_lost AFTER UPDATE OF verified_start ON boundary_observations
            WHEN OLD.verified_start IS NOT NULL AND NEW.verified_start IS NULL
            BEGIN
            {Owe("NEW")};
            END
            """);
        // Keys off the same predicate the replay reads with.
        EnsureStartupTrigger("startup_boundary_answer",
            $"""
            CREATE TRIGGER startup_boundary_answer AFTER INSERT ON correction_events
            WHEN {IsBoundaryAnswer("NEW")}
            BEGIN
            INSERT INTO startup_boundary_answers(event_id)
              SELECT IFNULL(NEW.event_id, '{UnnamedAnswer}')
              WHERE NOT EXISTS (SELECT 1 FROM startup_boundary_answers a WHERE a.event_id = IFNULL(NEW.event_id, '{UnnamedAnswer}'));
            END
            """);
    }

    /// <summary>Null when the mark is unreadable — callers decide between "never run" and "rerun".</summary>
    private string ReadStartupRepairMark(string scope)
    {
        // ExecuteScalar gives null for no row or a NULL value, and the as cast turns any non-text
        // value into null too.
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT fingerprint FROM startup_repair_marks WHERE scope = $scope;";
        command.Parameters.AddWithValue("$scope", scope);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Builds the replay work from the stored mark and the tracking tables. The mark reads
    /// logic|through, where through is the latest answer time already applied. A missing mark, one
    /// written by other logic, or marks switched off makes the run fresh, meaning a full replay.
    /// </summary>
    private DocumentStore.BoundaryReplayWork ReadBoundaryReplayWork(string logic)
    {
        string turn = ReadStartupRepairMark(BoundaryReplayMarkScope);
        bool fresh = Diagnostics.StartupRepairMarksOff || turn?.StartsWith(logic + "|", StringComparison.Ordinal) != true;
        // Example: with logic L and mark L|T5, through is T5; a fresh run starts from the empty
        // string.
        string through = fresh ? "" : turn[(logic.Length + 1)..];

        // Owed pages grouped per batch, with batch ids compared ordinally.
        var owed = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        using (var select = _connection.CreateCommand())
        {
            select.CommandText = "SELECT batch_id, page_number FROM startup_boundary_owed;";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                if (!owed.TryGetValue(reader.GetString(0), out HashSet<int> pages))
                    owed[reader.GetString(0)] = pages = [];
                pages.Add(reader.GetInt32(1));
            }
        }

        var listed = new List<string>();
        var backdated = new HashSet<string>(StringComparer.Ordinal);
        string boundary = through;
        using (var select = _connection.CreateCommand())
        {
            // The LEFT JOIN keeps answers whose event row is gone; they are still listed and so
            // cleared at completion, but they add no batch or time.
            select.CommandText = "SELECT a.event_id, e.batch_id, e.occurred_at\n" +
                "FROM startup_boundary_answers a LEFT JOIN correction_events e ON e.event_id = a.event_id;";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                listed.Add(reader.GetString(0));
                if (!reader.IsDBNull(1) && !reader.IsDBNull(2))
                {
                    string at = reader.GetString(2);
                    // Times compare as ordinal strings, not as dates. An answer dated before
                    // through makes its whole batch replay in time order. Example: with through
                    // T5, an answer at T3 marks its batch backdated, and one at T7 raises boundary
                    // to T7.
                    if (string.CompareOrdinal(at, through) < 0)
                        backdated.Add(reader.GetString(1));
                    if (string.CompareOrdinal(at, boundary) > 0)
                        boundary = at;
                }
            }
        }

        // An answer recorded under UnnamedAnswer can't be matched to its event, so the run becomes
        // full.
        fresh |= listed.Contains(UnnamedAnswer);
        if (fresh)
        {
            using var select = _connection.CreateCommand();
            // A full run takes the latest boundary answer time in the table as its through point,
            // or the empty string when there is none.
            select.CommandText = "SELECT IFNULL(MAX(occurred_at), '') FROM correction_events AS e WHERE " + IsBoundaryAnswer("e") + ";";
            boundary = select.ExecuteScalar() as string ?? "";
        }

        return new BoundaryReplayWork(fresh, backdated, owed, listed, boundary);
    }

    /// <summary>The replay's mark: it changes whenever the startup repair logic does.</summary>
    private string BoundaryReplayLogic() => Fingerprint([(Diagnostics.StartupRepairLogic ?? StartupRepairLogic) + "\u001F" + "boundary-verifications"]);

    // One step of the catch-up: inside the caller's turn when it gives one, otherwise at once.
    private static void CatchUpWork(Func<Action, (long Work, long Waited)> turn, string step, Action work)
    {
        // With no turn the step runs at once on the calling thread; otherwise the turn decides
        // when it runs, and its returned counts are ignored.
        if (turn is null) work();
        else turn(work);
    }

    /// <summary>The batch pages its boundary answers touch.</summary>
    private HashSet<int> ReadReviewAnswerPages(string batchId)
    {
        var pages = new HashSet<int>();
        using var command = _connection.CreateCommand();
        // Only boundary answers not listed in learning_retired_events count.
        command.CommandText = $"SELECT kind, before_json, after_json, metadata_json FROM correction_events AS e WHERE e.batch_id = $batch AND {IsBoundaryAnswer("e")} AND {NotRetired("e")};";
        command.Parameters.AddWithValue("$batch", batchId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var metadata = reader.IsDBNull(3) ? null : reader.GetString(3);
            // Each single-page key adds its page when present; verifiedDocumentBatchPages adds a
            // whole list.
            foreach (var key in new[] { "splitBeforeBatchPage", "removedBoundaryBeforeBatchPage", "verifiedStartBatchPage" })
                if (ReadMetadataPage(metadata, key) is { } page) pages.Add(page);
            pages.UnionWith(ReadMetadataPages(metadata, "verifiedDocumentBatchPages"));
            // For an undo, the touched pages are the starts present on one side only. Example:
            // starts 1, 4 and 7 before and 1 and 7 after give page 4.
            if (reader.GetString(0).Equals("boundary-undo", StringComparison.OrdinalIgnoreCase))
            {
                var before = ReadDocumentStarts(reader.IsDBNull(1) ? null : reader.GetString(1));
                var after = ReadDocumentStarts(reader.IsDBNull(2) ? null : reader.GetString(2));
                pages.UnionWith(before.Union(after).Where(page => before.Contains(page) != after.Contains(page)));
            }
        }
        return pages;
    }

    /// <summary>
    /// Catches boundary verifications up at startup or under a caller's turn. With nothing to do it
    /// sets _boundaryReplayRows to -1 and writes no mark. Otherwise it runs a full replay, or
    /// targeted passes for owed pages and for new or backdated answers, and then records
    /// completion.
    /// </summary>
    private void BackfillBoundaryVerifications(Func<Action, (long Work, long Waited)> turn = null)
    {
        string logic = BoundaryReplayLogic();
        BoundaryReplayWork work = null;
        void ReadWork() => work = ReadBoundaryReplayWork(logic);
        CatchUpWork(turn, "startup_replay_batches", ReadWork);
        if (!work.Everything && work.Listed.Count == 0 && work.Owed.Count == 0)
        {
            _boundaryReplayRows = -1;
            return;
        }

        // Skips are gathered in a fresh set for this catch-up alone; the caller's set is restored
        // in finally, even on failure.
        var skipped = _startupSkippedBatches;
        _startupSkippedBatches = [];
        try
        {
            // ReplayBoundaryAnswers adds each untimed pass's answers to this count.
            _boundaryReplayRows = 0;
            if (work.Everything)
            {
                ReplayBoundaryAnswers(turn, null, false, null);         // RECOVERY — no turn found; replay every batch.
            }
            else
            {
                // An owed batch is replayed only when its owed pages overlap pages its answers
                // touch, and its answers are then applied to all its owed pages. Example: owed 3
                // and 8 with answers touching 8 replays that batch for pages 3 and 8; owed 3 alone
                // with answers touching 8 replays nothing.
                var then = work.Owed.Where(batch => batch.Value.Overlaps(ReadReviewAnswerPages(batch.Key)))
                    .ToDictionary(batch => batch.Key, batch => batch.Value, StringComparer.Ordinal);
                if (then.Count > 0)
                    ReplayBoundaryAnswers(turn, batches: then.Keys, newAnswers: false, onlyPages: then);
                // Backdated batches replay in full together with every newly listed answer; with
                // no backdated batch the batch list is empty, so only the listed answers match.
                if (work.Backdated.Count > 0 || work.Listed.Count > 0)
                    ReplayBoundaryAnswers(turn, work.Backdated, true, null);
            }
            // A "*" skip names no batch that could be owed again, so the mark stays unwritten and
            // the next start tries again. The concurrent flag tells completion whether triggers
            // may have added owed rows during the replay.
            if (!_startupSkippedBatches.Contains("*") && !Diagnostics.StartupRepairMarksOff)
                CatchUpWork(turn, "mark_replay_turn", () => CompleteBoundaryReplay(logic, work, _startupSkippedBatches, concurrent: turn != null));
        }
        finally
        {
            _startupSkippedBatches = skipped;
        }
    }

    /// <summary>
    /// One replay pass over the matching answers, oldest first.
    /// </summary>
    private void ReplayBoundaryAnswers(Func<Action, (long Work, long Waited)> turn, IEnumerable<string> batches, bool newAnswers, IReadOnlyDictionary<string, HashSet<int>> onlyPages)
    {
        // Each answer is applied as a replay, to the batch's owed pages alone when those are given.
        void ApplyReplayedBoundaryAnswer(SqliteTransaction transaction, string jobId, string batchId,
            CorrectionInput correction, DateTimeOffset occurredAt) =>
            ApplyBoundaryVerification(transaction, jobId, batchId, correction, occurredAt,
                onlyPages?.GetValueOrDefault(batchId), replay: true);
        using (var command = _connection.CreateCommand())
        {
            // With new answers, listed events join by id whatever their batch; UNION drops an
            // event already matched by its batch.
            string newRows = newAnswers
                ? "  UNION\n  SELECT e.*, e.rowid FROM startup_boundary_answers AS named\n  CROSS JOIN correction_events AS e ON e.event_id = named.event_id"
                : "";
            // Ties on occurred_at fall back to arrival order by rowid.
            command.CommandText = batches == null
                ? $"SELECT job_id, batch_id, occurred_at, kind, target_id, before_json, after_json, metadata_json FROM correction_events AS e\nWHERE {IsBoundaryAnswer("e")} AND {NotRetired("e")} ORDER BY occurred_at, e.rowid;"
                : $"""
                  SELECT job_id, batch_id, occurred_at, kind, target_id, before_json, after_json, metadata_json FROM (
                      SELECT e.*, e.rowid AS arrived FROM correction_events AS e
                      WHERE e.batch_id IN (SELECT value FROM json_each($batches))
                      {newRows}
                  ) AS answer
                  WHERE {IsBoundaryAnswer("answer")} AND {NotRetired("answer")}
                  ORDER BY occurred_at, arrived;
                  """;
            if (batches != null)
                command.Parameters.AddWithValue("$batches", JsonSerializer.Serialize(batches));

            // Under a turn the command is handed over as is; without one, every answer is read
            // before any is applied, and the count is added to _boundaryReplayRows.
            if (turn != null)
            {
                ReplayStartupCorrectionEvents("boundary-verifications", command, turn, ApplyReplayedBoundaryAnswer);
            }
            else
            {
                var answers = ReadStartupCorrectionEvents("boundary-verifications", command);
                _boundaryReplayRows += answers.Count;
                ReplayStartupCorrectionEvents("boundary-verifications", answers, ApplyReplayedBoundaryAnswer);
            }
        }
    }

    /// <summary>
    /// Finishes a replay in one transaction: it clears the tracking rows it handled, owes skipped
    /// batches again and writes the new mark. A failure before Commit leaves all tracking as it
    /// was.
    /// </summary>
    private void CompleteBoundaryReplay(string logic, BoundaryReplayWork work, IReadOnlyCollection<string> again, bool concurrent)
    {
        using var transaction = _connection.BeginTransaction();
        using (var clear = _connection.CreateCommand())
        {
            clear.Transaction = transaction;
            // Under a turn, triggers may have owed pages while the replay ran, so only the pairs
            // read at the start are cleared; otherwise the table is emptied. Answers are deleted
            // only by listed id, so any recorded after the read stay for the next start.
            clear.CommandText = (concurrent
                ? """
                  DELETE FROM startup_boundary_owed WHERE (batch_id, page_number) IN
                      (SELECT json_extract(value, '$[0]'), json_extract(value, '$[1]') FROM json_each($owed));
                  """
                : "DELETE FROM startup_boundary_owed;")
                + "DELETE FROM startup_boundary_answers WHERE event_id IN (SELECT value FROM json_each($listed));";
            // Pairs travel as a JSON array of [batch, page] arrays.
            clear.Parameters.AddWithValue("$owed", JsonSerializer.Serialize(work.Owed.SelectMany(batch => batch.Value.Select(page => new object[] { batch.Key, page }))));
            clear.Parameters.AddWithValue("$listed", JsonSerializer.Serialize(work.Listed));
            clear.ExecuteNonQuery();
        }

        // After a full replay the seen marks are rebuilt from the current observations, one per
        // batch at its highest right page.
        if (work.Everything)
        {
            using var seen = _connection.CreateCommand();
            seen.Transaction = transaction;
            seen.CommandText = """
                DELETE FROM startup_boundary_seen;
                INSERT INTO startup_boundary_seen(batch_id, page_number)
                  SELECT batch_id, MAX(right_page_number) FROM boundary_observations GROUP BY batch_id;
                """;
            seen.ExecuteNonQuery();
        }

        // Every observed page of a skipped batch is owed again, so the next start replays that
        // batch.
        if (again.Count > 0)
        {
            using var owe = _connection.CreateCommand();
            owe.Transaction = transaction;
            owe.CommandText = """
                INSERT INTO startup_boundary_owed(batch_id, page_number)
                  SELECT o.batch_id, o.right_page_number FROM boundary_observations AS o
                  WHERE o.batch_id IN (SELECT value FROM json_each($again))
                    AND NOT EXISTS (SELECT 1 FROM startup_boundary_owed AS p
                                    WHERE p.batch_id = o.batch_id AND p.page_number = o.right_page_number);
                """;
            owe.Parameters.AddWithValue("$again", JsonSerializer.Serialize(again));
            owe.ExecuteNonQuery();
        }

        // The mark holds logic and the applied-through time in the form ReadBoundaryReplayWork
        // splits; the timestamp is UTC in round-trip format.
        WriteStartupRepairMark(transaction, BoundaryReplayMarkScope, logic + "|" + work.AppliedThrough,
            DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>Records a skipped batch ("*" when no batch is known) and logs the failure.</summary>
    private void StartupBatchSkipped(string phase, string batchId, Exception exception)
    {
        // The field is read once into a local; with no active set only the log line is written,
        // and the lock guards the add.
        HashSet<string> skipped = _startupSkippedBatches;
        if (skipped != null)
            lock (skipped)
                skipped.Add(batchId ?? "*");
        EngineFailureLog.StartupBatchSkipped(phase, batchId, exception);
    }

    /// <summary>
    /// Reads batch headers and hydrates them; one corrupt batch record is skipped and recorded, not fatal.
    /// </summary>
    private List<(string BatchId, ProcessResult Result)> ReadStartupBatches(string phase, SqliteCommand select, bool historical = false, IReadOnlyCollection<string> documents = null)
    {
        // Headers are read and deserialized first, and the reader is disposed before hydration
        // runs its own queries on the same connection.
        var anteriors = new List<(string BatchId, ProcessResult Result)>();
        using (var reader = select.ExecuteReader())
        while (reader.Read())
        {
            try
            {
                var result = JsonSerializer.Deserialize<ProcessResult>(reader.GetString(1), _json);
                if (result != null)
                    anteriors.Add((reader.GetString(0), result));
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // A header that can't be deserialized has no batch id, so it is recorded as "*"; a
                // header that deserializes to null is dropped without a record.
                StartupBatchSkipped(phase, null, error);
            }
        }

        var prepared = new List<(string BatchId, ProcessResult Result)>(anteriors.Count);
        foreach (var (batchId, anterior) in anteriors)
        try
        {
            // Historical reads use HydrateHistoricalBatch; with no document list HydrateBatch is
            // used, falling back to the header when it returns null; with a list only those
            // documents are loaded.
            prepared.Add((batchId, historical ? HydrateHistoricalBatch(anterior, _connection, null) : documents == null ? HydrateBatch(anterior, _connection, null) ?? anterior : HydrateDocuments(anterior, null, documents)));
            Diagnostics.StartupBatchRead?.Invoke(prepared[^1].Result);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // The skip is recorded under the deserialized header's BatchId rather than the row's
            // id column.
            StartupBatchSkipped(phase, anterior.BatchId, error);
        }
        return prepared;
    }

    /// <summary>
    /// Loads only the named active documents of a header that holds none.
    /// </summary>
    private ProcessResult HydrateDocuments(ProcessResult header, SqliteTransaction transaction, IReadOnlyCollection<string> documents)
    {
        // A header that already carries documents is returned as it is, and the list is ignored.
        if (header.Documents.Count > 0)
            return header;
        using var select = _connection.CreateCommand();
        select.Transaction = transaction;
        // Only named documents still active come back, in batch position order; names without an
        // active row are left out.
        select.CommandText = """
            SELECT d.document_json
            FROM json_each($documents) AS wanted
            CROSS JOIN batch_documents AS d ON d.batch_id = $batchId AND d.document_id = wanted.value
            WHERE d.workflow_state = 'active'
            ORDER BY d.position;
            """;
        select.Parameters.AddWithValue("$batchId", header.BatchId);
        select.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(documents));
        var found = new List<DocumentResult>(documents.Count);
        using var reader = select.ExecuteReader();
        while (reader.Read())
        {
            var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json);
            if (document != null)
                found.Add(document);
        }
        // Returns a copy with Documents replaced; the header passed in is not changed.
        return header with { Documents = found };
    }

    /// <summary>
    /// One savepoint per batch inside one transaction, so a failure skips just that batch's backfill and is recorded.
    /// </summary>
    private void BackfillStartupBatches(string phase, List<(string BatchId, ProcessResult Result)> batches, Action<SqliteTransaction, string, ProcessResult> apply)
    {
        if (batches.Count == 0)
            return;

        using var transaction = _connection.BeginTransaction();
        foreach (var (sourceBatchId, result) in batches)
        {
            // The same savepoint name is reused, since each batch saves and releases it in turn.
            transaction.Save(StartupBatchSavepoint);
            try
            {
                // CanBackfillBatch gets both the source id and the result's id, and may pass over
                // a batch without raising an error.
                if (CanBackfillBatch(transaction, sourceBatchId, result.BatchId))
                    apply(transaction, sourceBatchId, result);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Rollback unwinds the whole batch.
                transaction.Rollback(StartupBatchSavepoint);
                StartupBatchSkipped(phase, result.BatchId, error);
            }
            // Rolling back to a savepoint leaves it open, so the release runs on both paths.
            transaction.Release(StartupBatchSavepoint);
        }

        // Only an OutOfMemoryException escapes the loop, and then the transaction is disposed
        // without Commit.
        transaction.Commit();
    }

    /// <summary>
    /// Read once before a replay writes: every value assembled before a turn comes back.
    /// </summary>
    private List<(string SourceBatchId, string BatchId, DateTimeOffset OccurredAt, CorrectionInput Correction)> ReadStartupCorrectionEvents(string phase, SqliteCommand select)
    {
        // Columns are job, batch, time, kind, target, before, after and metadata; the first three
        // fill the tuple and the rest build the CorrectionInput.
        var events = new List<(string, string, DateTimeOffset, CorrectionInput)>();
        using (var reader = select.ExecuteReader())
        while (reader.Read())
        {
            string currentBatchId = null;
            try
            {
                // The batch id is read first so a later parse failure can name the batch.
                currentBatchId = reader.GetString(1);
                // The time is parsed with the invariant culture; a bad value throws and only that
                // row is skipped.
                events.Add((reader.GetString(0), currentBatchId,
                    DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                    new(reader.GetString(3), reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5),
                        reader.IsDBNull(6) ? null : reader.GetString(6),
                        reader.IsDBNull(7) ? null : reader.GetString(7))));
            }
            catch (Exception error) when (error is not OutOfMemoryException and not SqliteException)
            {
                // only the one history row is unreadable.
                StartupBatchSkipped(phase, currentBatchId, error);
            }
        }
        return events;
    }
}
