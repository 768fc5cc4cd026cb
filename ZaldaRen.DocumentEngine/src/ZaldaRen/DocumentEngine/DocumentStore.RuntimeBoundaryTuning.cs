/*
 * Reads the boundary tuning a job runs with, records which boundary methods decided committed
 * pages, and builds the page stream used to replay a batch's document boundaries. Runtime tuning
 * is read in one snapshot transaction. It is then given an adoption receipt only when a qualifying
 * adoption row matches its thresholds exactly, plus the still-applied self-apply lessons and the
 * source separation policies. The two Record methods write per-page use rows only when a receipt's
 * job and start decision agree with the page, and ReadBoundaryImprovementUse counts only uses
 * whose page still agrees. The experiment path reads the replay stream, requires the retained
 * originals, holds them open while fingerprinting, and then drops repeated copies.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// CaseRouteFor is called after ReadSnapshot has returned and is not given its transaction, so
    /// the route is read outside the snapshot that produced the rest of the tuning.
    /// </summary>
    internal BoundaryTuning RuntimeBoundaryTuningFor(string jobId) =>
        ReadSnapshot((connection, transaction) => RuntimeBoundaryTuningFor(connection, transaction, jobId))
            with
            {
                CaseRoute = CaseRouteFor(jobId)
            };
    internal async Task<BoundaryTuning> RuntimeBoundaryTuningForReadingAsync(
        string jobId,
        CancellationToken cancellationToken)
    {
        // The awaited result is discarded. The returned tuning still takes its CaseRoute from
        // CaseRouteFor in the synchronous overload.
        await FirstCaseRouteAsync(jobId, cancellationToken);
        return RuntimeBoundaryTuningFor(jobId);
    }
    private BoundaryTuning RuntimeBoundaryTuningFor(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string jobId)
    {
        var tuning = ReadBoundaryTuning(connection, transaction, jobId);
        using var adoption = connection.CreateCommand();
        adoption.Transaction = transaction;
        // Takes the newest adoption that measured at least one label and raised fitness, and whose
        // five stored thresholds equal the tuning just read. Matching is by exact value: if the
        // tuning has a start similarity of 0.82 and the only qualifying row has 0.8, no receipt is
        // attached.
        adoption.CommandText = @"SELECT adopted_at FROM job_boundary_tuning
WHERE job_id=$job AND labels_measured>0 AND fitness_after>fitness_before
  AND recurring_start_similarity=$start AND recurring_start_margin=$startMargin
  AND recurring_continuation_similarity=$continuation AND recurring_continuation_margin=$continuationMargin
  AND learned_profile_similarity=$profile
ORDER BY adopted_at DESC LIMIT 1;";
        adoption.Parameters.AddWithValue("$job", jobId);
        adoption.Parameters.AddWithValue("$start", tuning.RecurringStartSimilarity);
        adoption.Parameters.AddWithValue("$startMargin", tuning.RecurringStartMargin);
        adoption.Parameters.AddWithValue("$continuation", tuning.RecurringContinuationSimilarity);
        adoption.Parameters.AddWithValue("$continuationMargin", tuning.RecurringContinuationMargin);
        adoption.Parameters.AddWithValue("$profile", tuning.LearnedProfileSimilarity);
        // ExecuteScalar yields null when no row matches, and the as-cast also gives null for a
        // non-text value; either way the tuning is used without a RuntimeImprovement receipt.
        var adoptedAt = adoption.ExecuteScalar() as string;
        var usedTuning = adoptedAt is null ? tuning : tuning with
        {
            RuntimeImprovement = new BoundaryImprovementReceipt(jobId, adoptedAt, null)
        };
        // Lessons are replayed under tuning as read, not usedTuning, so the receipt attached above
        // does not appear in any lesson's replay configuration.
        return usedTuning with
        {
            RuntimeLessons = RuntimeBoundaryLessons(connection, transaction, jobId, tuning),
            SourceSeparationPolicies = ReadSourceSeparationPolicies(connection, transaction, jobId)
        };
    }

    // The job's self-applied boundary lessons still in force: each holds the configuration the
    // decision committed and the one it replaced, both replayed under the tuning as read.
    private IReadOnlyList<BoundaryRuntimeLesson> RuntimeBoundaryLessons(
        SqliteConnection connection, SqliteTransaction transaction, string jobId, BoundaryTuning tuning)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Keeps only self-applied decisions whose candidate is still applied, is of a boundary
        // kind, and has both snapshots. The decision id breaks ties between decisions with equal
        // timestamps, so the lesson order stays stable.
        command.CommandText = @"SELECT d.decision_id, d.before_json, d.after_json
FROM suggestion_decisions d JOIN suggestion_candidates c ON c.candidate_id=d.candidate_id
WHERE d.job_id=$job AND d.decision='self-apply' AND c.status='applied'
  AND c.kind IN ('boundary-opening','boundary-continuation')
  AND d.before_json IS NOT NULL AND d.after_json IS NOT NULL
ORDER BY d.occurred_at, d.decision_id;";
        command.Parameters.AddWithValue("$job", jobId);
        var lessons = new List<BoundaryRuntimeLesson>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var before = JsonSerializer.Deserialize<JobDefinition>(reader.GetString(1), _json);
            var after = JsonSerializer.Deserialize<JobDefinition>(reader.GetString(2), _json);
            // A snapshot that deserializes to JSON null is skipped; malformed JSON is not caught
            // and ends the read.
            if (before is null || after is null) continue;
            lessons.Add(new BoundaryRuntimeLesson(jobId, reader.GetString(0),
                ReplayConfigurationOf(after, tuning), ReplayConfigurationOf(before, tuning)));
        }
        return lessons;
    }

    /// <summary>
    /// Missing profile lists become empty. The null-forgiving operator only silences the compiler,
    /// so a null barcode text is passed on as null.
    /// </summary>
    private static BoundaryReplayConfiguration ReplayConfigurationOf(JobDefinition job, BoundaryTuning tuning) =>
        new(job.SeparationMode, job.SeparationBarcodeText!,
            job.BoundaryOpeningProfiles ?? [], job.BoundaryContinuationProfiles ?? [], tuning);

    private void RecordBoundaryImprovementUse(
        SqliteTransaction transaction, string jobId, string batchId,
        string documentId, PageResult page)
    {
        var receipt = page.BoundaryImprovementReceipt;
        // No row is written when the page carries no receipt, the receipt belongs to another job,
        // or the page's final start decision differs from the one the receipt recorded.
        if (receipt is null || receipt.JobId != jobId ||
            receipt.StartsNewDocument != page.StartsNewDocument) return;
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Inserting through a SELECT writes nothing unless the named adoption still exists with
        // measured labels and improved fitness. The conflict clause keeps one row per job, batch
        // and page, and the latest use replaces the earlier one.
        command.CommandText = @"INSERT INTO learning_boundary_improvement_uses
    (job_id,batch_id,document_id,page_number,adopted_at,starts_new_document,source_path,source_page_number)
SELECT $job,$batch,$document,$page,t.adopted_at,$starts,$source,$frame
FROM job_boundary_tuning t
WHERE t.job_id=$job AND t.adopted_at=$at AND t.labels_measured>0 AND t.fitness_after>t.fitness_before
ON CONFLICT(job_id,batch_id,page_number) DO UPDATE SET
    document_id=excluded.document_id,adopted_at=excluded.adopted_at,
    starts_new_document=excluded.starts_new_document,source_path=excluded.source_path,
    source_page_number=excluded.source_page_number;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$batch", batchId);
        command.Parameters.AddWithValue("$document", documentId);
        command.Parameters.AddWithValue("$page", page.Number);
        command.Parameters.AddWithValue("$at", receipt.AdoptedAt);
        command.Parameters.AddWithValue("$starts", page.StartsNewDocument ? 1 : 0);
        // The path is bound as DBNull.Value when it is null, so the column is stored as SQL NULL.
        command.Parameters.AddWithValue("$source", page.SourcePath ?? (object)DBNull.Value);
        // The page's source page number is bound to $frame and stored as source_page_number.
        command.Parameters.AddWithValue("$frame", page.SourcePageNumber);
        command.ExecuteNonQuery();
    }
    // Records each self-applied boundary lesson that decided this page the way it stands, one row
    // per page and lesson; a later use of the same page replaces the earlier one. A lesson that is
    // no longer applied writes nothing.
    private void RecordBoundaryLessonUse(
        SqliteTransaction transaction, string jobId, string batchId,
        string documentId, PageResult page)
    {
        // A page with no lesson receipts is treated as having none and writes nothing.
        foreach (var receipt in page.BoundaryLessonReceipts ?? [])
        {
            // Only the mismatching receipt is skipped; the remaining receipts for the page are
            // still recorded.
            if (receipt.JobId != jobId || receipt.StartsNewDocument != page.StartsNewDocument) continue;
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Both statements run in one command. The delete runs even when the insert selects no
            // row, so a decision that is no longer applied also loses any earlier use row for this
            // page.
            command.CommandText = @"DELETE FROM learning_boundary_lesson_uses
WHERE job_id=$job AND batch_id=$batch AND page_number=$page AND decision_id=$decision;
INSERT INTO learning_boundary_lesson_uses
    (job_id,batch_id,document_id,page_number,decision_id,starts_new_document,source_path,source_page_number)
SELECT $job,$batch,$document,$page,s.decision_id,$starts,$source,$frame
FROM suggestion_decisions s
JOIN suggestion_candidates c ON c.candidate_id=s.candidate_id AND c.status='applied'
WHERE s.job_id=$job AND s.decision_id=$decision AND s.decision='self-apply';";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            command.Parameters.AddWithValue("$page", page.Number);
            command.Parameters.AddWithValue("$decision", receipt.DecisionId);
            command.Parameters.AddWithValue("$starts", page.StartsNewDocument ? 1 : 0);
            command.Parameters.AddWithValue("$source", page.SourcePath ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$frame", page.SourcePageNumber);
            command.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Counts distinct methods and distinct pages among uses that still hold. A tuning use counts
    /// while its adoption still qualifies, and a lesson use counts while its decision is still
    /// applied. Both also require the page to exist in the same document, with the same start
    /// decision and the same source path and page. The IS comparison lets two NULL paths match. For
    /// example, a tuning use on pages 3 and 4 plus a lesson use on page 4 gives two methods and two
    /// pages.
    /// </summary>
    private (int BoundaryMethods, int ProcessedPages) ReadBoundaryImprovementUse(string jobId)
    {
        using var read = _readConnection.CreateCommand();
        read.CommandText = @"WITH eligible AS (
SELECT 'tuning:' || u.adopted_at AS method,u.batch_id,u.page_number
FROM learning_boundary_improvement_uses u
JOIN job_boundary_tuning t ON t.job_id=u.job_id AND t.adopted_at=u.adopted_at
JOIN batch_documents d ON d.job_id=u.job_id AND d.batch_id=u.batch_id AND d.document_id=u.document_id
JOIN batch_pages p ON p.batch_id=u.batch_id AND p.document_id=u.document_id AND p.page_number=u.page_number
WHERE u.job_id=$job AND t.labels_measured>0 AND t.fitness_after>t.fitness_before
  AND p.starts_new_document=u.starts_new_document
  AND p.source_path IS u.source_path AND p.source_page_number=u.source_page_number
UNION ALL
SELECT 'lesson:' || u.decision_id,u.batch_id,u.page_number
FROM learning_boundary_lesson_uses u
JOIN suggestion_decisions s ON s.job_id=u.job_id AND s.decision_id=u.decision_id AND s.decision='self-apply'
JOIN suggestion_candidates c ON c.candidate_id=s.candidate_id AND c.status='applied'
JOIN batch_documents d ON d.job_id=u.job_id AND d.batch_id=u.batch_id AND d.document_id=u.document_id
JOIN batch_pages p ON p.batch_id=u.batch_id AND p.document_id=u.document_id AND p.page_number=u.page_number
WHERE u.job_id=$job AND p.starts_new_document=u.starts_new_document
  AND p.source_path IS u.source_path AND p.source_page_number=u.source_page_number
)
SELECT COUNT(DISTINCT method),
    (SELECT COUNT(*) FROM (SELECT DISTINCT batch_id,page_number FROM eligible)) FROM eligible;";
        read.Parameters.AddWithValue("$job", jobId);
        using var reader = read.ExecuteReader();
        // An aggregate query without GROUP BY always returns one row, so Read succeeds and both
        // counts are 0 when nothing is eligible.
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt32(1));
    }

    internal async Task<BoundaryExperimentSource> ReadBoundaryExperimentSourceAsync(
        string jobId,
        string batchId,
        CancellationToken token = default,
        IDictionary<string, (long, DateTime, byte[])> hashCache = null)
    {
        token.ThrowIfCancellationRequested();
        var (stream, missingContextPages) = ReadSnapshot(
            (connection, transaction) => ReadBoundaryReplayStream(
                connection, transaction, jobId, batchId, token));
        var fingerprints = new List<string>();
        var locks = new List<FileStream>();
        try
        {
            // A single page without an absolute source path rejects the whole source.
            if (stream.Pages.Any(page => string.IsNullOrWhiteSpace(page.SourcePath) ||
                                         !Path.IsPathFullyQualified(page.SourcePath)))
                throw new InvalidDataException("Boundary evidence requires retained original files.");
            var missing = RetainedOriginals.Missing(stream.Pages);
            if (missing > 0) throw new InvalidDataException(
                $"Boundary evidence is shared; {missing} retained original file(s) are unavailable.");
            // Paths are normalised and compared case-insensitively, so each file is opened once
            // even when several pages share it.
            foreach (var source in stream.Pages.Select(page => Path.GetFullPath(page.SourcePath)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Each handle stays open until the finally block, so other opens of the file
                    // are limited to reading while fingerprints are computed.
                    locks.Add(new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read));
                }
                catch (Exception exception) when (exception is FileNotFoundException or
                                                              DirectoryNotFoundException)
                {
                    // This catch covers the one file being opened, so the message reports a single
                    // unavailable file.
                    throw new InvalidDataException(
                        $"Boundary evidence is shared; {1} retained original file(s) are unavailable.");
                }
            }
            // LeaveOutRepeatedCopies indexes this list by page position, so it is read as one
            // fingerprint per stream page, in page order.
            fingerprints.AddRange((await BarcodeSourceIdentity.DescribeAsync(stream.Pages, token, hashCache)).Pages);
        }
        finally { foreach (var fileLock in locks) fileLock.Dispose(); }
        // Two pages with the same fingerprint, compared case-insensitively, are treated as copies
        // of one original page.
        if (fingerprints.Distinct(StringComparer.OrdinalIgnoreCase).Count() != fingerprints.Count)
        {
            // Deleted pages are read in a second snapshot, separate from the one that built the
            // stream.
            var deletedPages = ReadSnapshot((connection, transaction) =>
                DeletedPageNumbers(connection, transaction, batchId));
            // The count is taken before trimming, so the log reports how many confirmed answers
            // were dropped with the copies.
            var confirmedStarts = stream.ConfirmedStarts.Count;
            (stream, fingerprints) = LeaveOutRepeatedCopies(
                stream, fingerprints, deletedPages, out var leftOut);
            EngineLog.Write($"Document grouping left out repeated copies of original pages batch={
                EngineLogTerm.Word(batchId)} pages={leftOut} answers={
                confirmedStarts - stream.ConfirmedStarts.Count}");
            // With fewer than two pages left there is no adjacent pair to serve as boundary
            // evidence.
            if (stream.Pages.Count < 2) throw new InvalidDataException(
                "Repeated original pages cannot supply independent boundary evidence.");
        }
        token.ThrowIfCancellationRequested();
        return new BoundaryExperimentSource(
            stream, fingerprints.AsReadOnly(), missingContextPages,
            SpentBoundaryFinalSources(jobId));
    }

    /// <summary>
    /// Keeps one page per fingerprint group. A page that has a confirmed answer is preferred, then
    /// one not deleted, then the highest page number. For example, if pages 2 and 7 share a
    /// fingerprint, neither is confirmed and 7 is deleted, page 2 is kept; if neither is deleted,
    /// page 7 is kept.
    /// </summary>
    internal static (BoundaryReplayStream Stream, List<string> Fingerprints)
        LeaveOutRepeatedCopies(BoundaryReplayStream stream, IReadOnlyList<string> fingerprints,
            IReadOnlySet<int> deletedPages, out int leftOut)
    {
        var keep = new HashSet<int>();
        foreach (var group in stream.Pages
            .Select((page, index) => (page, index))
            .GroupBy(item => fingerprints[item.index], StringComparer.OrdinalIgnoreCase))
        {
            var kept = group
                .OrderByDescending(item => stream.ConfirmedStarts.ContainsKey(item.page.Number))
                .ThenByDescending(item => !deletedPages.Contains(item.page.Number))
                .ThenByDescending(item => item.page.Number)
                .First();
            keep.Add(kept.index);
        }
        leftOut = stream.Pages.Count - keep.Count;
        var pages = new List<PageResult>();
        var prints = new List<string>();
        // Starts from the source starts that name a stream page; the intersection after the loop
        // drops any whose page was left out.
        var keptSourceStarts = new HashSet<int>(stream.SourceStarts.Where(number =>
            stream.Pages.Any(page => page.Number == number)));
        var keptConfirmedStarts = new Dictionary<int, bool>();
        bool pendingAcquisitionStart = false;
        for (var index = 0; index < stream.Pages.Count; index++)
        {
            var page = stream.Pages[index];
            // The next kept page is flagged only when a page has already been kept, so dropping
            // the first page flags nothing.
            if (!keep.Contains(index)) { pendingAcquisitionStart = pages.Count > 0; continue; }
            // A kept page that follows a dropped one becomes a source start with a single "New
            // acquisition" reason, and its confirmed answer is dropped because its left neighbour
            // changed. For pages 1, 2 and 3 with page 2 dropped, page 3 is flagged. Other
            // confirmed answers are carried over only after the first kept page, since that page
            // has no left neighbour.
            if (pendingAcquisitionStart)
            {
                keptSourceStarts.Add(page.Number);
                if (page.BoundaryReasons?.Contains("New acquisition") != true)
                {
                    page = page with
                    {
                        BoundaryReasons = [.. page.BoundaryReasons ?? [], "New acquisition"]
                    };
                }
            }
            else if (pages.Count > 0 &&
                     stream.ConfirmedStarts.TryGetValue(page.Number, out var confirmedAdjacentStart))
                keptConfirmedStarts[page.Number] = confirmedAdjacentStart;
            // The flag is cleared after every kept page, so it affects only the first kept page
            // after a gap.
            pendingAcquisitionStart = false;
            pages.Add(page);
            prints.Add(fingerprints[index]);
        }
        keptSourceStarts.IntersectWith(pages.Select(page => page.Number));
        return (stream with { Pages = pages.AsReadOnly(), SourceStarts = keptSourceStarts,
            ConfirmedStarts = keptConfirmedStarts }, prints);
    }

    /// <summary>
    /// Rebuilds a batch's page order from its stored result together with its retained
    /// boundary-context pages. It collects start answers that must be honoured, plus directed
    /// answers from verified observations whose adjacency still holds, and returns a count of pages
    /// missing from the stream.
    /// </summary>
    private (BoundaryReplayStream Stream, int MissingContextPages) ReadBoundaryReplayStream(
        SqliteConnection connection, SqliteTransaction transaction, string jobId, string batchId,
        CancellationToken token)
    {
        using var readCommand = connection.CreateCommand();
        readCommand.Transaction = transaction;
        readCommand.CommandText = "SELECT result_json FROM batches WHERE job_id=$job AND batch_id=$batch;";
        readCommand.Parameters.AddWithValue("$job", jobId);
        readCommand.Parameters.AddWithValue("$batch", batchId);
        var json = readCommand.ExecuteScalar() as string;
        var result = json is not null ? JsonSerializer.Deserialize<ProcessResult>(json, _json) : null;
        if (result is null) throw new InvalidDataException(
            "The boundary stream is unavailable.");
        // Visible pages are sorted by number; adjacency checks below look up the left neighbour by
        // position in this array.
        var visiblePages = HydrateHistoricalBatch(
                result, connection, transaction)
            .Documents.SelectMany(document => document.Pages)
            .OrderBy(page => page.Number).ToArray();
        var retainedBoundaryPages = new List<PageResult>();
        using (var context = connection.CreateCommand())
        {
            context.Transaction = transaction;
            context.CommandText = "SELECT page_number,page_json FROM batch_boundary_context WHERE batch_id=$batch ORDER BY page_number;";
            context.Parameters.AddWithValue("$batch", batchId);
            using var reader = context.ExecuteReader();
            while (reader.Read())
            {
                var page = JsonSerializer.Deserialize<PageResult>(reader.GetString(1), _json);
                // A context page must be blank or a break sheet, match its row's page number, and
                // not duplicate a visible page; otherwise the page could belong to two places.
                if (page is null || (!page.Blank && !BreakSheetPages.IsSheet(page)) ||
                    page.Number != reader.GetInt32(0) ||
                    visiblePages.Any(visible => visible.Number == page.Number))
                    throw new InvalidDataException("Retained boundary context has ambiguous page ownership.");
                retainedBoundaryPages.Add(page);
            }
        }
        var pages = visiblePages.Concat(retainedBoundaryPages).OrderBy(page => page.Number).ToArray();
        // Duplicate numbers would make positions ambiguous, and fewer than two pages have no
        // boundary to replay.
        if (pages.Length < 2 ||
            pages.Select(page => page.Number).Distinct().Count() != pages.Length)
            throw new InvalidDataException(
                "The boundary stream has missing or ambiguous page ownership.");
        // Any reason that begins with "Source " marks the page as a confirmed start.
        var confirmed = pages.Where(page => page.BoundaryReasons?.Any(reason =>
            reason.StartsWith("Source ", StringComparison.Ordinal)) == true)
            .Select(page => page.Number).ToHashSet();
        foreach (var acquisition in pages.Where(page =>
            page.BoundaryReasons?.Contains("New acquisition") == true))
        {
            confirmed.Add(acquisition.Number);
            // When the acquisition page is visible this finds the page itself. When it is a
            // retained context page, this finds the first visible page after it. For example, with
            // an acquisition on retained blank page 4 and visible pages 3 and 5, both 4 and 5 are
            // confirmed.
            var next = visiblePages.FirstOrDefault(page => page.Number >= acquisition.Number);
            if (next is not null) confirmed.Add(next.Number);
        }
        var directed = new Dictionary<int, bool>();
        // These sets are loaded lazily, at most once each, and only when a row needs them.
        HashSet<int> postCommitDeletedPages = null;
        HashSet<int> everDeletedPages = null;
        using var confirmations = connection.CreateCommand();
        confirmations.Transaction = transaction;
        // Column 6 comes from TeachesBoundary; a row with a 0 there is skipped below.
        confirmations.CommandText = $@"SELECT left_page_number,right_page_number,verified_start,verification_source,verified_at,features_json,
       {TeachesBoundary("boundary_observations", "$job")}
FROM boundary_observations WHERE job_id=$job AND batch_id=$batch;";
        confirmations.Parameters.AddWithValue("$job", jobId);
        confirmations.Parameters.AddWithValue("$batch", batchId);
        using var confirmed_rows = confirmations.ExecuteReader();
        while (confirmed_rows.Read())
        {
            token.ThrowIfCancellationRequested();
            var right = confirmed_rows.GetInt32(1);
            // Reasons are applied before the verification checks, so a "Source " reason confirms
            // the right page even when the row is skipped afterwards.
            using var features = JsonDocument.Parse(confirmed_rows.GetString(5));
            var kept = false;
            if (features.RootElement.TryGetProperty("reasons", out var reasons) &&
                reasons.ValueKind == JsonValueKind.Array)
            {
                foreach (var reason in reasons.EnumerateArray())
                    if (reason.ValueKind == JsonValueKind.String && reason.GetString() is { } text)
                    {
                        if (text.StartsWith("Source ", StringComparison.Ordinal)) confirmed.Add(right);
                        else if (text == "New acquisition") kept = true;
                    }
            }
            if (confirmed_rows.IsDBNull(2) || confirmed_rows.IsDBNull(3) ||
                confirmed_rows.IsDBNull(4) || confirmed_rows.GetInt32(6) == 0) continue;
            // Only these verification sources turn an observation into a directed answer.
            if (confirmed_rows.GetString(3) is not ("boundary-split" or "boundary-merge" or
                "boundary-undo" or "boundary-verified" or "document-confirmed" or
                "document-type-verified" or "field-value-correction" or "document-type-correction" or
                "field-value-verified")) continue;
            // The right page must be visible and have a visible page before it; an index of 0 or
            // -1 is rejected. Retained context pages are not counted as neighbours.
            var index = Array.FindIndex(visiblePages, page => page.Number == right);
            if (index <= 0) throw new InvalidDataException(
                $"A confirmed boundary no longer has its original adjacency.");
            var left = visiblePages[index - 1].Number;
            var startsNewDocument = confirmed_rows.GetInt32(2) != 0;
            // A "continues" answer is dropped when its current left neighbour was deleted after
            // commit.
            if (!startsNewDocument && (postCommitDeletedPages ??=
                DeletedPageNumbers(connection, transaction, batchId)).Contains(left))
                continue;
            // When the recorded left page differs from the current one, a row with "New
            // acquisition" whose current left page is later than the recorded one keeps only a
            // start answer. Otherwise the row is skipped if either page was ever deleted, and the
            // adjacency is rejected if neither was.
            if (left != confirmed_rows.GetInt32(0))
            {
                if (kept && left > confirmed_rows.GetInt32(0))
                {
                    // Dictionary.Add throws if a second row supplies an answer for the same right
                    // page.
                    if (startsNewDocument) directed.Add(right, startsNewDocument);
                    continue;
                }
                everDeletedPages ??= EverDeletedPageNumbers(connection, transaction, batchId);
                if (everDeletedPages.Contains(left) ||
                    everDeletedPages.Contains(confirmed_rows.GetInt32(0))) continue;
                throw new InvalidDataException(
                    $"A confirmed boundary no longer has its original adjacency.");
            }
            directed.Add(right, startsNewDocument);
        }
        // Counts the numbers absent below the last page, assuming numbering starts at 1. For
        // example, pages 1, 2, 4, 5 and 7 give 7 - 5 = 2.
        var missingPageNumbers = pages[^1].Number - pages.Length;
        // Takes the larger of the reported removed blanks less the retained context pages, and the
        // gap count. For example, 3 removed with 1 retained gives 2, and a gap count of 2 also
        // gives 2. The value is returned as the missing context page count.
        var blankPagesRemoved = Math.Max(
            Math.Max(0, result.BlankPagesRemoved.GetValueOrDefault() - retainedBoundaryPages.Count),
            missingPageNumbers);
        return (new BoundaryReplayStream(batchId, pages.AsReadOnly(), confirmed, directed),
            blankPagesRemoved);
    }
}
