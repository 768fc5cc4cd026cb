using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Durable storage for the engine.
/// </summary>
/// <remarks>
/// Two SQLite connections exist: the writer, on which every mutation and write transaction runs, and a
/// read connection. Snapshot reads may also open private read-only connections of their own
/// (<see cref="OpenReadSnapshotConnection"/>), which share no cache and are not pooled.
/// </remarks>
internal sealed partial class DocumentStore : IDisposable
{
    private void EnsureLedgerJournal()
    {
        // The journal and its bookkeeping tables are created here, for databases written before they
        // existed, together with the per-document expression indexes.
        using (var transaction = _connection.BeginTransaction())
        {
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
CREATE TABLE IF NOT EXISTS ledger_journal (
    sequence INTEGER PRIMARY KEY AUTOINCREMENT,
    job_id TEXT,
    document_id TEXT,
    token INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_ledger_journal_job ON ledger_journal(job_id, sequence);
-- A job's last write to one named row (the layout index): found directly, not by walking
-- back through every later write of the job.
CREATE INDEX IF NOT EXISTS ix_ledger_journal_document ON ledger_journal(job_id, document_id, sequence);
CREATE TABLE IF NOT EXISTS ledger_journal_pruned (
    singleton INTEGER PRIMARY KEY CHECK(singleton=1),
    through INTEGER NOT NULL
);
INSERT OR IGNORE INTO ledger_journal_pruned(singleton, through) VALUES (1, 0);
-- The per-document reads of the kept derivations (OnlyDocuments). Expression indexes:
-- only a query naming the same expression can use one, so no existing plan moves.
CREATE INDEX IF NOT EXISTS ix_field_value_observations_document_key
    ON field_value_observations((document_id || ''));
CREATE INDEX IF NOT EXISTS ix_batch_documents_document_key
    ON batch_documents((document_id || ''));
CREATE INDEX IF NOT EXISTS ix_batch_pages_document_key
    ON batch_pages((document_id || ''));
""";
                command.ExecuteNonQuery();
            }

            // Journals written before the source column existed get it added.
            using (var probe = _connection.CreateCommand())
            {
                probe.Transaction = transaction;
                probe.CommandText = "SELECT COUNT(*) FROM pragma_table_info('ledger_journal') WHERE name='source';";
                // A count of 0 means the journal predates the source column. The ALTER runs inside
                // the same transaction, before any trigger that writes source is created.
                if (Convert.ToInt64(probe.ExecuteScalar()) == 0)
                {
                    using var alter = _connection.CreateCommand();
                    alter.Transaction = transaction;
                    alter.CommandText = "ALTER TABLE ledger_journal ADD COLUMN source TEXT;";
                    alter.ExecuteNonQuery();
                }
            }

            // The journal triggers as they are stored now, by name, so that a trigger whose text is
            // unchanged is not dropped and recreated.
            var written = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var listing = _connection.CreateCommand())
            {
                listing.Transaction = transaction;
                listing.CommandText = "SELECT name, sql FROM sqlite_master WHERE type='trigger' AND name GLOB 'ledger_journal_*';";
                using var read = listing.ExecuteReader();
                while (read.Read())
                {
                    // A trigger with null sql is stored as "". That never equals a generated
                    // statement, so such a trigger is always dropped and recreated.
                    written[read.GetString(0)] = read.IsDBNull(1) ? "" : read.GetString(1);
                }
            }

            foreach (var (table, job, document) in JournaledTables)
            {
                // random() gives each journal row a token that is checked together with its
                // sequence. A cursor therefore holds only while that exact row is still present.
                string Note(string row) => "INSERT INTO ledger_journal(job_id,document_id,token,source) "
                    + $"VALUES ({string.Format(job, row)},{string.Format(document, row)},random(),'{table}');";
                // batch_documents and batch_pages also record a row's position. Their update trigger names
                // every other column, and a position change is journaled separately as a row move.
                string movedColumn = table switch { "batch_documents" => "position", "batch_pages" => "document_position", _ => null };
                string update = "";
                if (movedColumn is not null)
                {
                    var columns = new List<string>();
                    using (var columnListing = _connection.CreateCommand())
                    {
                        columnListing.Transaction = transaction;
                        columnListing.CommandText = "SELECT name FROM pragma_table_info($table) ORDER BY cid;";
                        columnListing.Parameters.AddWithValue("$table", table);
                        using var columnReader = columnListing.ExecuteReader();
                        while (columnReader.Read())
                        {
                            columns.Add(columnReader.GetString(0));
                        }
                    }
                    // Every column except the position column is named. An update that changes
                    // only the position then fires just the _moved trigger, and a wider update
                    // fires both.
                    update = " OF " + string.Join(",", columns.Where(column => column != movedColumn).Select(column => "\"" + column + "\""));
                }
                var created = new[]
                {
                    ("ledger_journal_" + table + "_insert", $"CREATE TRIGGER ledger_journal_{table}_insert AFTER INSERT ON \"{table}\" BEGIN {Note("NEW")} END"),
                    ("ledger_journal_" + table + "_delete", $"CREATE TRIGGER ledger_journal_{table}_delete AFTER DELETE ON \"{table}\" BEGIN {Note("OLD")} END"),
                    ("ledger_journal_" + table + "_update", $"CREATE TRIGGER ledger_journal_{table}_update AFTER UPDATE{update} ON \"{table}\" BEGIN\n    {Note("OLD")}\n    INSERT INTO ledger_journal(job_id,document_id,token,source)\n        SELECT {string.Format(job, "NEW")},{string.Format(document, "NEW")},random(),'{table}'\n        WHERE {string.Format(job, "NEW")} IS NOT {string.Format(job, "OLD")}\n           OR {string.Format(document, "NEW")} IS NOT {string.Format(document, "OLD")};\nEND"),
                    ("ledger_journal_" + table + "_moved", movedColumn is null ? "" : $"CREATE TRIGGER ledger_journal_{table}_moved AFTER UPDATE OF \"{movedColumn}\" ON \"{table}\" BEGIN\n    INSERT INTO ledger_journal(job_id,document_id,token,source)\n        VALUES ({string.Format(job, "NEW")},{string.Format(document, "NEW")},random(),'row-moved');\nEND"),
                };
                foreach (var (name, statement) in created)
                {
                    // Only tables with a position column get a _moved trigger. For the others the
                    // entry is empty and skipped, so no trigger by that name is created.
                    if (statement.Length == 0)
                    {
                        continue;
                    }
                    // The statements carry no trailing semicolon, so a trigger whose stored text
                    // is unchanged compares equal here and is left alone. The semicolon is added
                    // only when the command is executed.
                    if (written.TryGetValue(name, out var current) && current == statement)
                    {
                        continue;
                    }
                    using var command = _connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = $"DROP TRIGGER IF EXISTS {name}; {statement};";
                    command.ExecuteNonQuery();
                    LedgerJournalTriggersWritten++;
                }
            }

            // Prune before committing, inside the same transaction.
            PruneLedgerJournal(transaction);
            transaction.Commit();
            // This runs after the commit and on the writer connection. It records the head as of
            // the last prune, so PruneLedgerJournalIfGrown measures growth from here.
            _ledgerJournalPrunedAt = CurrentLedgerCursor(null).Sequence;
        }
    }

    /// <summary>Prunes the journal once its head has advanced by <see cref="LedgerJournalPruneStep"/>
    /// since the last pruning. Called between transactions, never inside one.</summary>
    private void PruneLedgerJournalIfGrown()
    {
        // A maintenance step after a commit: a failure here only postpones the prune and must never
        // fail the operation that committed.
        try
        {
            using var measure = _connection.CreateCommand();
            measure.CommandText = "SELECT IFNULL(MAX(sequence),0) FROM ledger_journal;";
            var head = Convert.ToInt64(measure.ExecuteScalar());
            // For example, with the last prune at head 1000, no prune happens until the head
            // reaches 1000 plus LedgerJournalPruneStep.
            if (head - _ledgerJournalPrunedAt < LedgerJournalPruneStep)
            {
                return;
            }
            using var transaction = _connection.BeginTransaction();
            PruneLedgerJournal(transaction);
            transaction.Commit();
            // This records the head read before the transaction. Rows written after that
            // measurement count toward the next step.
            _ledgerJournalPrunedAt = head;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure other than running out of memory is logged and swallowed. The committed
            // operation that called this stays successful.
            EngineFailureLog.Handled(EngineFailureSite.JournalPrune, error);
        }
    }

    /// <summary>Advances the pruned floor to the journal head less <see cref="LedgerJournalRetained"/>
    /// (never backwards) and deletes every journal row at or below it.</summary>
    private void PruneLedgerJournal(SqliteTransaction transaction)
    {
        using var prune = _connection.CreateCommand();
        prune.Transaction = transaction;
        // The WHERE clause leaves the floor alone unless it would rise, and MAX guards the same
        // rule. For example, with head 1200 and $retained 1000 the floor becomes 200 and rows 1 to
        // 200 are deleted. With head 800 the computed value is negative, nothing updates, and the
        // DELETE removes only rows already at or below the old floor.
        prune.CommandText = "UPDATE ledger_journal_pruned SET through=MAX(through, IFNULL((SELECT MAX(sequence) FROM ledger_journal),0)-$retained)\n  WHERE IFNULL((SELECT MAX(sequence) FROM ledger_journal),0)-$retained > through;\nDELETE FROM ledger_journal WHERE sequence <= (SELECT through FROM ledger_journal_pruned);";
        prune.Parameters.AddWithValue("$retained", LedgerJournalRetained);
        prune.ExecuteNonQuery();
    }

    /// <summary>Where the store's ledger now stands on the writer connection, under this transaction.</summary>
    private LedgerCursor CurrentLedgerCursor(SqliteTransaction transaction)
        => CurrentLedgerCursor(_connection, transaction);

    /// <summary>Where the store's ledger stands: the newest journal row's sequence and token, or an
    /// empty cursor when the journal holds no rows.</summary>
    private static LedgerCursor CurrentLedgerCursor(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT sequence, token FROM ledger_journal ORDER BY sequence DESC LIMIT 1;";
        using var reader = command.ExecuteReader();
        // (0,0) stands for an empty journal. The checks accept it only while the pruned floor is
        // still 0.
        return reader.Read() ? new LedgerCursor(reader.GetInt64(0), reader.GetInt64(1)) : new LedgerCursor(0, 0);
    }

    /// <summary>The distinct documents one job's writes touched since a remembered cursor. False when
    /// the cursor no longer names its journal row, or when an unattributed write happened in the range.</summary>
    private bool TryLedgerChanges(SqliteTransaction transaction, string jobId, LedgerCursor since,
        out LedgerCursor now, out HashSet<string> documents)
        => TryLedgerChanges(_connection, transaction, jobId, since, out now, out documents, null);

    /// <summary>Connection-scoped form, usable on connections with no transaction.</summary>
    private static bool TryLedgerChanges(SqliteConnection connection, SqliteTransaction transaction,
        string jobId, LedgerCursor since, out LedgerCursor now, out HashSet<string> documents,
        IReadOnlyCollection<string>? sources = null, bool rowMoves = true)
    {
        now = since;
        documents = new HashSet<string>(StringComparer.Ordinal);
        // The cursor must still name its own row with its own token.
        using (var checkCommand = connection.CreateCommand())
        {
            checkCommand.Transaction = transaction;
            // An empty cursor holds only while nothing was ever pruned.
            checkCommand.CommandText = since.Sequence == 0
                ? "SELECT through=0 FROM ledger_journal_pruned;"
                : "SELECT token=$token FROM ledger_journal WHERE sequence=$sequence;";
            checkCommand.Parameters.AddWithValue("$sequence", since.Sequence);
            checkCommand.Parameters.AddWithValue("$token", since.Token);
            // ExecuteScalar gives null when the row was pruned and 0 when the token differs.
            // Either one fails this check, so a cursor whose row is gone is never taken as
            // current.
            if (checkCommand.ExecuteScalar() is not 1L)
            {
                return false;
            }
        }
        now = CurrentLedgerCursor(connection, transaction);
        // Equal sequences mean no journal row was written since the cursor, so the empty document
        // set is the whole answer.
        if (now.Sequence == since.Sequence)
        {
            return true;
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT DISTINCT document_id FROM ledger_journal WHERE job_id=$job AND sequence>$sequence AND sequence<=$now\n"
            + "  AND ($sources IS NULL OR source IS NULL OR source IN (SELECT value FROM json_each($sources)))\n"
            // Row moves count only when the caller asks for them.
            + "  AND ($rowMoves = 1 OR source IS NULL OR source <> $moved)\n"
            // One null row when any unattributed write happened in the range.
            + "UNION ALL\nSELECT NULL WHERE EXISTS (SELECT 1 FROM ledger_journal WHERE job_id IS NULL AND sequence>$sequence AND sequence<=$now);";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$sequence", since.Sequence);
        command.Parameters.AddWithValue("$now", now.Sequence);
        // $sources binds NULL for the default read, which covers every source.
        command.Parameters.AddWithValue("$sources", sources is null
            ? DBNull.Value
            : (object)System.Text.Json.JsonSerializer.Serialize(sources));
        // With rowMoves off, rows recorded by the _moved trigger are left out. Rows with a null
        // source always stay.
        command.Parameters.AddWithValue("$rowMoves", rowMoves ? 1 : 0);
        command.Parameters.AddWithValue("$moved", "row-moved");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A null document means either the unattributed-write marker or a write of this job
            // naming no document. Both make the answer false, and documents may already hold a
            // partial set.
            if (reader.IsDBNull(0))
            {
                return false;
            }
            documents.Add(reader.GetString(0));
        }
        return true;
    }

    /// <summary>Whether the retained journal still names this cursor's row with this cursor's token.
    /// An empty cursor passes only while nothing was ever pruned.</summary>
    private static bool LedgerCursorNamesRow(SqliteConnection connection, SqliteTransaction transaction, LedgerCursor since)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = since.Sequence == 0
            ? "SELECT through=0 FROM ledger_journal_pruned;"
            : "SELECT token=$token FROM ledger_journal WHERE sequence=$sequence;";
        command.Parameters.AddWithValue("$sequence", since.Sequence);
        command.Parameters.AddWithValue("$token", since.Token);
        // A missing row gives null and a token mismatch gives 0. Both return false.
        return command.ExecuteScalar() is long genuine && genuine == 1;
    }

    /// <summary>Whether an answer recorded at <paramref name="since"/> may be carried forward to the
    /// current cursor: the cursor still names its row, and since then there was neither an unattributed
    /// write nor a write of this job that names no document. True also when nothing was written.</summary>
    private static bool CanBringLedgerForward(SqliteConnection connection, SqliteTransaction transaction,
        string jobId, LedgerCursor since, IReadOnlyCollection<string>? sources, bool rowMoves)
    {
        if (!LedgerCursorNamesRow(connection, transaction, since))
        {
            return false;
        }
        var now = CurrentLedgerCursor(connection, transaction);
        if (now.Sequence == since.Sequence)
        {
            return true;
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // This is unlike TryLedgerChanges. Writes of this job that name documents do not block
        // carrying the answer forward; only unattributed writes and document-less writes of this
        // job do.
        command.CommandText = "SELECT EXISTS (\n    SELECT 1 FROM ledger_journal WHERE job_id IS NULL AND sequence>$sequence AND sequence<=$now)\n"
            + "  OR EXISTS (\n    SELECT 1 FROM ledger_journal WHERE job_id=$job AND document_id IS NULL AND sequence>$sequence AND sequence<=$now\n"
            + "      AND ($sources IS NULL OR source IS NULL OR source IN (SELECT value FROM json_each($sources)))\n"
            + "      AND ($rowMoves = 1 OR source IS NULL OR source <> $moved));";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$sequence", since.Sequence);
        command.Parameters.AddWithValue("$now", now.Sequence);
        command.Parameters.AddWithValue("$sources", sources is null ? DBNull.Value : (object)System.Text.Json.JsonSerializer.Serialize(sources));
        command.Parameters.AddWithValue("$rowMoves", rowMoves ? 1 : 0);
        command.Parameters.AddWithValue("$moved", "row-moved");
        // EXISTS yields 1 when a blocking write was found. Only 0 allows the answer to be carried
        // forward.
        return Convert.ToInt64(command.ExecuteScalar()) == 0;
    }

    // Test hook: both ledger checks over the same cursor.
    internal static (bool Held, bool Forward) LedgerChecksForTests(SqliteConnection connection, string jobId, long sequence,
        long token, IReadOnlyCollection<string>? sources, bool rowMoves)
    {
        return (TryLedgerChanges(connection, null, jobId, new LedgerCursor(sequence, token), out _, out _, sources, rowMoves),
            CanBringLedgerForward(connection, null, jobId, new LedgerCursor(sequence, token), sources, rowMoves));
    }

    /// <summary>A per-document derivation on the writer connection: <paramref name="load"/> computes
    /// the answers for the documents it is given.</summary>
    internal DocumentParts<T> DeriveByDocument<T>(SqliteTransaction transaction, string jobId, string name,
        string context, Func<IReadOnlyCollection<string>, Dictionary<string, T>> load,
        IReadOnlyCollection<string>? sources = null, bool rowMoves = false)
        => DeriveByDocument(_connection, transaction, jobId, name, context, load, sources, rowMoves);

    /// <summary>Per-document derivation over a caller-chosen connection, loaded in place.</summary>
    internal DocumentParts<T> DeriveByDocument<T>(SqliteConnection connection, SqliteTransaction transaction, string jobId,
        string name, string context, Func<IReadOnlyCollection<string>, Dictionary<string, T>> load,
        IReadOnlyCollection<string>? sources = null, bool rowMoves = false)
        => DeriveKept(connection, transaction, jobId, name, context,
            (_, _, documents) => load(documents), ColdLoad.Here, sources, rowMoves);

    /// <summary>The read-side form of <see cref="DeriveByDocument{T}(SqliteTransaction, string, string, string, Func{IReadOnlyCollection{string}, Dictionary{string, T}}, IReadOnlyCollection{string}, bool)"/>:
    /// derives on the read connection, with a snapshot cold load.</summary>
    private DocumentParts<T> DeriveOnReadSide<T>(string jobId, string name, string context,
        Func<SqliteConnection, SqliteTransaction, IReadOnlyCollection<string>, Dictionary<string, T>> load,
        IReadOnlyCollection<string>? sources = null, bool rowMoves = false)
    {
        // With StrictGateOrder on, reading while already holding _readGate is refused outright
        // rather than attempted.
        if (StrictGateOrder && Monitor.IsEntered(_readGate))
        {
            throw new InvalidOperationException("Store gate order: " + name + " is read with the read gate held.");
        }
        // The read connection runs without a transaction, and cold loads go to a snapshot
        // connection.
        return DeriveKept(_readConnection, null, jobId, name, context, load, ColdLoad.OnSnapshot, sources, rowMoves);
    }

    /// <summary>Test hook: the read-side derivation with a load that ignores connection and
    /// transaction.</summary>
    internal DocumentParts<T> DeriveOnReadSideForTests<T>(string jobId, string name,
        Func<IReadOnlyCollection<string>, Dictionary<string, T>> load)
        => DeriveOnReadSide<T>(jobId, name, "", (_, _, documents) => load(documents), null, false);

    /// <summary>Opens a read-only connection to the store and times its snapshot. The connection is
    /// private and is the caller's to dispose.</summary>
    private SqliteConnection OpenReadSnapshotConnection(string by)
    {
        // No new snapshot connection is opened once the store's connections have been disposed.
        ObjectDisposedException.ThrowIf(Volatile.Read(in _connectionsDisposed) != 0, this);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder(_readConnection.ConnectionString)
        {
            Mode = SqliteOpenMode.ReadOnly,
            // Private cache and no pooling: each snapshot connection owns its pages and its handle.
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        }.ConnectionString);
        // The connection is opened before TimeSnapshot runs on it. If either step throws, the
        // connection is not disposed here.
        connection.Open();

        TimeSnapshot(connection, by);
        return connection;
    }
}
