using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable {
    private static List<CaseRow> SelectCaseRows(Microsoft.Data.Sqlite.SqliteConnection connection,
                                                Microsoft.Data.Sqlite.SqliteTransaction transaction,
                                                string jobId,
                                                HashSet<string> documents,
                                                HashSet<(string Batch, long Page)> gapPages,
                                                int? newest,
                                                int mostWaiting) {
        var raw = new List<(long Rowid, string DocumentId, string BatchId, string? DocumentType, bool Verified, long PageCount)>();
        using (var command = connection.CreateCommand()) {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT rowid, document_id, batch_id, document_type, document_type_verified, page_count
                FROM batch_documents WHERE job_id = $j ORDER BY rowid;
                """;
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();

            // One batch reference, shared by the batch's rows.
            Dictionary<string, string> batchReference = new(StringComparer.Ordinal);
            while (reader.Read()) {
                string batch = reader.GetString(2);
                // Repeated batch ids then point at one string instance instead of one copy per
                // row.
                if (!batchReference.TryAdd(batch, batch)) batch = batchReference[batch];
                raw.Add((reader.GetInt64(0), reader.GetString(1), batch,
                        mostWaiting == 0 || reader.IsDBNull(3) ? null : reader.GetString(3),
                        !reader.IsDBNull(4) && reader.GetInt64(4) != 0,
                        reader.GetInt64(5)));
            }
        }

        // A row is also kept when its document holds a gap page, or when its batch no longer has as
        // many pages as its documents count together.
        var holders = GapPageHolders(connection, transaction, gapPages,
            raw.Select(row => (row.BatchId, row.PageCount)));

        // Rowids of the documents asked for, in rowid order, so TakeLast keeps the newest ones.
        List<long> waiting = raw.Where(row => documents.Contains(row.DocumentId)).Select(row => row.Rowid).ToList();
        // A null newest keeps every asked-for row; newest set to 2 over five asked-for rows keeps
        // the last two.
        var kept = newest is { } newestCases ? waiting.TakeLast(newestCases).ToHashSet() : waiting.ToHashSet();

        var rows = new List<CaseRow>();
        int skipped = 0;
        foreach (var row in raw) {
            bool savedRow = documents.Contains(row.DocumentId);
            // At most mostWaiting unverified rows outside the asked-for set are taken, the
            // earliest by rowid first; verified rows never count against it.
            bool skippedHere = !savedRow && !row.Verified && skipped < mostWaiting;
            if (skippedHere) skipped++;
            // A row in a batch whose page counts disagree is kept whatever its verification or
            // position.
            bool gapShort = holders.Batches.Contains(row.BatchId) || holders.Pages.Contains((row.BatchId, row.DocumentId));
            // A row that is neither kept, skipped, nor holding a gap page adds nothing.
            if (!(kept.Contains(row.Rowid) || skippedHere || gapShort)) continue;
            // The Kept flag reflects only the newest cut, not the gap rule, so gap-only rows carry
            // false there.
            rows.Add(new CaseRow(row.Rowid, row.DocumentId, row.BatchId, row.DocumentType, kept.Contains(row.Rowid), skippedHere));
        }
        return rows;
    }

    // Which documents hold a gap's pages, and which batches no longer have as many pages as their
    // documents count.
    private static (HashSet<(string Batch, string Document)> Pages, HashSet<string> Batches) GapPageHolders(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction,
            HashSet<(string Batch, long Page)> gapPages,
            IEnumerable<(string Batch, long PageCount)> documentPages) {
        // Each batch's page count, summed over its documents.
        var pageTotals = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (batch, pageCount) in documentPages) {
            // A batch missing from the totals counts as zero, so a batch with gap pages but no
            // document rows in this job is treated as short whenever it has any stored pages.
            pageTotals[batch] = pageTotals.GetValueOrDefault(batch) + pageCount;
        }
        var pages = new HashSet<(string Batch, string Document)>();
        var batches = new HashSet<string>(StringComparer.Ordinal);
        using var count = connection.CreateCommand();
        count.Transaction = transaction;
        count.CommandText = "SELECT COUNT(*) FROM batch_pages WHERE batch_id = $b;";
        var countBatch = count.Parameters.Add("$b", SqliteType.Text);
        // A batch's gap pages go in as one JSON array, so one query finds every document holding one.
        using var holders = connection.CreateCommand();
        holders.Transaction = transaction;
        holders.CommandText = """
            SELECT p.document_id FROM json_each($pages) AS k
            CROSS JOIN batch_pages AS p ON p.batch_id = $b AND p.page_number = k.value;
            """;
        var holdersBatch = holders.Parameters.Add("$b", SqliteType.Text);
        var holderPages = holders.Parameters.Add("$pages", SqliteType.Text);
        foreach (var batchPages in gapPages.GroupBy(page => page.Batch, StringComparer.Ordinal)) {
            countBatch.Value = batchPages.Key;
            // A mismatch means page numbers may no longer line up with documents, so the whole
            // batch is kept instead of matching individual pages.
            if (Convert.ToInt64(count.ExecuteScalar(), CultureInfo.InvariantCulture)
                    != pageTotals.GetValueOrDefault(batchPages.Key)) {
                batches.Add(batchPages.Key);
                // A short batch skips the page lookup; its documents are all covered by the batch
                // set.
                continue;
            }
            holdersBatch.Value = batchPages.Key;
            // The page numbers go in as a JSON array such as [3,7], which json_each expands into
            // one row per page.
            holderPages.Value = JsonSerializer.Serialize(batchPages.Select(page => page.Page));
            // A page held by no document adds nothing; duplicate holders collapse in the set.
            using var lost = holders.ExecuteReader();
            while (lost.Read()) pages.Add((batchPages.Key, lost.GetString(0)));
        }
        return (pages, batches);
    }

    // The first value of every data table row a job's lookup rules name; a row whose first value is
    // not a non-empty string adds nothing.
    private static List<string> ReadCaseLists(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction, string jobId) {
        var lists = new List<string>();
        using (var lookups = connection.CreateCommand()) {
            lookups.Transaction = transaction;
            lookups.CommandText = """
                SELECT r.values_json FROM data_table_rows r
                JOIN lookup_rules l ON l.data_table_id = r.data_table_id
                WHERE l.job_id = $j;
                """;
            lookups.Parameters.AddWithValue("$j", jobId);
            using var reader = lookups.ExecuteReader();
            while (reader.Read()) {
                // The lookup's one output: the first column of each row.
                using var parsed = JsonDocument.Parse(reader.GetString(0));
                // An object gives its first property's value and an array its first element;
                // anything else, or an empty object or array, leaves the default, which is not a
                // string.
                var first = parsed.RootElement switch {
                    { ValueKind: JsonValueKind.Object } shape => shape.EnumerateObject().Select(item => item.Value).FirstOrDefault(),
                    { ValueKind: JsonValueKind.Array } shape => shape.EnumerateArray().FirstOrDefault(),
                    _ => default,
                };
                // Numbers, nulls and empty strings are skipped, so the list holds only non-empty
                // text.
                if (first.ValueKind == JsonValueKind.String && first.GetString() is { Length: > 0 } text) {
                    lists.Add(text);
                }
            }
        }
        return lists;
    }

    internal Action<string>? BeforeCaseRouteKeptForTests { get; set; }
    internal Action<CaseRouteTimes>? CaseRouteTimedForTests { get; set; }
    internal Action<IReadOnlyList<CaseFieldEvidence>>? CaseFieldEvidenceForTests { get; set; }

    // The route keys one store keeps in memory for this data folder, for tests.
    internal IReadOnlyList<string> CaseRoutesInMemoryForTests {
        get {
            lock (_caseRoutes) return [.. _caseRoutes.Keys];
        }
    }

    internal void ForgetCaseRouteForTests(string jobId) => ForgetCaseRoute(jobId);

    internal CaseRouteStatus CaseRouteStatusOf(string jobId, string? note = null) {
        // An own route is preferred; the inherited one is looked up only when the job has none.
        var own = EngineHostDefaults.CaseRoutes.Trains ? CaseRouteHeldFor(jobId) : null;
        var held = own ?? (EngineHostDefaults.CaseRoutes.Trains ? CaseRouteHeldFor(jobId, inherited: true) : null);
        // The header is read from the same file the held route came from, own or inherited.
        var file = held is null ? null : InCaseRouteFiles(() => CaseFile.ReadHeader(own is null ? InheritedCaseRoutePath(jobId) : CaseRoutePath(jobId)));
        // Inherited stamps carry a prefix, so the header stamp gets the same prefix before it is
        // compared with the held one.
        var fileStamp = file is null ? null : own is null ? InheritedStampPrefix + file.Stamp : file.Stamp;
        // The file's earned figures count only when its stamp matches the held route; otherwise
        // figures are taken from the held route with zero time.
        var earned = (fileStamp == held?.Stamp ? file?.Earned : null)
            ?? (held is null ? null : CaseRouteEarned.Of(held.Route, 0, null));
        lock (_caseRoutes) return new CaseRouteStatus(jobId, held is not null, held?.Route.Answers ?? 0,
            _caseRoutesTraining.Contains(jobId), _caseRoutesWaiting.Contains(jobId),
            held?.Route.TypeLearner?.RetypeBar, earned, 6, note,
            Inherited: own is null && held is not null);
    }

    internal CaseRoute? CaseRouteFor(string jobId) {
        var route = CaseRouteInHand(jobId);
        return route is null || !route.SaysAnything ? null : route;
    }

    // The route a read uses now: the job's own when its stamp is current; otherwise training is asked
    // for and the held route, own or inherited, serves meanwhile.
    private CaseRoute? CaseRouteInHand(string jobId) {
        if (!EngineHostDefaults.CaseRoutes.Trains) return null;
        var stamp = ReadSnapshot((connection, transaction) => CaseRouteStamp(connection, transaction, jobId));
        // A job that cannot earn its own route uses only an inherited one and never asks for
        // training.
        if (!CaseRoute.CanEarn(stamp)) return CaseRouteHeldFor(jobId, inherited: true)?.Route;
        var held = CaseRouteHeldFor(jobId);
        if (held?.Stamp == stamp) return held.Route;
        AskCaseRouteTraining(jobId);
        return held?.Route ?? CaseRouteHeldFor(jobId, inherited: true)?.Route;
    }

    private void AskCaseRouteTraining(string jobId) {
        lock (_caseRoutes) {
            // A job already training is not queued twice; the waiting mark is set only on the
            // first ask.
            if (!_caseRoutesTraining.Add(jobId)) return;
            _caseRoutesWaiting.Add(jobId);
        }
        CaseRouteTraining.Enqueue(CaseRouteQueueKey(jobId), () => TrainCaseRouteInTurn(jobId));
    }

    // The data folder is part of the key, so two host instances over different folders each keep their
    // own queue position instead of moving the other's.
    private string CaseRouteQueueKey(string jobId) => $"{_dataRoot}|{jobId}";

    // Whether the route's files are missing, unreadable, outdated, or trained on other answers than the
    // current ones; a job that cannot earn a route has nothing to train.
    private bool CaseRouteTrainingDue(string jobId) {
        if (!EngineHostDefaults.CaseRoutes.Trains) return false;
        var answers = ReadSnapshot((connection, transaction) => CaseRouteStamp(connection, transaction, jobId));
        if (!CaseRoute.CanEarn(answers)) return false;
        var file = InCaseRouteFiles(() => CaseFile.ReadHeader(CaseRoutePath(jobId)));
        // Any missing, unreadable or outdated header, or a stamp other than the current answers,
        // counts as due.
        return !(file is not null && file.Readable && file.Current && file.Stamp == answers);
    }

    // Only when the answers have moved since the files were trained.
    private void AskCaseRouteTrainingIfDue(string jobId) {
        if (CaseRouteTrainingDue(jobId)) AskCaseRouteTraining(jobId);
    }

    // How long an export waits for a job's route that is still training; past it the export goes
    // ahead and logs that the route is older than its answers.
    internal TimeSpan CaseRouteExportWait { get; set; } = EngineHostDefaults.CaseRoutes.FirstRouteWait;

    internal (bool Incomplete, TimeSpan Waited) AwaitCaseRouteForExport(string jobId) {
        bool Training() { lock (_caseRoutes) return _caseRoutesTraining.Contains(jobId); }
        if (!EngineHostDefaults.CaseRoutes.Trains) return (false, TimeSpan.Zero);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Training is asked before checking, so an export of a stale job starts it rather than
        // finding nothing to wait for.
        AskCaseRouteTrainingIfDue(jobId);
        if (Training()) {
            // An attached client waits for this export, so the setup should be ready before the others'.
            CaseRouteTraining.Promote(CaseRouteQueueKey(jobId));
            while (Training() && clock.Elapsed < CaseRouteExportWait) Thread.Sleep(250);
        }
        // Still training, or finished on answers that have since moved, both count as incomplete.
        var incomplete = Training() || CaseRouteTrainingDue(jobId);
        if (incomplete) EngineLog.Write($"Job {EngineLogTerm.Word(jobId)} setup exported with a case route older than its answers after a {(int)clock.Elapsed.TotalSeconds} s wait: the route had not trained on them.");
        return (incomplete, clock.Elapsed);
    }

    // How long a first read waits for the job's route: twice the route's first read, within the host's
    // bounds; a route that does not last gets no wait.
    internal TimeSpan CaseRouteWaitFor(string jobId) {
        var options = EngineHostDefaults.CaseRoutes;
        var earned = InCaseRouteFiles(() => CaseFile.ReadHeader(CaseRoutePath(jobId)))?.Earned;
        if (earned is null) {
            // No trained route yet: a job whose reads already showed the route's page breaks waits the longest.
            return CaseRouteDecidedPageBreaks(jobId) ? options.LongestFirstRouteWait : options.FirstRouteWait;
        }
        if (!earned.Lasting) return TimeSpan.Zero;
        // A route whose first read took 1,500 ms waits 3 s, then is held between FirstRouteWait
        // and LongestFirstRouteWait.
        var wait = TimeSpan.FromMilliseconds(2d * earned.FirstRouteMilliseconds);
        return wait < options.FirstRouteWait ? options.FirstRouteWait
            : wait > options.LongestFirstRouteWait ? options.LongestFirstRouteWait : wait;
    }

    // True once an observed page break of the job carries the case learner's reason.
    internal bool CaseRouteDecidedPageBreaks(string jobId) => ReadSnapshot((connection, transaction) => {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT EXISTS(SELECT 1 FROM boundary_observations WHERE job_id=$j
                          AND instr(features_json, $reason) > 0);
            """;
        command.Parameters.AddWithValue("$j", jobId);
        // Matched as a substring of the stored features JSON, so this text must stay identical to
        // what the learner writes.
        command.Parameters.AddWithValue("$reason", "The case learner read this gap as ");
        return Convert.ToInt64(command.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) != 0;
    });

    // A first read waits a while for a route still training, so it can read with the route instead of
    // without it.
    private async Task FirstCaseRouteAsync(string jobId, CancellationToken cancellationToken) {
        if (CaseRouteInHand(jobId) is not null) return;
        var status = CaseRouteStatusOf(jobId);
        // No wait when the status is missing, a route is already trained, or nothing is training.
        if (status is null or { Trained: true } or { Training: not true }) return;
        var limit = CaseRouteWaitFor(jobId);
        if (limit <= TimeSpan.Zero) return;
        // A read that already stands for a client must not wait behind background files it gets nothing from.
        CaseRouteTraining.Promote(CaseRouteQueueKey(jobId));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 250 ms; cancellation throws from the delay rather than returning quietly.
        while (CaseRouteStatusOf(jobId) is { Trained: false, Training: true }) {
            if (clock.Elapsed >= limit) {
                EngineLog.Write($"Job {EngineLogTerm.Word(jobId)} read without its case route after {(int)clock.Elapsed.TotalSeconds} s: Learning Engine v1's grouping stands for this read, and the route joins when trained.");
                return;
            }
            await Task.Delay(250, cancellationToken);
        }
    }

    // Asks training for every job that can earn a route and whose route files are missing, outdated,
    // or stamped with other answers, fewest verified answers first.
    private void TrainCaseRoutesDue() {
        if (!EngineHostDefaults.CaseRoutes.Trains) return;
        try {
            var stamps = new List<(string JobId, string Stamp, long VerifiedAnswers)>();
            using (var command = _connection.CreateCommand()) {
                command.CommandText = $"""
                    SELECT job_id,
                        (SELECT COUNT(*) FROM document_type_observations o WHERE o.job_id=j.job_id AND verified_type IS NOT NULL),
                        (SELECT COUNT(*) FROM boundary_observations b WHERE b.job_id=j.job_id AND verified_start IS NOT NULL),
                        {AiReviewTeachingStamp("j.job_id")} || {CaseRouteRetirementStamp("j.job_id")}
                    FROM jobs j;
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    stamps.Add((reader.GetString(0), string.Create(CultureInfo.InvariantCulture, $"{reader.GetInt64(1)}:{reader.GetInt64(2)}:{reader.GetString(3)}"), reader.GetInt64(1) + reader.GetInt64(2)));
            }
            // Jobs with the fewest verified answers queue first.
            foreach (var (jobId, stamp, _) in from job in stamps where CaseRoute.CanEarn(job.Stamp) orderby job.VerifiedAnswers select job) {
                var file = InCaseRouteFiles(() => CaseFile.ReadHeader(CaseRoutePath(jobId)));
                if (file is not { Readable: true, Current: true } || file.Stamp != stamp) AskCaseRouteTraining(jobId);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { EngineFailureLog.Handled(EngineFailureSite.CaseRouteTraining, exception); }
    }

    private bool CaseRouteJobLive(string jobId) =>
        ReadSnapshot((_, transaction) => ReadJob(transaction, jobId)) is not null;

    // The held route for a job, or its inherited one, loaded once however many callers ask at the same time.
    private HeldCaseRoute? CaseRouteHeldFor(string jobId, bool inherited = false) {
        (long Epoch, Lazy<HeldCaseRoute?> Load) load;
        // Own and inherited routes of one job sit under different keys in the same cache.
        var key = inherited ? jobId + InheritedCaseRouteKey : jobId;
        lock (_caseRoutes) {
            // A held route is used as it is and marked as just used.
            if (_caseRoutes.TryGetValue(key, out var held)) { held.Used = ++_caseRouteClock; return held; }
            if (!_caseRouteLoads.TryGetValue(key, out load))
                _caseRouteLoads[key] = load = (_caseRouteForgets, new(() => LoadCaseRoute(jobId, inherited)));
        }
        HeldCaseRoute? route;
        // The file is read outside the cache lock; a second caller for the same key waits for the same
        // load instead of reading the file again.
        try { route = load.Load.Value; }
        finally {
            // Only this load's entry is removed; a newer load put in for the same key stays.
            lock (_caseRoutes) { if (_caseRouteLoads.TryGetValue(key, out var current) && ReferenceEquals(current.Load, load.Load)) _caseRouteLoads.Remove(key); }
        }
        if (route is null) return null;
        lock (_caseRoutes) {
            // A route the user forgot while its file was being read is not admitted back into memory.
            if (load.Epoch != _caseRouteForgets) return null;
            // A route admitted by another caller meanwhile wins, so only one instance is held per
            // key.
            if (_caseRoutes.TryGetValue(key, out var current)) return current;
            KeepCaseRoute(key, route);
            return route;
        }
    }

    private void KeepCaseRoute(string jobId, HeldCaseRoute held) {
        held.Used = ++_caseRouteClock;
        _caseRoutes[jobId] = held;
        // The least recently used routes go until the held routes fit the host's memory budget; the
        // newest always stays.
        var budget = EngineHostDefaults.CaseRoutes.MemoryBytes;
        var heldBytes = _caseRoutes.Values.Sum(route => route.Bytes);
        // The newest route stays even when it alone exceeds the budget.
        while (_caseRoutes.Count > 1 && heldBytes > budget) {
            var oldest = _caseRoutes.Where(route => route.Key != jobId).MinBy(route => route.Value.Used);
            heldBytes -= oldest.Value.Bytes;
            _caseRoutes.Remove(oldest.Key);
        }
    }
}
