/*
 * Manages the store's lifetime: entering its connection gates, shutting it down, rewriting stored
 * paths when the data root moves, and deciding whether startup repairs wait. Enter, EnterRead and
 * TryEnterNow all go through EnterConnectionGate, which takes the monitor, clears a dead writer
 * transaction on the first writer entry, records who holds the gate and returns a Guard. Dispose
 * stops background work and then tries to close the connections within one shared time budget; if
 * a wait runs out, a background task finishes the close. Relocation makes a list of earlier roots,
 * builds text replacements from them, and rewrites every text-typed column in one immediate
 * transaction that also records the new root.
 */
namespace ZaldaRen.DocumentEngine;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

/// <summary>One place that knows what the document engine keeps on disk and how every
/// change happens. Callers never spell SQL: they add files, look up learned notes,
/// remember methods, save hints, mark work as sent. One
/// <see cref="SqliteConnection"/> is reused under a lock - an in-memory database lives and
/// dies with its open connection.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Skips two frames so the stack begins at the caller's caller. The test hook sees every call,
    /// but the temp log gets each distinct stack only once, because UngatedSeen is checked under
    /// its own lock. IO and access failures are swallowed, so reporting never fails the caller for
    /// those reasons.
    /// </summary>
    private static void ReportUngated()
    {
        string stack = new StackTrace(2, false).ToString();
        UngatedUseForTests?.Invoke(stack);
        lock (UngatedSeen)
        {
            // HashSet.Add returns false for a stack already logged, so repeats stop here after the
            // test hook has run.
            if (!UngatedSeen.Add(stack)) return;
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "zaldaren-ungated.log"),
                    DateTime.Now.ToString("O", CultureInfo.InvariantCulture) + " " + stack + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    internal Action<string>? BeforeDeleteJobFinalChecksForTests { get; set; }
    /// <summary>Runs once inside an import's publish transaction. Null in every shipped
    /// run; the harness sets the door after build.</summary>
    internal Action<string>? BeforeCompleteJobImportForTests { get; set; }
    /// <summary>Runs before a capture or import publishes a new temporary work root.
    /// Empty in shipped runs.</summary>
    internal Action<string>? BeforeJobWorkRootReleaseForTests { get; set; }

    /// <summary>Whole-job deletion admission.</summary>
    internal JobOperationAdmission? JobOperations
    {
        // Unhooks the old admission before storing the new one, so AfterJobDeletionFinished stays
        // subscribed to at most one admission. Setting the same instance again unsubscribes and
        // then resubscribes it, which leaves exactly one handler. Setting null only detaches.
        get => _jobOperations;
        set
        {
            if (_jobOperations != null) _jobOperations.DeletionFinished -= AfterJobDeletionFinished;
            _jobOperations = value;
            if (value != null) value.DeletionFinished += AfterJobDeletionFinished;
        }
    }
    internal Action<string>? FieldEvidenceChanged { get; set; }
    /// <summary>Observation for the automatic read after accepted efforts publish.</summary>
    internal Action<string>? AutomaticReadWanted { get; set; }
    internal Action<string>? LayoutMembershipPublished { get; set; }
    internal Action<string>? BeforeDataTableImportTransactionForTests { get; set; }
    /// <summary>See the import door's twin; the save side.</summary>
    internal Action<string>? BeforeLookupRuleSaveTransactionForTests { get; set; }
    /// <summary>Publish revision bump door, test failure injection only.</summary>
    internal Action<string>? BeforeColumnIndexPublishTransactionForTests { get; set; }
    internal Action<string>? BeforeSuggestionRevisionPublishForTests { get; set; }
    internal Action<string>? AfterSuggestionSnapshotOpenedForTests { get; set; }
    internal Action<string>? AfterTypeHintExamplesReadForTests { get; set; }
    /// <summary>Test observation: between the rule polls of the learned-rule read, so
    /// a test can commit a rule between them and watch the sole-writer revision move
    /// with it.</summary>
    internal Action? AfterLearningStatusSnapshotReadForTests { get; set; }
    /// <summary>Test observation: between reading the newest batch header and
    /// reading that batch's suggestions and snapshots.</summary>
    internal Action? AfterLatestBatchHeaderReadForTests { get; set; }
    internal StoreDiagnostics Diagnostics { get; }
    /// <summary>How long a writer-gate hold runs before it is reported, as the diagnostics set it; 0 when unset.</summary>
    private int WriterGateReportMilliseconds => Diagnostics.WriterGateReportMilliseconds ?? 0;
    /// <summary>
    /// Opens the normal live store: it boots the schema (openExisting false), runs startup repairs
    /// immediately and does not time the writer gate. DocumentFacts.Zone resolves the time-zone id.
    /// </summary>
    public DocumentStore(JsonSerializerOptions json, string? databasePath = null,
        IReleaseLedger? releaseLedger = null, IFilingUse? filingUse = null,
        StoreDiagnostics? diagnostics = null, string? timeZoneId = null)
        : this(json, databasePath, openExisting: false, deferStartupRepairs: false,
              timesWriterGate: false, releaseLedger, filingUse, diagnostics,
              DocumentFacts.Zone(timeZoneId))
    {
    }
    /// <summary>The company's time zone, resolved once at startup.</summary>
    internal TimeZoneInfo CompanyTimeZone { get; }
    /// <summary>Maintenance opens an existing copied database without booting the live
    /// schema into it.</summary>
    internal static DocumentStore OpenExistingForMaintenance(JsonSerializerOptions json,
        string? databasePath = null)
        => new(json, databasePath, openExisting: true, deferStartupRepairs: false,
              timesWriterGate: false);

    private void ValidateExistingMaintenanceSchema()
    {
        // Selecting no rows still fails when a column or table the export maintenance
        // queue needs is missing.
        using var selectMaintenance = _connection.CreateCommand();
        selectMaintenance.CommandText = """
            SELECT maintenance.work_id, maintenance.kind, maintenance.export_id,
                   maintenance.root_path, maintenance.due_at,
                   maintenance.next_attempt_at, maintenance.attempt_count,
                   maintenance.lease_token, maintenance.lease_expires_at,
                   maintenance.last_error, maintenance.quarantined_at,
                   maintenance.attention_code, exports.snapshot_json,
                   exports.state, exports.local_package_path,
                   exports.purge_eligible_at, exports.artifacts_json,
                   (SELECT next_kind FROM export_maintenance_state WHERE singleton_id=1)
            FROM export_maintenance_queue maintenance
            JOIN document_exports exports ON exports.export_id=maintenance.export_id
            LIMIT 0;
            """;
        // Runs the zero-row SELECT only to make SQLite resolve every named column and table; a
        // missing one throws here before any maintenance work starts.
        selectMaintenance.ExecuteNonQuery();
        using var selectForeignKeys = _connection.CreateCommand();
        selectForeignKeys.CommandText = "PRAGMA foreign_keys;";
        if (Convert.ToInt64(selectForeignKeys.ExecuteScalar(),
                CultureInfo.InvariantCulture) != 1)
            throw new InvalidOperationException(
                "Export maintenance requires SQLite foreign-key enforcement.");
    }

    /// <summary>The single critical section's door; see <see cref="_gate"/>
    /// for why every caller takes the same monitor. Reentrant per thread,
    /// so existing internal call sites need no changes. The
    /// <paramref name="caller"/> names are observability only.</summary>
    private Guard Enter([CallerMemberName] string caller = "unknown") => EnterConnectionGate(_gate, caller);
    /// <summary>Long SELECT entry through the separate read gate.</summary>
    private Guard EnterRead() => EnterConnectionGate(_readGate, "unknown");
    /// <summary>Test assertion door: an opt-in fail-fast for the read gate's one order,
    /// the writer gate first.</summary>
    internal static bool StrictGateOrder { get; set; }
    /// <summary>
    /// A non-blocking writer-gate attempt. It returns false with a default Guard when another
    /// thread holds the gate. A thread that already holds the gate re-enters it and gets true. It
    /// can still throw ObjectDisposedException after teardown.
    /// </summary>
    private bool TryEnterNow(out Guard guard, [CallerMemberName] string caller = "unknown")
    {
        guard = EnterConnectionGate(_gate, caller, waitForWriter: false, out bool entered);
        return entered;
    }
    private Guard EnterConnectionGate(object gate, string caller = "unknown")
        => EnterConnectionGate(gate, caller, waitForWriter: true, out _);
    /// <summary>
    /// The single path for both gates. On the first writer entry it may trace, counts waiters,
    /// clears a dead transaction and stamps the holder. Nested writer entries and read-gate entries
    /// just re-enter the monitor. When entered is false, the Guard holds nothing and must not be
    /// released.
    /// </summary>
    private Guard EnterConnectionGate(object gate, string caller, bool waitForWriter, out bool entered)
    {
        entered = true;
        // The allowed order is writer gate first, then read gate. This check catches a thread that
        // holds only the read gate and now asks for the writer gate.
        if (gate == _gate && !Monitor.IsEntered(_gate) && Monitor.IsEntered(_readGate))
        {
            if (StrictGateOrder)
                throw new InvalidOperationException(
                    "Store gate order: " + caller + " takes the writer gate while holding the read gate.");
            // Without strict mode the violation is only reported, once per caller name, and the
            // entry goes ahead.
            if (GateOrderReported.TryAdd(caller, true))
            {
                try { Console.Error.WriteLine("@@STORE-GATE-ORDER@@ caller=" + caller + " writer-after-read"); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }
        // Timing applies only to a first writer entry. It runs when both a positive report
        // threshold and _timesWriterGate are set, or when ZALDAREN_TRACE_CALLS is exactly "1".
        bool trace = gate == _gate && !Monitor.IsEntered(gate)
            && ((WriterGateReportMilliseconds > 0 && _timesWriterGate)
                || Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1");
        long waitStarted = trace ? Stopwatch.GetTimestamp() : 0L;
        // Read before waiting, so the Guard can report which caller held the gate while this one
        // waited.
        string waitCaller = trace ? Volatile.Read(ref _writerGateOwner)! : "none";
        // Checkpoint handling goes only to the outermost writer entry, and only when checkpoints
        // run off the gate.
        DocumentStore? checkpointGuard = gate == _gate && !Monitor.IsEntered(gate) && _checkpointsOffGate ? this : null;
        bool firstEntry = gate == _gate && !Monitor.IsEntered(gate);
        if (firstEntry)
        {
            // Tries an uncontended take first, so _writerGateWaiters counts only threads that
            // actually block. The finally keeps the count right even if Enter throws.
            if (!Monitor.TryEnter(gate))
            {
                if (!waitForWriter)
                {
                    entered = false;
                    return default;
                }
                Interlocked.Increment(ref _writerGateWaiters);
                try { Monitor.Enter(gate); }
                finally { Interlocked.Decrement(ref _writerGateWaiters); }
            }
        }
        else Monitor.Enter(gate);
        // Disposal is checked only after the monitor is held, so no caller gets a Guard once the
        // connections are closed. Otherwise the monitor is released and ObjectDisposedException is
        // thrown.
        if (Volatile.Read(ref _connectionsDisposed) == 0)
        {
            if (firstEntry)
            {
                // If clearing a leftover transaction fails, the monitor is released before
                // rethrowing, so a failed entry never leaves the writer gate held.
                try { ClearDeadWriterTransaction(); }
                catch { Monitor.Exit(gate!); throw; }
            }
            // The holder and start time are stamped only while _writerGateHeldSince is 0, so a
            // nested entry does not overwrite the outermost holder's start time.
            DocumentStore? hold = gate == _gate && Volatile.Read(ref _writerGateHeldSince) == 0L ? this : null;
            if (hold != null)
            {
                Volatile.Write(ref _writerGateHolder, caller);
                Volatile.Write(ref _writerGateHeldSince, Stopwatch.GetTimestamp());
            }
            // An untraced Guard carries no owner or timing values.
            if (!trace) return new Guard(gate, null, null, null, 0, 0, checkpointGuard, hold);
            long acquired = Stopwatch.GetTimestamp();
            // The caller records who owns now; the wait it reports is this call's own,
            // the time from entering to holding.
            Volatile.Write(ref _writerGateOwner, caller);
            // The cast truncates the wait. For example, 12.7 ms between waitStarted and acquired
            // is reported as 12.
            return new Guard(gate, this, caller, waitCaller, acquired,
                (long)Stopwatch.GetElapsedTime(waitStarted, acquired).TotalMilliseconds,
                checkpointGuard, hold);
        }
        Monitor.Exit(gate!);
        throw new ObjectDisposedException(nameof(DocumentStore));
    }

    /// <summary>Work bound to this store that must stop promptly. Production closes the
    /// source from Dispose.</summary>
    internal CancellationToken CloseToken => _closeStop.Token;

    public void Dispose()
    {
        // Exchange makes teardown run once; later calls return immediately.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0) return;
        Stopwatch elapsed = Stopwatch.StartNew();
        StopLogTrimming();
        JobOperationAdmission? admission = _jobOperations;
        if (admission != null) admission.DeletionFinished -= AfterJobDeletionFinished;
        // The layout rebuild queue is closed and _closing is set before _closeStop is cancelled
        // and learning is told to stop. Only after that do the waits begin.
        _layoutRebuilds.Close(() => _closing = true);
        _closeStop.Cancel();
        CloseSharedLayoutLearns();
        Task learningStopped = _learning.StopAllAsync();
        // All three waits draw on one DisposeWaitBudget through RemainingDisposeBudget, and &&
        // skips the later steps once one times out. Dispose returns early only if the connections
        // are fully finalized.
        if (learningStopped.Wait(RemainingDisposeBudget(elapsed))
            && _layoutRebuilds.WaitIdle(RemainingDisposeBudget(elapsed))
            && TryFinalizeConnections(RemainingDisposeBudget(elapsed))) return;
        // When time runs out, the same three steps run again without limits on a background task,
        // so Dispose itself never blocks past the budget.
        _deferredConnectionDispose = Task.Run(() =>
        {
            try
            {
                learningStopped.GetAwaiter().GetResult();
                _layoutRebuilds.WaitIdle();
                FinalizeConnections();
            }
            catch (ObjectDisposedException) when (Volatile.Read(ref _connectionsDisposed) != 0) { }
        });
    }

    /// <summary>
    /// Returns what is left of DisposeWaitBudget, never less than zero. With a 2 s budget and 1.5 s
    /// elapsed it returns 0.5 s; past 2 s it returns zero, so each later wait becomes an immediate
    /// check.
    /// </summary>
    private static TimeSpan RemainingDisposeBudget(Stopwatch timer)
    {
        TimeSpan remaining = DisposeWaitBudget - timer.Elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    private bool TryFinalizeConnections(TimeSpan budget)
    {
        // A connection close already done counts as success, so the second pass does not redo it.
        if (Volatile.Read(ref _connectionsDisposed) != 0) return true;
        Stopwatch timer = Stopwatch.StartNew();
        // The writer gate must come first (the required gate order). The read lanes then get only
        // the part of the budget the gate wait left over.
        if (!Monitor.TryEnter(_gate, budget)) return false;
        try
        {
            TimeSpan remaining = budget - timer.Elapsed;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            // laneCount records how many lanes were actually taken, so the finally releases
            // exactly those, even when taking them timed out.
            if (!TryEnterReadLanes(remaining, out int laneCount)) return false;
            try
            {
                // One acquired writer gate for synchronous close. Holding it through
                // checkpoint shutdown gives Dispose ordering closed->gate and keeps every
                // stage capable of waiting for the gate or its connection away, while also
                // allowing a stage that already owns the gate to exit without this thread
                // acting as both owner and disposer.
                FinalizeConnectionsUnderGates();
                return true;
            }
            finally { ExitReadLanes(laneCount); }
        }
        finally { Monitor.Exit(_gate); }
    }

    /// <summary>
    /// The blocking form used by the deferred task: it waits without limit for the writer gate and
    /// then for every read lane.
    /// </summary>
    private void FinalizeConnections()
    {
        lock (_gate)
        {
            TryEnterReadLanes(Timeout.InfiniteTimeSpan, out int laneCount);
            try { FinalizeConnectionsUnderGates(); }
            finally { ExitReadLanes(laneCount); }
        }
    }

    private void FinalizeConnectionsUnderGates()
    {
        // Exchange keeps the close idempotent, whichever of the synchronous and deferred paths
        // gets here second.
        if (Interlocked.Exchange(ref _connectionsDisposed, 1) != 0) return;
        // Order matters: checkpoints stop and read lanes close before the writer connection, and
        // the idle signal is disposed last.
        StopCheckpoints();
        _runtimeLayoutMemos.Clear();
        DisposeReadLanes();
        try { _connection.Dispose(); }
        catch (Exception error)
        {
            // No meaningful caller remains at teardown; closing the handle is best-effort.
            Console.Error.WriteLine("[document-store] write connection close failed: " + error.Message);
        }
        _layoutRebuilds.DisposeIdleSignal();
    }

    /// <summary>Points every stored path that names an earlier data root at this one,
    /// and records this root as the store's location.</summary>
    private void RebindStoredPathsToThisDataRoot()
    {
        // Only the process's own store moves records.
        if (!_timesWriterGate) return;
        // Full path with no trailing separator, the same form RelocateStoredPaths uses for its
        // roots.
        string currentRoot = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(_dataRoot));
        string? recorded = RecordedStoreLocation(_connection);
        // The nominal form and the resolved form can differ (macOS /var under /private/var).
        if (recorded != null && SameStoreFolder(recorded, currentRoot)) return;
        // MovedFromRoots returns the earlier roots it finds and reports through writable. writable
        // also decides below whether the location row is written.
        List<string> moved = MovedFromRoots(currentRoot, out bool writable);
        // The recorded root comes first, then the found roots. Duplicates and the current root
        // itself are removed inside RelocateStoredPaths.
        List<string> earlier = (recorded == null ? [] : new[] { recorded }).Concat(moved).ToList();
        if (writable && earlier.Count == 0) return; // fresh install: no other data root anywhere
        // UpgradeSealsBeforeMove runs inside the same transaction, before any row is rewritten,
        // and only when at least one earlier root remains.
        var result = RelocateStoredPaths(_connection, earlier, currentRoot, UpgradeSealsBeforeMove,
            recordLocation: !writable);
        // Logs only when some row actually changed.
        if (result.Rows > 0)
            EngineLog.Write($"Stored paths moved to this data root: {result.Rows} row(s) in {result.Tables.Count} table(s), from {result.From.Count} earlier data root(s).");
    }

    /// <summary>The no-connection form of the moving: the copyable store of a filesystem
    /// install, put into the root of the install that has to read it.</summary>
    internal static DataRootRelocation RelocateStoreFile(string databasePath, string targetRoot)
    {
        // Normalizes first, so the folder taken below is an absolute earlier root.
        databasePath = Path.GetFullPath(databasePath);
        if (!File.Exists(databasePath))
            throw new FileNotFoundException("There is no " + EngineText.ProductName + " store there.", databasePath);
        if (!Path.IsPathFullyQualified(targetRoot))
            throw new ArgumentException("The data root the store moves to must be a full path.", nameof(targetRoot));
        string earlier = Path.GetDirectoryName(databasePath)!;
        // ReadWrite mode does not create a missing file. With pooling off, the handle really
        // closes when the using block ends.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = databasePath, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        connection.Open();
        using (var busy = connection.CreateCommand())
        { busy.CommandText = "PRAGMA busy_timeout = 30000;"; busy.ExecuteNonQuery(); }
        string? recorded = RecordedStoreLocation(connection);
        // The store's own folder is always an earlier root, together with any recorded and found
        // roots. Because recordLocation keeps its default of true, the target becomes the recorded
        // location.
        List<string> roots = [earlier];
        if (recorded != null) roots.Add(recorded);
        roots.AddRange(MovedFromRoots(earlier, out _));
        return RelocateStoredPaths(connection, roots, targetRoot);
    }

    private static void EnsureStoreLocationTable(SqliteConnection connection)
    {
        using var create = connection.CreateCommand();
        // The CHECK on id = 1 allows at most one row, so the table holds a single current
        // location.
        create.CommandText = """
            CREATE TABLE IF NOT EXISTS store_location (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                data_root TEXT NOT NULL,
                recorded_at TEXT NOT NULL
            );
            """;
        create.ExecuteNonQuery();
    }

    private static string? RecordedStoreLocation(SqliteConnection connection)
    {
        // Creating the table first lets an older store without it return null instead of failing
        // the read.
        EnsureStoreLocationTable(connection);
        using var select = connection.CreateCommand();
        select.CommandText = "SELECT data_root FROM store_location WHERE id = 1;";
        // The as cast yields null both when the row is missing and when the value is not text.
        return select.ExecuteScalar() as string;
    }

    internal static DataRootRelocation RelocateStoredPaths(SqliteConnection connection, IEnumerable<string> from,
        string to, Action<SqliteTransaction, IReadOnlyList<string>, string>? beforeMove = null,
        bool recordLocation = true)
    {
        to = Path.TrimEndingDirectorySeparator(Path.GetFullPath(to));
        List<string> earlier = [];
        // Skips blank or relative candidates, the target itself, and any root SameStoreFolder
        // already matches in the list. A relative entry such as "data" is dropped.
        foreach (string candidate in from)
        {
            if (string.IsNullOrWhiteSpace(candidate) || !Path.IsPathFullyQualified(candidate)) continue;
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
            if (!SameStoreFolder(root, to) && !earlier.Any(known => SameStoreFolder(known, root)))
                earlier.Add(root);
        }
        EnsureStoreLocationTable(connection);
        using SqliteTransaction transaction = connection.BeginTransaction(false);
        // The hook runs only when there is something to move, and inside the transaction, so its
        // work commits or rolls back with the rewrite.
        if (earlier.Count > 0 && beforeMove != null) beforeMove(transaction, earlier, to);
        var (rows, tables) = MoveStoredPathsInTransaction(connection, transaction, earlier, to);
        if (recordLocation)
        {
            using var record = connection.CreateCommand();
            record.Transaction = transaction;
            // An upsert on the fixed id keeps the single-row rule and refreshes the recorded time.
            record.CommandText = """
                INSERT INTO store_location(id, data_root, recorded_at) VALUES(1, $root, $at)
                ON CONFLICT(id) DO UPDATE SET data_root = excluded.data_root, recorded_at = excluded.recorded_at;
                """;
            record.Parameters.AddWithValue("$root", to);
            record.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            record.ExecuteNonQuery();
        }
        transaction.Commit();
        return new DataRootRelocation(earlier, to, rows, tables);
    }

    internal static (long Rows, List<string> Tables) MoveStoredPathsInTransaction(SqliteConnection connection,
        SqliteTransaction transaction, IReadOnlyList<string> earlier, string to)
    {
        List<PathReplacement> replacements = PathReplacements(earlier, to);
        List<string> tables = [];
        long rows = 0;
        // With no earlier roots there are no replacements, so nothing is registered or scanned.
        if (replacements.Count == 0) return (rows, tables);
        // Registers the C# rewrite as a deterministic SQL function on this connection. The closure
        // captures this call's replacement list.
        connection.CreateFunction<string, string>("cp_move_stored_paths",
            text => MoveStoredPaths(text, replacements), true);
        foreach (var (table, columns) in TextColumns(connection, transaction))
        {
            // Only values whose storage class is text are passed to the function; numbers, blobs
            // and nulls in the same column are kept as they are.
            string assignments = string.Join(", ", columns.Select(column =>
                $"{Quoted(column)} = CASE WHEN typeof({Quoted(column)}) = 'text' THEN cp_move_stored_paths({Quoted(column)}) ELSE {Quoted(column)} END"));
            // The WHERE clause filters rows before the function runs. Whole replacements need a
            // case-insensitive equal value, the others need a case-insensitive substring. Rows
            // with no candidate are not touched and not counted.
            string matches = string.Join(" OR ", columns.SelectMany(column =>
                replacements.Select((replacement, index) => replacement.Whole
                    ? $"(typeof({Quoted(column)}) = 'text' AND lower({Quoted(column)}) = lower($find{index}))"
                    : $"(typeof({Quoted(column)}) = 'text' AND instr(lower({Quoted(column)}), lower($find{index})) > 0)")));
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // OR IGNORE skips a row whose rewritten value would break a uniqueness constraint.
            // That row keeps its old path instead of aborting the whole move.
            update.CommandText = $"UPDATE OR IGNORE {Quoted(table)} SET {assignments} WHERE {matches};";
            // $find parameters are bound in the same index order that the matches clause used when
            // it named them.
            for (int index = 0; index < replacements.Count; index++)
                update.Parameters.AddWithValue($"$find{index}", replacements[index].Find);
            // A table is listed only when it had changed rows, so Tables and Rows describe real
            // changes.
            int changed = update.ExecuteNonQuery();
            if (changed > 0)
            {
                rows += changed;
                tables.Add(table);
            }
        }
        return (rows, tables);
    }

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any inner quote; a"b becomes "a""b".
    /// </summary>
    private static string Quoted(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    private static List<(string Table, List<string> Columns)> TextColumns(SqliteConnection connection,
        SqliteTransaction transaction)
    {
        List<(string Name, bool Virtual)> tables = [];
        using (var selectTables = connection.CreateCommand())
        {
            selectTables.Transaction = transaction;
            // ESCAPE '!' makes the underscore literal, so only names starting with sqlite_ are
            // excluded, not any name whose fourth character follows "sqlit". A null sql becomes
            // empty text, so GetString cannot fail on it.
            selectTables.CommandText = "SELECT name, COALESCE(sql, '') FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' ORDER BY name;";
            using var reader = selectTables.ExecuteReader();
            while (reader.Read())
                tables.Add((reader.GetString(0),
                    reader.GetString(1).TrimStart().StartsWith("CREATE VIRTUAL TABLE", StringComparison.OrdinalIgnoreCase)));
        }
        List<string> virtualTables = tables.Where(table => table.Virtual).Select(table => table.Name).ToList();
        List<(string Table, List<string> Columns)> result = [];
        foreach (var (name, isVirtual) in tables)
        {
            // Virtual tables and their shadow tables are rewritten through their owners, if at all.
            if (isVirtual || name.Equals("store_location", StringComparison.OrdinalIgnoreCase)
                || virtualTables.Any(owner => name.StartsWith(owner + "_", StringComparison.OrdinalIgnoreCase)))
                continue;
            List<string> columns = [];
            using var tableInfo = connection.CreateCommand();
            tableInfo.Transaction = transaction;
            tableInfo.CommandText = "PRAGMA table_info(" + Quoted(name) + ");";
            using var reader = tableInfo.ExecuteReader();
            while (reader.Read())
            {
                // Column 2 of table_info is the declared type and column 1 is the name. CHAR, CLOB
                // and TEXT match text affinity, so VARCHAR(200) is included and INTEGER is not.
                // Untyped columns are included as well, since they can hold text.
                string type = reader.IsDBNull(2) ? "" : reader.GetString(2);
                if (type.Length == 0 || type.Contains("CHAR", StringComparison.OrdinalIgnoreCase)
                    || type.Contains("CLOB", StringComparison.OrdinalIgnoreCase)
                    || type.Contains("TEXT", StringComparison.OrdinalIgnoreCase))
                    columns.Add(reader.GetString(1));
            }
            // Tables with no candidate columns are left out, so no empty UPDATE is built.
            if (columns.Count > 0) result.Add((name, columns));
        }
        return result;
    }

    internal static List<PathReplacement> PathReplacements(IReadOnlyList<string> earlier, string to)
    {
        List<PathReplacement> found = [];
        void Add(string find, string replace, bool whole) => found.Add(new PathReplacement(find, replace, whole));
        foreach (string root in earlier)
        {
            // Two raw forms per root: the exact whole value, and the root followed by a separator
            // as a prefix. The trailing separator keeps /old from matching inside /older.
            Add(root, to, true);
            Add(root + Path.DirectorySeparatorChar, to + Path.DirectorySeparatorChar, false);
            // Paths kept inside JSON text appear escaped, in either encoder's form.
            foreach (JavaScriptEncoder encoder in new[] { JavaScriptEncoder.Default, JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
            {
                var options = new JsonSerializerOptions { Encoder = encoder };
                string Json(string value)
                {
                    string serialized = JsonSerializer.Serialize(value, options);
                    // Strips the quotes that JsonSerializer adds around a string, leaving only the
                    // escaped body.
                    return serialized.Substring(1, serialized.Length - 2);
                }
                // A path in JSON has its separators escaped. On Windows, C:\old\ appears as
                // C:\\old\\. The Default encoder also escapes non-ASCII characters that the
                // relaxed encoder leaves as they are, so both forms are added.
                Add(Json(root + Path.DirectorySeparatorChar), Json(to + Path.DirectorySeparatorChar), false);
                // The quoted form matches a JSON string that equals the root exactly, which the
                // separator-ended prefix would miss.
                Add("\"" + Json(root) + "\"", "\"" + Json(to) + "\"", false);
            }
        }
        // Longest patterns come first, so a shorter pattern cannot rewrite part of a text that a
        // longer one was meant to match.
        return found.OrderByDescending(item => item.Find.Length).ToList();
    }

    internal static string MoveStoredPaths(string text, IReadOnlyList<PathReplacement> replacements)
    {
        // Null and empty values pass through unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        foreach (var (find, replace, whole) in replacements)
        {
            if (whole)
            {
                // A whole match returns at once and skips the remaining replacements. For root
                // /old to /new, the text "/OLD" becomes "/new".
                if (text.Equals(find, StringComparison.OrdinalIgnoreCase)) return replace;
                continue;
            }
            // Partial patterns replace every occurrence, ignoring case. "/OLD/a.pdf" matches the
            // prefix "/old/" and becomes "/new/a.pdf".
            if (text.Contains(find, StringComparison.OrdinalIgnoreCase))
                text = text.Replace(find, replace, StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    internal Action? DuringDeferredSettleCheckForTests { get; set; }

    /// <summary>
    /// The same as the public constructor, except that deferStartupRepairs is true, so repairs can
    /// wait instead of running during construction.
    /// </summary>
    internal static DocumentStore OpenDeferringStartupRepairs(JsonSerializerOptions json, string? databasePath = null,
        IReleaseLedger? releaseLedger = null, IFilingUse? filingUse = null,
        StoreDiagnostics? diagnostics = null, string? timeZoneId = null)
        => new(json, databasePath, openExisting: false, deferStartupRepairs: true,
              timesWriterGate: false, releaseLedger, filingUse, diagnostics,
              DocumentFacts.Zone(timeZoneId));

    /// <summary>
    /// A volatile read, because another thread may read this while the store sets the flag.
    /// </summary>
    internal bool StartupRepairsPending => Volatile.Read(ref _startupRepairsPending);

    /// <summary>
    /// Defers only when the migration recorded under ThresholdsOnlyMigrationKey has completed.
    /// Otherwise it returns false and leaves the pending flag as it was.
    /// </summary>
    private bool DeferStartupRepairs()
    {
        if (!MigrationCompleted(ThresholdsOnlyMigrationKey)) return false;
        _startupRepairsPending = true;
        return true;
    }

    /// <summary>
    /// Runs the recovery steps in a fixed order: abandoned imports are discarded before stale
    /// work-root claims are released and the cleanup queue is drained, and the deleted-job drains
    /// come before TrainCaseRoutesDue.
    /// </summary>
    private void RecoverAbandonedWork()
    {
        DiscardAbandonedJobImports();
        ReleaseStaleJobWorkRootClaims(null);
        DrainJobWorkCleanupQueue();
        DiscardDeletedJobsFieldRules();
        DrainDeletedJobLayoutReaderModels();
        DrainDeletedJobCaseRoutes();
        TrainCaseRoutesDue();
    }

    private bool MigrationCompleted(string key)
    {
        using var select = _connection.CreateCommand();
        select.CommandText = "SELECT 1 FROM engine_migrations WHERE migration_key=$key LIMIT 1;";
        select.Parameters.AddWithValue("$key", key);
        // ExecuteScalar returns null when no row matches, so the method returns true only if the
        // key has a row.
        return select.ExecuteScalar() != null;
    }
}
