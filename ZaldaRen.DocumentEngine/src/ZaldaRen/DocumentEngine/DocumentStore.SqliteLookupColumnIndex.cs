/*
 * Gathers two SQLite pieces of the document store plus a few data records. The first is a watchdog
 * thread that interrupts a statement that holds a connection too long. The second is a lookup
 * column index that answers key-equality queries against a data table's stored keys. Every index
 * read takes the shared gate object and first re-reads the table's generation from data_tables. A
 * changed generation drops the cached return values and recomputes the return ordinals from the
 * stored column names, so later calls rebuild the values from data_table_rows. The return values
 * and the fuzzy-scan snapshot are built lazily and kept until the generation moves or the index is
 * disposed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial record ListOnPageRow;

    /// <summary>
    /// The result of one trim pass: the outcome to surface, and the writer's
    /// paused time so the caller can give it back to the clock.
    /// </summary>
    internal readonly record struct LogTrimTry(LogTrimOutcome Outcome, TimeSpan Paused);

    /// <summary>
    /// Interrupts the statement running on the connection once it has held
    /// the connection longer than the given grace period, or as soon as the
    /// stop token fires; disposing before then leaves the statement alone.
    /// </summary>
    private sealed class CheckpointInterrupt : IDisposable
    {
        private readonly Thread _thread;
        /// <summary>
        /// Set only by Dispose; it both ends the initial wait early and stops the repeated
        /// interrupt loop.
        /// </summary>
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim();
        public CheckpointInterrupt(SqliteConnection connection, TimeSpan after, CancellationToken stop)
        {
            // The native handle is read here on the constructing thread, so the watchdog thread
            // touches only sqlite3_interrupt and never the SqliteConnection object.
            var handle = connection.Handle;
            var done = _done.WaitHandle;
            var stopped = stop.WaitHandle;
            // WaitAny returns 0 when Dispose fires first, 1 when stop fires, and WaitTimeout when
            // the grace period runs out. With after = 2 s and disposal at 1.5 s, it returns 0 and
            // nothing is interrupted.
            _thread = new Thread(() =>
            {
                // The connection's statement has run for the grace period (or
                // the stop token fired): signal it.
                if (WaitHandle.WaitAny([done, stopped], after) == 0) return;
                // If the statement was between engine steps when the signal
                // arrived, that step already completed; keep the signal up
                // every 5 ms until the interrupt is disposed.
                do raw.sqlite3_interrupt(handle);
                while (!_done.Wait(5));
            }){IsBackground = true, Name = "log-trim-interrupt"};
            // As a background thread, a watchdog that is never disposed does not keep the process
            // alive.
            _thread.Start();
        }
        public void Dispose()
        {
            // The order matters: Set ends the thread's wait or loop, and Join waits for it to
            // exit. Only then is the event disposed, because the loop still calls _done.Wait until
            // it sees the signal.
            _done.Set();
            _thread.Join();
            _done.Dispose();
        }
    }

    /// <summary>
    /// The lookup column index over a data table's persisted key columns:
    /// exact and confusion-space equality are one indexed query each on
    /// data_table_column_keys, and the return values are materialised from
    /// data_table_rows once per generation of the table.
    /// </summary>
    internal sealed class SqliteLookupColumnIndex : ILookupColumnIndex, IDisposable
    {
        private readonly SqliteConnection _connection;
        /// <summary>
        /// Shared lock object, held around every generation read and query so that the cache fields
        /// below change together.
        /// </summary>
        private readonly object _gate;
        private readonly JsonSerializerOptions _json;
        private readonly LookupRuleDefinition _rule;
        private readonly string _valueKind;
        /// <summary>
        /// When present, it is attached to every command, since Microsoft.Data.Sqlite rejects
        /// commands that lack the connection's pending transaction.
        /// </summary>
        private readonly SqliteTransaction? _transaction;
        private readonly string _exactKeyColumn;
        private readonly string _confusionKeyColumn;
        private Dictionary<int, IReadOnlyList<string>>? _returnValues;
        /// <summary>The per-row match keys of the visible horizon's return
        /// values, computed once per generation.</summary>
        private LookupFuzzyScan? _fuzzyScan;
        /// <summary>
        /// Sentinel for "not read yet"; a missing data_tables row also reads as this value.
        /// </summary>
        private const long UnreadGeneration = -1;
        private long _cachedGeneration = UnreadGeneration;
        /// <summary>
        /// Null when the table's column list is absent or fails to parse, and every query then
        /// returns nothing. It starts as the constructor's list and is recomputed on each
        /// generation change.
        /// </summary>
        private IReadOnlyList<int>? _returnOrdinals;

        public SqliteLookupColumnIndex(SqliteConnection connection, object gate,
            JsonSerializerOptions json, LookupRuleDefinition rule,
            IReadOnlyList<int> returnOrdinals, string valueKind,
            SqliteTransaction? transaction = null)
        {
            _connection = connection;
            _gate = gate;
            _json = json;
            _rule = rule;
            _valueKind = valueKind;
            _transaction = transaction;
            // The exact key column depends on the value kind and the match ladder, while the
            // confusion column depends on the value kind alone.
            _exactKeyColumn = LookupKeys.ExactKeyColumn(_valueKind, _rule.MatchLadder);
            _confusionKeyColumn = LookupKeys.ConfusionKeyColumn(_valueKind);
            _returnOrdinals = returnOrdinals;
        }

        public long Generation
        {
            get
            {
                // Besides returning the number, the read refreshes the ordinals and may drop the
                // cached return values.
                lock (_gate) return ReadGeneration();
            }
        }

        /// <summary>
        /// The fuzzy pass's column snapshot, reused while the table's
        /// generation holds and rebuilt when it changes.
        /// </summary>
        public LookupFuzzyScan FuzzyScan()
        {
            lock (_gate)
            {
                var generation = ReadGeneration();
                // The snapshot carries its own generation. A scan built at generation 4 is reused
                // while the table reads 4 and rebuilt once it reads 5.
                if (_fuzzyScan is null || _fuzzyScan.Generation != generation)
                    _fuzzyScan = LookupFuzzyScan.Build(this);
                return _fuzzyScan;
            }
        }

        /// <summary>
        /// Both matchers search the rule's find column; only the key column compared differs.
        /// </summary>
        public IReadOnlyList<LookupCandidate> MatchExact(string exactKey) =>
            Query(_rule.FindColumn, _exactKeyColumn, exactKey);

        public IReadOnlyList<LookupCandidate> MatchConfusion(string confusionKey) =>
            Query(_rule.FindColumn, _confusionKeyColumn, confusionKey);

        public IEnumerable<LookupCandidate> Stream()
        {
            lock (_gate)
            {
                // Called for its side effect of refreshing the generation and ordinals and warming
                // the return-value cache before rows are listed.
                ReturnValues();
                if (_returnOrdinals is null) return [];
                using var command = _connection.CreateCommand();
                command.Transaction = _transaction;
                command.CommandText = $"""
                    SELECT row_number, raw_value, {_exactKeyColumn}
                    FROM data_table_column_keys
                    WHERE data_table_id = $id AND column_name = $column
                    ORDER BY row_number;
                    """;
                command.Parameters.AddWithValue("$id", _rule.DataTableId);
                command.Parameters.AddWithValue("$column", _rule.FindColumn);
                using var reader = command.ExecuteReader();
                var rows = new List<LookupCandidate>();
                // The whole result is materialised inside the lock, so callers iterate without
                // holding the gate or an open reader.
                while (reader.Read())
                    rows.Add(new LookupCandidate(reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
                return rows;
            }
        }

        public string ValueKind => _valueKind;
        public IReadOnlyList<LookupReturn> Returns => _rule.Returns;

        /// <summary>
        /// A row number with no stored row, or any row when ordinals are null, yields an empty list
        /// rather than an error.
        /// </summary>
        public IReadOnlyList<string> ReturnValues(int rowNumber) =>
            ReturnValues().TryGetValue(rowNumber, out var values)
                ? values
                : Array.Empty<string>();

        /// <summary>
        /// Only the caches are dropped; the connection and transaction passed in are not disposed
        /// here.
        /// </summary>
        public void Dispose() { _returnValues = null; _fuzzyScan = null; }

        private long ReadGeneration()
        {
            using var command = _connection.CreateCommand();
            command.Transaction = _transaction;
            command.CommandText = "SELECT generation, column_names_json FROM data_tables WHERE data_table_id = $id;";
            command.Parameters.AddWithValue("$id", _rule.DataTableId);
            long generation;
            string? columnNamesJson;
            using (var reader = command.ExecuteReader())
            {
                var found = reader.Read();
                generation = found ? reader.GetInt64(0) : UnreadGeneration;
                columnNamesJson = found && !reader.IsDBNull(1) ? reader.GetString(1) : null;
            }

            // If the cache holds 4 and the table still reads 4, the caches stay as they are;
            // reading 5 clears the return values and recomputes the ordinals.
            if (generation == _cachedGeneration) return generation;
            _returnValues = null;
            try
            {
                var currentColumns = columnNamesJson is null ? null
                    : JsonSerializer.Deserialize<string[]>(columnNamesJson, _json);
                _returnOrdinals = currentColumns is null ? null
                    : ReturnOrdinals(_rule, currentColumns);
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException)
            {
                // A column list that cannot be parsed or mapped leaves the index empty for this
                // generation instead of throwing from every query.
                _returnOrdinals = null;
            }
            // The generation is recorded even after a failure, so a bad column list is not
            // re-parsed until the generation moves.
            _cachedGeneration = generation;
            return generation;
        }

        private IReadOnlyList<LookupCandidate> Query(string column, string keyColumn, string key)
        {
            // An empty key returns before taking the lock or reading the database, so it never
            // matches rows whose stored key is empty.
            if (key.Length == 0) return [];
            lock (_gate)
            {
                ReadGeneration();
                if (_returnOrdinals is null) return [];
                using var command = _connection.CreateCommand();
                command.Transaction = _transaction;
                // Column names are interpolated because SQL parameters bind only values. The third
                // column is always the exact key, even for confusion matches.
                command.CommandText = $"""
                    SELECT row_number, raw_value, {_exactKeyColumn}
                    FROM data_table_column_keys
                    WHERE data_table_id = $id AND column_name = $column AND {keyColumn} = $key
                    ORDER BY row_number;
                    """;
                command.Parameters.AddWithValue("$id", _rule.DataTableId);
                command.Parameters.AddWithValue("$column", column);
                command.Parameters.AddWithValue("$key", key);
                using var reader = command.ExecuteReader();
                var rows = new List<LookupCandidate>();
                while (reader.Read())
                    rows.Add(new LookupCandidate(reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
                return rows;
            }
        }

        private Dictionary<int, IReadOnlyList<string>> ReturnValues()
        {
            // Stream calls this while already holding the gate; Monitor locks are re-entrant, so
            // the nested lock does not block.
            lock (_gate)
            {
                ReadGeneration();
                if (_returnValues is not null) return _returnValues;
                var result = new Dictionary<int, IReadOnlyList<string>>();
                var returns = _returnOrdinals;
                if (returns is null)
                {
                    // An empty dictionary is cached as well, so repeated calls do not re-query
                    // until the generation changes.
                    _returnValues = result;
                    return result;
                }
                using var command = _connection.CreateCommand();
                command.Transaction = _transaction;
                command.CommandText = "SELECT row_number, values_json FROM data_table_rows WHERE data_table_id = $id;";
                command.Parameters.AddWithValue("$id", _rule.DataTableId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // A JSON null in values_json becomes an empty array before Cells maps the
                    // return ordinals onto it.
                    var values = JsonSerializer.Deserialize<string[]>(reader.GetString(1), _json) ?? [];
                    // Keyed by row_number; a repeated row number keeps the last row read.
                    result[reader.GetInt32(0)] = Cells(values, returns);
                }
                _returnValues = result;
                return result;
            }
        }
    }

    /// <summary>One field for the offline comparison.</summary>
    private sealed record OfflineField(string Name,
        string? Predicted,
        double Confidence,
        string Source,
        string Reader,
        string? SetAside,
        string Verified,
        string Kind,
        string? ReaderCheck = null);

    private sealed partial record OfflineDocument(string Id,
        int Position,
        string? Source,
        DocumentResult? Final,
        string? Type,
        string? PredictedType,
        double TypeConfidence,
        IReadOnlyList<OfflineField> Fields,
        IReadOnlyList<LineItemRow> PredictedRows,
        IReadOnlyList<LineItemRow> TruthRows);
}
