/*
 * Handles start questions on batch documents in a SQLite store after a page join, and overlays
 * stored review marks onto batches that are read back. SaveJoinLookalikeQuestions first releases
 * questions whose page opens a document again. It then passes those documents on to be questioned
 * about breaks that resemble the joined one, which are ranked by header terms read from boundary
 * observations. Finally it rewrites every affected row inside one transaction, re-settling its
 * review state. Other helpers overlay stored question and confirmation marks onto a batch, read
 * the joined page from a merge correction, and decide when reconciliation runs at once.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Optional callback that tests can set; it is null unless assigned.
    /// </summary>
    internal Action? BeforeAbsorbIndexReadForTests { get; set; }

    /// <summary>
    /// Returns how many documents were newly held for review and the ids of every released or asked
    /// document. It returns (0, []) without opening a transaction or reading the job when nothing
    /// changed.
    /// </summary>
    private (int Asked, IReadOnlyList<string> Rewritten) SaveJoinLookalikeQuestions(string jobId, ProcessResult saved, int? joinedPage)
    {
        // Release runs before asking, so the ask step works on documents whose stale questions are
        // already cleared.
        var (documents, released) = ReleaseJoinLookalikes(saved.Documents.ToList());
        IReadOnlyList<string> asked = [];
        var askedCount = 0;
        if (joinedPage is int page)
        {
            (documents, asked, askedCount) = AskAboutJoinLookalikes(jobId, saved.BatchId, documents, page);
        }

        if (released.Count == 0 && asked.Count == 0)
        {
            return (0, []);
        }

        // A missing job throws before any write, so no partial rewrite is left behind.
        JobDefinition job = ReadJob(jobId) ?? throw new InvalidDataException("That job no longer exists.");
        // Only the question fields are taken from the in-memory documents; each row's stored JSON
        // remains the base for the rewrite.
        var questions = documents
            .Where(document => released.Contains(document.Id) || asked.Contains(document.Id))
            .ToDictionary(
                document => document.Id,
                document => (document.StartQuestionedPage, document.StartQuestionedBy),
                StringComparer.Ordinal);

        using SqliteTransaction transaction = _connection.BeginTransaction(deferred: false);
        foreach (var (documentId, (questionedPage, questionedBy)) in questions)
        {
            // Every rewrite shares one non-deferred transaction, so the batch's questions are
            // committed together or not at all.
            RewriteStartQuestion(transaction, job, saved.BatchId, documentId, questionedPage, questionedBy);
        }

        transaction.Commit();
        return (askedCount, [.. questions.Keys]);
    }

    /// <summary>
    /// Releases the start questions a join raised once the joined page opens a document again:
    /// the join they asked about no longer stands.
    /// </summary>
    private static (List<DocumentResult> Documents, List<string> Released) ReleaseJoinLookalikes(List<DocumentResult> documents)
    {
        // Collects the first page number of every document that has pages; documents with no pages
        // add nothing.
        var release = new StartQuestionRelease
        {
            openings = documents.Where(document => document.Pages.Count > 0)
                .Select(document => document.Pages[0].Number).ToHashSet(),
            released = [],
        };
        return ([.. documents.Select(release.Release)], release.released);
    }

    /// <summary>
    /// After a join at <paramref name="joinedPage"/>, asks about the batch's other page breaks that
    /// look like the one joined: up to <see cref="JoinLookalikeAsks"/> documents opening on an
    /// unverified break whose pages resemble the joined break's are questioned, most alike first.
    /// Returns the documents with the questions on them, the ids asked about, and how many of them
    /// the question newly holds for review.
    /// </summary>
    private (List<DocumentResult> Documents, IReadOnlyList<string> Asked, int AskedCount) AskAboutJoinLookalikes(
        string jobId, string batchId, List<DocumentResult> documents, int joinedPage)
    {
        // The seed is the gap whose right page is the joined page; a default tuple with a null Row
        // means the join has no observed gap, so nothing is asked.
        var gaps = ReadBatchGapPages(jobId, batchId);
        var seed = gaps.FirstOrDefault(gap => gap.Row.RightPageNumber == joinedPage);
        if (seed.Row is null) return (documents, [], 0);
        // Maps each page that opens a document to that document's index. TryAdd keeps the earlier
        // document when two open on the same page.
        var opening = new Dictionary<int, int>();
        for (var index = 0; index < documents.Count; index++)
            if (documents[index].Pages.Count > 0) opening.TryAdd(documents[index].Pages[0].Number, index);
        var review = new JoinedGapReview
        {
            joinedPage = joinedPage,
            seed = seed,
            comparesBefore = seed.BeforeTerms is { Count: > 0 },
            opening = opening,
            documents = documents,
            store = this,
            jobId = jobId,
        };
        // The candidate tuples carry page, resemblance and index. Candidates with no resemblance
        // are dropped, as are settled gaps and gaps that are not an open unverified break. Ties in
        // resemblance go to the lower page, so scores 0.8 on page 9 and 0.8 on page 4 keep page 4
        // first. ToList runs the whole selection before any document is changed.
        var chosen = gaps
            .Where(review.IsOtherGap)
            .Select(review.WithResemblance)
            .Where(gap => gap.Item2 is not null && !review.IsSettled(gap) && review.IsOpenUnverified(gap))
            .Select(review.ToCandidate)
            .Where(review.IsEligible)
            .OrderByDescending(gap => gap.Item2)
            .ThenBy(gap => gap.Item1)
            .Take(JoinLookalikeAsks)
            .ToList();
        if (chosen.Count == 0) return (documents, [], 0);
        // A copy is marked, so the caller's list stays unchanged. Each chosen document records the
        // break page it opens on and the joined page that raised the question.
        review.marked = [.. documents];
        foreach (var (page, _, index) in chosen)
            review.marked[index] = documents[index] with { StartQuestionedPage = page, StartQuestionedBy = joinedPage };
        // The count comes from the IsClear check on each chosen document, so it can be lower than
        // the number of ids returned.
        return (review.marked, [.. chosen.Select(review.MarkedId)], chosen.Count(review.IsClear));
    }

    /// <summary>
    /// Replaces question and confirmation fields on the batch's documents with what the active
    /// stored rows hold, and returns the same batch instance when no row carries either mark.
    /// </summary>
    private ProcessResult WithStartQuestions(ProcessResult batch)
    {
        var marks = new Dictionary<string, (int? Page, int? By, bool Confirmed)>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            // Rows are picked by a plain substring search in the stored JSON. The page and the
            // questioning page are extracted only when the question marker is present, so a row
            // that is only confirmed yields nulls for both.
            command.CommandText =
                """
                SELECT document_id, confirmed,
                       CASE WHEN questioned THEN json_extract(document_json, '$.startQuestionedPage') END,
                       CASE WHEN questioned THEN json_extract(document_json, '$.startQuestionedBy') END
                FROM (SELECT document_id, document_json,
                             instr(document_json, '"confirmedAsWhole":true') > 0 AS confirmed,
                             instr(document_json, '"startQuestioned') > 0 AS questioned
                      FROM batch_documents WHERE batch_id = $batchId AND workflow_state = 'active')
                WHERE confirmed OR questioned;
                """;
            command.Parameters.AddWithValue("$batchId", batch.BatchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                marks[reader.GetString(0)] = (
                    reader.IsDBNull(2) ? null : (int?)reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : (int?)reader.GetInt32(3),
                    reader.GetInt64(1) != 0);
            }
        }

        if (marks.Count == 0)
        {
            return batch;
        }

        // For a matched document all three fields are overwritten. A confirmed-only row therefore
        // clears any in-memory question, and a questioned-only row sets ConfirmedAsWhole to false.
        // Unmatched documents pass through untouched.
        return batch with
        {
            Documents = [.. batch.Documents.Select(document =>
                marks.TryGetValue(document.Id, out var mark)
                    ? document with
                    {
                        StartQuestionedPage = mark.Page,
                        StartQuestionedBy = mark.By,
                        ConfirmedAsWhole = mark.Confirmed,
                    }
                    : document)],
        };
    }

    /// <summary>
    /// Loads the active row, applies the new question fields, re-settles the review state and
    /// writes back the JSON together with its review, teaching and ready flags. It must run inside
    /// the caller's transaction.
    /// </summary>
    private void RewriteStartQuestion(
        SqliteTransaction transaction,
        JobDefinition job,
        string batchId,
        string documentId,
        int? questionedPage,
        int? questionedBy)
    {
        string json;
        int position;
        using (var select = _connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText =
                """
                SELECT document_json, position FROM batch_documents
                WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'active';
                """;
            select.Parameters.AddWithValue("$jobId", job.Id);
            select.Parameters.AddWithValue("$batchId", batchId);
            select.Parameters.AddWithValue("$documentId", documentId);
            using var reader = select.ExecuteReader();
            // A row that is missing or no longer active is skipped silently, as is JSON that
            // deserializes to null.
            if (!reader.Read())
            {
                return;
            }

            json = reader.GetString(0);
            position = reader.GetInt32(1);
        }

        var document = JsonSerializer.Deserialize<DocumentResult>(json, _json);
        if (document is null)
        {
            return;
        }

        // The document's own teaching requests are passed through, and position 0 is reported as
        // its own flag, so the flags derived here follow the stored row.
        var settled = ReviewState.Settle(
            document with { StartQuestionedPage = questionedPage, StartQuestionedBy = questionedBy },
            position == 0,
            TypeOf(job, document),
            false,
            job.ReviewPolicy,
            document.FieldTeachingRequested,
            document.TableTeachingRequested,
            document.BoundaryTeachingRequested,
            true,
            job.Filing,
            false);

        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText =
            """
            UPDATE batch_documents
            SET document_json = $json, needs_review = $needsReview, needs_teaching = $needsTeaching, ready = $ready
            WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'active';
            """;
        update.Parameters.AddWithValue("$json", JsonSerializer.Serialize(settled, _json));
        update.Parameters.AddWithValue("$needsReview", settled.NeedsReview ? 1 : 0);
        update.Parameters.AddWithValue("$needsTeaching", settled.NeedsTeaching ? 1 : 0);
        update.Parameters.AddWithValue("$ready", IsDocumentReady(settled, job) ? 1 : 0);
        update.Parameters.AddWithValue("$jobId", job.Id);
        update.Parameters.AddWithValue("$batchId", batchId);
        update.Parameters.AddWithValue("$documentId", documentId);
        update.ExecuteNonQuery();
    }

    // A column holding a JSON array of header terms, as a set; null when the column is empty or
    // not a JSON array of strings.
    private static IReadOnlySet<string>? ReadTermSet(SqliteDataReader reader, int column)
    {
        if (reader.IsDBNull(column)) return null;
        // A JSON null gives null through the conditional call. Malformed JSON or non-string
        // elements raise JsonException, which also yields null.
        try { return JsonSerializer.Deserialize<string[]>(reader.GetString(column))?.ToHashSet(StringComparer.Ordinal); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns the batch's observed breaks whose right page has enough header terms, each paired
    /// with the terms of the page before it.
    /// </summary>
    private IReadOnlyList<(BoundaryObservationRow Row, IReadOnlySet<string> Terms, IReadOnlySet<string> BeforeTerms)> ReadBatchGapPages(
        string jobId,
        string batchId)
    {
        var rows = new List<(BoundaryObservationRow Row, IReadOnlySet<string> BeforeTerms)>();
        var known = new Dictionary<int, IReadOnlySet<string>>();
        using (var command = _connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT right_page_number, verified_start,
                    CASE WHEN json_valid(features_json) THEN json_extract(features_json, '$.right.headerTerms') END,
                    CASE WHEN json_valid(features_json) THEN json_extract(features_json, '$.left.headerTerms') END,
                    CASE WHEN json_valid(features_json) THEN json_extract(features_json, '$.left.pageNumber') END,
                    CASE WHEN json_valid(features_json) THEN json_extract(features_json, '$.right.beforeHeaderTerms') END
                FROM boundary_observations
                WHERE job_id = $jobId AND batch_id = $batchId
                ORDER BY right_page_number;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$batchId", batchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var rightPageNumber = reader.GetInt32(0);
                var rightTerms = ReadTermSet(reader, 2);
                if (rightTerms is not null)
                {
                    // Rows arrive in right-page order, and the right terms of a page overwrite
                    // whatever was recorded for it earlier.
                    known[rightPageNumber] = rightTerms;
                }

                var leftTerms = ReadTermSet(reader, 3);
                if (leftTerms is not null)
                {
                    // Left terms fill a gap only and never replace an existing entry. Without a
                    // stored page number they belong to the page before: a row for right page 5
                    // stores them under page 4 unless page 4 is already known. The value is
                    // converted because json_extract may return it as another numeric type.
                    known.TryAdd(reader.IsDBNull(4) ? rightPageNumber - 1 : Convert.ToInt32(reader.GetValue(4)), leftTerms);
                }

                rows.Add((
                    new BoundaryObservationRow(
                        batchId,
                        rightPageNumber,
                        reader.IsDBNull(1) ? null : reader.GetInt32(1) != 0,
                        ""),
                    ReadTermSet(reader, 5)));
            }
        }

        var gapPages = new List<(BoundaryObservationRow Row, IReadOnlySet<string> Terms, IReadOnlySet<string> BeforeTerms)>();
        // A second pass is needed because the term map is complete only after every row has been
        // read. A row with too few terms on its right page is left out. Missing before-terms are
        // derived from the page before through the map, which gives null for unknown pages.
        foreach (var (row, beforeTerms) in rows)
        {
            if (known.TryGetValue(row.RightPageNumber, out var terms) && terms.Count >= ProfileTermsNeeded)
            {
                gapPages.Add((
                    row,
                    terms,
                    beforeTerms ?? DocumentBoundaryDetector.PageBeforeTerms(
                        row.RightPageNumber,
                        number => known.TryGetValue(number, out var pageTerms) ? pageTerms : null)));
            }
        }

        return gapPages;
    }

    /// <summary>
    /// Only boundary-merge corrections, matched case-insensitively, whose metadata is a JSON object
    /// holding an integer page yield a value. For example, {"removedBoundaryBeforeBatchPage": 7}
    /// gives 7, while 7.5, a missing key or unparsable JSON give null.
    /// </summary>
    private static int? JoinedPageOf(CorrectionInput correction)
    {
        if (!correction.Kind.Equals("boundary-merge", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(correction.MetadataJson))
        {
            return null;
        }

        try
        {
            using var metadata = JsonDocument.Parse(correction.MetadataJson);
            if (metadata.RootElement.ValueKind != JsonValueKind.Object
                || !metadata.RootElement.TryGetProperty("removedBoundaryBeforeBatchPage", out var page)
                || !page.TryGetInt32(out var number))
            {
                return null;
            }

            return number;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool NeedsImmediateFullReconciliation(AbsorbOutcome outcome)
    {
        // For example, Deferred 3, Confirmations 150 and Documents 180 give true; Confirmations
        // 201 or Deferred 0 give false.
        return outcome.Deferred > 0 && outcome.Confirmations <= 200 && !(outcome.Documents > 200);
    }

    internal bool TryAbsorbConfirmationsForTests(string jobId)
    {
        // Reports only whether an outcome was produced, not what it contained.
        return TryAbsorbConfirmations(jobId) is not null;
    }
}
