/*
 * Rebuilds confirmed line-item tables by replaying learning correction events in the order they
 * were recorded, and derives per-job correction rules and fast-reader track records.
 * ReadConfirmedTableTruth seeds a row list from each verified event, keyed by job, batch and
 * document. Later added, corrected and deleted events are applied through
 * TryApplyConfirmedTableMutation. Any step that does not fit marks that table, or its whole batch,
 * as unusable. CorrectionRulesFor and FastReaderTrackRecordFor build a revision string from ledger
 * revisions and return their per-job cached result when IncrementalDerivations is on and the
 * revision is unchanged.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// A null jobId replays every job. The result maps each document with a usable replayed table
    /// to its rows, and separately lists documents whose tables failed replay or came out
    /// ambiguous.
    /// </summary>
    internal static ConfirmedTableTruthReplay ReadConfirmedTableTruth(
        SqliteConnection connection, JsonSerializerOptions json,
        string? jobId, SqliteTransaction? transaction = null)
    {
        // Holds one replay state per job, batch and document, which lets the same document's table
        // in different batches replay independently.
        var replay = new Dictionary<ConfirmedTableReplayKey, ConfirmedTableReplayState>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Ordering by occurred_at and then rowid matters, because each mutation is checked
            // against the rows left by the events before it.
            command.CommandText = jobId == null
                ? $"""
                    SELECT job_id, batch_id, kind, target_id, before_json, after_json
                    FROM learning_correction_events
                    WHERE kind IN (
                        'line-items-verified',
                        'line-item-correction', 'line-item-added', 'line-item-deleted')
                      AND {TeachesEvent("learning_correction_events", "learning_correction_events.job_id")}
                    ORDER BY occurred_at, rowid;
                    """
                : $"""
                    SELECT job_id, batch_id, kind, target_id, before_json, after_json
                    FROM learning_correction_events
                    WHERE job_id = $jobId
                      AND {TeachesEvent("learning_correction_events", "$jobId")}
                      AND kind IN (
                          'line-items-verified',
                          'line-item-correction', 'line-item-added', 'line-item-deleted')
                    ORDER BY occurred_at, rowid;
                    """;
            if (jobId != null)
            {
                command.Parameters.AddWithValue("$jobId", jobId);
            }
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var replayJobId = reader.GetString(0);
                var batchId = reader.GetString(1);
                var kind = reader.GetString(2);
                var targetId = reader.GetString(3);
                var beforeJson = reader.IsDBNull(4) ? null : reader.GetString(4);
                var afterJson = reader.IsDBNull(5) ? null : reader.GetString(5);

                // A verified event replaces any earlier state for its key, so it starts a fresh,
                // valid table even after an earlier failure in the batch.
                if (kind.Equals("line-items-verified", StringComparison.Ordinal))
                {
                    // A verified event with no document target cannot be keyed, so it spoils every
                    // table already seen in its batch; tables verified later in the batch are
                    // unaffected.
                    if (string.IsNullOrWhiteSpace(targetId))
                    {
                        InvalidateConfirmedTableBatch(replay, replayJobId, batchId);
                        continue;
                    }
                    var key = new ConfirmedTableReplayKey(replayJobId, batchId, targetId);
                    replay[key] = TryReadVerifiedRows(targetId, afterJson, json, out var rows)
                        ? new ConfirmedTableReplayState(true, rows)
                        : new ConfirmedTableReplayState(false, []);
                    continue;
                }

                // Targets are normally "document:row". An added row may instead target
                // "document:new", with its row number taken from the after payload.
                if (!TryReadLineItemTarget(targetId, out var documentId, out var rowNumber) &&
                    !TryReadAddedRowTarget(kind, targetId, afterJson, json, out documentId, out rowNumber))
                {
                    InvalidateConfirmedTableBatch(replay, replayJobId, batchId);
                    continue;
                }
                var mutationKey = new ConfirmedTableReplayKey(replayJobId, batchId, documentId);
                // A mutation for a table with no earlier verified event, or one already invalid,
                // is ignored; only a failed application turns a valid table invalid.
                if (replay.TryGetValue(mutationKey, out var state) && state.Valid &&
                    !TryApplyConfirmedTableMutation(state.Rows, kind, documentId, rowNumber,
                        beforeJson, afterJson, json))
                {
                    state.Valid = false;
                }
            }

            var rowsByDocument = new Dictionary<string, IReadOnlyList<LineItemRow>>(StringComparer.Ordinal);
            var coveredDocuments = new HashSet<string>(StringComparer.Ordinal);
            var duplicateDocuments = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (key, state) in replay)
            {
                // An invalid table still counts its document as covered, so callers can tell
                // "confirmed but unusable" from "never confirmed".
                if (!state.Valid)
                {
                    coveredDocuments.Add(key.DocumentId);
                    continue;
                }
                // Renumbers rows 1..n for output. For example, stored row numbers 1, 2, 4 become
                // 1, 2, 3.
                IReadOnlyList<LineItemRow> rows = [.. state.Rows.Select((row, index) => row with { RowNumber = index + 1 })];
                // The same document with valid tables under several keys, such as two batches, is
                // ambiguous. The loop below drops all of its rows and only marks it covered.
                if (!rowsByDocument.TryAdd(key.DocumentId, rows))
                {
                    duplicateDocuments.Add(key.DocumentId);
                }
            }
            foreach (var duplicateDocument in duplicateDocuments)
            {
                rowsByDocument.Remove(duplicateDocument);
                coveredDocuments.Add(duplicateDocument);
            }
            return new ConfirmedTableTruthReplay(rowsByDocument, coveredDocuments);
        }
    }

    /// <summary>
    /// Accepts the payload only when its document id equals the target and row numbers start at 1
    /// or more and strictly rise. Rows 1, 2, 4 pass; 1, 1 or 0, 1 fail. An empty row list passes
    /// and gives an empty valid table.
    /// </summary>
    private static bool TryReadVerifiedRows(
        string targetId, string? afterJson, JsonSerializerOptions json,
        out List<LineItemRow> rows)
    {
        rows = [];
        if (string.IsNullOrWhiteSpace(afterJson)) return false;
        try
        {
            var payload = JsonSerializer.Deserialize<VerifiedRowsPayload>(afterJson, json);
            var verified = payload?.Rows;
            if (verified == null || !targetId.Equals(payload!.DocumentId, StringComparison.Ordinal) ||
                verified.Where((row, index) => row.RowNumber < 1 ||
                    (index > 0 && row.RowNumber <= verified[index - 1].RowNumber)).Any())
            {
                return false;
            }
            rows = [.. verified];
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false without changing rows whenever the event does not fit the current table; the
    /// caller then marks the table invalid.
    /// </summary>
    private static bool TryApplyConfirmedTableMutation(
        List<LineItemRow> rows, string kind, string documentId, int rowNumber,
        string? beforeJson, string? afterJson, JsonSerializerOptions json)
    {
        // Both payloads must parse and name this document. An added event therefore still needs a
        // before payload, one whose row is null.
        if (!TryReadLineItemMutation(beforeJson, json, out var before) ||
            !TryReadLineItemMutation(afterJson, json, out var after) ||
            !documentId.Equals(before.DocumentId, StringComparison.Ordinal) ||
            !documentId.Equals(after.DocumentId, StringComparison.Ordinal))
        {
            return false;
        }

        if (kind.Equals("line-item-added", StringComparison.Ordinal))
        {
            // An added row must be numbered one past the current highest, or 1 for an empty table.
            // With rows 1, 2, 4 the next accepted number is 5.
            if (before.Row != null || after.Row == null || after.Row.RowNumber != rowNumber ||
                rowNumber != (rows.Count == 0 ? 1 : rows.Max(row => row.RowNumber) + 1))
            {
                return false;
            }
            rows.Add(after.Row);
            return true;
        }

        if (before.Row == null || before.Row.RowNumber != rowNumber)
        {
            return false;
        }
        // Correction and deletion need exactly one row at that number, and it must equal the
        // event's before row. A row already changed by another event makes the event fail.
        var matches = rows.Select((row, index) => (row, index))
            .Where(item => item.row.RowNumber == rowNumber)
            .ToList();
        if (matches.Count != 1 || !LineItemRowsEqual(matches[0].row, before.Row, json))
        {
            return false;
        }

        if (kind.Equals("line-item-deleted", StringComparison.Ordinal))
        {
            if (after.Row != null) return false;
            rows.RemoveAt(matches[0].index);
            // Deletion closes the gap, so rows 1, 2, 3 minus row 2 become 1, 2. Later events must
            // then address the shifted numbers.
            for (var index = 0; index < rows.Count; index++)
            {
                rows[index] = rows[index] with { RowNumber = index + 1 };
            }
            return true;
        }

        // A correction may not move the row to another number; any other outcome is rejected.
        if (kind.Equals("line-item-correction", StringComparison.Ordinal) &&
            after.Row != null && after.Row.RowNumber == rowNumber)
        {
            rows[matches[0].index] = after.Row;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fails on blank or malformed JSON and on a blank document id, leaving an empty placeholder
    /// payload.
    /// </summary>
    private static bool TryReadLineItemMutation(
        string? json, JsonSerializerOptions options, out LineItemRowMutationPayload payload)
    {
        payload = new LineItemRowMutationPayload("", null);
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var envelope = JsonSerializer.Deserialize<LineItemRowMutationPayload>(json, options);
            if (envelope == null || string.IsNullOrWhiteSpace(envelope.DocumentId))
            {
                return false;
            }
            payload = envelope;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares rows through their JSON serialization with the shared options, so every serialized
    /// property counts. A serialization error counts as unequal.
    /// </summary>
    private static bool LineItemRowsEqual(LineItemRow left, LineItemRow right, JsonSerializerOptions json)
    {
        try
        {
            return JsonSerializer.Serialize(left, json).Equals(JsonSerializer.Serialize(right, json),
                StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return false;
        }
    }

    private static bool TryReadAddedRowTarget(
        string kind, string targetId, string? afterJson, JsonSerializerOptions json,
        out string documentId, out int rowNumber)
    {
        documentId = "";
        rowNumber = 0;
        // Requires a non-empty prefix before ":new" that matches the payload's document id. For
        // example, "inv-7:new" needs DocumentId "inv-7" and a positive row number.
        if (kind.Equals("line-item-added", StringComparison.Ordinal) &&
            targetId.EndsWith(":new", StringComparison.Ordinal) && targetId.Length > 4 &&
            TryReadLineItemMutation(afterJson, json, out var after) &&
            after.Row is { RowNumber: > 0 } row &&
            after.DocumentId.Equals(targetId[..^4], StringComparison.Ordinal))
        {
            documentId = after.DocumentId;
            rowNumber = row.RowNumber;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Splits at the last colon, so "a:b:12" gives document "a:b" and row 12. NumberStyles.None
    /// rejects signs, spaces and separators, so "doc:+3" fails, and "doc:0" and ":5" fail too.
    /// </summary>
    private static bool TryReadLineItemTarget(string targetId, out string documentId, out int rowNumber)
    {
        documentId = "";
        rowNumber = 0;
        var separator = targetId.LastIndexOf(':');
        if (separator <= 0 || separator == targetId.Length - 1 ||
            !int.TryParse(targetId.AsSpan(separator + 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out rowNumber) ||
            rowNumber <= 0)
        {
            return false;
        }
        documentId = targetId[..separator];
        return true;
    }

    /// <summary>
    /// Only touches keys already in the replay; tables first verified later in the batch are not
    /// affected.
    /// </summary>
    private static void InvalidateConfirmedTableBatch(
        Dictionary<ConfirmedTableReplayKey, ConfirmedTableReplayState> replay,
        string jobId, string batchId)
    {
        foreach (var (key, state) in replay)
        {
            if (key.JobId.Equals(jobId, StringComparison.Ordinal) &&
                key.BatchId.Equals(batchId, StringComparison.Ordinal))
            {
                state.Valid = false;
            }
        }
    }

    /// <summary>
    /// Turns confirmed tables into layout examples, using each document's first page only. A
    /// document is skipped when its JSON is malformed, it has no pages, or any confirmed row lies
    /// on another page.
    /// </summary>
    private List<ConfirmedExample> ConfirmedExamplePages(
        Dictionary<string, IReadOnlyList<LineItemRow>> confirmed, string jobId)
    {
        var examples = new List<ConfirmedExample>();
        if (confirmed.Count == 0) return examples;
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT document_id, document_json FROM batch_documents WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!confirmed.TryGetValue(reader.GetString(0), out var rows)) continue;
            DocumentResult? document;
            try
            {
                document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(1), _json);
            }
            catch (JsonException) { continue; }
            if (document == null || document.Pages == null || document.Pages.Count == 0) continue;
            var page = document.Pages[0];
            if (rows.Any(row => row.PageNumber != page.Number)) continue;
            var text = DocumentPipeline.BuildSpatialText(page);
            var anchors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Anchors are collected case-insensitively, one per line of the spatial text, so
            // repeated anchors collapse.
            foreach (var line in text.Split('\n')) anchors.Add(LayoutTableMapper.AnchorOf(line));
            examples.Add(new ConfirmedExample(
                text, anchors,
                [.. rows.Select(row => new LayoutTableMapper.MappedRow(
                    row.Description, row.Quantity, row.UnitPrice, row.Amount))]));
        }
        return examples;
    }

    internal IReadOnlyList<CorrectionRule> CorrectionRulesFor(
        SqliteTransaction? transaction, JobDefinition? job)
    {
        if (job == null) return [];
        // Tracing is on only when the variable is exactly "1". The ledger timing line is written
        // even when the cached rules are returned.
        var phaseTrace = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1";
        var ruleTimer = Stopwatch.StartNew();
        var answers = AnswerLedgerParts(transaction, job);
        var answersMs = ruleTimer.ElapsedMilliseconds;
        var tables = TablePairParts(transaction, job);
        if (phaseTrace)
            EngineLog.Write(
                $"@@CORRECTION-RULES-PHASE@@ area=ledger answers_ms={answersMs} tables_ms={ruleTimer.ElapsedMilliseconds - answersMs}");
        // The cache key changes whenever the schema version or either ledger revision changes.
        var revision = $"{job.SchemaVersion}/{answers.Revision}/{tables.Revision}";
        lock (_correctionRules)
        {
            // The lock is released between this check and the store below. Two concurrent callers
            // can both learn the rules, and the later store wins.
            if (IncrementalDerivations && _correctionRules.TryGetValue(job.Id, out var cached) &&
                cached.Revision == revision)
            {
                return cached.Rules;
            }
        }
        var phase = phaseTrace ? Stopwatch.StartNew() : null;
        // Logs the time since the previous phase and restarts the timer; it does nothing when
        // tracing is off.
        void Phase(string area)
        {
            if (phase == null) return;
            EngineLog.Write(
                $"@@CORRECTION-RULES-PHASE@@ area={EngineLogTerm.Word(area)} duration_ms={phase.ElapsedMilliseconds}");
            phase.Restart();
        }

        var pairs = CorrectionPairs(answers);
        Phase("field-pairs");
        var fieldRules = LearnFieldRules(job.Id, pairs);
        Phase("field-rules");
        var tablePairs = TablePairs(tables);
        Phase("table-pairs");
        var tableRules = CorrectionRules.LearnTables(tablePairs);
        IReadOnlyList<CorrectionRule> rules = [.. fieldRules, .. tableRules];
        Phase("table-rules");
        lock (_correctionRules)
        {
            _correctionRules[job.Id] = (revision, rules);
        }
        return rules;
    }

    /// <summary>
    /// With incremental derivations on, a (document type, field) group reuses its earlier rules
    /// only when its pairs are the same object instances, in the same order. Equal but newly
    /// created pairs trigger relearning.
    /// </summary>
    private IReadOnlyList<CorrectionRule> LearnFieldRules(
        string jobId, List<CorrectionRules.Pair> pairs)
    {
        if (!IncrementalDerivations) return CorrectionRules.Learn(pairs);
        lock (_fieldRuleGroups)
        {
            var previousGroups = _fieldRuleGroups.GetValueOrDefault(jobId)
                ?? new Dictionary<(string, string),
                    (List<CorrectionRules.Pair> Pairs, List<CorrectionRule> Rules)>();
            var currentGroups = new Dictionary<(string DocumentType, string Field),
                (List<CorrectionRules.Pair> Pairs, List<CorrectionRule> Rules)>();
            var fieldRules = new List<CorrectionRule>();
            // Groups missing from this call are dropped when the map is replaced below, so their
            // rules are not carried forward.
            foreach (var group in pairs.GroupBy(pair => (pair.DocumentType, pair.Field)))
            {
                var current = group.ToList();
                List<CorrectionRule> rules;
                if (previousGroups.TryGetValue(group.Key, out var previous) &&
                    previous.Pairs.Count == current.Count &&
                    previous.Pairs.Zip(current).All(pair => ReferenceEquals(pair.First, pair.Second)))
                {
                    rules = previous.Rules;
                }
                else
                {
                    rules = CorrectionRules.LearnGroup(group.Key.DocumentType, group.Key.Field, current);
                }
                currentGroups[group.Key] = (current, rules);
                fieldRules.AddRange(rules);
            }
            _fieldRuleGroups[jobId] = currentGroups;
            // Finish always runs over the combined rules, even when every group was reused.
            return CorrectionRules.Finish(fieldRules);
        }
    }

    /// <summary>
    /// Returns the empty record for a null job; otherwise it follows the same revision-keyed cache
    /// pattern as CorrectionRulesFor.
    /// </summary>
    internal FastReaderTrackRecord FastReaderTrackRecordFor(
        SqliteTransaction? transaction, JobDefinition? job)
    {
        if (job == null) return FastReaderTrackRecord.Empty;
        var inherited = InheritedFastReaderEvidence(transaction, job.Id);
        var ledger = AnswerLedgerParts(transaction, job);
        // Inherited evidence enters the revision only through its readings count and
        // confirmed-shapes count.
        var revision = $"{job.SchemaVersion}/{ledger.Revision}/{inherited.Readings.Count}:{inherited.ConfirmedShapes.Count}";
        lock (_fastReaderRecords)
        {
            if (IncrementalDerivations && _fastReaderRecords.TryGetValue(job.Id, out var cached) &&
                cached.Revision == revision)
            {
                return cached.Record;
            }
        }
        // Rows from all ledger parts are merged and ordered by their answer order before being
        // passed on.
        var rows = ledger.Parts.Values.SelectMany(part => part.Rows).OrderBy(row => row.Order, AnswerOrder.Comparer)
            .ToList();
        // Fast readings are filtered to non-null ones while confirmed values cover every row, so
        // the two sequences can differ in length.
        var record = FastReaderTrackRecord.Build(
            rows.Where(row => row.FastReading != null).Select(row => row.FastReading!),
            rows.Select(row => row.Confirmed), inherited, FastReaderTrackRecord.DateFieldsOf(job));
        lock (_fastReaderRecords)
        {
            _fastReaderRecords[job.Id] = (revision, record);
        }
        return record;
    }
}
