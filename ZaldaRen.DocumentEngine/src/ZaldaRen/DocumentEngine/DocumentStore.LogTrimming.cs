/*
 * Keeps the job's list-on-page tuning rows in step with fresh measurements, and keeps the store's
 * write-ahead log (the "-wal" file) from growing without bound. RecordListOnPage compares each
 * verdict with the newest stored row for its document type and field, and appends "adopted" or
 * "retired" rows in one transaction. Trimming runs in stages. TrimLogIfDue decides whether a trim
 * is due and how long a pause it may cost. TrimLog copies the log into the database outside the
 * gate, then takes _gate and runs a truncating checkpoint inside a time budget. The timing state
 * between tries is kept in the _logTrim* fields, and a one-shot timer calls back into
 * CheckpointOffGate. ImportDataTable reads and profiles a delimited file before it enters the
 * store, so only the write runs under Enter.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Appends a new row only for a key whose state or stored lesson would change, so an unchanged
    /// measurement writes nothing. Rows are never updated, and the newest adopted_at for each key
    /// is the current state. A key in inherited stays adopted unless InheritedLessonHarms says its
    /// wrong results outweigh its right ones. An adopted key that is no longer measured at all is
    /// retired unless it is inherited.
    /// </summary>
    void RecordListOnPage(
        string jobId,
        ListOnPageMeasurement measurement,
        IReadOnlyDictionary<(string, string), ListOnPageField> lessons)
    {
        using (Enter("RecordListOnPage"))
        {
            var current = ListOnPageRows(_connection, null, jobId);
            var measured = measurement.Verdicts.ToDictionary(verdict => (verdict.DocumentType, verdict.Field));
            var changes = new List<(string DocumentType, string Field, string State, ListOnPageVerdict? Verdict,
                string PlaceJson, string FurnitureJson, string PairsJson)>();
            var inherited = InheritedLessonKeys(_connection, null, "job_list_on_page_tuning", "document_type", "field_name", jobId);

            foreach (var verdict in measurement.Verdicts)
            {
                var key = (verdict.DocumentType, verdict.Field);
                var row = current.GetValueOrDefault(key);
                if (verdict.InForce)
                {
                    // An in-force verdict must have a lesson under the same key, or the indexer
                    // throws before anything is written.
                    var lesson = lessons[key];
                    // Cells, furniture and pairs are sorted ordinally before they are serialized,
                    // so the same lesson always gives the same JSON text and the string comparison
                    // below finds no false change.
                    var placeJson = JsonSerializer.Serialize(lesson.Place
                        .OrderBy(cell => cell.Item1)
                        .ThenBy(cell => cell.Item2)
                        .Select(cell => new[] { cell.Item1, cell.Item2 }));
                    var furnitureJson = JsonSerializer.Serialize(lesson.Furniture.Order(StringComparer.Ordinal));
                    var pairsJson = JsonSerializer.Serialize(lesson.Picture.Constant.Order(StringComparer.Ordinal));
                    if (row?.State != "adopted" || row.Reach != verdict.Reach || row.Fuzzy != verdict.Fuzzy ||
                        row.PlaceJson != placeJson || row.FurnitureJson != furnitureJson || row.PairsJson != pairsJson)
                        changes.Add((verdict.DocumentType, verdict.Field, "adopted", verdict, placeJson, furnitureJson, pairsJson));
                }
                else if (row?.State == "adopted")
                {
                    if (!inherited.Contains(key) ||
                        JobTemplates.InheritedLessonHarms(verdict.TurnedWrong + verdict.FilledWrong, verdict.PutRight + verdict.Swapped))
                        changes.Add((verdict.DocumentType, verdict.Field, "retired", verdict, "[]", "[]", "[]"));
                }
            }

            foreach (var ((documentType, field), row) in current)
            {
                // Retired rows carry a null verdict, so the insert stores reach -1, fuzzy 0,
                // confidence 0 and zero counts, plus a fixed summary.
                if (row.State == "adopted" && !measured.ContainsKey((documentType, field)) && !inherited.Contains((documentType, field)))
                    changes.Add((documentType, field, "retired", null, "[]", "[]", "[]"));
            }

            if (changes.Count == 0)
                return;

            // All changes land in one transaction, so a failure leaves none of them stored. The
            // log lines are written only after Commit, so they describe rows that were actually
            // saved.
            using (var transaction = _connection.BeginTransaction())
            {
                foreach (var change in changes)
                {
                    using var command = _connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText =
                        "INSERT INTO job_list_on_page_tuning(job_id, document_type, field_name, adopted_at, state, reach, fuzzy, confidence, place_json, furniture_json, pairs_json,\n" +
                        "    answers_measured, put_right, swapped, summary)\n" +
                        "VALUES($job, $type, $field, $at, $state, $reach, $fuzzy, $confidence, $place, $furniture, $pairs, $answers, $right, $swapped, $summary)\n" +
                        "ON CONFLICT DO NOTHING;";
                    command.Parameters.AddWithValue("$job", jobId);
                    command.Parameters.AddWithValue("$type", change.DocumentType);
                    command.Parameters.AddWithValue("$field", change.Field);
                    // The round-trip "O" format sorts as text in time order, and the
                    // MAX(adopted_at) lookup in ListOnPageRows relies on that.
                    command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("$state", change.State);
                    command.Parameters.AddWithValue("$reach", change.Verdict?.Reach ?? -1);
                    command.Parameters.AddWithValue("$fuzzy", (change.Verdict?.Fuzzy ?? false) ? 1 : 0);
                    command.Parameters.AddWithValue("$confidence", change.Verdict?.Confidence ?? 0d);
                    command.Parameters.AddWithValue("$place", change.PlaceJson);
                    command.Parameters.AddWithValue("$furniture", change.FurnitureJson);
                    command.Parameters.AddWithValue("$pairs", change.PairsJson);
                    command.Parameters.AddWithValue("$answers", change.Verdict?.Answers ?? 0);
                    command.Parameters.AddWithValue("$right", change.Verdict?.PutRight ?? 0);
                    command.Parameters.AddWithValue("$swapped", change.Verdict?.Swapped ?? 0);
                    command.Parameters.AddWithValue("$summary",
                        change.Verdict?.Decision ?? "It no longer answers for this field on the job's confirmed documents.");
                    command.ExecuteNonQuery();
                }
                transaction.Commit();

                foreach (var change in changes)
                {
                    EngineLog.Write(
                        $"List on page job={EngineLogTerm.Word(jobId)} type={EngineLogTerm.Word(change.DocumentType)} field={EngineLogTerm.Word(change.Field)} state={EngineLogTerm.Word(change.State)} answers={change.Verdict?.Answers ?? 0} put_right={change.Verdict?.PutRight ?? 0} swapped={change.Verdict?.Swapped ?? 0} turned_wrong={change.Verdict?.TurnedWrong ?? 0}");
                }
            }
        }
    }

    /// <summary>
    /// Returns the newest row for each (document type, field) of the job, taken from the row whose
    /// adopted_at equals the key's maximum. If two rows share that maximum, the one read last
    /// replaces the other in the dictionary.
    /// </summary>
    static Dictionary<(string, string), ListOnPageRow> ListOnPageRows(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT t.document_type, t.field_name, t.state, t.reach, t.fuzzy, t.confidence, t.place_json, t.furniture_json, t.pairs_json FROM job_list_on_page_tuning t\n" +
            "WHERE t.job_id=$job AND t.adopted_at=(SELECT MAX(n.adopted_at) FROM job_list_on_page_tuning n\n" +
            "    WHERE n.job_id=t.job_id AND n.document_type=t.document_type AND n.field_name=t.field_name);";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var rows = new Dictionary<(string, string), ListOnPageRow>();
        while (reader.Read())
        {
            rows[(reader.GetString(0), reader.GetString(1))] = new ListOnPageRow(
                reader.GetString(2),
                reader.GetInt32(3),
                reader.GetInt32(4) != 0,
                reader.GetDouble(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8));
        }
        return rows;
    }

    internal static long LogTrimThresholdBytes { get; set; }

    internal static int LogTrimPauseCeilingMilliseconds { get; set; }

    internal static int LogTrimShortPauseMilliseconds { get; set; }

    internal static long LogTrimCopyBytesPerPauseSecond { get; set; }

    internal static int LogTrimRetryMilliseconds { get; set; }

    internal static int LogTrimRestAfterCeilingMilliseconds { get; set; }

    internal static int LogTrimSpacingMilliseconds { get; set; }

    internal static int LogTrimLongPauseMilliseconds { get; set; }

    /// <summary>
    /// Turns on TrimLogIfDue, then asks CheckpointOffGate to run at once so an already large log is
    /// looked at without waiting for other activity.
    /// </summary>
    internal void StartLogTrimming()
    {
        _trimsLog = true;
        CheckpointOffGate();
    }

    /// <summary>
    /// Only cancels _logTrimStop. A trim already inside CutWithin sees the token through its wait
    /// and through CheckpointInterrupt.
    /// </summary>
    internal void StopLogTrimming() => _logTrimStop.Cancel();

    /// <summary>
    /// Runs a trim only when the log is over LogTrimThresholdBytes and the not-before time has
    /// passed. It uses the short pause limit while a rest period that began after hitting the
    /// ceiling is still running. After a trim, the next one waits at least 19 times the pause it
    /// cost, which holds pauses to about a twentieth of the time. For example, a 100 ms pause
    /// pushes the next try 1900 ms out unless LogTrimSpacingMilliseconds is longer.
    /// </summary>
    void TrimLogIfDue()
    {
        static TimeSpan Longer(TimeSpan one, TimeSpan other) => one > other ? one : other;

        if (!_trimsLog || _checkpointStop.IsCancellationRequested || _logTrimStop.IsCancellationRequested)
            return;
        // A missing or unreadable log file reads as length 0, so it also lands here and clears the
        // miss count.
        if (LogFileLength() <= LogTrimThresholdBytes)
        {
            _logTrimMisses = 0;
            return;
        }

        var wait = Until(_logTrimNotBefore);
        if (wait > TimeSpan.Zero)
        {
            RetryLogTrimAfter(wait);
            return;
        }

        // Until is positive while _logTrimLongPausesFrom is still in the future, which marks the
        // rest period when only short pauses are allowed.
        var shortPauses = Until(_logTrimLongPausesFrom) > TimeSpan.Zero;
        var limit = shortPauses ? LogTrimShortPauseMilliseconds : LogTrimPauseCeilingMilliseconds;
        var attempt = TrimLog(2000, limit, _logTrimStop.Token);
        var paused = attempt.Paused;
        TimeSpan next;
        if (attempt.Outcome == LogTrimOutcome.Trimmed)
        {
            _logTrimMisses = 0;
            Interlocked.Increment(ref LogTrimsForTests);
            next = Longer(TimeSpan.FromMilliseconds(LogTrimSpacingMilliseconds), paused * 19d);
        }
        else
        {
            _logTrimMisses++;
            Interlocked.Increment(ref LogTrimMissesForTests);
            // The report fires once, on the fifth miss in a row, and _logTrimMissReported stops
            // later runs of misses from reporting again.
            if (_logTrimMisses == 5 && !_logTrimMissReported)
            {
                _logTrimMissReported = true;
                EngineLog.Write(
                    $"The store's log could not be trimmed yet and is tried again: log_mb={LogFileLength() / 1048576L} tries={_logTrimMisses}");
            }
            // A miss counts as reaching the ceiling when the pause used at least 90% of the copy
            // share of the limit. Only such a miss under full-length pauses starts a rest period
            // of short pauses.
            var usedCeiling = paused.TotalMilliseconds >= limit * LogTrimCopyShare * 0.9;
            if (!shortPauses && usedCeiling)
                _logTrimLongPausesFrom = After(TimeSpan.FromMilliseconds(LogTrimRestAfterCeilingMilliseconds));
            // Misses that cost no pause at all, from the fifth on, wait five retry intervals
            // instead of one.
            next = TimeSpan.FromMilliseconds(
                LogTrimRetryMilliseconds * (paused == TimeSpan.Zero && _logTrimMisses >= 5 ? 5 : 1));
            if (!usedCeiling || shortPauses)
                next = Longer(next, paused * 19d);
        }

        _logTrimNotBefore = After(next);
        // Only a miss arms the timer. After a success, the next trim is started by a later call,
        // and _logTrimNotBefore still holds it back.
        if (attempt.Outcome != LogTrimOutcome.Trimmed)
            RetryLogTrimAfter(next);
    }

    /// <summary>
    /// Converts a delay into a Stopwatch timestamp by scaling seconds by Stopwatch.Frequency. Until
    /// is its inverse and goes negative once the timestamp has passed.
    /// </summary>
    static long After(TimeSpan delay) =>
        Stopwatch.GetTimestamp() + (long)(delay.TotalSeconds * Stopwatch.Frequency);

    static TimeSpan Until(long timestamp) =>
        Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), timestamp);

    /// <summary>
    /// Lazily makes one timer that the store reuses, and rearms it for a single shot each time. The
    /// extra millisecond makes the timer fire just after the not-before time rather than on it, so
    /// the wait &gt; 0 check passes.
    /// </summary>
    void RetryLogTrimAfter(TimeSpan delay)
    {
        if (_checkpointStop.IsCancellationRequested)
            return;
        if (_logTrimRetry is null)
            _logTrimRetry = new Timer(store => ((DocumentStore)store!).CheckpointOffGate(), this, Timeout.Infinite, Timeout.Infinite);
        _logTrimRetry.Change(delay + TimeSpan.FromMilliseconds(1), Timeout.InfiniteTimeSpan);
    }

    string LogDatabasePath => new SqliteConnectionStringBuilder(_checkpointConnectionString).DataSource;

    /// <summary>
    /// Measures the SQLite WAL file that sits beside the database. A file that is missing or cannot
    /// be read counts as empty.
    /// </summary>
    long LogFileLength()
    {
        try
        {
            var log = new FileInfo(LogDatabasePath + "-wal");
            return log.Exists ? log.Length : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Only runs on Windows. The database file is opened with buffer size 1 and Flush(true), so the
    /// pages copied by the passive checkpoint reach the disk. The share flags let other handles
    /// keep the file open.
    /// </summary>
    void FlushDatabaseFile()
    {
        if (!OperatingSystem.IsWindows())
            return;
        using var stream = new FileStream(
            LogDatabasePath,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            1);
        stream.Flush(true);
    }

    /// <summary>
    /// Returns Busy with no pause whenever it backs off: checkpoints are not off the gate, a stop
    /// is requested, too much is left to copy, or the gate cannot be taken within
    /// gateWaitMilliseconds. It reports Failed only for an exception.
    /// </summary>
    internal LogTrimTry TrimLog(int gateWaitMilliseconds, int pauseLimitMilliseconds, CancellationToken stop)
    {
        var busy = new LogTrimTry(LogTrimOutcome.Busy, TimeSpan.Zero);
        if (!_checkpointsOffGate)
            return busy;

        var paused = TimeSpan.Zero;
        try
        {
            // Uses a separate connection opened from the checkpoint connection string, not the
            // store's own _connection.
            using var connection = new SqliteConnection(_checkpointConnectionString);
            connection.Open();
            var pageBytes = LogCheckpoint(connection, "PRAGMA page_size;", 1).Item1;
            long Uncopied() => UncopiedLogBytes(connection, pageBytes);

            // Caps how much may still be uncopied when the gate is held. For example, a 200 ms
            // limit at 50,000,000 bytes per second allows 10,000,000 bytes, unless
            // LogTrimMostBytesCopiedUnderGate is larger.
            var mostBytes = Math.Max(
                LogTrimMostBytesCopiedUnderGate,
                (long)(pauseLimitMilliseconds / 1000d * LogTrimCopyBytesPerPauseSecond));
            // Two passive checkpoints, each followed by a flush, do most of the copying before any
            // gate is taken, so the pause under the gate only covers what is left.
            for (var pass = 0; pass < 2; pass++)
            {
                if (stop.IsCancellationRequested)
                    return busy;
                LogCheckpoint(connection, "PRAGMA wal_checkpoint(PASSIVE);", 3);
                FlushDatabaseFile();
            }
            if (Uncopied() > mostBytes)
                return busy;

            Diagnostics.LogTrimCopied?.Invoke(this);
            if (!TryTakeGateForLogCut(gateWaitMilliseconds, stop))
                return busy;

            // Only claims the writer-gate bookkeeping when no one is recorded as holding it. The
            // finally block clears it only in that case.
            var tookWriterGate = Volatile.Read(ref _writerGateHeldSince) == 0;
            var start = Stopwatch.GetTimestamp();
            if (tookWriterGate)
            {
                Volatile.Write(ref _writerGateHolder, "TrimLog");
                Volatile.Write(ref _writerGateOwner, "TrimLog");
                Volatile.Write(ref _writerGateHeldSince, start);
            }

            var outcome = LogTrimOutcome.Busy;
            var cut = false;
            long length = 0;
            try
            {
                // The amount left is measured again under the gate, because writers may have added
                // to the log since the check above.
                var left = Uncopied();
                if (left > mostBytes)
                    return busy;
                cut = true;
                length = LogFileLength();
                Diagnostics.LogTrimPauseBegan?.Invoke(pauseLimitMilliseconds);
                outcome = CutWithin(connection, Uncopied, left, pauseLimitMilliseconds, stop);
            }
            finally
            {
                // Every path that took the gate ends here. Monitor.Exit pairs with the successful
                // TryEnter in TryTakeGateForLogCut, and the pause is measured and reported only if
                // the cut was attempted.
                if (tookWriterGate)
                {
                    Volatile.Write(ref _writerGateHeldSince, 0L);
                    Volatile.Write(ref _writerGateOwner, "none");
                }
                Monitor.Exit(_gate);
                if (cut)
                {
                    paused = Stopwatch.GetElapsedTime(start);
                    Diagnostics.LogTrimCutHeld?.Invoke(paused);
                    ReportLogTrim(outcome, length, paused, pauseLimitMilliseconds);
                }
                if (tookWriterGate)
                    ReportLongWriterGateHold("TrimLog", start);
            }
            return new LogTrimTry(outcome, paused);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Interlocked.Exchange makes one caller write the failure line. Later failures stay
            // silent while the flag stays set.
            if (Interlocked.Exchange(ref _logTrimFailureLogged, 1) == 0)
            {
                EngineLog.Write(
                    $"A trim of the store's log failed and is tried again: kind={EngineLogTerm.Kind(exception)} code={(exception as SqliteException)?.SqliteErrorCode ?? 0}");
            }
            return new LogTrimTry(LogTrimOutcome.Failed, paused);
        }
    }

    /// <summary>
    /// Repeats TRUNCATE checkpoints until one reports it was not blocked, which is the first column
    /// being 0. It gives up as Busy when the budget is spent, when a stop is signalled, or when
    /// what remains can no longer be copied in the time left.
    /// </summary>
    LogTrimOutcome CutWithin(
        SqliteConnection connection,
        Func<long> uncopied,
        long left,
        int limitMilliseconds,
        CancellationToken stop)
    {
        var watch = Stopwatch.StartNew();
        // Logs above LogTrimSmallCopyBytes get only the copy share of the limit. Small ones may
        // use the whole limit.
        var budget = left > LogTrimSmallCopyBytes ? limitMilliseconds * LogTrimCopyShare : limitMilliseconds;
        using (new CheckpointInterrupt(connection, TimeSpan.FromMilliseconds(budget), stop))
        {
            try
            {
                while (LogCheckpoint(connection, "PRAGMA wal_checkpoint(TRUNCATE);", 3).Item1 != 0)
                {
                    // The 5 ms wait on the stop handle is also the pause between attempts.
                    if (watch.ElapsedMilliseconds >= budget || stop.WaitHandle.WaitOne(5))
                        return LogTrimOutcome.Busy;
                    var remaining = uncopied();
                    // Time left converted into bytes. At 50,000,000 bytes per second with 120 ms
                    // left, that is 6,000,000 bytes.
                    var affordable = (long)((limitMilliseconds - watch.ElapsedMilliseconds) / 1000d * LogTrimCopyBytesPerPauseSecond);
                    // A long.MaxValue reading is not treated as a size, so it never ends the loop
                    // by this rule.
                    if (remaining != long.MaxValue && remaining > Math.Max(LogTrimMostBytesCopiedUnderGate, affordable))
                        return LogTrimOutcome.Busy;
                }
                return LogTrimOutcome.Trimmed;
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_INTERRUPT)
            {
                return LogTrimOutcome.Busy;
            }
        }
    }

    /// <summary>
    /// Every success is reported. A miss is reported only when its pause reached
    /// LogTrimLongPauseMilliseconds or ran past the limit by that much.
    /// </summary>
    void ReportLogTrim(LogTrimOutcome outcome, long length, TimeSpan paused, int limitMilliseconds)
    {
        var overLimit = paused.TotalMilliseconds > limitMilliseconds + LogTrimLongPauseMilliseconds;
        if (outcome != LogTrimOutcome.Trimmed && paused.TotalMilliseconds < LogTrimLongPauseMilliseconds && !overLimit)
            return;
        var result = outcome == LogTrimOutcome.Trimmed ? "trimmed" : "missed";
        var line =
            $"Store log trim: result={result} log_mb={length / 1048576L} pause_ms={(long)paused.TotalMilliseconds} limit_ms={limitMilliseconds} over_limit={(overLimit ? 1 : 0)}";
        Diagnostics.LogTrimLines?.Invoke(line);
        try
        {
            EngineLog.Write(
                $"Store log trim: result={EngineLogTerm.Word(result)} log_mb={length / 1048576L} pause_ms={(long)paused.TotalMilliseconds} limit_ms={limitMilliseconds} over_limit={(overLimit ? 1 : 0)}");
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // A report that cannot be written is dropped.
        }
    }

    static (long, long, long) LogCheckpoint(SqliteConnection connection, string sql, int columns = 3)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 1;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return (0, 0, 0);
        return (
            reader.GetInt64(0),
            columns > 1 ? reader.GetInt64(1) : 0,
            columns > 2 ? reader.GetInt64(2) : 0);
    }

    /// <summary>
    /// Tries the gate in 20 ms slices so a stop request is noticed between them. Waiting 2000 ms
    /// means about a hundred tries. On true the caller holds _gate and must release it.
    /// </summary>
    bool TryTakeGateForLogCut(int waitMilliseconds, CancellationToken stop)
    {
        var watch = Stopwatch.StartNew();
        while (!stop.IsCancellationRequested)
        {
            if (Monitor.TryEnter(_gate, 20))
                return true;
            if (watch.ElapsedMilliseconds >= waitMilliseconds)
                break;
        }
        return false;
    }

    public DataTableImportResult ImportDataTable(
        string jobId,
        string name,
        string sourceFilePath,
        string? replacingDataTableId = null,
        CancellationToken cancellation = default)
    {
        if (string.IsNullOrWhiteSpace(jobId))
            throw new InvalidDataException("A job identity is required.");
        // A name that is blank after the whitespace check is rejected, and so is one longer than
        // 160 characters.
        var displayName = NullIfWhiteSpace(name) ?? throw new InvalidDataException("The table needs a name.");
        if (displayName.Length > 160)
            throw new InvalidDataException("The table name must be 160 characters or fewer.");

        DelimitedTable table;
        string encoding;
        table = DelimitedTableReader.Read(sourceFilePath, out encoding, cancellation);
        cancellation.ThrowIfCancellationRequested();
        var sourceName = Path.GetFileName(sourceFilePath);
        // Reuses the replacing table's id so the new import takes its place. Otherwise it makes a
        // fresh "table-" id from a GUID with no dashes.
        var id = NullIfWhiteSpace(replacingDataTableId) ?? $"table-{Guid.NewGuid():N}";
        var savedAt = DateTimeOffset.UtcNow;
        var warnings = new List<string>(table.Warnings);
        var profiles = new List<DataTableColumnProfile>(table.Columns.Count);
        // Profiling reads at most the first 20000 rows of each column, which bounds its cost on
        // large files. A warning is added when rows were left out.
        var profileSampleRows = Math.Min(table.Rows.Count, 20000);
        for (var column = 0; column < table.Columns.Count; column++)
        {
            var sample = new List<string>(profileSampleRows);
            for (var row = 0; row < profileSampleRows; row++)
                sample.Add(table.Rows[row][column]);
            profiles.Add(LookupColumnProfiler.Profile(table.Columns[column], sample));
        }
        if (table.Rows.Count > profileSampleRows)
            warnings.Add($"The value-kind proposals were read from the first {profileSampleRows:N0} of {table.Rows.Count:N0} rows.");
        cancellation.ThrowIfCancellationRequested();

        IReadOnlyList<string> written;
        // Reading, profiling and both cancellation checks happen before Enter, so a slow file does
        // not hold the store. Only the write runs inside it.
        using (Enter("ImportDataTable"))
        {
            written = WriteImportedDataTable(
                jobId,
                displayName,
                sourceName,
                id,
                replacingDataTableId,
                encoding,
                savedAt,
                table);
        }

        return new DataTableImportResult(
            new DataTableSummary(id, jobId, displayName, sourceName, table.Rows.Count, table.Columns, savedAt, encoding, written),
            profiles,
            warnings);
    }
}
