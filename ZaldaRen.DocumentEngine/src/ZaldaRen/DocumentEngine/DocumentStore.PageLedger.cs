/*
 * Keeps two kinds of per-host bookkeeping in the job store. The first is own-name tuning. Each
 * measurement appends adopted or retired rows per document type and field, and reads take the
 * latest row per pair and join it with the job's confirmed values, case lists and list agreements.
 * The second is a page ledger that counts each original page once. EnsurePageLedger creates the
 * tables and baselines existing pages, and TryReservePage inserts a 'reading' row. RecordReadPages
 * then promotes that row to 'pending' or drops it, and ListPendingPageEvents and SettlePageEvents
 * let a caller report and settle pending pages under an optional metered budget.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>SQLite store and state model for capture jobs.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Records one own-names measurement on a job, adopting or retiring exactly the
    /// pairs whose verdict changed since the job's current row. An unchanged verdict writes
    /// nothing, and the log records only the changes.</summary>
    private void RecordOwnNames(string jobId, OwnNameMeasurement measurement)
    {
        // Reads the current rows before deciding anything, because every change is judged against
        // the latest row per type/field rather than against the whole history.
        using var guard = Enter("RecordOwnNames");
        var read = OwnNameRows(_connection, null, jobId);
        // ToDictionary throws on a repeated (type, field), so a measurement must carry at most one
        // verdict per pair.
        var verdicts = measurement.Verdicts.ToDictionary(v => (v.DocumentType, v.Field));
        // The pairs are compared as serialized text, so the same pairs in a different order count
        // as a change and cause a re-adoption.
        var pairsJson = System.Text.Json.JsonSerializer.Serialize(measurement.Pairs);
        // Pairs inherited from a template are treated differently on retirement: they are not
        // retired just for dropping out of force or out of the measurement.
        var inheritedPairs = InheritedLessonKeys(_connection, null, "job_own_name_tuning", "document_type", "field_name", jobId);
        var changes = new List<(string Type, string Field, string State, OwnNameVerdict? Adopted)>();
        foreach (var verdict in measurement.Verdicts)
        {
            var row = read.GetValueOrDefault((verdict.DocumentType, verdict.Field));
            if (verdict.InForce)
            {
                // A verdict in force is written again when the pair is not currently adopted, when
                // its next-best name changed, or when the measured pairs changed; otherwise
                // nothing is written for it.
                if (row?.State != "adopted" || row.NextBest != verdict.NextBest || row.PairsJson != pairsJson)
                    changes.Add((verdict.DocumentType, verdict.Field, "adopted", verdict));
            }
            else if (row?.State == "adopted"
                && (!inheritedPairs.Contains((verdict.DocumentType, verdict.Field))
                    || JobTemplates.InheritedLessonHarms(
                        verdict.TurnedWrong + verdict.RightBlanked,
                        verdict.PutRight + verdict.LeftBlank + verdict.Swapped)))
                changes.Add((verdict.DocumentType, verdict.Field, "retired", verdict));
        }
        // An adopted pair that this measurement gave no verdict for at all is retired, except an
        // inherited one; these retirements carry no verdict, so their counts are written as zero.
        foreach (var ((type, field), current) in read)
            if (current.State == "adopted" && !verdicts.ContainsKey((type, field)) && !inheritedPairs.Contains((type, field)))
                changes.Add((type, field, "retired", null));
        // No change means no transaction, no insert and no log line.
        if (changes.Count == 0)
            return;
        // All rows of one measurement land together or not at all.
        using var transaction = _connection.BeginTransaction();
        foreach (var (type, field, state, adopted) in changes)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
            """
            INSERT INTO job_own_name_tuning(job_id, document_type, field_name, adopted_at, state, next_best, next_confidence, pairs_json,
                answers_measured, put_right, left_blank, swapped, summary)
            VALUES($job, $type, $field, $at, $state, $next, $confidence, $pairs, $answers, $right, $blank, $swapped, $summary)
            ON CONFLICT DO NOTHING;
            """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$type", type);
            command.Parameters.AddWithValue("$field", field);
            // The round-trip format of a UTC time always ends in +00:00, so OwnNameRows can pick
            // the latest row with MAX on the text.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$state", state);
            // Retirements without a verdict store an empty next-best name; ReadOwnNames skips any
            // row that is not adopted, so that value is never used as a lesson.
            command.Parameters.AddWithValue("$next", adopted?.NextBest ?? "");
            command.Parameters.AddWithValue("$confidence", adopted?.NextConfidence ?? 0d);
            command.Parameters.AddWithValue("$pairs", pairsJson);
            command.Parameters.AddWithValue("$answers", adopted?.Answers ?? 0);
            command.Parameters.AddWithValue("$right", adopted?.PutRight ?? 0);
            command.Parameters.AddWithValue("$blank", adopted?.LeftBlank ?? 0);
            command.Parameters.AddWithValue("$swapped", adopted?.Swapped ?? 0);
            // The fixed summary only appears on retirements that came from a missing verdict;
            // retirements with a verdict keep its own decision text.
            command.Parameters.AddWithValue("$summary", adopted?.Decision ?? "It no longer answers for this field on the job's confirmed documents.");
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        // Logging happens only after the commit, so the log lists exactly the committed changes.
        foreach (var (type, field, state, adopted) in changes)
            EngineLog.Write($"Own name job={EngineLogTerm.Word(jobId)} type={EngineLogTerm.Word(type)} field={EngineLogTerm.Word(field)} state={EngineLogTerm.Word(state)} next={EngineLogTerm.Word(adopted?.NextBest ?? "none")} answers={adopted?.Answers ?? 0} reads={adopted?.ReadsOfUs ?? 0} put_right={adopted?.PutRight ?? 0} left_blank={adopted?.LeftBlank ?? 0} swapped={adopted?.Swapped ?? 0}");
    }

    /// <summary>The job's own-name lessons in force and its adopted list agreements; null when
    /// it has adopted neither.</summary>
    internal OwnNames? ReadOwnNames(string jobId)
    {
        // The four reads run through ReadSnapshot with the connection and transaction it hands in,
        // so rows, confirmed names, lists and agreements are read together.
        var (rows, confirmed, lists, agreement) = ReadSnapshot((connection, transaction) => (
            OwnNameRows(connection, transaction, jobId), ReadConfirmedNames(connection, transaction, jobId),
            ReadCaseLists(connection, transaction, jobId), ListAgreementRows(connection, transaction, jobId)));
        var fields = new Dictionary<(string Type, string Field), OwnNameField>();
        foreach (var ((type, field), row) in rows)
        {
            // A retired row, or an adopted row with no next-best name, gives no lesson.
            if (row.State != "adopted" || row.NextBest.Length == 0)
                continue;
            // The pairs are the job's picture as measured; the kept pairs and the known names come
            // from the field's confirmed answers, and the listed names hold the sender to them.
            var picture = JobPicture.Of(System.Text.Json.JsonSerializer.Deserialize<List<string>>(row.PairsJson) ?? []);
            // Keys are upper-cased here and in ReadConfirmedNames, so a field's confirmed answers
            // are found whatever the stored casing.
            var key = (type.ToUpperInvariant(), field.ToUpperInvariant());
            // A field with no confirmed answers still gets a lesson, built from an empty answer
            // list.
            var answers = confirmed.GetValueOrDefault(key) ?? [];
            fields[key] = new OwnNameField(picture, OwnNameLearning.KeptPairs(answers, picture),
                OwnNameField.KnownNames(answers, OwnNameField.Written(lists, null)), row.NextBest, row.NextConfidence, lists.Count > 0);
        }
        // Only adopted list agreements are kept, keyed the same upper-cased way as the fields.
        var agreed = agreement.Where(item => item.Value.State == "adopted").ToDictionary(
            item => (item.Key.DocumentType.ToUpperInvariant(), item.Key.Field.ToUpperInvariant()),
            item => new OwnNames.ListAgreed(item.Value.Mode, item.Value.Confidence, PlaceOf(item.Value.PlaceJson)));
        // Returns null only when both the lessons and the agreements are empty, so a caller can
        // treat null as nothing learned.
        return fields.Count == 0 && agreed.Count == 0 ? null : new OwnNames(fields, agreed);
    }

    /// <summary>The job's current own-names row per type/field key (the latest adoption).</summary>
    private static Dictionary<(string Type, string Field), OwnNameRow> OwnNameRows(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        // The transaction may be null when called outside one, as RecordOwnNames does.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The correlated subquery keeps, per type/field, the row with the greatest adopted_at. If
        // two rows tie on that time, both are read and whichever the reader returns last
        // overwrites the other in the dictionary.
        command.CommandText =
        """
        SELECT t.document_type, t.field_name, t.state, t.next_best, t.next_confidence, t.pairs_json FROM job_own_name_tuning t
        WHERE t.job_id=$job AND t.adopted_at=(SELECT MAX(n.adopted_at) FROM job_own_name_tuning n
            WHERE n.job_id=t.job_id AND n.document_type=t.document_type AND n.field_name=t.field_name);
        """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var rows = new Dictionary<(string, string), OwnNameRow>();
        while (reader.Read())
            rows[(reader.GetString(0), reader.GetString(1))] = new(reader.GetString(2), reader.GetString(3), reader.GetDouble(4), reader.GetString(5));
        return rows;
    }

    /// <summary>A cheap stamp (the job's schema version and every data table's generation and
    /// checksum) that changes whenever the list's confirmed documents do.</summary>
    private static string OwnNameListStamp(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        // The stamp is one scalar string, for example "3|t1:5:abc,t2:1:def". A missing job gives
        // schema version 0, and a job with no data tables gives nothing after the bar.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
        """
        SELECT IFNULL((SELECT schema_version FROM jobs WHERE job_id=$j),0) || '|'
            || IFNULL((SELECT group_concat(data_table_id || ':' || generation || ':' || checksum) FROM data_tables WHERE job_id=$j),'');
        """;
        command.Parameters.AddWithValue("$j", jobId);
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>Every confirmed document value on the job, grouped by its judged type and field
    /// identity: the list's own voice, read where the fields are collected at review.</summary>
    private static Dictionary<(string Type, string Field), List<string>> ReadConfirmedNames(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        // DISTINCT keeps each (type, field, value) once, and blank or whitespace-only values and
        // documents without a judged type are left out; TeachesField further limits which fields
        // count.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
        $"""
        SELECT DISTINCT t.verified_type, o.field_name, o.verified_value FROM field_value_observations o
        {TypeByDocumentJoin}
        WHERE o.job_id=$j AND o.verified_value IS NOT NULL AND TRIM(o.verified_value)<>'' AND t.verified_type IS NOT NULL
          AND {TeachesField("o", "$j")};
        """;
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        var groups = new Dictionary<(string Type, string Field), List<string>>();
        while (reader.Read())
        {
            // Upper-cased keys match the ones ReadOwnNames builds.
            var key = (reader.GetString(0).ToUpperInvariant(), reader.GetString(1).ToUpperInvariant());
            if (!groups.TryGetValue(key, out var values))
                groups[key] = values = [];
            values.Add(reader.GetString(2));
        }
        return groups;
    }

    private void EnsurePageLedger()
    {
        // deferred: false takes the write lock at the start, so the existence check, creation and
        // baseline cannot interleave with another writer.
        using var transaction = _connection.BeginTransaction(deferred: false);
        // Whether the ledger existed before this call decides below whether to baseline it.
        var tableExists = false;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='page_ledger'";
            tableExists = command.ExecuteScalar() is not null;
        }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // A page is identified by its source occurrence id (1 to 256 characters) and a
            // positive page number, and appears at most once. Only one budget row can exist, with
            // id 1, and the partial index covers only the held states 'reading' and 'pending'.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS page_ledger (
                    source_occurrence_id TEXT NOT NULL CHECK(length(source_occurrence_id) BETWEEN 1 AND 256),
                    source_page_number INTEGER NOT NULL CHECK(source_page_number > 0),
                    counted_utc TEXT NOT NULL,
                    state TEXT NOT NULL CHECK(state IN ('reading','pending','acknowledged','waived','baseline')),
                    settled_utc TEXT,
                    PRIMARY KEY(source_occurrence_id, source_page_number)
                ) WITHOUT ROWID;
                CREATE INDEX IF NOT EXISTS ix_page_ledger_held ON page_ledger(state, counted_utc) WHERE state IN ('reading','pending');
                CREATE TABLE IF NOT EXISTS page_budget (
                    id INTEGER PRIMARY KEY CHECK(id = 1),
                    metered INTEGER NOT NULL,
                    balance_pages INTEGER,
                    checkin_by_utc TEXT,
                    updated_utc TEXT NOT NULL,
                    clock_floor_utc TEXT
                );
                """;
            command.ExecuteNonQuery();
        }
        // Existing hosts upgrade in place: the table was CREATE IF NOT EXISTS, so a column
        // added later must be added here.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT 1 FROM pragma_table_info('page_budget') WHERE name='clock_floor_utc'";
            if (command.ExecuteScalar() is null)
            {
                using var withColumn = _connection.CreateCommand();
                withColumn.Transaction = transaction;
                withColumn.CommandText = "ALTER TABLE page_budget ADD COLUMN clock_floor_utc TEXT";
                withColumn.ExecuteNonQuery();
            }
        }
        // A first ledger must not bill the catalog's whole history to the first balance.
        if (!tableExists)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Every page already in batch_pages is entered as 'baseline', already settled, so
            // TryReservePage later reports it as already counted and it never becomes pending.
            // INSERT OR IGNORE absorbs repeats in batch_pages.
            command.CommandText = "INSERT OR IGNORE INTO page_ledger(source_occurrence_id, source_page_number, counted_utc, state, settled_utc)\nSELECT source_occurrence_id, source_page_number, $now, 'baseline', $now\nFROM batch_pages\nWHERE source_occurrence_id IS NOT NULL AND length(source_occurrence_id) BETWEEN 1 AND 256\n  AND source_page_number > 0;";
            command.Parameters.AddWithValue("$now", PageLedgerUtc(DateTimeOffset.UtcNow));
            command.ExecuteNonQuery();
        }
        // Stale reservations are swept in the same transaction as the schema work, so each start
        // of the store also turns abandoned reads into pending pages.
        SweepStalePageReservations(transaction);
        transaction.Commit();
    }

    private void DropUnusedPageLedger()
    {
        // An early return disposes the transaction uncommitted; nothing has been written by then,
        // so nothing is lost.
        using var transaction = _connection.BeginTransaction(deferred: false);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='page_ledger'";
            if (command.ExecuteScalar() is null) return;
        }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // A metered budget keeps the ledger in place: dropping it would discard unsettled
            // counts and the budget itself.
            command.CommandText = """
                SELECT 1 FROM sqlite_master WHERE type='table' AND name='page_budget'
                  AND EXISTS (SELECT 1 FROM page_budget WHERE metered <> 0);
                """;
            if (command.ExecuteScalar() is not null) return;
        }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // All three objects go in one committed step, so a later EnsurePageLedger starts fresh
            // and baselines again.
            command.CommandText = "DROP INDEX IF EXISTS ix_page_ledger_held; DROP TABLE IF EXISTS page_ledger; DROP TABLE IF EXISTS page_budget;";
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    private static void RequirePageLedger()
    {
        // Throws rather than returns, so any budget change on a host without a ledger fails
        // loudly.
        if (!EngineHostDefaults.PageLedger)
            throw new InvalidOperationException("This host keeps no page ledger; a page budget cannot be set.");
    }

    private void SweepStalePageReservations(SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // A 'reading' row older than StaleReservationAge becomes 'pending', so a read that never
        // reported back is still counted rather than lost; the comparison is on text written by
        // PageLedgerUtc.
        command.CommandText = "UPDATE page_ledger SET state='pending' WHERE state='reading' AND counted_utc < $before";
        // The cutoff uses PageLedgerNow, so a clock set backwards cannot keep old reservations
        // from going stale.
        command.Parameters.AddWithValue("$before", PageLedgerUtc(PageLedgerNow(transaction) - StaleReservationAge));
        command.ExecuteNonQuery();
    }

    // The host remembers how far into the ledger's timeline it has ever seen, so a
    // rolled-back clock cannot pull an overdue meter back into service.
    private DateTimeOffset PageLedgerNow(SqliteTransaction transaction)
    {
        var now = DateTimeOffset.UtcNow;
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT clock_floor_utc FROM page_budget WHERE id=1";
        // Returns the later of the wall clock and the stored floor. For example, with the clock at
        // 10:00 and a floor of 12:00 it returns 12:00. A missing row, a null floor or an
        // unparsable floor gives the wall clock.
        return command.ExecuteScalar() is string floor
            && TryParseUtc(floor, out var parsed)
            && parsed > now
            ? parsed : now;
    }

    private void AdvancePageClockFloor(SqliteTransaction transaction, DateTimeOffset seen)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // The floor only moves forward, and without a budget row the update changes nothing.
        command.CommandText = """
            UPDATE page_budget SET clock_floor_utc=$seen
            WHERE id=1 AND (clock_floor_utc IS NULL OR clock_floor_utc < $seen);
            """;
        command.Parameters.AddWithValue("$seen", PageLedgerUtc(seen));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// AssumeUniversal reads a time without an offset as UTC.
    /// </summary>
    private static bool TryParseUtc(string value, out DateTimeOffset parsed)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed);

    internal PageReservation TryReservePage(string? sourceOccurrenceId, int sourcePageNumber)
    {
        // With no ledger the answer is AlreadyCounted, so callers proceed without reserving
        // anything.
        if (!EngineHostDefaults.PageLedger)
            return PageReservation.AlreadyCounted;
        var id = sourceOccurrenceId?.Trim() ?? "";
        // The trimmed id must satisfy the same 1-to-256 rule as the table's CHECK, and the page
        // number must be positive; otherwise it throws before touching the database.
        if (id.Length is < 1 or > 256 || sourcePageNumber <= 0)
            throw new ArgumentException("A page to read has no original-page identity.");
        using var guard = Enter("TryReservePage");
        using var transaction = _connection.BeginTransaction(deferred: false);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT 1 FROM page_ledger WHERE source_occurrence_id=$occurrence AND source_page_number=$page";
            command.Parameters.AddWithValue("$occurrence", id);
            command.Parameters.AddWithValue("$page", sourcePageNumber);
            // A page already present in any state, including baseline and settled, is never
            // counted twice; returning here disposes the transaction uncommitted, which writes
            // nothing.
            if (command.ExecuteScalar() is not null)
                return PageReservation.AlreadyCounted;
        }
        var budget = ReadPageBudget(transaction);
        var now = PageLedgerNow(transaction);
        if (budget.Metered)
        {
            // The floor is advanced before either refusal, and both refusals commit, so even a
            // refused read moves the clock floor forward.
            AdvancePageClockFloor(transaction, now);
            // The check-in time is parsed with invariant culture; reaching it exactly counts as
            // overdue.
            if (budget.CheckinByUtc is { } due && now >= DateTimeOffset.Parse(due, CultureInfo.InvariantCulture))
            {
                transaction.Commit();
                return PageReservation.CheckinOverdue;
            }
            // A null or negative balance counts as zero. For example, a balance of 5 with 5 held
            // pages refuses, while 4 held pages lets the reservation through.
            if (HeldPages(transaction) >= Math.Max(0, budget.BalancePages ?? 0))
            {
                transaction.Commit();
                return PageReservation.AllowanceUsed;
            }
        }
        // Unmetered budgets skip both checks, and the page is still recorded so it is counted
        // once.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
            """
            INSERT INTO page_ledger(source_occurrence_id, source_page_number, counted_utc, state)
            VALUES($occurrence, $page, $now, 'reading');
            """;
            command.Parameters.AddWithValue("$occurrence", id);
            command.Parameters.AddWithValue("$page", sourcePageNumber);
            command.Parameters.AddWithValue("$now", PageLedgerUtc(now));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return PageReservation.Reserved;
    }

    internal void ReleasePageReservation(string? sourceOccurrenceId, int sourcePageNumber)
    {
        if (!EngineHostDefaults.PageLedger) return;
        using var guard = Enter("ReleasePageReservation");
        using var command = _connection.CreateCommand();
        // Only a 'reading' row is removed, so a page already promoted to pending or settled stays
        // counted. The id must be non-null, since it is trimmed without a check.
        command.CommandText = "DELETE FROM page_ledger WHERE source_occurrence_id=$occurrence AND source_page_number=$page AND state='reading'";
        command.Parameters.AddWithValue("$occurrence", sourceOccurrenceId!.Trim());
        command.Parameters.AddWithValue("$page", sourcePageNumber);
        command.ExecuteNonQuery();
    }

    private void RecordReadPages(SqliteTransaction transaction, ProcessResult result, IReadOnlyCollection<string>? changedDocumentIds, IReadOnlyCollection<string>? skeletonDocumentIds)
    {
        using var pending = _connection.CreateCommand();
        pending.Transaction = transaction;
        // Runs inside the caller's transaction, and only rows still 'reading' move to 'pending'; a
        // page with no reservation row is left absent.
        pending.CommandText = "UPDATE page_ledger SET state='pending'\nWHERE source_occurrence_id=$occurrence AND source_page_number=$page AND state='reading';";
        pending.Parameters.Add("$occurrence", SqliteType.Text);
        pending.Parameters.Add("$page", SqliteType.Integer);
        // A null change set means every document counts, and an empty one means none do.
        if (changedDocumentIds is null || changedDocumentIds.Count > 0)
            foreach (var document in result.Documents)
            {
                if (changedDocumentIds is not null && !changedDocumentIds.Contains(document.Id))
                    continue;
                // Skeleton documents are skipped, so their pages stay 'reading' until released,
                // removed or swept.
                if (skeletonDocumentIds is not null && skeletonDocumentIds.Contains(document.Id))
                    continue;
                foreach (var page in document.Pages)
                    if (IsChargeablePage(page))
                    {
                        // IsChargeablePage has already checked the id, so trimming it here gives
                        // the same key TryReservePage stored.
                        pending.Parameters["$occurrence"].Value = page.SourceOccurrenceId!.Trim();
                        pending.Parameters["$page"].Value = page.SourcePageNumber;
                        pending.ExecuteNonQuery();
                    }
            }
        // Pages that stopped being document starts in this run.
        if (result.RemovedBoundaryPages is { Count: > 0 } removed)
        {
            using var abandon = _connection.CreateCommand();
            abandon.Transaction = transaction;
            abandon.CommandText = "DELETE FROM page_ledger WHERE source_occurrence_id=$occurrence AND source_page_number=$page AND state='reading'";
            abandon.Parameters.Add("$occurrence", SqliteType.Text);
            abandon.Parameters.Add("$page", SqliteType.Integer);
            foreach (var page in removed)
            {
                // Removed boundary pages without a valid identity are skipped instead of failing
                // the run.
                if (string.IsNullOrWhiteSpace(page.SourceOccurrenceId) || page.SourcePageNumber <= 0)
                    continue;
                abandon.Parameters["$occurrence"].Value = page.SourceOccurrenceId.Trim();
                abandon.Parameters["$page"].Value = page.SourcePageNumber;
                abandon.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Blank pages, pages with a not-read reason and pages without a valid original identity are
    /// never charged; the id range matches the table's CHECK.
    /// </summary>
    internal static bool IsChargeablePage(PageResult page)
        => string.IsNullOrWhiteSpace(page.NotReadReason)
           && !page.Blank
           && page.SourcePageNumber > 0
           && page.SourceOccurrenceId is { } id
           && id.Trim().Length is >= 1 and <= 256;

    public PageLedgerPending ListPendingPageEvents(int limit)
    {
        // With no ledger the caller gets an empty list and an unmetered, empty budget.
        if (!EngineHostDefaults.PageLedger)
            return new PageLedgerPending(Array.Empty<PageLedgerEvent>(), 0, new PageBudget(false, null, null, null));
        // The limit is held to 1..1000; for example, 0 becomes 1 and 5000 becomes 1000.
        var cappedLimit = Math.Clamp(limit, 1, 1000);
        using var guard = Enter("ListPendingPageEvents");
        // The sweep commits first in its own transaction, so reads that went stale show up in this
        // listing.
        using (var sweep = _connection.BeginTransaction(deferred: false))
        {
            SweepStalePageReservations(sweep);
            sweep.Commit();
        }
        var events = new List<PageLedgerEvent>(Math.Min(cappedLimit, 64));
        using var events_command = _connection.CreateCommand();
        // Oldest first, with id and page number breaking ties, so repeated calls page through in a
        // stable order.
        events_command.CommandText = "SELECT source_occurrence_id, source_page_number, counted_utc FROM page_ledger\nWHERE state='pending' ORDER BY counted_utc, source_occurrence_id, source_page_number LIMIT $limit;";
        events_command.Parameters.AddWithValue("$limit", cappedLimit);
        using (var reader = events_command.ExecuteReader())
            while (reader.Read())
                events.Add(new PageLedgerEvent(reader.GetString(0), reader.GetInt32(1), reader.GetString(2)));
        // The held count and budget are read after the list, outside any transaction.
        return new PageLedgerPending(events, HeldPages(null), ReadPageBudget(null));
    }

    public PageLedgerSettled SettlePageEvents(IReadOnlyList<PageLedgerEvent> events, string state, PageBudget? budget = null)
    {
        // The state and size checks, and a given budget's validation, run before the ledger check,
        // so bad input fails even on a host without a ledger.
        if (state is not PageLedgerAcknowledgedState and not PageLedgerWaivedState)
            throw new InvalidDataException("Pages can only be acknowledged or waived.");
        if (events.Count > 1000) throw new InvalidDataException($"Settle at most {1000} pages at a time.");
        if (budget is not null) ValidatePageBudget(budget);
        if (!EngineHostDefaults.PageLedger)
        {
            // A budget update on a host that keeps no ledger is refused.
            if (budget is not null) RequirePageLedger();
            return new PageLedgerSettled(0);
        }
        using var guard = Enter("SettlePageEvents");
        using var transaction = _connection.BeginTransaction(deferred: false);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Only 'pending' rows change, so events that are unknown, already settled or still reading
        // add nothing to the affected count.
        command.CommandText = """
            UPDATE page_ledger SET state=$state, settled_utc=$now
            WHERE source_occurrence_id=$occurrence AND source_page_number=$page AND state='pending';
            """;
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$now", PageLedgerUtc(DateTimeOffset.UtcNow));
        command.Parameters.Add("$occurrence", SqliteType.Text);
        command.Parameters.Add("$page", SqliteType.Integer);
        var affected = 0;
        foreach (var ev in events)
        {
            // An event with no identity throws mid-loop; the transaction is then disposed
            // uncommitted, so none of the batch's updates are kept.
            if (string.IsNullOrWhiteSpace(ev?.SourceOccurrenceId) || ev.SourcePageNumber <= 0)
                throw new InvalidDataException("A page to settle has no original-page identity.");
            // The id is used as given and must match the stored id exactly, as ids returned by
            // ListPendingPageEvents do.
            command.Parameters["$occurrence"].Value = ev.SourceOccurrenceId;
            command.Parameters["$page"].Value = ev.SourcePageNumber;
            affected += command.ExecuteNonQuery();
        }
        // A budget given with the batch is written in the same transaction as the settlement.
        if (budget is not null) WritePageBudget(transaction, budget);
        transaction.Commit();
        return new PageLedgerSettled(affected);
    }

    public PageBudget SetPageBudget(PageBudget budget)
    {
        // Refused on a host without a ledger before any validation or write.
        RequirePageLedger();
        ValidatePageBudget(budget);
        using var guard = Enter("SetPageBudget");
        using var transaction = _connection.BeginTransaction(deferred: false);
        WritePageBudget(transaction, budget);
        transaction.Commit();
        // Returns the budget as passed in, not a value read back from the table.
        return budget;
    }
}
