using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ZaldaRen.SemanticReader;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Xml.Linq;
using SkiaSharp;
using System.IO.Compression;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    internal List<string> KeptDerivationNamesForTests(string jobId)
    {
        lock (_documentDerivations)
        {
            return _documentDerivations.Keys.Where(key => key.Job == jobId).Select(key => key.Name).ToList();
        }
    }

    internal (int KeptWarmLock, int KeptSaveNames, int KeptLedgerContext) SaveWarmStateForTests(string jobId)
    {
        int kept;
        int names;
        int context;
        lock (_saveWarmLocks)
        {
            kept = _saveWarmLocks.ContainsKey(jobId) ? 1 : 0;
        }

        lock (_saveReadingNames)
        {
            names = _saveReadingNames.ContainsKey(jobId) ? 1 : 0;
        }

        lock (_ledgerContexts)
        {
            context = _ledgerContexts.ContainsKey(jobId) ? 1 : 0;
        }

        return (kept, names, context);
    }

    internal bool WarmLockHeldForTests(string jobId)
    {
        object? gate;
        lock (_saveWarmLocks)
        {
            if (!_saveWarmLocks.TryGetValue(jobId, out gate))
            {
                return false;
            }
        }

        if (!Monitor.TryEnter(gate))
        {
            return true;
        }

        Monitor.Exit(gate);
        return false;
    }

    internal Action<string, string>? WholeReadUnderWriterGateForTests { get; set; }

    /// <summary>
    /// Reads the save-reading cache's names for a batch list off a snapshot
    /// connection, outside the gate, and keeps them for the gate to hand out
    /// unread. <paramref name="forOperator"/> is the distinction this pair of
    /// paths has always drawn: an ordinary commit warms as common background
    /// work, and a read an operator's draw is known to need warms no less
    /// eagerly, but holds time for that operator's read before a whole-job
    /// one begins, and when it wins the lock first, raises under way to an
    /// ordinary one that has not begun, so that draw re-reads on its own
    /// connection rather than waits for the whole of the other's hold.
    ///
    /// A whole-job warm, common or operator-drawn, holds the snapshot it
    /// reads on for the length of its read of every journal row, and that
    /// hold is background work, not a read an operator made: sitting out an
    /// operator's hold cycle by cycle would keep a concurrent rule author's
    /// read waiting for no reason, so operator draws hold no time. Two of
    /// them that overlap would each hold a snapshot and a second copy of the
    /// derivation tables for the length of their read, that copy the entire
    /// cost of a warm, so whichever finds one of its own already under way
    /// gives up its hold.
    ///
    /// Only what the warm computed on that read is kept: what the draw finds
    /// from there on is read on the gate's own connection, and the handover
    /// checks each draw against what the engine did while nothing was read
    /// there, so an ordinary draw's lock-seeking backs off when an operator
    /// who started waiting after it would be let in ahead of it
    /// (one engine, one coherent instant). Caching is only ever something the
    /// gate may have, never something it must.
    /// </summary>
    private void WarmSaveReadings(string jobId, IReadOnlyCollection<string> batchIds, bool forOperator = false, bool everyBatch = false)
    {
        // Warming is optional groundwork: it is skipped when outside-gate refresh or incremental
        // derivations are off, and on any thread already inside either gate, where opening a
        // second connection and waiting on warm locks could stall the holder of the gate.
        if (!RefreshOutsideWriterGate || !IncrementalDerivations || Monitor.IsEntered(_gate) || Monitor.IsEntered(_readGate))
        {
            return;
        }

        /// A whole-job warm begins while the gate is handed out: a save whose
        /// handover ran to the connection's last write and immediately reads
        /// the gate's own snapshot waits for this hold, most of a second, and
        /// nothing dodges it otherwise. Go oldest first instead, waiting at
        /// most ten minutes for a turn: an operator's own whole-job
        /// read holds the connection just as an ordinary read of the gate
        /// does, and waiting it out lets both guards publish what the other
        /// computes, where two hinders both committing and the second one's
        /// warm almost never beats the touched regime's own cadence.
        if (!forOperator && OperatorWarmsReading && ReadFollows(jobId, batchIds, everyBatch))
        {
            SitOutOperatorWarms();
        }

        /// A warm's own lock, because two of these
        /// must never run a whole read of the same journal rows at once. A
        /// batch-scoped one publishes the names it read at handover: the
        /// whole-job one does not, since it has not read the rows that newly
        /// name an uncached batch, and a concurrent batch-scoped warm may
        /// already hold the key's names to extend. A confirmation's save
        /// warming while somebody's read shares the savepoint's connection
        /// waits its turn like any other save; an operator's warm waits no
        /// less, since it has no other way of ordering it. A save commit
        /// racing after it relaxes the handover's probe through
        /// JournalUpdatePossibleAndNotCaptured, which admits a relaxed probe
        /// only while the engine is in a save.
        object warmLock;
        // One lock object per job, created on first use; the dictionary lock is held only for the
        // lookup, and the per-job lock is taken outside it so waiting on one job never blocks
        // warms of other jobs.
        lock (_saveWarmLocks)
        {
            if (!_saveWarmLocks.TryGetValue(jobId, out warmLock!))
            {
                _saveWarmLocks[jobId] = warmLock = new object();
            }
        }
        /// An operator that finds the lock taken raises under way while it
        /// waits, so a common warm that has not begun decides not to, rather
        /// than raising under way itself, which would exempt it from its own
        /// rule.
        bool handedOver = false, skipped = false;
        // The fast path takes the lock without counting anyone as waiting. Only a blocked operator
        // raises its wait, and the count is disposed as soon as the lock is entered, so a waiting
        // count of zero means no operator is blocked on this job's lock.
        if (!Monitor.TryEnter(warmLock))
        {
            using (forOperator ? RaiseWarmUnderWay(jobId) : (IDisposable?)null)
            {
                Monitor.Enter(warmLock);
            }
        }
        try
        {
            // Re-checked after the wait, because the store may have been disposed while this
            // thread was blocked on the warm lock.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
            // The forget count is taken before the snapshot is read; the handover compares against
            // it, so any forget that commits from here on discards this read instead of publishing
            // it.
            long generation = KeptForgetsOf(jobId);
            bool cold = SaveReadingsColdOnSnapshot(jobId, batchIds, everyBatch, out bool wholeJob, out List<string> coldBatches, out bool keptAhead);
            // Kept cursors ahead of the journal make the snapshot answer unreliable; they are
            // dropped only if the gate can be had without waiting, and the cold test is then
            // repeated so it no longer counts them.
            if (keptAhead && TryEnterNow(out Guard guard, "WarmSaveReadings"))
            {
                using (guard)
                {
                    DropKeptCursorsOffTheJournal(jobId);
                }

                // keptAhead is discarded on the second pass: the drop is attempted at most once
                // per warm.
                cold = SaveReadingsColdOnSnapshot(jobId, batchIds, everyBatch, out wholeJob, out coldBatches, out _);
            }

            // Nothing is cold, so the cached names already answer this save and no snapshot is
            // opened.
            if (!cold)
            {
                return;
            }

            // Only a common whole-job warm queues for the background turn; an operator warm or a
            // batch-scoped one gets null and reads at once.
            IDisposable? backgroundWholeJobRead = TakeBackgroundWholeJobRead(forOperator || !wholeJob, jobId);
            try
            {
                /// What a whole-job warm yields to's lock is this same key:
                /// raised under way before it reads its first row, so a whole
                /// read never holds the connection while an operator's read of
                /// the same names waits for it.
                using OperatorWarmFirst firstOfItsKind = OperatorWarmFirst.Reading(this, jobId, forOperator);
                SaveWarmPointForTests?.Invoke(forOperator ? "reading for an operator" : "reading");
                // A whole-job read that is not asked for every batch still reads the requested
                // batches, deduplicated, since coldBatches is empty on that path; with everyBatch
                // set, the empty list stands for every batch.
                List<string> reading = wholeJob && !everyBatch
                    ? batchIds.Distinct(StringComparer.Ordinal).ToList()
                    : coldBatches;
                /// The copy records the time of its own snapshot: a read
                /// connection in WAL serves its first statement from a
                /// snapshot no newer, so a forget this point has not seen took
                /// its commit before it began.
                using SaveWarmTrace? trace = SaveWarmTrace.Start(new SqliteConnectionStringBuilder(_snapshotReadConnectionString).DataSource);
                using DocumentStore copy = OpenSnapshotStore();
                using DocumentStore? pair = forOperator && wholeJob ? OpenSnapshotStore() : null;
                /// One connection holds one read at a time, so a whole-job
                /// warm drawn by an operator runs its two parts on one each, at
                /// the same time: the read that cannot be chosen by batch to
                /// bound the derivation recomputes on the connection that
                /// warms those tables, while the correction rules' batches
                /// warm on the other, where the default arm needs only the
                /// same ids and rows the rules wait for, and one turn later.
                /// A common warm keeps the one connection: the draw it warms
                /// for lands wherever the regime's own warm fits it.
                HashSet<string> touched = new(StringComparer.Ordinal);
                JobDefinition? read;
                if (pair == null)
                {
                    read = copy.ReadSaveReadings(jobId, reading, wholeJob, SaveReadingPart.Both, touched);
                }
                else
                {
                    Exception? rulesFailed = null;
                    // The pair's read runs on its own thread because one connection serves one
                    // read at a time. Its exception is caught into rulesFailed rather than left to
                    // escape, since an unhandled exception on a background thread would end the
                    // process.
                    Thread rules = new(() =>
                    {
                        try
                        {
                            pair.ReadSaveReadings(jobId, reading, wholeJob, SaveReadingPart.Rules, touched);
                        }
                        catch (Exception exc)
                        {
                            rulesFailed = exc;
                        }
                    })
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.AboveNormal,
                        Name = "Operator warm: correction rules",
                    };
                    rules.Start();
                    try
                    {
                        // Both halves add to the same touched set at the same time. A plain
                        // HashSet is not safe for concurrent writers, so this relies on
                        // ReadSaveReadings guarding or not sharing those writes.
                        read = copy.ReadSaveReadings(jobId, reading, wholeJob, SaveReadingPart.Batches, touched);
                    }
                    finally
                    {
                        // Join sits in finally so the rules thread is finished before the snapshot
                        // stores are disposed, even when this read throws.
                        rules.Join();
                    }

                    if (rulesFailed != null)
                    {
                        // Rethrown with its original stack, after the join, so the outer catch
                        // logs it like any other warm failure.
                        ExceptionDispatchInfo.Capture(rulesFailed).Throw();
                    }

                    SaveWarmPointForTests?.Invoke("read in two parts");
                }

                // A null read means the job could not be read on the snapshot; nothing is
                // published, and skipped lets the idle warm lock be removed.
                if (read == null)
                {
                    skipped = true;
                    return;
                }

                trace?.Read();
                // The background turn is released as soon as the read ends, before the handover
                // waits on the gate; the second Dispose in finally relies on the turn tolerating a
                // repeat dispose.
                backgroundWholeJobRead?.Dispose();
                SaveWarmPointForTests?.Invoke("read");
                /// The names are kept only if the journal is still not past
                /// every derivation: a write that committed while the read
                /// ran moved the journal, and what was read is then exactly
                /// what the gate would find behind it. Every derivation's
                /// rows land in that transaction, so the gate would find them
                /// committed but not repeated, and the committed document
                /// counting would treat what the warm kept as stale and
                /// reread it while the rows countersigned the settled picture.
                /// What the gate then reads is that document
                /// again, from the rows of its own connection. An ordinary
                /// read fails under the gate's lock, which defers it and
                /// reruns it at its place.
                using (Guard atHandover = Enter("WarmSaveReadings"))
                {
                    // Read under the gate because the job may have been deleted since the
                    // snapshot; a missing job publishes nothing.
                    string? definition = ReadJobJson(null, jobId);
                    if (definition == null)
                    {
                        skipped = true;
                        return;
                    }

                    string context = LedgerContextOf(jobId, definition);
                    // Both adoptions are planned before the forget check, so the part under
                    // _keptForgets only runs actions that are already prepared.
                    Action? plannedRules = pair == null ? null : PlanAdoptingSaveReadings(pair, jobId, context);
                    Action? planned = PlanAdoptingSaveReadings(copy, jobId, context);
                    HandOverPlannedForTests?.Invoke();
                    /// A forget that committed while the read ran took pages the read named in
                    /// it: those are not cache entries bound to this store,
                    /// since the forget names exactly the pages this warm's
                    /// read may have made. Both handovers publish together or
                    /// neither does: one publishing would mark a derivation
                    /// present and leave a gate job read that keeps forgotten
                    /// docket lines until another forget repeated it.
                    lock (_keptForgets)
                    {
                        /// The count stands still while this lock is held, so
                        /// the test and the handover cannot be split by a
                        /// forget.
                        if (KeptForgetsOf(jobId) != generation)
                        {
                            skipped = true;
                            lock (_ledgerContexts)
                            {
                                _ledgerContexts.Remove(jobId);
                            }

                            return;
                        }

                        // The rules half is adopted before the main half, and both are adopted
                        // together with the name noting under one lock, so a forget sees either
                        // all of this warm or none of it.
                        plannedRules?.Invoke();
                        planned();
                        NoteSaveReadingNames(pair == null ? [copy] : [copy, pair], read, reading, wholeJob, touched);
                    }
                }

                trace?.HandedOver(wholeJob, reading.Count);
                handedOver = true;
            }
            finally
            {
                backgroundWholeJobRead?.Dispose();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every failure except running out of memory is logged and swallowed: the save then
            // reads under the gate itself, so a failed warm costs only time.
            EngineLog.Write($"Save readings were not warmed before the gate after {EngineLogTerm.Kind(ex)}; the next save reads them itself.");
        }
        finally
        {
            // Released on every path, including failures. The per-job lock is removed only on a
            // skip, where nothing was published and it is likely idle; DropIdleWarmLock is handed
            // this object so that a newer lock under the same key is not the one removed.
            Monitor.Exit(warmLock);
            if (skipped)
            {
                DropIdleWarmLock(jobId, warmLock);
            }
        }

        if (!handedOver)
        {
            return;
        }

        SaveWarmPointForTests?.Invoke("handed over");
        RejudgePointForTests?.Invoke("readings handed over");
    }

    private IDisposable? TakeBackgroundWholeJobRead(bool skip, string jobId)
    {
        if (skip)
        {
            return null;
        }

        // Waits in 100 ms steps so that disposal, or an operator starting to wait on this job's
        // warm, can end the wait. In the latter case the warm goes ahead without a turn instead of
        // keeping that operator blocked.
        while (!_backgroundWholeJobRead.Wait(100))
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
            if (OperatorWaitsOnWarmOf(jobId))
            {
                return null;
            }
        }

        BackgroundWholeJobReadTurn turn = new(_backgroundWholeJobRead);
        try
        {
            // If the sit-out throws, the turn just taken is released before rethrowing, otherwise
            // no later background read could get one.
            SitOutOperatorWarms(jobId);
        }
        catch
        {
            turn.Dispose();
            throw;
        }

        return turn;
    }

    /// <summary>
    /// Whether the journal is past what this job's read rows name, so that
    /// every name one of them compares drops out of the journal-derived reads
    /// and nothing needs the snapshot rows: every one is a cache hit the
    /// warms computed, and what the gate hands out afterwards is read on its
    /// own connection. False if the job has neither a row nor even a
    /// definition, or a warm asked for the names a scoped read needs: the
    /// gate reads them itself. True when the snapshot could not be read.
    /// </summary>
    private bool ReadFollows(string jobId, IReadOnlyCollection<string> batchIds, bool everyBatch)
    {
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
            using SqliteConnection warmingConnection = new(_snapshotReadConnectionString);
            warmingConnection.Open();
            using SqliteTransaction transaction = warmingConnection.BeginTransaction(true);
            bool unlocked;
            // Also true when the read found unlocked rows and the writer gate is free right now.
            bool sureAnswer = SaveReadingsCold(transaction, jobId, batchIds, everyBatch, out bool whole, out List<string> cold, out unlocked)
                || unlocked && WriterGateFreeNow();
            return sureAnswer;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // Unreadable means unknown, and it is answered as true so that the caller keeps out of
            // an operator's way rather than reading over it.
            return true;
        }
    }

    /// <summary>
    /// Drops a scoped-read derivation that now names pages past every row, so
    /// a read scoped to anything taken on one of those rows is not skipped:
    /// its derivation holds what the read had on it before, while the
    /// handover left the cursor at or below the new rows. The whole-job read
    /// is exact however old its cursor, and is kept.
    /// </summary>
    private void DropKeptCursorsOffTheJournal(string jobId)
    {
        List<((string Job, string Name) Key, LedgerCursor Cursor)> applicable;
        lock (_documentDerivations)
        {
            // The pairs are copied under the lock, and each cursor is tested against the journal
            // after it is released, so the database is never queried while _documentDerivations is
            // held.
            applicable = _documentDerivations
                .Where(pair => pair.Key.Job == jobId)
                .Select(pair => (pair.Key, pair.Value.Cursor))
                .ToList();
        }

        // Only derivations whose cursor no longer names a journal row are dropped.
        foreach ((var key, LedgerCursor cursor) in applicable.Where(item => !LedgerCursorNamesRow(_connection, null, item.Cursor)).ToList())
        {
            // The drop happens only if the derivation still holds the cursor that was tested, so a
            // derivation that was replaced meanwhile stays.
            DropWriterDerivationIf(key, derivation => derivation.Cursor == cursor);
        }
    }

    /// <summary>
    /// Counts an operator as waiting on this job's warm and raises the warm
    /// under way for it, until the returned handle is disposed.
    /// </summary>
    private IDisposable RaiseWarmUnderWay(string jobId)
    {
        OperatorWarmFirst? first;
        lock (_warmsReading)
        {
            // A count per job rather than a flag, since several operators can wait on one job's
            // warm at once; OperatorWaiting is expected to decrement it on dispose.
            _operatorsWaitingForWarm[jobId] = _operatorsWaitingForWarm.GetValueOrDefault(jobId) + 1;
            _warmsReading.TryGetValue(jobId, out first);
        }

        // Raised outside the lock. When no warm is reading yet, first is null, and the waiting
        // count alone is what background warms check.
        first?.RaiseForOperator();
        SaveWarmPointForTests?.Invoke("raised the warm under way");
        return new OperatorWaiting(this, jobId);
    }

    internal (int Reading, int Waiting) OperatorWarmCountsForTests()
    {
        lock (_warmsReading)
        {
            return (Volatile.Read(ref _operatorWarmsReading), _operatorsWaitingForWarm.Values.Sum());
        }
    }

    private bool OperatorWarmsReading
    {
        get { return Volatile.Read(ref _operatorWarmsReading) > 0; }
    }

    /// <summary>
    /// A whole-job warm holds the gate's connection for the length of its
    /// read of every journal row, so it sits out any stretch during which an
    /// operator's own warm is reading, for at most ten minutes, and stops
    /// waiting once an operator waits on the warm it holds.
    /// </summary>
    private void SitOutOperatorWarms(
        string? holdingWarmOf = null)
    {
        if (!OperatorWarmsReading
            || Monitor.IsEntered(_gate)
            || Monitor.IsEntered(_readGate)
            || (holdingWarmOf != null && OperatorWaitsOnWarmOf(holdingWarmOf)))
        {
            return;
        }

        SaveWarmPointForTests?.Invoke(
            "sat out an operator's warm");
        // The wait is capped at 600,000 ms, ten minutes, and polled every 50 ms. It also ends on
        // disposal, or once an operator waits on the warm this caller holds, since waiting further
        // would stall that operator.
        Stopwatch? sat = Stopwatch.StartNew();
        while (OperatorWarmsReading
            && sat.ElapsedMilliseconds < 600_000
            && Volatile.Read(ref _connectionsDisposed) == 0
            && (holdingWarmOf == null || !OperatorWaitsOnWarmOf(holdingWarmOf)))
        {
            Thread.Sleep(50);
        }
    }

    private bool OperatorWaitsOnWarmOf(string jobId)
    {
        lock (_warmsReading)
        {
            return _operatorsWaitingForWarm.ContainsKey(jobId);
        }
    }

    /// <summary>
    /// The batch a save's reading would scope to, read on its own connection
    /// before the gate is held, or null when it would be read whole-job or
    /// the read could not be made: what a batch-scoped warm extends the names
    /// that batch's commit would publish on, instead of leaving the gate to
    /// extend them and reread their rows behind this commit's. A whole-job
    /// warm clears the key as evidence that the gate is repeating the whole
    /// read. The gate decides for itself afterwards, against the same draw;
    /// nothing is wrong if either decides scoped while the other reads whole.
    ///
    /// One draw, one connection, everything read in the warm:
    /// warmed on the gate's own connection, the draw holds a write position
    /// while the read partially runs, and every mutator on that connection
    /// draws rather than interleaving. Run before the gate, the read holds
    /// its own snapshot on its own connection: lock time is each compared
    /// row's time, so it sees the committed state the gate's draw would read
    /// by then, while integrity SQL, forget rescans, and every other writer
    /// keep moving (the operator correction model).
    /// </summary>
    private IReadOnlyCollection<string>? OneBatchOutsideGate(string sql, Action<SqliteCommand> bind)
    {
        // Null always means no choice was made here, and callers fall back to warming the whole
        // job.
        if (!RefreshOutsideWriterGate || !IncrementalDerivations || Monitor.IsEntered(_gate) || Monitor.IsEntered(_readGate))
        {
            return null;
        }

        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
            using SqliteConnection connection = new(_snapshotReadConnectionString);
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            bind(command);
            // Only a string scalar picks a batch; a missing row or a NULL result gives an empty
            // list, meaning there is no batch to scope to, which is not the same as failing.
            return command.ExecuteScalar() is string batch ? [batch] : [];
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            EngineLog.Write($"A save's batch was not chosen before the gate after {EngineLogTerm.Kind(ex)}; every batch of its job is warmed.");
            return null;
        }
    }

    /// <summary>
    /// The job's most recently completed batch, training batches aside, for a
    /// warm the gate's own draw will choose.
    /// </summary>
    private IReadOnlyCollection<string>? LatestWorkBatchOutsideGate(string jobId)
    {
        return OneBatchOutsideGate(
            "SELECT batch_id FROM batches WHERE job_id = $jobId AND batch_id NOT LIKE $training ORDER BY completed_at DESC LIMIT 1;",
            command =>
            {
                command.Parameters.AddWithValue("$jobId", jobId);
                // LIKE with training-% leaves out every batch whose id starts with "training-".
                command.Parameters.AddWithValue("$training", "training-%");
            });
    }

    /// <summary>
    /// The lowest-numbered unfiling batch the job's drain reads would scope
    /// to, excluding those the drains kept open among the last few reads. Batch-scoped
    /// warms follow the commit that moves a page, whose wait bounds nothing
    /// behind what that commit's drain reads: that drain's reads are bounded per
    /// batch at dial time, and the one behind them is read next commit.
    /// </summary>
    private IReadOnlyCollection<string>? NextPendingUnfilingBatchOutsideGate(string jobId, IReadOnlyCollection<string> skippedBatches)
    {
        return OneBatchOutsideGate(
            @"SELECT MIN(batch_id) FROM document_type_removal_pending
WHERE job_id=$job AND batch_id NOT IN (SELECT value FROM json_each($skipped));",
            command =>
            {
                command.Parameters.AddWithValue("$job", jobId);
                // The skipped ids go in as one JSON array read by json_each, so the list can have
                // any length without building SQL. A null list is sent as an empty array, which
                // skips nothing.
                command.Parameters.AddWithValue("$skipped", JsonSerializer.Serialize(skippedBatches ?? []));
            });
    }

    /// <summary>
    /// The batches a per-document forget is about to take pages from, read on
    /// its own connection before the gate, for a whole-job save warm to cover
    /// just those batches instead of rereading its committed pages: every
    /// batch still holding one of the documents' pages, each once.
    ///
    /// Null when the warm cannot be done, any failure: the forget then rereads
    /// the batches itself under its lock, which is what it always did.
    /// </summary>
    private IReadOnlyCollection<string>? BatchesOfDocumentsOutsideGate(string jobId, IReadOnlyCollection<string> documentIds)
    {
        if (!RefreshOutsideWriterGate || !IncrementalDerivations || Monitor.IsEntered(_gate) || Monitor.IsEntered(_readGate))
        {
            return null;
        }

        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
            using SqliteConnection connection = new(_snapshotReadConnectionString);
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            // DISTINCT gives each batch once, however many of the documents it holds.
            command.CommandText = "SELECT DISTINCT batch_id FROM batch_documents WHERE job_id = $jobId AND document_id IN (SELECT value FROM json_each($documents));";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(documentIds));
            List<string> batches = [];
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                batches.Add(reader.GetString(0));
            }

            return batches;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            EngineLog.Write($"A save's batches were not listed before the gate after {EngineLogTerm.Kind(ex)}; every batch of its job is warmed.");
            return null;
        }
    }

    private bool JobHasBatchesOutsideGate(string jobId)
    {
        try
        {
            return BatchIdsOutsideGate(jobId).Count > 0;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            EngineLog.Write($"A job's batches were not listed before the gate after {EngineLogTerm.Kind(ex)}; the gate decides.");
            // A failed listing answers false, so the caller does not act on a batch count it could
            // not read.
            return false;
        }
    }

    /// <summary>
    /// Every batch ID of the job, on a snapshot connection of its own.
    /// </summary>
    private List<string> BatchIdsOutsideGate(string jobId)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
        using SqliteConnection connection = new(_snapshotReadConnectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        List<string> batchIds = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            batchIds.Add(reader.GetString(0));
        }

        return batchIds;
    }

    /// <summary>
    /// Whether this save's reading is the whole job's, observing the batches
    /// the gate's reading publishes since and any ledger definition another
    /// engine overwrote, and says which batches' interpretations are missing.
    /// False when the gate must read it all itself.
    /// </summary>
    private bool SaveReadingsCold(SqliteTransaction transaction, string jobId, IReadOnlyCollection<string> batchIds, bool everyBatch, out bool wholeJob, out List<string> coldBatches)
    {
        return SaveReadingsCold(transaction, jobId, batchIds, everyBatch, out wholeJob, out coldBatches, out _);
    }

    private bool SaveReadingsCold(SqliteTransaction transaction, string jobId, IReadOnlyCollection<string> batchIds, bool everyBatch, out bool wholeJob, out List<string> coldBatches, out bool keptAhead)
    {
        coldBatches = [];
        wholeJob = false;
        keptAhead = false;
        string? definition = ReadJobJson(transaction, jobId);
        if (definition == null)
        {
            return false;
        }

        Dictionary<string, string> cachedJob;
        Dictionary<string, Dictionary<string, string>?> readAheadCached = new(StringComparer.Ordinal);
        SqliteConnection connection = transaction?.Connection ?? _connection;
        string ledgerContext;
        lock (_saveReadingNames)
        {
            // A job with no cached names is cold as a whole job; the requested batches,
            // deduplicated, or none when every batch is asked for, go back as its cold batches.
            if (!_saveReadingNames.TryGetValue(jobId, out SaveReadingNames? cached))
            {
                wholeJob = true;
                coldBatches = everyBatch
                    ? []
                    : batchIds.Distinct(StringComparer.Ordinal).ToList();
                return true;
            }

            ledgerContext = cached.LedgerContext;
            cachedJob = cached.Job;
            foreach (string batch in batchIds)
            {
                if (cached.Batches.TryGetValue(batch, out Dictionary<string, string>? stored))
                {
                    readAheadCached[batch] = stored;
                }
                else if (!everyBatch && BatchStored(connection, transaction, jobId, batch))
                {
                    readAheadCached[batch] = null;
                }
            }
        }
        /// Per name, the ledger's addressing of the named row after each
        /// addition, and what the ledger below the job's newest row yields;
        /// rebuilt for the transaction's own snapshot, so each question after
        /// the first is lookup rather than query.
        LedgerFreshness freshness = new()
        {
            ledgerContext = ledgerContext, store = this, jobId = jobId, jobJson = definition,
            transaction = transaction, connection = connection, journalSays = [],
        };
        /// A lot compares the batch's valid pages, so a schema or index edit
        /// changes its name's answer while no journal row moves: what the
        /// editor saves moves the effective context first, and every batch of
        /// the job is then cold.
        wholeJob = !cachedJob.All(freshness.IsFreshEntry);
        foreach (KeyValuePair<string, Dictionary<string, string>?> readAheadBatch in readAheadCached)
        {
            string batch = readAheadBatch.Key;
            Dictionary<string, string>? cachedBatch = readAheadBatch.Value;
            if (cachedBatch == null
                || !cachedBatch.All(freshness.IsFreshPair))
            {
                coldBatches.Add(batch);
            }
        }

        keptAhead = freshness.ahead;
        return wholeJob || coldBatches.Count > 0;
    }

    /// <summary>
    /// Whether a batch has any job row at all, tested apart from its recorded
    /// readings: those are written from the reading pass itself, so a batch
    /// whose reading queried nothing stores none and still has rows coming.
    /// </summary>
    private static bool BatchStored(SqliteConnection connection, SqliteTransaction? transaction, string jobId, string batchId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        return command.ExecuteScalar() != null;
    }

    /// <summary>
    /// The definition string's own interpretation, memoized per job and
    /// checked by comparing: disposed engines overwrite the job row, so a
    /// version identifier would trust a rewrite that lands behind a key the
    /// comparison matches.
    /// </summary>
    private string LedgerContextOf(string jobId, string definitionJson)
    {
        lock (_ledgerContexts)
        {
            // The memo is checked by comparing the whole definition text, so any rewrite of the
            // job row, even one that lands under the same version, recomputes the context.
            if (_ledgerContexts.TryGetValue(jobId, out (string Definition, string Context) cached)
                && cached.Definition == definitionJson)
            {
                return cached.Context;
            }
        }

        // Deserialized outside the lock; when two threads race, both compute the context and the
        // last write wins, and the result is the same for the same text.
        JobDefinition definition = JsonSerializer.Deserialize<JobDefinition>(definitionJson, _json) ?? throw new InvalidDataException("The job could not be read.");
        string context = LedgerContext(definition);
        lock (_ledgerContexts)
        {
            _ledgerContexts[jobId] = (definitionJson, context);
        }

        return context;
    }

    /// <summary>
    /// Removes a batch with no interpreted rows from the name set just
    /// published, under its lock, so the names that left the journal drop
    /// with it on the next draw rather than holding its empty entry forever
    /// (the set only grows on the one draw that handed a batch over).
    /// </summary>
    private void UnnoteEmptyBatchReadings(string jobId, string batchId)
    {
        lock (_saveReadingNames)
        {
            if (_saveReadingNames.TryGetValue(jobId, out SaveReadingNames? entry)
                && entry.Batches.TryGetValue(batchId, out Dictionary<string, string>? names)
                && names.Count == 0)
            {
                entry.Batches.Remove(batchId);
            }
        }
    }
}
