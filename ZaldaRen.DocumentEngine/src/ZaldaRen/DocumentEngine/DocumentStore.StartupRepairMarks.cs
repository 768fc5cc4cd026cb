using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Writes the repaired batches' marks (timestamped), this pass's jobs' marks of
    /// every pending strike (whether or not the setting recalculation itself settled them —
    /// these jobs' rows were just rejudged there on machine-start evidence, so their strikes
    /// are the pass's claim; a repair the recalculation did settle stays settled), and prunes
    /// marks for vanished batches; when the repair may not be trusted (failed groups or writes
    /// into the pass's repair from this process) only the pending strikes it actually covers are
    /// settled. Every condition re-checked under the store lock with the fingerprints this pass
    /// read at its start: an operator hearing an answered bill, another answering it now (their
    /// own startup pass repairs it then), or a live mark-unsure all keep their document, and a
    /// pruned journal keeps every mark unwritten. Also settles the pending strikes the
    /// setting-recalculation pass settled by answer (startup re-lines-up now but stays asked),
    /// minus any new since the pass began.</summary>
    private int MarkStartupRepaired(DocumentStore reader, StartupRepairPlan plan, IReadOnlySet<string> failed)
    {
        // The startup pass's own pending-strike writes (journal-sequence ranges): a
        // strike written by the pass itself — the boundaries setting-recalculation pass's
        // settlement, and the boundaries just passed into the pass's repair — is the pass's
        // own claim, not a repair outside claims of any sort; that caller's claim (a decided
        // pass that let the pass settle, or the failed-group settlement) covers the repaired
        // marks only.
        long start = plan.JournalAtStart;
        // The own-write ranges are consumed here, before any early return, so a later pass never
        // reuses this pass's ranges.
        var own = _ownStartupWrites ?? [];
        _ownStartupWrites = null;
        // A "*" failure means no group can be trusted, so nothing is marked and no pending strike
        // is cleared; the next start redoes the whole pass.
        if (!plan.Marks || failed.Contains("*"))
        {
            return 0;
        }
        Dictionary<string, string> fingerprints;
        Dictionary<string, string?> settings;
        // Fingerprints and job settings are read through the reader store under its own lock,
        // before this store's lock is taken, so the two locks are never held together.
        using (reader.Enter(nameof(MarkStartupRepaired)))
        {
            fingerprints = reader.StartupRepairFingerprints(plan.Repair);
            settings = reader.StartupJobSettings(plan.JobSettings.Keys);
        }
        var dirty = new HashSet<string>(StringComparer.Ordinal);
        // A job whose stored setting changed since the plan was built counts as written by other
        // work; a job now missing reads as null and differs from any non-null plan value.
        foreach (var (id, stored) in plan.JobSettings)
        {
            if (stored != settings.GetValueOrDefault(id))
            {
                dirty.Add(id);
            }
        }
        using (Enter(nameof(MarkStartupRepaired)))
        {
            // A prune past the journal baseline the pass captured at its start means changes the
            // pass never saw were consumed unseen: keep every mark unwritten (next start
            // redoes this one).
            if (JournalPrunedThrough() > plan.JournalAtStart)
            {
                EngineLog.Write($"Store startup repairs marked batches=0 of repaired={plan.Repair.Count}; the change journal was pruned past the pass's start");
                return 0;
            }
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = "SELECT sequence, job_id FROM ledger_journal WHERE sequence > $start;";
                command.Parameters.AddWithValue("$start", plan.JournalAtStart);
                using var journal = command.ExecuteReader();
                while (journal.Read())
                {
                    var sequence = journal.GetInt64(0);
                    // Its own strike (in the repair), its own settlement, or its decided
                    // pass's settlement isn't an outside change.
                    if (!own.Any(range => sequence > range.Start && sequence <= range.End))
                    {
                        // A journal row with no job cannot be tied to one job, so "*" poisons the
                        // whole pass, which then marks nothing.
                        dirty.Add(journal.IsDBNull(1) ? "*" : journal.GetString(1));
                    }
                }
            }
        }
        // This check runs outside the lock; the write below re-enters it, so the decision rests on
        // the scan just taken.
        if (dirty.Contains("*"))
        {
            return 0;
        }
        var marked = 0;
        using (Enter(nameof(MarkStartupRepaired)))
        using (var transaction = _connection.BeginTransaction())
        {
            var at = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            foreach (var (job, group) in plan.Repair)
            {
                string? current;
                // A group is marked only if it did not fail, its job saw no outside write, and a
                // fingerprint was read for it at the start; a group missing from the fingerprints
                // stays unmarked.
                if (!failed.Contains(group) && !dirty.Contains(job) && fingerprints.TryGetValue(group, out current))
                {
                    WriteStartupRepairMark(transaction, BatchMarkScope + group, current, at);
                    marked++;
                }
            }
            // Every failed group is owed unconditionally: nothing read its batch, so a prior
            // process's mark can't be trusted over the evidence and it must redo next start.
            foreach (var group in failed)
            {
                // Failed groups are written after the repaired ones, so a failed group that also
                // appears in the repair ends with the owed mark.
                WriteStartupRepairMark(transaction, BatchMarkScope + group, RepairOwed, at);
            }
            // A job this pass actually uncertified keeps its strikes (redone next start), a
            // rescued group's
            // strikes keep (the batch is left unrepairable), and one still covered by a trusted
            // repair was settled in the transaction inside — but one this instance repaired whose
            // documents aren't repairable groups (this start's unresolvable marks on a
            // reloaded job; the settlement fits none) stays owed too: the repair can claim
            // only what it covered (the rule in ClearPendingRepairs' contract), so a
            // window narrowed only by what this pass wrote is no claim at all.
            ClearPendingRepairs(transaction, start, own);
            // Strikes are noted after clearing, in the same transaction, so the clear cannot
            // remove the entries this pass leaves to be redone.
            NotePendingRepairs(transaction, _startupLeftToLive);
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The scope prefix "batch:" is six characters, so substr from 7 is the batch id;
                // marks for batches no longer in batches are pruned in the same commit.
                command.CommandText = @"DELETE FROM startup_repair_marks
WHERE substr(scope, 1, 6) = 'batch:' AND substr(scope, 7) NOT IN (SELECT batch_id FROM batches);";
                command.ExecuteNonQuery();
            }
            // Marks, cleared strikes, re-noted strikes and the prune commit together; a rollback
            // leaves every pending strike as it was.
            transaction.Commit();
        }
        if (plan.Repair.Count > 0)
        {
            EngineLog.Write($"Store startup repairs marked batches={marked} of repaired={plan.Repair.Count}; jobs written by other work meanwhile={dirty.Count}");
        }
        return marked;
    }

    private void WriteStartupRepairMark(SqliteTransaction transaction, string scope, string fingerprint, string at)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // The upsert keeps one mark per scope and replaces both its fingerprint and timestamp.
        command.CommandText = @"INSERT INTO startup_repair_marks (scope, fingerprint, marked_at) VALUES ($scope, $fingerprint, $at)
ON CONFLICT (scope) DO UPDATE SET fingerprint = excluded.fingerprint, marked_at = excluded.marked_at;";
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$fingerprint", fingerprint);
        command.Parameters.AddWithValue("$at", at);
        command.ExecuteNonQuery();
    }

    internal Action<string>? StartupRejudgeJobForTests { get; set; }

    /// Why a job's current place in the start-repair rejudge's accounting is in question, using the exact
    /// fingerprint, or null when the mark agrees.
    internal string? StartupRejudgeNeeded(string jobId)
    {
        // With marks switched off an empty string is returned, never null, so a rejudge is always
        // reported as needed.
        if (Diagnostics.StartupRepairMarksOff)
        {
            return "";
        }
        var current = StartupRejudgeFingerprint(jobId);
        // A job with no stored mark compares null against the current fingerprint, so it always
        // needs a rejudge.
        return StartupRepairMarks(RejudgeMarkScope).GetValueOrDefault(jobId) == current ? null : current;
    }

    /// Records one rejudge pass, keyed by its exact fingerprint read at its start, only when it
    /// moved nothing and no write landed between its placements and this mark: a fingerprint
    /// changed by anything moved, by anything written, or by a reload or trigger recalculation
    /// now owed to the job is owed no mark — the next start's pass re-judges.
    internal bool MarkStartupRejudged(string jobId, string before, int moved)
    {
        // An empty before-fingerprint is never stored, which keeps the disabled-marks sentinel
        // from being recorded as a real mark.
        if (Diagnostics.StartupRepairMarksOff || moved != 0
            || before.Length == 0 || StartupRejudgeFingerprint(jobId) != before)
        {
            return false;
        }
        using var cleanup = Enter(nameof(MarkStartupRejudged));
        using var transaction = _connection.BeginTransaction();
        WriteStartupRepairMark(transaction, RejudgeMarkScope + jobId, before,
            DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
        return true;
    }

    /// Creates the pending-strike table and the triggers that fill it: every journal entry from a
    /// source other than row moves and retired events notes its job (or the job of a batch holding
    /// its document) and its document at its own sequence, and every retirement added or removed
    /// notes its correction event's job and document one past the journal's end. A trigger is
    /// rebuilt only when its stored text differs.
    private void EnsureStartupRepairPending()
    {
        // Each note upserts on (job, document), so repeated notes keep one row carrying the latest
        // sequence.
        string Note(string job, string document, string sequence, string source)
            => $@"INSERT INTO startup_repair_pending(job_id, document_id, sequence)
  SELECT {job}, {document}, {sequence} {source}
  ON CONFLICT (job_id, document_id) DO UPDATE SET sequence = excluded.sequence;";
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"CREATE TABLE IF NOT EXISTS startup_repair_pending (
    job_id TEXT NOT NULL,
    document_id TEXT NOT NULL,
    sequence INTEGER NOT NULL,
    PRIMARY KEY (job_id, document_id)
) WITHOUT ROWID;";
            command.ExecuteNonQuery();
        }
        EnsureStartupTrigger("startup_repair_pending_note",
            $@"CREATE TRIGGER startup_repair_pending_note AFTER INSERT ON ledger_journal
WHEN NEW.source IS NULL OR NEW.source NOT IN ('row-moved', '{RetiredEventsSource}')
BEGIN
{Note("IFNULL(NEW.job_id, IFNULL((SELECT d.job_id FROM batch_documents d WHERE (d.document_id || '') = +NEW.document_id LIMIT 1), ''))", "IFNULL(NEW.document_id, '')", "NEW.sequence", "WHERE true")}
END");
        foreach (var (name, documentColumn) in new[] { ("insert", "NEW"), ("delete", "OLD") })
        {
            EnsureStartupTrigger(
                "startup_repair_pending_retired_" + name,
                $@"CREATE TRIGGER startup_repair_pending_retired_{name} AFTER {name.ToUpperInvariant()} ON {RetiredEventsSource}
BEGIN
{Note("e.job_id", @"IFNULL(" + CorrectionDocument("e") + @", '')", "(SELECT IFNULL(MAX(sequence), 0) + 1 FROM ledger_journal)", $@"FROM correction_events e WHERE e.event_id = {documentColumn}.event_id")}
END");
        }
    }

    private void EnsureStartupTrigger(string name, string sql)
    {
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'trigger' AND name = $name;";
            command.Parameters.AddWithValue("$name", name);
            // The stored trigger text is compared verbatim; any change to the generated SQL, even
            // whitespace, forces a drop and recreate.
            if (command.ExecuteScalar() as string == sql)
            {
                return;
            }
        }
        using var transaction = _connection.BeginTransaction();
        using var create = _connection.CreateCommand();
        create.Transaction = transaction;
        // Drop and create share one transaction so a failed create leaves the previous trigger in
        // place rather than none.
        create.CommandText = $"DROP TRIGGER IF EXISTS {name}; {sql};";
        create.ExecuteNonQuery();
        transaction.Commit();
    }

    private PendingRepairs ReadPendingRepairs()
    {
        using var cleanup = Enter(nameof(ReadPendingRepairs));
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT job_id, document_id FROM startup_repair_pending;";
        using var reader = command.ExecuteReader();
        var wildcard = false;
        var named = new HashSet<string>(StringComparer.Ordinal);
        var perDocument = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var job = reader.GetString(0);
            var document = reader.GetString(1);
            // Rows with an empty document are job-wide: ('', '') is the wildcard and (job, '')
            // names a whole job. A document row with an empty job is left out of the result.
            if (document.Length == 0)
            {
                if (job.Length == 0)
                {
                    wildcard = true;
                }
                else
                {
                    named.Add(job);
                }
            }
            else if (job.Length > 0)
            {
                if (!perDocument.TryGetValue(job, out var set))
                {
                    perDocument[job] = set = new HashSet<string>(StringComparer.Ordinal);
                }
                set.Add(document);
            }
        }
        return new PendingRepairs(wildcard, named, perDocument);
    }

    /// Which batches any of the given (job, physical page identity) bills are filed in: the service
    /// selection and multi-part restart joins map a page-level record answer to its containing
    /// SEALED batch before deciding status, and LPER-11 moved those joins to the current identity
    /// column — the one job-scoped index now carries the whole batched path (the per-document and
    /// per-job scans it replaces are gone; pages and type: records are unbatched).
    private Dictionary<string, HashSet<string>> BatchesHolding(
        IReadOnlyDictionary<string, HashSet<string>> documents)
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // With no pairs the query is skipped, so json_each never runs on an empty array.
        if (documents.Count == 0)
        {
            return result;
        }
        using var command = _connection.CreateCommand();
        command.CommandText = @"SELECT d.batch_id, d.document_id
FROM json_each($pairs) AS pair
CROSS JOIN batch_documents AS d INDEXED BY ix_batch_documents_job_identity_type
  ON d.job_id = json_extract(pair.value, '$[0]') AND d.document_id = json_extract(pair.value, '$[1]');";
        command.Parameters.AddWithValue("$pairs", JobDocumentPairs(documents));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!result.TryGetValue(reader.GetString(0), out var set))
            {
                // The result maps each batch id to the documents found in it, e.g. {"b1":
                // {"d1","d2"}}.
                result[reader.GetString(0)] = set = new HashSet<string>(StringComparer.Ordinal);
            }
            set.Add(reader.GetString(1));
        }
        return result;
    }

    /// A batch's member bill ids — the standing bill set the group mark's fingerprint is computed
    /// from (every holder, ID or not: membership changes must move the mark).
    private List<string> BatchDocumentIds(string batchId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT document_id FROM batch_documents WHERE batch_id = $batchId;";
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        var result = new List<string>();
        while (reader.Read())
        {
            result.Add(reader.GetString(0));
        }
        return result;
    }

    /// The filter a batch group's one existence query runs under: every member of every group in
    /// a repair pair probes one (job, document) pair set against the one job-scoped batch_documents
    /// index (LPER-11 — the document-only scan it replaced is gone).
    private static string JobDocumentPairs(IReadOnlyDictionary<string, HashSet<string>> documents)
        => JsonSerializer.Serialize(documents.SelectMany(job => job.Value.Select(document => new[] { job.Key, document })));

    /// The repair guard names a write stream by the rows it rides on, not which process wrote
    /// them. Mark them in the write's transaction as strikes against on-disk — never before the
    /// write, which a rollback would outlive — so the startup check see it for what it is, and
    /// never let its own write evict the rows every write records for it.
    private void NotePendingRepairs(
        SqliteTransaction transaction, IReadOnlySet<(string JobId, string DocumentId)>? documents)
    {
        if (documents is not { Count: > 0 })
        {
            return;
        }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO startup_repair_pending(job_id, document_id, sequence)
SELECT json_extract(value, '$[0]'), json_extract(value, '$[1]'), (SELECT IFNULL(MAX(sequence), 0) FROM ledger_journal)
FROM json_each($documents) WHERE true
ON CONFLICT (job_id, document_id) DO UPDATE SET sequence = excluded.sequence;";
        command.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(
            documents.Select(item => new[] { item.JobId, item.DocumentId })));
        command.ExecuteNonQuery();
    }

    /// A deleted job's strikes stop accounting for its documents (batch marks repairing a
    /// missing bill would just be dropped at the end), its boundary findings and their seen
    /// marks go with it (LPER-7: the pass would otherwise keep rediscovering findings section
    /// reassembly no longer reads — unowed, log-only forever), and its boundary seam marks go
    /// too (consulted by section reassembly, and the job can be recreated under the same id).
    /// An anonymous document strike is tied to no job because nothing could tie it: the document
    /// left every batch with no job left to judge — and a job id is never reused, so it is
    /// dropped by the same startup test as the batch marks.
    private void DiscardDeletedJobStartupRepairs(SqliteTransaction transaction, string jobId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"DELETE FROM startup_repair_pending WHERE job_id = $jobId;
DELETE FROM startup_repair_pending WHERE job_id = '' AND document_id <> '' AND NOT EXISTS (
    SELECT 1 FROM batch_documents AS d WHERE (d.document_id || '') = +startup_repair_pending.document_id);
DELETE FROM startup_boundary_owed WHERE batch_id NOT IN (SELECT batch_id FROM batches);
DELETE FROM startup_boundary_seen WHERE batch_id NOT IN (SELECT batch_id FROM batches);
DELETE FROM startup_boundary_answers WHERE event_id <> '(unnamed)' AND NOT EXISTS (
    SELECT 1 FROM correction_events AS e WHERE e.event_id = startup_boundary_answers.event_id);
DELETE FROM startup_repair_marks WHERE scope = $seams;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$seams", BoundarySeamMarkScope + jobId);
        command.ExecuteNonQuery();
    }

    /// Clears the pending strikes a pass discharged: through its start mark (the journal momentarily kept strikes
    /// already read state the repair rewrote had left behind), and within every range the pass
    /// itself journaled by a repair write (poisoning on a kept strike converges anyway).
    private void ClearPendingRepairs(
        SqliteTransaction transaction, long start,
        IReadOnlyList<(long Start, long End)> own)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"DELETE FROM startup_repair_pending
WHERE sequence <= $start OR EXISTS (SELECT 1 FROM json_each($own) AS range
        WHERE sequence > json_extract(range.value, '$[0]') AND sequence <= json_extract(range.value, '$[1]'));";
        command.Parameters.AddWithValue("$start", start);
        // Overlapping ranges are merged first, so the range list the statement checks stays short.
        var merged = new List<(long Start, long End)>();
        foreach (var range in own.OrderBy(range => range.Start))
        {
            // Merging sorted ranges: (1,5), (4,9), (12,14) becomes (1,9), (12,14); touching ranges
            // like (1,5) and (5,8) also merge.
            if (merged.Count > 0 && range.Start <= merged[^1].End)
            {
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, range.End));
            }
            else
            {
                merged.Add(range);
            }
        }
        command.Parameters.AddWithValue("$own", JsonSerializer.Serialize(
            merged.Select(range => new[] { range.Start, range.End })));
        command.ExecuteNonQuery();
    }

    private void EnsureSuggestedTypeFieldsSchema()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = @"CREATE TABLE IF NOT EXISTS suggested_type_fields (
    job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,
    suggestion_key TEXT NOT NULL,
    proposed_name TEXT NOT NULL,
    fields_json TEXT NOT NULL,
    designed_at TEXT NOT NULL,
    PRIMARY KEY(job_id, suggestion_key)
);";
        command.ExecuteNonQuery();
    }

    internal void SaveSuggestedTypeFields(string jobId, string suggestionKey, string proposedName,
        IReadOnlyList<SuggestedTypeField> fields)
    {
        using var cleanup = Enter(nameof(SaveSuggestedTypeFields));
        using var command = _connection.CreateCommand();
        command.CommandText = @"INSERT INTO suggested_type_fields(job_id, suggestion_key, proposed_name, fields_json, designed_at)
SELECT $jobId, $key, $name, $fields, $at WHERE EXISTS (SELECT 1 FROM jobs WHERE job_id = $jobId)
ON CONFLICT(job_id, suggestion_key) DO UPDATE SET
    proposed_name = excluded.proposed_name, fields_json = excluded.fields_json, designed_at = excluded.designed_at;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$key", suggestionKey);
        // The name is stored trimmed, matching the trimmed comparison when it is read back.
        command.Parameters.AddWithValue("$name", proposedName.Trim());
        command.Parameters.AddWithValue("$fields", JsonSerializer.Serialize(fields, _json));
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>Whether a committer should still stage this suggestion's card: not when the job
    /// already holds a document type of the proposed name (adopted outright), when the job's
    /// learning stance stops document-type suggestions, or when the destination owns the job's
    /// schema. Otherwise reads the persisted candidate keyed by
    /// (job, candidate_id, kind, naming_policy_version) — the bill identifying its proposed
    /// name through its payload. A bill this build wrote
    /// before naming policy carries no current naming stamp, so it can't be answered now;
    /// anything else is pending (or snoozed yet due).</summary>
    internal bool SuggestedTypeCardStillPending(string jobId, string suggestionId, string proposedName)
    {
        var job = ReadJob(jobId);
        // A missing job, or one already holding a type of this name compared case-insensitively
        // after trimming, has no card to stage.
        if (job == null || job.DocumentTypes.Any(type => type.Name.Equals(proposedName.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        if (StoppedByStance(job.LearningStance, "document-type"))
        {
            return false;
        }
        using var cleanup = Enter(nameof(SuggestedTypeCardStillPending));
        if (ReadJobDestinationBinding(null, jobId)?.SchemaAuthority == "destination")
        {
            // Naming policy is a project concern: a destination-evolved job must not author a project
            // type name (and would hit the targeted document shape's schema guard). Nothing it asked
            // is for project schema evolution, and the form hides the kind there too.
            return false;
        }
        using var command = _connection.CreateCommand();
        command.CommandText = @"SELECT EXISTS(SELECT 1 FROM learning_suggestion_candidates
    WHERE job_id = $jobId AND candidate_id = $candidateId AND kind = 'document-type'
      AND naming_policy_version = $namingPolicy
      AND named_kind_seal = json_extract(payload_json, '$.proposedName')
      AND (status = 'pending' OR (status = 'snoozed' AND snoozed_until IS NOT NULL AND snoozed_until <= $now))
      AND COALESCE(json_extract(payload_json, '$.proposedName'), '') = $name COLLATE NOCASE);";
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // Only candidates stamped with naming policy 1 qualify, so rows written without that stamp
        // never count as pending.
        command.Parameters.AddWithValue("$namingPolicy", 1);
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$candidateId", suggestionId);
        command.Parameters.AddWithValue("$name", proposedName.Trim());
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    private IReadOnlyList<SuggestedTypeField>? ReadSuggestedTypeFields(SqliteTransaction transaction,
        string jobId, string suggestionKey, string proposedName)
    {
        // A blank name returns null without querying, as does a key whose stored name differs in
        // more than letter case.
        if (string.IsNullOrWhiteSpace(proposedName))
        {
            return null;
        }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"SELECT fields_json FROM suggested_type_fields
WHERE job_id = $jobId AND suggestion_key = $key AND proposed_name = $name COLLATE NOCASE;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$key", suggestionKey);
        command.Parameters.AddWithValue("$name", proposedName.Trim());
        return command.ExecuteScalar() is string json
            ? JsonSerializer.Deserialize<List<SuggestedTypeField>>(json, _json)
            : null;
    }
}
