/*
 * Manages per-job calibration of a learning stance and the undoing of boundary lesson regroupings,
 * all kept in the store's SQLite connection. Calibration is a start/end pair with an end reason
 * inside the stance; SetCalibration and EndCalibrationWhenReady rewrite it through
 * ChangeStoredStance inside a transaction. Readiness takes the twenty newest person confirmations
 * that still count, allows at most two changed documents among them, and then asks for a per-type
 * check. Undo reads the applied regroupings of one candidate, groups them by batch, swaps
 * unchanged groupings back to the documents they replaced and records an outcome on every record.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Data;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private static DocumentResult WithSources(
        DocumentResult document,
        IReadOnlyDictionary<int, string> sourceByPage)
    {
        // Each page's source path is looked up by page number, blanks are dropped, and duplicates
        // differing only in letter case collapse to the first spelling, so page order decides
        // which path comes first.
        List<string> sources = document.Pages
            .Select(page => sourceByPage.GetValueOrDefault(page.Number))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A single page without an entry fails the whole document, even when other pages supply
        // paths.
        if (sources.Count == 0 || document.Pages.Any(page => !sourceByPage.ContainsKey(page.Number)))
            throw new InvalidDataException("The pages are missing their source-file history.");
        // With paths a.pdf, b.pdf and c.pdf the name becomes "a.pdf + 2 files"; with one path it
        // is just that file name.
        return document with
        {
            SourcePath = sources[0],
            SourcePaths = sources,
            SourceName = sources.Count == 1
                ? Path.GetFileName(sources[0])
                : $"{Path.GetFileName(sources[0])} + {sources.Count - 1} files",
        };
    }

    /// <summary>Runs of documents that differ between <paramref name="before"/> and
    /// <paramref name="after"/>, each run ending where both sides end on the same page.</summary>
    private static IReadOnlyList<LessonRegion> ChangedRegions(
        IReadOnlyList<DocumentResult> before,
        IReadOnlyList<DocumentResult> after)
    {
        // Two documents count as equal only when both the id and the exact page-number list match,
        // so the same id regrouped over other pages starts a region.
        static string Key(DocumentResult document) => $"{document.Id}:{string.Join(",", document.Pages.Select(page => page.Number))}";
        // The run's end is the last page of its last document, which assumes each document's pages
        // are in ascending order.
        static int Last(List<DocumentResult> run) => run[^1].Pages[^1].Number;
        var regions = new List<LessonRegion>();
        int b = 0, a = 0;
        while (b < before.Count && a < after.Count)
        {
            // Identical documents on both sides are skipped in step, so regions hold only
            // differences.
            if (Key(before[b]) == Key(after[a])) { b++; a++; continue; }
            var oldRun = new List<DocumentResult> { before[b++] };
            var newRun = new List<DocumentResult> { after[a++] };
            // The side that ends earlier takes its next document until both end on the same page.
            // With before D1[1,2], D2[3] and after D3[1], D4[2,3]: new ends at 1, so D4 is added
            // (ends 3); old ends at 2, so D2 is added (ends 3); the region is [D1,D2] against
            // [D3,D4].
            while (Last(oldRun) != Last(newRun))
            {
                if (Last(oldRun) < Last(newRun)) oldRun.Add(before[b++]);
                else newRun.Add(after[a++]);
            }
            regions.Add(new LessonRegion(oldRun, newRun));
        }
        return regions;
    }

    /// <summary>Undo the lesson regroupings of one boundary candidate that are still present.
    /// A grouping touched since it was applied is left alone. Returns the document count
    /// restored, so a caller distinguishes a real undo from a no-op.</summary>
    private int RestoreBoundaryLessonRegroupings(
        SqliteTransaction transaction, string jobId, string candidateId)
    {
        // Records are read fully before any change, so the reader is closed before later commands
        // on the same transaction write to the same table.
        var applied = new List<(string RegroupingId, string BatchId, string ReplacedJson, string GroupingJson)>();
        using (SqliteCommand command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Only records still marked 'applied' are taken, oldest first; rowid breaks ties
            // between records applied at the same instant.
            command.CommandText =
                """
                SELECT regrouping_id, batch_id, replaced_json, grouping_json FROM boundary_lesson_regroupings
                WHERE job_id = $job AND candidate_id = $candidate AND outcome = 'applied'
                ORDER BY applied_at, rowid;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$candidate", candidateId);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                applied.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }
        int restored = 0;
        // One timestamp serves every outcome written by this call.
        string now = DateTimeOffset.UtcNow.ToString("O");
        // Writes the outcome of one record; every applied record ends as 'restored',
        // 'kept-batch-gone' or 'kept-touched-since'.
        void Mark(string id, string outcome)
        {
            using SqliteCommand mark = _connection.CreateCommand();
            mark.Transaction = transaction;
            mark.CommandText = "UPDATE boundary_lesson_regroupings SET outcome = $outcome, outcome_at = $at WHERE regrouping_id = $id;";
            mark.Parameters.AddWithValue("$outcome", outcome);
            mark.Parameters.AddWithValue("$at", now);
            mark.Parameters.AddWithValue("$id", id);
            mark.ExecuteNonQuery();
        }
        // Records of one batch share a single load and at most a single save of that batch.
        foreach (var group in applied.GroupBy(record => record.BatchId, StringComparer.Ordinal))
        {
            using SqliteCommand loadBatch = _connection.CreateCommand();
            loadBatch.Transaction = transaction;
            loadBatch.CommandText = "SELECT result_json FROM batches WHERE job_id = $job AND batch_id = $batch;";
            loadBatch.Parameters.AddWithValue("$job", jobId);
            loadBatch.Parameters.AddWithValue("$batch", group.Key);
            string? batchJson = loadBatch.ExecuteScalar() as string;
            var loaded = HydrateBatch(
                batchJson is null ? null : JsonSerializer.Deserialize<ProcessResult>(batchJson, _json),
                _connection, transaction);
            // When the batch has no stored result, none of its records can be undone, and each is
            // marked so it is not tried again.
            if (loaded is null)
            {
                foreach (var record in group) Mark(record.RegroupingId, "kept-batch-gone");
                continue;
            }
            LessonGates gates = ReadLessonGates(transaction, jobId, loaded);
            // The working list is changed in place, so a later record of the same batch sees the
            // documents put back by an earlier one.
            var documents = loaded.Documents.ToList();
            bool changed = false;
            foreach (var record in group)
            {
                LessonGrouping[] grouping = JsonSerializer.Deserialize<LessonGrouping[]>(record.GroupingJson, _json) ?? [];
                DocumentResult[] replacement = JsonSerializer.Deserialize<DocumentResult[]>(record.ReplacedJson, _json) ?? [];
                // The grouping is located by the id of its first document; an empty grouping gives
                // -1 and is never restored.
                int start = grouping.Length == 0 ? -1 : documents.FindIndex(document => document.Id == grouping[0].Id);
                // A restore needs the grouping to still lie in one contiguous run, with each
                // document's id and page numbers unchanged, and a non-empty replacement to put
                // back.
                bool currentMatches = start >= 0 && replacement.Length > 0
                    && start + grouping.Length <= documents.Count
                    && grouping.Select((expected, offset) => new { expected, actual = documents[start + offset] })
                        .All(pair => pair.actual.Id == pair.expected.Id
                            && pair.actual.Pages.Select(page => page.Number).SequenceEqual(pair.expected.Pages));
                // Any answered page of the grouping other than its very first page blocks the
                // undo; the first page alone does not.
                bool youTouchedIt = currentMatches && grouping.SelectMany(item => item.Pages).Skip(1).Any(gates.Answered.Contains);
                // A grouping that moved, was answered or holds a document the gates forbid
                // changing stays as it is.
                if (!currentMatches || youTouchedIt
                    || documents.Skip(start).Take(grouping.Length).Any(document => !gates.MayChange(document)))
                {
                    Mark(record.RegroupingId, "kept-touched-since");
                    continue;
                }
                // The grouping's documents are swapped for the saved replacement at the same
                // position, so the count may grow or shrink.
                documents.RemoveRange(start, grouping.Length);
                documents.InsertRange(start, replacement);
                restored += replacement.Length;
                changed = true;
                Mark(record.RegroupingId, "restored");
            }
            // The batch is written back only when at least one record of it was restored.
            if (changed)
                SaveBatch(transaction, jobId, loaded with { Documents = documents },
                    null, null, null, false, null, false);
        }
        if (applied.Count > 0)
            EngineLog.Write($"Boundary lesson undone in open work job={EngineLogTerm.Word(jobId)} candidate={EngineLogTerm.Word(candidateId)} regroupings={applied.Count} documents_restored={restored}");
        // Zero means nothing changed, including when no applied records were found.
        return restored;
    }

    /// <summary>
    /// Lists the job's regroupings newest first, each as page-number lists of the documents
    /// replaced and of the grouping applied.
    /// </summary>
    internal IReadOnlyList<BoundaryLessonRegrouping> ListBoundaryLessonRegroupings(string jobId, int limit = 200)
    {
        using Guard guard = Enter();
        using SqliteCommand command = _connection.CreateCommand();
        command.CommandText =
            """
            SELECT batch_id, candidate_id, decision_id, kind, replaced_json, grouping_json, applied_at, outcome, outcome_at
            FROM boundary_lesson_regroupings WHERE job_id = $job ORDER BY applied_at DESC, rowid DESC LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        // The limit is held to 1..1000, so 0 reads one record and 5000 reads 1000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        using SqliteDataReader reader = command.ExecuteReader();
        var records = new List<BoundaryLessonRegrouping>();
        while (reader.Read())
        {
            DocumentResult[] replaced = JsonSerializer.Deserialize<DocumentResult[]>(reader.GetString(4), _json) ?? [];
            LessonGrouping[] grouping = JsonSerializer.Deserialize<LessonGrouping[]>(reader.GetString(5), _json) ?? [];
            records.Add(new BoundaryLessonRegrouping(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                replaced.Select(document => (IReadOnlyList<int>)[.. document.Pages.Select(page => page.Number)]).ToArray(),
                grouping.Select(item => (IReadOnlyList<int>)item.Pages).ToArray(),
                reader.GetString(6), reader.GetString(7), reader.GetString(8)));
        }
        return records;
    }

    /// <summary>Earlier pages like this one, read from a snapshot.</summary>
    public BoundaryLookalikes BoundaryPagesLike(string jobId, string batchId, int pageNumber) =>
        ReadSnapshot((connection, transaction) =>
            ReadBoundaryLookalikes(connection, transaction, jobId, batchId, pageNumber));

    /// <summary>True when calibration has started and has not ended.</summary>
    internal static bool IsCalibrating(LearningStance? stance) =>
        stance is { CalibrationStartedAt: not null, CalibrationEndedAt: null };

    /// <summary>The stance with a fresh start of calibration; the end is cleared as well.</summary>
    internal static LearningStance CalibrationStarted(LearningStance? stance, DateTimeOffset at) => stance switch
    {
        null => new(null, null, null, null, null, null, null) { CalibrationStartedAt = at, },
        _ => stance with { CalibrationStartedAt = at, CalibrationEndedAt = null, CalibrationEndedBy = null },
    };

    /// <summary>A job on autopilot keeps the stance; any other new job starts calibrating.</summary>
    internal static LearningStance NewJobStance(LearningStance? stance, ReviewPolicy? policy, DateTimeOffset at) =>
        policy?.OnAutopilot() == true ? stance : CalibrationStarted(stance, at);

    /// <summary>
    /// Keeps the start time and records when calibration ended and why.
    /// </summary>
    private static LearningStance CalibrationEnded(LearningStance stance, DateTimeOffset at, string by) =>
        stance with { CalibrationEndedAt = at, CalibrationEndedBy = by };

    /// <summary>The requested stance unchanged when its calibration facts match the stored ones;
    /// otherwise the requested stance with the stored calibration facts, or null when nothing
    /// else is left in it.</summary>
    private static LearningStance? WithStoredCalibration(LearningStance? requested, LearningStance? stored)
    {
        // Equal facts, including all of them null on both sides, return the requested stance
        // untouched.
        if (requested?.CalibrationStartedAt == stored?.CalibrationStartedAt
            && requested?.CalibrationEndedAt == stored?.CalibrationEndedAt
            && requested?.CalibrationEndedBy == stored?.CalibrationEndedBy)
            return requested;
        // Otherwise the stored facts overwrite the requested ones; a null request starts from an
        // all-null stance.
        LearningStance calibrationPair = (requested ?? new LearningStance(null, null, null, null, null, null, null)) with
        {
            CalibrationStartedAt = stored?.CalibrationStartedAt,
            CalibrationEndedAt = stored?.CalibrationEndedAt,
            CalibrationEndedBy = stored?.CalibrationEndedBy,
        };
        // Record equality makes a stance with every member null come back as null, so storing
        // nothing stays nothing.
        return calibrationPair == new LearningStance(null, null, null, null, null, null, null)
            ? null : calibrationPair;
    }

    /// <summary>Start or stop calibration for one job.</summary>
    public JobDefinition SetCalibration(string jobId, bool on)
    {
        using Guard guard = Enter();
        using SqliteTransaction transaction = _connection.BeginTransaction();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Calibration changes only when its state differs from the request, so starting twice
        // keeps the first start time.
        JobDefinition changed = ChangeStoredStance(transaction, jobId, stance =>
            IsCalibrating(stance) == on
                ? stance
                : on ? CalibrationStarted(stance, now) : CalibrationEnded(stance, now, CalibrationEndedByOperator));
        transaction.Commit();
        // The job is read again after commit; the value returned by the change stands in only when
        // that read finds nothing.
        return ReadJob(jobId) ?? changed;
    }

    /// <summary>Ends calibration once the job is ready. Refuses a job that is not
    /// calibrating, so the ordinary path costs one read and no transaction.</summary>
    public bool EndCalibrationWhenReady(string jobId)
    {
        using Guard guard = EnterBesideConfirmations(jobId);
        // A job that is not calibrating, or that is missing, returns false before the readiness
        // queries run.
        if (!IsCalibrating(ReadStoredJob(null, jobId)?.LearningStance)) return false;
        if (!CalibrationReady(jobId)) return false;
        using SqliteTransaction transaction = _connection.BeginTransaction();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The state is checked again inside the transaction, so calibration ended since the first
        // check is not ended a second time with a new time.
        ChangeStoredStance(transaction, jobId, stance => IsCalibrating(stance)
            ? CalibrationEnded(stance, now, CalibrationEndedByReady)
            : stance);
        transaction.Commit();
        EngineLog.Write($"Calibration ended by itself: the job is ready.");
        return true;
    }

    /// <summary>The last twenty confirmations by a person, of which at most two may have
    /// been changed since, and every confirmed type confirmed often enough.</summary>
    internal bool CalibrationReady(string jobId)
    {
        using Guard guard = Enter();
        // Twenty recent confirmations are needed, and a third changed document among them fails
        // the check.
        const int wanted = 20, allowed = 2;
        var recent = RecentPersonConfirmations(jobId, wanted);
        if (recent.Count < wanted) return false;
        int changed = 0;
        foreach (PersonConfirmation confirmed in recent)
            if (ChangedSinceArrival(jobId, confirmed) && ++changed > allowed)
                return false;
        // Only when the recent confirmations pass does the per-type check decide the result.
        return EveryConfirmedTypeConfirmedEnough(jobId);
    }

    /// <summary>Whether a confirmed document was changed since its confirmation.</summary>
    internal bool CalibrationDocumentChanged(string jobId, string batchId, string documentId)
    {
        using Guard guard = Enter();
        // A bare confirmation is built from the ids, so the same edit and boundary checks as
        // readiness apply.
        return ChangedSinceArrival(jobId, new PersonConfirmation(documentId, batchId));
    }

    /// <summary>Forgets the cached type check for the job.</summary>
    internal void ForgetCalibrationTypeCheck(string jobId) => _calibrationTypesShort.TryRemove(jobId, out _);

    /// <summary>The last <paramref name="wanted"/> confirmations <em>by a person</em>,
    /// newest first, each document once. A confirmation withdrawn later, or one of a
    /// document deleted since, does not count; confirmations by the automatic reviewer
    /// are left out.</summary>
    private List<PersonConfirmation> RecentPersonConfirmations(string jobId, int wanted)
    {
        var recent = new List<PersonConfirmation>(wanted);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        using SqliteCommand confirmed = _connection.CreateCommand();
        // Missing or invalid metadata gives NULL, and IS NOT counts NULL as differing, so such
        // confirmations count as by a person.
        confirmed.CommandText =
            """
            SELECT target_id, batch_id, occurred_at FROM correction_events
            WHERE job_id=$job AND kind='document-confirmed' AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'
            ORDER BY occurred_at DESC;
            """;
        confirmed.Parameters.AddWithValue("$job", jobId);
        using SqliteCommand withdrawn = _connection.CreateCommand();
        // The target id is compared up to its first colon, so "doc7:total" matches document
        // "doc7"; a blank target becomes NULL and matches nothing.
        withdrawn.CommandText =
            """
            SELECT 1 FROM correction_events
            WHERE (CASE WHEN TRIM(target_id)='' THEN NULL WHEN instr(target_id,':')>0 THEN substr(target_id,1,instr(target_id,':')-1) ELSE target_id END)=$document AND job_id=$job AND kind='confirmation-withdrawn' AND occurred_at > $at
            LIMIT 1;
            """;
        withdrawn.Parameters.AddWithValue("$job", jobId);
        // The withdrawal and deletion commands are prepared once and only their parameter values
        // change per row.
        SqliteParameter withdrawnDocument = withdrawn.Parameters.Add("$document", SqliteType.Text);
        SqliteParameter stampedAt = withdrawn.Parameters.Add("$at", SqliteType.Text);
        using SqliteCommand deleted = _connection.CreateCommand();
        deleted.CommandText =
            """
            SELECT 1 FROM batch_documents
            WHERE job_id=$job AND batch_id=$batch AND document_id=$document AND workflow_state='deleted'
            LIMIT 1;
            """;
        deleted.Parameters.AddWithValue("$job", jobId);
        SqliteParameter deletedBatch = deleted.Parameters.Add("$batch", SqliteType.Text);
        SqliteParameter deletedDocument = deleted.Parameters.Add("$document", SqliteType.Text);
        using SqliteDataReader reader = confirmed.ExecuteReader();
        // Reading stops as soon as enough confirmations are collected.
        while (recent.Count < wanted && reader.Read())
        {
            string documentId = reader.GetString(0);
            // Only the newest confirmation of a document is weighed; if it was withdrawn or
            // deleted, older confirmations of that document are skipped too.
            if (!seen.Add(documentId)) continue;
            withdrawnDocument.Value = documentId;
            stampedAt.Value = reader.GetString(2);
            // Only a withdrawal recorded after this confirmation cancels it.
            if (withdrawn.ExecuteScalar() is not null) continue;
            // A document deleted after its confirmation is no calibration evidence.
            deletedBatch.Value = reader.GetString(1); deletedDocument.Value = documentId;
            if (deleted.ExecuteScalar() is not null) continue;
            recent.Add(new PersonConfirmation(documentId, reader.GetString(1)));
        }
        return recent;
    }

    /// <summary>Whether the person changed this document after saying yes to it, or a
    /// verified boundary answer changed how its pages were grouped.</summary>
    private bool ChangedSinceArrival(string jobId, PersonConfirmation confirmed)
    {
        using (SqliteCommand edited = _connection.CreateCommand())
        {
            // Any edit of the listed kinds on the document by anyone other than the automatic
            // reviewer counts, with no time limit.
            edited.CommandText =
                """
                SELECT 1 FROM correction_events
                WHERE (CASE WHEN TRIM(target_id)='' THEN NULL WHEN instr(target_id,':')>0 THEN substr(target_id,1,instr(target_id,':')-1) ELSE target_id END)=$document AND job_id=$job AND kind IN ('field-value-correction','document-type-correction','line-item-correction','line-item-added','line-item-deleted','boundary-split','boundary-merge','page-removed','page-turned') AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'
                LIMIT 1;
                """;
            edited.Parameters.AddWithValue("$document", confirmed.DocumentId);
            edited.Parameters.AddWithValue("$job", jobId);
            if (edited.ExecuteScalar() is not null) return true;
        }
        long first, after;
        using (SqliteCommand bounds = _connection.CreateCommand())
        {
            // The lowest and highest page numbers are read from the stored document JSON.
            bounds.CommandText =
                """
                SELECT MIN(json_extract(page.value, '$.number')), MAX(json_extract(page.value, '$.number'))
                FROM batch_documents document, json_each(document.document_json, '$.pages') page
                WHERE document.job_id=$job AND document.batch_id=$batch AND document.document_id=$document;
                """;
            bounds.Parameters.AddWithValue("$job", jobId);
            bounds.Parameters.AddWithValue("$batch", confirmed.BatchId);
            bounds.Parameters.AddWithValue("$document", confirmed.DocumentId);
            using SqliteDataReader read = bounds.ExecuteReader();
            // A missing document, or one with no pages, is treated as unchanged.
            if (!read.Read() || read.IsDBNull(0)) return false;
            first = read.GetInt64(0); after = read.GetInt64(1);
        }
        using SqliteCommand drawn = _connection.CreateCommand();
        // A verified boundary answer disagreeing with the prediction counts when it makes the
        // first page or the page after the document a start, or makes any later page inside the
        // document a continuation.
        drawn.CommandText =
            """
            SELECT 1 FROM boundary_observations
            WHERE job_id=$job AND batch_id=$batch AND right_page_number BETWEEN $first AND $after
              AND verified_start IS NOT NULL AND verified_start <> predicted_start
              AND ((right_page_number IN ($first, $after) AND verified_start=1)
                OR (right_page_number > $first AND right_page_number < $after AND verified_start=0))
            LIMIT 1;
            """;
        drawn.Parameters.AddWithValue("$job", jobId);
        drawn.Parameters.AddWithValue("$batch", confirmed.BatchId);
        drawn.Parameters.AddWithValue("$first", first);
        // The page after the document's last page is passed as $after; for pages 4 to 6 the edges
        // are 4 and 7 and the inside pages are 5 and 6.
        drawn.Parameters.AddWithValue("$after", after + 1);
        return drawn.ExecuteScalar() is not null;
    }
}
