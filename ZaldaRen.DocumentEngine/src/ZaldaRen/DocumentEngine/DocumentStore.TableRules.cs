using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

// Table barrage rules, remembered per document type the way field rules are, except the engine learns them from
// what reviewers already corrected.
internal sealed partial class DocumentStore
{
    // Rules are kept wholesale: each set remembers the reviewed corpus it was learned from (its evidence key) and
    // whether it was carried in rather than learned here.
    private TableRuleSet ReadTableRuleSet(string jobId, string typeId, out string evidenceKey, out bool carried)
    {
        EnsureTableRuleSchemaOnce();
        var read = ReadSnapshot<(TableRuleSet Rules, string Key, bool Carried)>((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                SELECT rules_json, evidence_key, CASE WHEN json_valid(report_json) THEN json_extract(report_json, '$.carried') END
                FROM table_barrage_rules WHERE job_id = $j AND type_id = $t;
                """;
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$t", typeId);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return (TableRuleSet.Empty, "", false);
            var key = reader.GetString(1);
            // A set counts as carried when its evidence key is the carried marker, or when its
            // report's `carried` flag is true. SQLite's json_extract returns a JSON true as the
            // integer 1, which the reader hands back as a long.
            var adopted = key == CarriedTableRulesKey || !reader.IsDBNull(2) && reader.GetValue(2) is long flag && flag != 0;
            // A row whose rules JSON cannot be read still returns its key and carried flag. A
            // damaged set therefore keeps the corpus it claimed, with empty rules.
            try { return (TableRuleSet.Whole(JsonSerializer.Deserialize<TableRuleSet>(reader.GetString(0), _json)), key, adopted); }
            catch (JsonException) { return (TableRuleSet.Empty, key, adopted); }
        });
        evidenceKey = read.Key;
        carried = read.Carried;
        return read.Rules;
    }

    // Learns every type's table rules if the reviewed corpus has changed since they were last learned; returns a
    // report per type.
    internal IReadOnlyList<TableRuleStatus> LearnTableRules(string jobId, double budgetSeconds = 20, Func<bool>? stop = null, bool force = false) =>
        LearnTableRules(jobId, budgetSeconds, stop, force, out _);

    // `force` re-searches a type whose corpus is unchanged. `interrupted` is true when the sweep stopped at a type
    // rather than reaching the end.
    internal IReadOnlyList<TableRuleStatus> LearnTableRules(string jobId, double budgetSeconds, Func<bool>? stop, bool force, out bool interrupted)
    {
        interrupted = false;
        var job = ReadJob(jobId);
        if (job is null) return Array.Empty<TableRuleStatus>();
        // The active line-items types are copied to a list before the loop, so the sweep works
        // through a fixed list of types.
        foreach (var type in job.DocumentTypes.Where(type => type.Status == "active" && type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))).ToList())
        {
            // The stop signal is checked before each type, so a queued request waits at most for
            // the type already underway.
            if (stop is not null && stop()) { interrupted = true; break; }
            try
            {
                // False means the type's search was interrupted. The sweep then ends here, and
                // types further on keep what they had until the next pass.
                if (!LearnTableRulesOfType(jobId, type, budgetSeconds, stop, force)) { interrupted = true; break; }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                // One type's learning failing must not stop the other types; the type keeps what it had and the
                // failure is logged where an operator can find it.
                EngineFailureLog.TableRuleLearningFailed(type.Id, exception);
            }
        }
        return TableRuleStatuses(jobId);
    }

    // Tests watch the moment before a type's search starts; nothing in release builds sets it.
    internal Action<string>? BeforeTableRuleSearchForTests { get; set; }

    // One type: the outcome report is recorded whatever it was, under its own evidence key.
    private bool LearnTableRulesOfType(string jobId, JobDocumentTypeDefinition type, double budgetSeconds, Func<bool>? stop, bool force)
    {
        // Captured before the search runs, so a type reset while its search is still going is left alone.
        var resetsBeforeSearch = TableLearningRetirements(jobId, type.Id);
        if (!force)
        {
            var marker = TableEvidenceKey(jobId, type.Id);
            if (marker is { Examples: >= 2 } evidence)
            {
                ReadTableRuleSet(jobId, type.Id, out var recorded);
                // Fast path: a corpus of two or more tables whose key already matches the stored
                // one needs no example read and no search.
                if (recorded == evidence.Key) return true;   // unchanged corpus: the cheap part of the pass
            }
        }
        // If the examples cannot be read, the type counts as handled (true), so the sweep moves on
        // rather than reporting an interruption.
        if (ReadTableExamples(jobId, type.Id) is not (_, var examples, var unresolved, var key)) return true;
        if (examples.Count < 2)
        {
            // Below two confirmed tables there is nothing to learn from.
            RetireTableRulesWithoutHeldBack(jobId, type, examples.Count);
            return true;
        }
        var current = ReadTableRuleSet(jobId, type.Id, out var recordedKey, out var adoptedCarry);
        // This second comparison uses the key computed from the examples just read, which can
        // differ from the marker checked above. Only `force` searches an unchanged corpus.
        if (!force && recordedKey == key) return true;
        var heldDocuments = examples.Select(example => example.DocumentId).ToHashSet(StringComparer.Ordinal);
        // Documents that already have confirmed tables are kept out of the unconfirmed
        // possibilities, so a document is never both truth and candidate.
        var possibilities = ReadUnconfirmedTables(jobId, type, heldDocuments, 30);
        BeforeTableRuleSearchForTests?.Invoke(type.Id);
        var outcome = TableRuleSearch.Search(examples, possibilities, current,
            new TableRuleSearch.Options(budgetSeconds, 4000, 8, 17, stop, !adoptedCarry));
        var report = outcome.Report with
        {
            Unresolved = unresolved,
            Carried = adoptedCarry && !outcome.Adopt   // the report says that its rules arrived elsewhere, and are not this corpus's
        };
        if (report.Interrupted)
        {
            EngineLog.Write($"Table rules for {EngineLogTerm.Word(type.Id)}: interrupted by queued work.");
            // Returning false makes the caller mark the sweep interrupted and stop. Nothing is
            // saved, so this type is searched again on the next pass.
            return false;
        }
        EngineLog.Write($"Table rules for {EngineLogTerm.Word(type.Id)}: {EngineLogTerm.Word(report.Outcome)}; {report.Examples} confirmed tables " +
            $"({report.HeldBackExamples} held back, {unresolved} unresolved left out), {report.CandidatesTried} candidates in {report.Rounds} rounds, " +
            $"{Math.Round(report.Seconds, 1)}s; chosen right {report.Chosen?.Right ?? -1} wrong {report.Chosen?.Wrong ?? -1}.");
        // The store lock is taken only after the search, so a long search never holds it.
        using var guard = Enter();
        EnsureTableRuleSchema();
        // A job that may not be written ends this type quietly (true), not as an interruption.
        if (!JobMayBeWritten(null, jobId)) return true;
        // A reset of the document type (or its line-items field) while the search ran is newer than this corpus, so
        // the answer is not saved over it:
        if (TableLearningRetirements(jobId, type.Id) != resetsBeforeSearch)
        {
            EngineLog.Write($"Table rules for {EngineLogTerm.Word(type.Id)}: not saved; the type's line-item learning was reset during the search.");
            return true;
        }
        using var command = _connection.CreateCommand();
        command.CommandText = """
            INSERT INTO table_barrage_rules(job_id, type_id, type_name, rules_json, report_json, evidence_key, learned_at)
            VALUES ($j, $t, $n, $r, $p, $k, $at)
            ON CONFLICT(job_id, type_id) DO UPDATE SET type_name = excluded.type_name, rules_json = excluded.rules_json,
                report_json = excluded.report_json, evidence_key = excluded.evidence_key, learned_at = excluded.learned_at;
            """;
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$t", type.Id);
        command.Parameters.AddWithValue("$n", type.Name);
        command.Parameters.AddWithValue("$r", JsonSerializer.Serialize(outcome.Chosen, _json));
        command.Parameters.AddWithValue("$p", JsonSerializer.Serialize(report, _json));
        command.Parameters.AddWithValue("$k", key);
        // Round-trip ("O") UTC text sorts in time order. The retirement query's `created_at >
        // learned_at` and the cache probe's MAX(learned_at) both compare these as strings.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        return true;
    }

    // A type whose corpus fell below two confirmed tables: its learned rules are retired only when a line-items or
    // document-type reset came after they were learned; carried rules are kept.
    private void RetireTableRulesWithoutHeldBack(string jobId, JobDocumentTypeDefinition type, int examples)
    {
        using var guard = Enter();
        var learned = ReadTableRuleSet(jobId, type.Id, out _, out var carried);
        // Carried sets are never retired here, and a set with no rules and no alternates has
        // nothing to retire.
        if (carried || learned.Rules.Count == 0 && learned.Alternates.Count == 0) return;
        using var command = _connection.CreateCommand();
        command.CommandText = """
            DELETE FROM table_barrage_rules WHERE job_id = $j AND type_id = $t
              AND EXISTS(SELECT 1 FROM learning_resets r WHERE r.job_id = $j AND r.type_id = $t
                  AND (r.scope = 'line-items' OR (r.scope = 'document-type' AND r.origin <> 'reset'))
                  AND r.created_at > table_barrage_rules.learned_at);
            """;
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$t", type.Id);
        if (command.ExecuteNonQuery() > 0)
            EngineLog.Write($"Table rules for {EngineLogTerm.Word(type.Id)}: retired; {examples} confirmed table(s) left after a withdrawal or reset, none to hold back.");
    }

    private static IReadOnlyList<string> TableRuleTypeIds(JobDefinition job) =>
        job.DocumentTypes.Where(type => type.Status == "active" && type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
            .Select(type => type.Id).ToList();

    // Whether every type's rules were learned from its current example evidence.
    internal bool TableRulesCurrent(string jobId)
    {
        var keys = ReadTableEvidenceKeys(jobId, TableRuleTypeIds);
        // With no evidence keys to compare, rules count as current, so nothing is reported as
        // pending.
        if (keys is null) return true;
        foreach (var (type, evidence) in keys)
        {
            // Types with fewer than two confirmed tables never trigger a search, so they cannot
            // make the job stale.
            if (evidence is not { Examples: >= 2 } marker) continue;   // no corpus that could need a search
            ReadTableRuleSet(jobId, type, out var recorded);
            if (recorded != marker.Key) return false;   // a corpus search is pending for this type
        }
        return true;
    }

    // What the engine says it learned, per type: the rule counts plus the outcome report.
    internal IReadOnlyList<TableRuleStatus> TableRuleStatuses(string jobId)
    {
        var statuses = new List<TableRuleStatus>();
        using var guard = Enter();
        EnsureTableRuleSchema();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT type_id, type_name, rules_json, report_json, evidence_key, learned_at FROM table_barrage_rules WHERE job_id = $j ORDER BY type_name;";
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            TableRuleSet rules = TableRuleSet.Empty;
            try { rules = TableRuleSet.Whole(JsonSerializer.Deserialize<TableRuleSet>(reader.GetString(2), _json)); }
            catch (JsonException) { /* a mangled row is shown empty */ }
            JsonElement report;
            try
            {
                using var document = JsonDocument.Parse(reader.GetString(3));
                // The element is cloned because the JsonDocument is disposed at the end of this
                // block.
                report = document.RootElement.Clone();
            }
            catch (JsonException) { report = JsonSerializer.SerializeToElement(new { }, _json); }
            statuses.Add(new TableRuleStatus(reader.GetString(0), reader.GetString(1), rules.Rules.Count, rules.Alternates.Count, reader.GetString(4), reader.GetString(5), report));
        }
        return statuses;
    }

    internal TableRuleSet AdoptedTableRules(string jobId, string typeName) =>
        AdoptedTableRules(jobId, null, typeName);

    // The adopted rules of a type, read inside one snapshot. Cached per type and revalidated by the job's max
    // learned_at plus the row count, so a relearned type reads fresh.
    internal TableRuleSet AdoptedTableRules(string jobId, string? typeId, string typeName)
    {
        EnsureTableRuleSchemaOnce();
        var id = !string.IsNullOrWhiteSpace(typeId);
        return ReadSnapshot((connection, transaction) =>
        {
            string version;
            using (var probe = connection.CreateCommand())
            {
                probe.Transaction = transaction;
                // The version is "<latest learned_at>:<row count>". Counting rows catches
                // deletions that leave the maximum untouched. With rows learned at a and b the
                // version reads "b:2"; retiring a gives "b:1", so the cache refreshes.
                probe.CommandText = "SELECT IFNULL(MAX(learned_at), '') || ':' || COUNT(*) FROM table_barrage_rules WHERE job_id = $j;";
                probe.Parameters.AddWithValue("$j", jobId);
                version = probe.ExecuteScalar() as string ?? "";
            }
            // The unit separator keeps job and type parts from running together. The "id"/"name"
            // prefix keeps lookups by id and by name in separate entries. Names are upper-cased to
            // match the NOCASE lookup below, so "Invoice" and "INVOICE" share one entry.
            var cacheKey = $"{jobId}\u001F{(id ? $"id\u001F{typeId}" : $"name\u001F{typeName.ToUpperInvariant()}")}";
            lock (_tableRuleCache)
            {
                // A cached entry is used only while the version matches. Otherwise the rules are
                // read again inside the same snapshot the version came from.
                if (_tableRuleCache.TryGetValue(cacheKey, out var cached) && cached.Evidence == version) return cached.Rules;
            }
            var adopted = TableRuleSet.Empty;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = id
                    ? "SELECT rules_json FROM table_barrage_rules WHERE job_id = $j AND type_id = $t;"
                    : "SELECT rules_json FROM table_barrage_rules WHERE job_id = $j AND type_name = $n COLLATE NOCASE;";
                command.Parameters.AddWithValue("$j", jobId);
                if (id) command.Parameters.AddWithValue("$t", typeId);
                else command.Parameters.AddWithValue("$n", typeName);
                var value = command.ExecuteScalar() as string;
                if (value is not null)
                    try { adopted = TableRuleSet.Whole(JsonSerializer.Deserialize<TableRuleSet>(value, _json)); }
                    catch (JsonException) { /* an unreadable set reads as a type with nothing yet */ }
            }
            // An empty result is cached too, so a type without rules is not re-queried until the
            // version changes.
            lock (_tableRuleCache) _tableRuleCache[cacheKey] = (version, adopted);
            return adopted;
        });
    }

    // Runs a proposed rule on the type's confirmed examples without writing anything. One line per example: the
    // document, the verdict, which checks failed, and the first wrong rows read against the reviewed ones, followed
    // by the first page's description and amount bands.
    internal IReadOnlyList<string> TryTableRule(string jobId, string typeId, TableRule rule)
    {
        if (ReadTableExamples(jobId, typeId) is not (_, var examples, _, _)) return Array.Empty<string>();
        var runner = new TableRuleSearch.Runner();
        return examples.Select(example =>
        {
            var result = runner.Run(rule, example.DocumentId, example.Pages, example.Layout);
            var score = TableRuleSearch.Judge(result.Usable ? result.Rows : null, example.Truth);
            // RIGHT wins over WRONG, and a result with neither counts as declined.
            var verdict = score.Right > 0 ? "RIGHT" : score.Wrong > 0 ? "WRONG" : "declined";
            // Zip pairs rows by position and stops at the shorter list. Only the first two pairs
            // that disagree are shown.
            var rows = string.Join("; ", (result.Rows ?? Array.Empty<LineItemRow>()).Zip(example.Truth)
                .Where(pair => TableRuleSearch.Judge(new[] { pair.First }, new[] { pair.Second }).Right == 0)
                .Take(2)
                .Select(pair => $"got {pair.First.Description}|{pair.First.Quantity}|{pair.First.UnitPrice}|{pair.First.Amount} want {pair.Second.Description}|{pair.Second.Amount}"));
            var bands = string.Join(" / ", example.Pages[0].Bands.Where(band => band.Key.Contains(" AMOUNT ") || band.Key.Contains(" DESCRIPTION ")).Select(band => band.Text).Take(3));
            // Documents are shown by the first eight characters of their id.
            return $"{example.DocumentId[..8]} {verdict} {result.Declined} checks[{string.Join(",", result.ChecksFailed)}] rows {result.Rows?.Count ?? 0}/{example.Truth.Count} {rows} || start bands: {bands}";
        }).ToArray();
    }

    // The adoption search replayed in cycles over each type's confirmed examples, each cycle scored with the set
    // held at that point.
    internal IReadOnlyList<TableReplayCycle> ReplayTableRules(string jobId, int cycleSize = 25, double budgetSeconds = 20)
    {
        var job = ReadJob(jobId) ?? throw new InvalidDataException("The job no longer exists.");
        var reports = new List<TableReplayCycle>();
        foreach (var type in job.DocumentTypes.Where(type => type.Status == "active" && type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))))
        {
            if (ReadTableExamples(jobId, type.Id) is not (_, var examples, _, _)) continue;
            var held = TableRuleSet.Empty;
            var cycleRunner = new TableRuleSearch.Runner();
            var stopped = "none";
            var seconds = 0d;
            var candidates = 0;
            JsonElement? report = null;
            // The number of cycles is the example count divided by cycleSize, rounded up. With 60
            // examples and 25 per cycle there are three cycles. The searched corpus holds 0, 25
            // and 50 examples, and the windows score 25, 25 and 10. Cycle one is therefore scored
            // with the empty set.
            for (var cycle = 0; cycle * cycleSize < examples.Count; cycle++)
            {
                var corpus = examples.Take(cycle * cycleSize).ToList();
                // A search needs at least two examples; until then the set held from before stays
                // in use.
                if (corpus.Count >= 2)
                {
                    // Each search starts from the set held at the previous cycle and sees no
                    // unconfirmed tables, so the replay depends only on confirmed examples.
                    var outcome = TableRuleSearch.Search(corpus, Array.Empty<TableUnconfirmed>(), held,
                        new TableRuleSearch.Options(budgetSeconds, 4000, 8, 17, null, true));
                    held = outcome.Chosen;
                    stopped = outcome.Report.Outcome;
                    seconds = outcome.Report.Seconds;
                    candidates = outcome.Report.CandidatesTried;
                    // The report is serialized as a copy, so later cycles do not alter an earlier
                    // cycle's record.
                    report = JsonSerializer.SerializeToElement(outcome.Report with { }, _json);
                }
                // The window: only the examples the held set has not been trained on, starting where the corpus
                // being searched on ended.
                var window = examples.Skip(cycle * cycleSize).Take(cycleSize).ToList();
                var total = TableScore.Zero;
                var unsure = 0;   // the rule declined an example the reviewer completed
                var check = 0;    // the rule drew a check on an example the reviewer completed
                var wrongExamples = new List<string>();
                foreach (var example in window)
                {
                    // The route records how the held set answered: "disagree" and "check" are
                    // counted separately from the row score.
                    var (rows, _, route) = TableRuleSearch.Answer(held, cycleRunner, example.DocumentId, example.Pages, example.Layout);
                    if (route == "disagree") unsure++;
                    if (route == "check") check++;
                    var score = TableRuleSearch.Judge(rows, example.Truth);
                    total += score;
                    if (score.Wrong > 0)
                        wrongExamples.Add($"{example.DocumentId[..8]} rows {rows.Count}/{example.Truth.Count}: " +
                            string.Join("; ", rows.Zip(example.Truth).Where(pair => TableRuleSearch.Judge(new[] { pair.First }, new[] { pair.Second }).Right == 0).Take(3)
                                .Select(pair => $"got {pair.First.Description}|{pair.First.Quantity}|{pair.First.UnitPrice}|{pair.First.Amount} want {pair.Second.Description}|{pair.Second.Quantity}|{pair.Second.UnitPrice}|{pair.Second.Amount}")));
                }
                reports.Add(new TableReplayCycle(type.Name, cycle + 1, window.Count, total.Right, total.Wrong, total.Declined, total.RowsRight, total.RowsTotal, total.CellsRight, total.CellsWrong, total.CellsTotal, unsure, check, corpus.Count, held.Rules.Count, stopped, seconds, candidates, report, wrongExamples));
            }
        }
        return reports;
    }

    // Auto-placed bars only: a reviewer's own bar is theirs to change.
    internal static bool IsMachineSetReviewBar(JobFieldDefinition field) =>
        field.ReviewBelow.HasValue && string.Equals(field.ReviewBelowSource, "auto", StringComparison.Ordinal);

    private void EnsureThresholdsOnlyReviewSchema()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS review_rule_change_holds (
                batch_id TEXT NOT NULL,
                document_id TEXT NOT NULL,
                job_id TEXT NOT NULL,
                held_at TEXT NOT NULL,
                PRIMARY KEY(batch_id, document_id)
            );
            """;
        command.ExecuteNonQuery();
    }
}
