/*
 * Keeps the learning-session ledger and the retirement of learning evidence in the SQLite store.
 * Retiring picks correction events by scope, documents and optional row, and records their ids,
 * plus the affected observations, in tables that the learning_* views use to hide them;
 * readmitting deletes an observation's retirement row. Sessions are opened with an owner process
 * id and start ticks, checkpointed only by that owner while open, and closed as interrupted by
 * recovery, which both begin and resume call first. The in-memory _learningSessionsBegun map, from
 * session id to job id, links sessions this process began to its live work; writes use _connection
 * and reads _readConnection.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Retires the selected correction events and observations under <paramref name="resetId"/> so that
    /// learning no longer reads them. Returns the number of retired correction events.</summary>
    private int RetireSelectedLearningEvidence(SqliteTransaction transaction, string resetId, string jobId, string scope, string fieldName,
        IReadOnlySet<string> documents, int? rowNumber = null)
    {
        // The selection must match its scope: "field" needs a non-blank field name, no document id
        // may be blank, and a row number is allowed only for "line-items" and must be at least 1.
        // For example, scope "field" with rowNumber 2, or "line-items" with rowNumber 0, throws.
        // An empty document set passes.
        bool valid = scope is "field" or "document-type" or "line-items"
            && (scope != "field" || !string.IsNullOrWhiteSpace(fieldName))
            && !documents.Any(string.IsNullOrWhiteSpace)
            && (rowNumber is null || (scope == "line-items" && rowNumber >= 1));
        if (!valid) throw new ArgumentException("A valid learning selection is required.");

        // All matching ids are gathered before any insert, so the read of the view ends before
        // rows that hide events from that view are written.
        List<string> retired = [];
        using (SqliteCommand select = _connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Reading through the learning_correction_events view skips events already retired, so
            // no event id is inserted twice into learning_retired_events, whose key is event_id.
            select.CommandText = "SELECT event_id,kind,target_id,after_json FROM learning_correction_events\nWHERE job_id=$job AND kind IN (\n    'field-value-correction','field-value-verified',\n    'document-type-correction','document-type-verified',\n    'line-items-verified','line-item-correction','line-item-added','line-item-deleted');";
            select.Parameters.AddWithValue("$job", jobId);
            using SqliteDataReader reader = select.ExecuteReader();
            while (reader.Read())
            {
                string kind = reader.GetString(1);
                string target = reader.GetString(2);
                bool selected = false;
                // Field events are matched on the document and field recorded in after_json, not
                // on target_id. Field names match without regard to case, and an event whose JSON
                // yields no correction is never selected.
                if (scope == "field" && kind.StartsWith("field-value-", StringComparison.Ordinal))
                {
                    FieldCorrectionValue? correction = ReadFieldCorrection(reader.IsDBNull(3) ? null : reader.GetString(3));
                    selected = correction is not null && documents.Contains(correction.DocumentId)
                        && correction.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase);
                }
                else if (scope == "document-type" && kind.StartsWith("document-type-", StringComparison.Ordinal))
                {
                    // For document-type events, target_id is compared directly with the selected
                    // document ids.
                    selected = documents.Contains(target);
                }
                else if (scope == "line-items" && kind.StartsWith("line-item", StringComparison.Ordinal))
                {
                    // The "line-item" prefix also matches "line-items-verified". Without a row, a
                    // target matches either as a whole or by the text before its first colon, so a
                    // target "A:3" is selected when "A" is in the set. With a row, verified events
                    // need an exact document match, and other events must parse to that document
                    // and row.
                    selected = rowNumber is null
                        ? documents.Contains(target) || documents.Contains(target.Split(':', 2)[0])
                        : (kind == "line-items-verified" && documents.Contains(target))
                          || (TryReadLineItemTarget(target, out string documentId, out int row) && documents.Contains(documentId) && row == rowNumber);
                }
                // Every branch requires a document match, so an empty document set selects nothing
                // and the method returns 0.
                if (selected) retired.Add(reader.GetString(0));
            }
        }

        // A single command is reused for every event; only the $event value changes between
        // executions.
        if (retired.Count > 0)
        {
            using SqliteCommand insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO learning_retired_events(event_id,reset_id) VALUES($event,$reset);";
            SqliteParameter eventParameter = insert.Parameters.Add("$event", SqliteType.Text);
            insert.Parameters.AddWithValue("$reset", resetId);
            foreach (string eventId in retired)
            {
                eventParameter.Value = eventId;
                insert.ExecuteNonQuery();
            }
        }

        // With no documents there are no observations to retire or clear.
        if (documents.Count == 0) return retired.Count;

        // The set goes to SQLite as one JSON array that json_each expands into rows, so one
        // parameter covers any number of documents.
        string documentsJson = JsonSerializer.Serialize(documents, (JsonSerializerOptions?)null);
        using (SqliteCommand observations = _connection.CreateCommand())
        {
            observations.Transaction = transaction;
            // SQLite needs the WHERE clause so that ON CONFLICT is parsed as an upsert after a
            // SELECT. Retiring the same job, document, scope and field again moves the row to the
            // newer reset instead of failing. field_name uses NOCASE, so "Total" and "total" share
            // a row.
            observations.CommandText = "INSERT INTO learning_retired_observations(job_id,document_id,scope,field_name,reset_id)\nSELECT $job, value, $scope, $field, $reset FROM json_each($documents) WHERE true\nON CONFLICT(job_id,document_id,scope,field_name) DO UPDATE SET reset_id=excluded.reset_id;";
            observations.Parameters.AddWithValue("$job", jobId);
            observations.Parameters.AddWithValue("$documents", documentsJson);
            observations.Parameters.AddWithValue("$scope", scope);
            // Non-field scopes store an empty field name, which matches
            // ReadmitLearningObservation's default argument.
            observations.Parameters.AddWithValue("$field", scope == "field" ? fieldName : "");
            observations.Parameters.AddWithValue("$reset", resetId);
            observations.ExecuteNonQuery();
        }

        // Line items end here; only field and document-type verifications are cleared below.
        if (scope == "line-items") return retired.Count;

        using SqliteCommand clear = _connection.CreateCommand();
        clear.Transaction = transaction;
        // Beyond hiding the observations, the verified values in the base tables are set to NULL.
        // Readmitting an observation later does not bring these values back.
        clear.CommandText = scope == "field"
            ? "UPDATE field_value_observations SET verified_value=NULL,canonical_value=NULL,\n    validation_status=NULL,verification_source=NULL,verified_at=NULL\nWHERE job_id=$job AND field_name=$field COLLATE NOCASE\n  AND document_id IN (SELECT value FROM json_each($documents));"
            : "UPDATE document_type_observations SET verified_type=NULL,verification_source=NULL,verified_at=NULL\nWHERE job_id=$job AND document_id IN (SELECT value FROM json_each($documents));";
        clear.Parameters.AddWithValue("$job", jobId);
        clear.Parameters.AddWithValue("$documents", documentsJson);
        if (scope == "field") clear.Parameters.AddWithValue("$field", fieldName);
        clear.ExecuteNonQuery();
        return retired.Count;
    }

    /// <summary>Makes a retired observation visible to learning again.</summary>
    private void ReadmitLearningObservation(SqliteTransaction transaction, string jobId, string documentId, string scope, string fieldName = "")
    {
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Deleting the retirement row makes the observation visible again through the learning_*
        // views. The field name matches without regard to case, and non-field scopes must pass the
        // empty default. Retired correction events stay retired.
        command.CommandText = "DELETE FROM learning_retired_observations\nWHERE job_id=$job AND document_id=$document AND scope=$scope\n  AND field_name=$field COLLATE NOCASE;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$document", documentId);
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$field", fieldName);
        command.ExecuteNonQuery();
    }

    private void EnsureLearningResetSchema()
    {
        using SqliteCommand command = _connection.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running this again is harmless, but a view body
        // changed here does not replace a view already in the database. Retirement rows cascade
        // from learning_resets, so deleting a reset row makes its events, suggestions and
        // observations visible again. The correction-events view exposes the base rowid as a
        // column.
        command.CommandText = "CREATE TABLE IF NOT EXISTS learning_resets (\n    reset_id TEXT PRIMARY KEY,\n    job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,\n    type_id TEXT NOT NULL,\n    scope TEXT NOT NULL CHECK(scope IN ('field','document-type','line-items')),\n    field_id TEXT,\n    created_at TEXT NOT NULL,\n    scope_name TEXT NOT NULL\n);\nCREATE INDEX IF NOT EXISTS ix_learning_resets_job ON learning_resets(job_id);\nCREATE TABLE IF NOT EXISTS learning_retired_events (\n    event_id TEXT PRIMARY KEY REFERENCES correction_events(event_id) ON DELETE CASCADE,\n    reset_id TEXT NOT NULL REFERENCES learning_resets(reset_id) ON DELETE CASCADE\n);\n-- A retired document's pages: no boundary answer recorded up to retired_through (an occurred_at) is replayed\n-- onto them, whichever document it was recorded against. ADR-0125.\nCREATE TABLE IF NOT EXISTS learning_retired_pages (\n    job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,\n    batch_id TEXT NOT NULL,\n    page_number INTEGER NOT NULL,\n    retired_through TEXT NOT NULL,\n    PRIMARY KEY(batch_id,page_number)\n) WITHOUT ROWID;\nCREATE INDEX IF NOT EXISTS ix_learning_retired_pages_job ON learning_retired_pages(job_id);\nCREATE TABLE IF NOT EXISTS learning_retired_suggestions (\n    candidate_id TEXT PRIMARY KEY REFERENCES suggestion_candidates(candidate_id) ON DELETE CASCADE,\n    reset_id TEXT NOT NULL REFERENCES learning_resets(reset_id) ON DELETE CASCADE\n);\nCREATE VIEW IF NOT EXISTS learning_suggestion_candidates AS\n    SELECT c.* FROM suggestion_candidates c WHERE NOT EXISTS (\n        SELECT 1 FROM learning_retired_suggestions r WHERE r.candidate_id=c.candidate_id);\nCREATE TABLE IF NOT EXISTS learning_retired_observations (\n    job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,\n    document_id TEXT NOT NULL,\n    scope TEXT NOT NULL CHECK(scope IN ('field','document-type','line-items')),\n    field_name TEXT NOT NULL COLLATE NOCASE DEFAULT '',\n    reset_id TEXT NOT NULL REFERENCES learning_resets(reset_id) ON DELETE CASCADE,\n    PRIMARY KEY(job_id,document_id,scope,field_name)\n);\nCREATE VIEW IF NOT EXISTS learning_correction_events AS\n    SELECT e.rowid AS rowid,e.* FROM correction_events e\n    WHERE NOT EXISTS (SELECT 1 FROM learning_retired_events r WHERE r.event_id=e.event_id);\nCREATE VIEW IF NOT EXISTS learning_field_value_observations AS\n    SELECT o.* FROM field_value_observations o\n    WHERE NOT EXISTS (\n        SELECT 1 FROM learning_retired_observations r\n        WHERE r.job_id=o.job_id AND r.document_id=o.document_id\n          AND r.scope='field' AND r.field_name=o.field_name COLLATE NOCASE);\nCREATE VIEW IF NOT EXISTS learning_document_type_observations AS\n    SELECT o.* FROM document_type_observations o\n    WHERE NOT EXISTS (\n        SELECT 1 FROM learning_retired_observations r\n        WHERE r.job_id=o.job_id AND r.document_id=o.document_id AND r.scope='document-type');";
        command.ExecuteNonQuery();
    }

    /// <summary>A key that changes whenever the operator's confirmation evidence for <paramref name="jobId"/> changes:
    /// the count of relevant correction events and the id of the latest one.</summary>
    public string LearningConfirmationKey(string jobId)
    {
        using Guard guard = Enter("LearningConfirmationKey");
        using SqliteCommand command = _connection.CreateCommand();
        // Select is lazy: the $kind0 to $kind15 parameters are added only when string.Join
        // enumerates this sequence, once, before the command runs. Enumerating it a second time
        // would add the same names again.
        IEnumerable<string> kindParameters = new[]
        {
            "document-type-correction", "document-type-verified", "field-value-correction", "field-value-verified",
            "document-confirmed", "boundary-split", "boundary-merge", "boundary-undo", "boundary-verified",
            "line-item-correction", "line-item-added", "line-item-deleted", "line-items-verified",
            "page-removed", "page-restored", "page-turned",
        }.Select((kind, index) =>
        {
            string name = $"$kind{index}";
            command.Parameters.AddWithValue(name, kind);
            return name;
        });
        // The count reads correction_events directly, not the filtering view, so retiring evidence
        // does not change the key; only new events of these kinds do. The event with the highest
        // rowid supplies the id. With no events, the key ends in a count of 0 and an empty id.
        command.CommandText = "WITH ledger AS (SELECT COUNT(*) AS total, MAX(rowid) AS latest\n    FROM correction_events WHERE job_id=$jobId AND kind IN (" + string.Join(",", kindParameters) + "))\nSELECT total, COALESCE((SELECT event_id FROM correction_events WHERE rowid=latest), '') FROM ledger;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("Confirmation evidence could not be read.");
        // The invariant culture keeps the count's digits the same on every machine, so keys from
        // different hosts compare equal.
        return "operator-events-v1:" + reader.GetInt64(0).ToString(CultureInfo.InvariantCulture) + ":" + reader.GetString(1);
    }

    internal string BeginLearningSession(string jobId, string mode)
    {
        if (mode is not ("manual" or "scheduled")) throw new ArgumentException("Unknown learning mode.", nameof(mode));
        // Recovery runs first, so sessions of dead processes, or sessions this process no longer
        // works on, are marked interrupted and do not block the active-session check below.
        RecoverInterruptedLearningSessions();
        using Guard guard = Enter("BeginLearningSession");
        using SqliteTransaction transaction = _connection.BeginTransaction();
        using (SqliteCommand active = _connection.CreateCommand())
        {
            active.Transaction = transaction;
            active.CommandText = "SELECT COUNT(*) FROM learning_sessions WHERE state IN ('running','resting','stopping');";
            // The check and the insert share one transaction, so a second session cannot be
            // inserted between them through this connection.
            if (Convert.ToInt32(active.ExecuteScalar()) > 0)
                throw new InvalidOperationException("Another learning session is still active. Return to processing there before starting this one.");
        }
        // The "N" format gives 32 hex digits without hyphens.
        string sessionId = Guid.NewGuid().ToString("N");
        using SqliteCommand insert = _connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO learning_sessions(session_id,job_id,mode,state,owner_process_id,owner_started_ticks,started_at,updated_at)\nVALUES($id,$job,$mode,'running',$pid,$ticks,$at,$at);";
        insert.Parameters.AddWithValue("$id", sessionId);
        insert.Parameters.AddWithValue("$job", jobId);
        insert.Parameters.AddWithValue("$mode", mode);
        // The owner process id and start ticks identify this process instance.
        // SaveLearningCheckpoint only updates rows that carry the same pair, and recovery tests
        // whether the pair is still alive.
        insert.Parameters.AddWithValue("$pid", WorkOwnerProcessId);
        insert.Parameters.AddWithValue("$ticks", WorkOwnerProcessStartedUtcTicks);
        insert.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        insert.ExecuteNonQuery();
        transaction.Commit();
        // The map is written only after commit and feeds recovery's check for sessions this
        // process began but no longer works on.
        lock (_learningSessionsBegun) _learningSessionsBegun[sessionId] = jobId;
        return sessionId;
    }

    /// <summary>Records the session's state and counters and stores <paramref name="status"/> as its next checkpoint.
    /// Only the owning process may write, and only while the session is still open.</summary>
    internal void SaveLearningCheckpoint(string sessionId, LearningStatus status)
    {
        string statusJson = JsonSerializer.Serialize(status, _json);
        // Stopping outranks resting. For example, Running with NothingToImprove but not Stopping
        // gives "resting"; not Running and not EndedByFailure gives "stopped".
        string state = status.Running
            ? status.Stopping ? "stopping" : status.NothingToImprove ? "resting" : "running"
            : status.EndedByFailure ? "failed" : "stopped";
        using Guard guard = Enter("SaveLearningCheckpoint");
        using SqliteTransaction transaction = _connection.BeginTransaction();
        using SqliteCommand update = _connection.CreateCommand();
        update.Transaction = transaction;
        // The update matches only while this process owns the session and it is still open. A
        // terminal state stamps ended_at and closes the row, so later saves find nothing.
        // RETURNING yields the incremented checkpoint number for the insert below.
        update.CommandText = "UPDATE learning_sessions SET state=$state,updated_at=$at,\n    ended_at=CASE WHEN $terminal=1 THEN $at ELSE NULL END,\n    checkpoint_number=checkpoint_number+1,tried=$tried,refused=$refused,failures=$failures\nWHERE session_id=$id AND job_id=$job AND owner_process_id=$pid AND owner_started_ticks=$ticks\n  AND state IN ('running','resting','stopping')\nRETURNING checkpoint_number;";
        update.Parameters.AddWithValue("$state", state);
        update.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        update.Parameters.AddWithValue("$terminal", status.Running ? 0 : 1);
        // Counters are stored as session totals: 3 tried now plus 5 tried earlier stores 8.
        update.Parameters.AddWithValue("$tried", status.Tried + status.TriedEarlier);
        update.Parameters.AddWithValue("$refused", status.Refused + status.RefusedEarlier);
        update.Parameters.AddWithValue("$failures", status.OperationalFailureCount);
        update.Parameters.AddWithValue("$id", sessionId);
        update.Parameters.AddWithValue("$job", status.JobId);
        update.Parameters.AddWithValue("$pid", WorkOwnerProcessId);
        update.Parameters.AddWithValue("$ticks", WorkOwnerProcessStartedUtcTicks);
        object? sequence = update.ExecuteScalar();
        // No row matched: the session was closed, interrupted by recovery, or belongs to another
        // process instance. The transaction is disposed without a commit and rolls back.
        if (sequence is null) throw new InvalidOperationException("The learning session no longer owns its report.");
        using SqliteCommand checkpoint = _connection.CreateCommand();
        checkpoint.Transaction = transaction;
        // The checkpoint takes the number returned by the update, so it lines up with
        // learning_sessions.checkpoint_number, which the resume and history queries join on to
        // fetch the latest status.
        checkpoint.CommandText = "INSERT INTO learning_session_checkpoints(session_id,checkpoint_number,recorded_at,area,status_json)\nVALUES($id,$sequence,$at,$area,$status);";
        checkpoint.Parameters.AddWithValue("$id", sessionId);
        checkpoint.Parameters.AddWithValue("$sequence", sequence);
        checkpoint.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        checkpoint.Parameters.AddWithValue("$area", status.Area);
        checkpoint.Parameters.AddWithValue("$status", statusJson);
        checkpoint.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>Marks open sessions interrupted when their owning process is gone, or when this process began them
    /// and no longer has work for their job.</summary>
    internal void RecoverInterruptedLearningSessions()
    {
        using Guard guard = Enter("RecoverInterruptedLearningSessions");
        List<string> interrupted = [];
        // Ids of every open session in the database, used below to drop map entries whose sessions
        // have since ended.
        HashSet<string> open = new(StringComparer.Ordinal);
        using (SqliteCommand select = _connection.CreateCommand())
        {
            select.CommandText = "SELECT session_id,owner_process_id,owner_started_ticks FROM learning_sessions WHERE state IN ('running','resting','stopping');";
            using SqliteDataReader reader = select.ExecuteReader();
            while (reader.Read())
            {
                open.Add(reader.GetString(0));
                // An open session whose owning process instance is no longer alive is interrupted,
                // whichever process began it.
                if (!IsProcessInstanceAlive(reader.GetInt32(1), reader.GetInt64(2), "learning-session"))
                    interrupted.Add(reader.GetString(0));
            }
        }
        int closed = 0;
        lock (_learningSessionsBegun)
        {
            // Entries for sessions no longer open are removed first, so the next loop only
            // considers sessions still open.
            foreach (string id in _learningSessionsBegun.Keys.Where(id => !open.Contains(id)).ToArray())
                _learningSessionsBegun.Remove(id);
            foreach ((string sessionId, string jobId) in _learningSessionsBegun.ToArray())
            {
                // A session this process began is closed when no job work is active and it is not
                // a boundary-learning-soon session. Only these count toward the logged total.
                if (!interrupted.Contains(sessionId) && !_learning.HasActiveWork(jobId) && !IsBoundaryLearningSoonSession(sessionId))
                {
                    interrupted.Add(sessionId);
                    _learningSessionsBegun.Remove(sessionId);
                    closed++;
                }
            }
        }
        // The count is logged even when it is zero.
        EngineFailureLog.LearningSessionsClosedUnfinished(closed);
        foreach (string sessionId in interrupted)
        {
            using SqliteCommand update = _connection.CreateCommand();
            // Each update autocommits on its own. The state condition leaves sessions that ended
            // in the meantime untouched, and ended_at takes the last recorded update time, not the
            // current time.
            update.CommandText = "UPDATE learning_sessions SET state='interrupted',ended_at=updated_at WHERE session_id=$id AND state IN ('running','resting','stopping');";
            update.Parameters.AddWithValue("$id", sessionId);
            update.ExecuteNonQuery();
        }
    }

    /// <summary>The latest manual session of each job that was interrupted, or stopped for an update, and can be resumed.</summary>
    internal IReadOnlyList<InterruptedLearning> InterruptedLearningToResume()
    {
        // Recovery runs first, so sessions of dead processes already show as interrupted here.
        RecoverInterruptedLearningSessions();
        using Guard guard = EnterRead();
        using SqliteCommand command = _readConnection.CreateCommand();
        // Only each job's most recent session is considered, ordered by started_at with session_id
        // breaking ties. If that session is not manual, or is neither interrupted nor stopped, the
        // job has nothing to resume.
        command.CommandText = "SELECT s.session_id,s.job_id,s.state,c.status_json\nFROM learning_sessions s\nLEFT JOIN learning_session_checkpoints c ON c.session_id=s.session_id AND c.checkpoint_number=s.checkpoint_number\nWHERE s.mode='manual' AND s.state IN ('interrupted','stopped')\n  AND NOT EXISTS (SELECT 1 FROM learning_sessions later WHERE later.job_id=s.job_id\n      AND (later.started_at>s.started_at OR (later.started_at=s.started_at AND later.session_id>s.session_id)));";
        using SqliteDataReader reader = command.ExecuteReader();
        List<InterruptedLearning> sessions = [];
        while (reader.Read())
        {
            LearningStatus? status = null;
            if (!reader.IsDBNull(3))
            {
                // Malformed checkpoint JSON is treated as no status rather than failing the whole
                // list.
                try { status = JsonSerializer.Deserialize<LearningStatus>(reader.GetString(3), _json); }
                catch (JsonException) { status = null; }
            }
            bool stoppedForUpdate = status?.StopReason == UpdateStopReason;
            // A stopped session is resumed only if it stopped for an update. An interrupted one is
            // skipped only if it was already stopping for another reason, so an interrupted
            // session without a readable status is still listed.
            bool skip = reader.GetString(2) == "stopped"
                ? !stoppedForUpdate
                : status is { Stopping: true } && !stoppedForUpdate;
            if (skip) continue;
            // Settled evidence is carried over only when the last checkpoint reported nothing to
            // improve and recorded what it settled on.
            LearningSettledEvidence? settled = status is { NothingToImprove: true, SettledOn: { } settledOn } ? settledOn : null;
            sessions.Add(new InterruptedLearning(reader.GetString(1), reader.GetString(0), settled is not null,
                new LearningResume(reader.GetString(0), settled)));
        }
        return sessions;
    }

    public IReadOnlyList<LearningSessionSummary> GetLearningSessionHistory(string jobId, int limit = 10)
    {
        using Guard guard = EnterRead();
        using SqliteCommand command = _readConnection.CreateCommand();
        // started_at is written with UtcNow and the "O" format, so string order follows time
        // order, and DESC puts the newest session first.
        command.CommandText = "SELECT s.session_id,s.job_id,s.mode,s.state,s.started_at,s.updated_at,s.ended_at,\n    s.tried,s.refused,s.failures,c.status_json\nFROM learning_sessions s LEFT JOIN learning_session_checkpoints c\n  ON c.session_id=s.session_id AND c.checkpoint_number=s.checkpoint_number\nWHERE s.job_id=$job ORDER BY s.started_at DESC,s.session_id LIMIT $limit;";
        command.Parameters.AddWithValue("$job", jobId);
        // The limit is clamped to at least 1 and at most 50. Rows are ordered
        // newest first, with ties ordered by session id.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 50));
        using SqliteDataReader reader = command.ExecuteReader();
        List<LearningSessionSummary> sessions = [];
        while (reader.Read())
        {
            // ended_at is NULL while a session is open and is set once it ends or is interrupted.
            DateTimeOffset? endedAt = reader.IsDBNull(6)
                ? null
                : DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture);
            sessions.Add(new LearningSessionSummary(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
                DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture),
                endedAt,
                reader.GetInt32(7), reader.GetInt32(8), reader.GetInt32(9),
                reader.IsDBNull(10) ? null : JsonSerializer.Deserialize<LearningStatus>(reader.GetString(10), _json)));
        }
        return sessions;
    }

    /// <summary>
    /// Static, so one value is shared by every DocumentStore in the process.
    /// </summary>
    internal static bool IncrementalDerivations { get; set; }

    internal static bool RefreshOutsideWriterGate { get; set; }

    internal static long LedgerJournalRetained { get; set; }

    internal static long LedgerJournalPruneStep { get; set; }

    /// <summary>
    /// Readable from outside the class but set only inside it.
    /// </summary>
    internal int LedgerJournalTriggersWritten { get; private set; }
}
