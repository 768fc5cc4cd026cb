/*
 * Applies a boundary lesson to one stored batch by replaying its retained boundary stream with and
 * without the lesson and regrouping documents at every page whose start decision differs.
 * ReadLessonGates first collects the pages people or corrections already answered, the documents
 * that must not change and each page's source. JoinedByLesson and SplitByLesson then build the
 * merged or divided documents. The regrouped batch, the cleared review attempts and one
 * boundary_lesson_regroupings row per changed region are written in a single SQLite transaction,
 * which is abandoned if the open document's review or teaching flags would change.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Joined and Split count documents removed by merging and added by dividing; Left counts
    /// differing pages that were not applied, plus every changed region when the open-document
    /// check rolls the work back.
    /// </summary>
    private (int Joined, int Split, int Left) ApplyLessonToBatch(
        string jobId, string batchId, string candidateId, string decisionId,
        BoundaryReplayConfiguration withoutLesson, BoundaryReplayConfiguration withLesson,
        JobDefinition job, CancellationToken token)
    {
        // Every early return before Commit disposes the transaction uncommitted, so SQLite rolls
        // it back and nothing partial is kept.
        using var transaction = _connection.BeginTransaction();
        var (stream, incomplete) = ReadBoundaryReplayStream(_connection, transaction, jobId, batchId, token);
        // A replay over a stream with gaps could move boundaries on missing evidence, so any
        // incomplete context stops the whole lesson.
        if (incomplete > 0) throw new InvalidDataException("Retained boundary context is incomplete.");

        // Maps each page whose replayed start differs to the lesson's answer; for example, if page
        // 7 is not a start without the lesson but is one with it, differences[7] is true.
        var differences = BoundaryConfigurationReplay.CompareStarts(
                withoutLesson, withLesson, stream, DocumentPipeline.UseBoundaryCascade, token)
            .Where(gap => gap.BeforeStart != gap.AfterStart)
            .ToDictionary(gap => gap.PageNumber, gap => gap.AfterStart);
        if (differences.Count == 0) return (0, 0, 0);

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT result_json FROM batches WHERE job_id = $job AND batch_id = $batch;
""";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$batch", batchId);
        var text = command.ExecuteScalar() as string;
        var stored = text is null ? null : JsonSerializer.Deserialize<ProcessResult>(text, _json);
        // A batch row that is missing, or whose JSON deserializes to null, is left untouched.
        if (stored is null) return (0, 0, 0);
        var batch = HydrateBatch(stored, _connection, transaction);
        // Sorted page numbers of the whole historical batch, so a binary search can find the page
        // just before a differing page even across document edges.
        var batchPages = HydrateHistoricalBatch(stored, _connection, transaction)
            .Documents
            .SelectMany(document => document.Pages)
            .Select(page => page.Number)
            .Order()
            .ToArray();
        var gates = ReadLessonGates(transaction, jobId, batch);
        var streamPages = stream.Pages.ToDictionary(page => page.Number);
        var result = batch.Documents.ToList();
        var left = 0;
        // Pages are handled in ascending order against the working list, so each step sees the
        // joins and splits already made for lower pages.
        foreach (var (pageNumber, wantsStart) in differences.OrderBy(pair => pair.Key))
        {
            var index = result.FindIndex(document => document.Pages.Any(page => page.Number == pageNumber));
            // A page that belongs to no current document cannot be regrouped and is counted as
            // left.
            if (index < 0) { left++; continue; }
            var current = result[index];
            // The document already agrees with the lesson when the page is its first page exactly
            // when a start is wanted; such pages are skipped without being counted as left.
            if ((current.Pages[0].Number == pageNumber) == wantsStart) continue;
            // BinarySearch gives a negative index when the page is absent, and index 0 means no
            // earlier page, so in both cases there is no preceding page.
            var second = Array.BinarySearch(batchPages, pageNumber);
            var before = second > 0 ? batchPages[second - 1] : (int?)null;
            // Human or correction answers, source-file starts, and a detected start recorded on
            // this page or on the page before it all outrank the lesson, so these pages are left.
            if (gates.Answered.Contains(pageNumber) || stream.SourceStarts.Contains(pageNumber) ||
                (streamPages.GetValueOrDefault(pageNumber)?.DetectedStart ??
                 (before is { } priorPage ? streamPages.GetValueOrDefault(priorPage)?.DetectedStart : null)) is not null)
            { left++; continue; }
            if (!wantsStart)
            {
                // A join needs an earlier document that ends on the page directly before this one
                // in the batch, and both documents must be free to change.
                if (index == 0 || result[index - 1].Pages[^1].Number != before ||
                    !gates.MayChange(result[index - 1]) || !gates.MayChange(current)) { left++; continue; }
                // The previous document absorbs the current one and keeps its own Id; the current
                // document's Id disappears from the batch.
                result[index - 1] = JoinedByLesson(result[index - 1], current, gates.Sources);
                result.RemoveAt(index);
                continue;
            }
            // Reaching a split means a start is wanted on a page that is not first, so the page
            // sits inside the document.
            if (!gates.MayChange(current)) { left++; continue; }
            var (earlier, later) = SplitByLesson(current, pageNumber, gates.Sources);
            result[index] = earlier;
            result.Insert(index + 1, later);
        }

        // Regions pair the original documents with their replacements; when the loop only skipped
        // or left pages, nothing is written.
        var regions = ChangedRegions(batch.Documents, result);
        if (regions.Count == 0) return (0, 0, left);
        var requiredBody = job.DocumentTypes.Count > 0;
        var changedIds = regions.SelectMany(region => region.After).Select(document => document.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Only documents in changed regions are reset; when the job defines document types they
        // are also marked unread with the lesson reason, and earlier routing, AI review state and
        // reader type are cleared in all cases.
        result = result.Select(document => !changedIds.Contains(document.Id)
            ? document
            : (requiredBody
                ? document with { NotReadReason = RegroupedByLessonNotReadReason, NotReadCause = null }
                : document) with
            {
                ExceptionRoute = null,
                AiReviewUnsettled = null,
                ReaderTypeName = null
            })
            .ToList();
        // The batch is saved before the open-document check so that check reads settled documents
        // inside this same transaction.
        SaveBatch(transaction, jobId, batch with { Documents = result });
        // Review attempts are deleted for documents both before and after each region, covering
        // removed Ids as well as new ones.
        foreach (var id in regions.SelectMany(region => region.Before.Concat(region.After))
                     .Select(document => document.Id!).Distinct(StringComparer.Ordinal))
        {
            using var clear = _connection.CreateCommand();
            clear.Transaction = transaction;
            clear.CommandText = """
DELETE FROM ai_review_attempts WHERE job_id = $job AND batch_id = $batch AND document_id = $document;
""";
            clear.Parameters.AddWithValue("$job", jobId);
            clear.Parameters.AddWithValue("$batch", batchId);
            clear.Parameters.AddWithValue("$document", id);
            clear.ExecuteNonQuery();
        }

        // The open document is locked against regrouping, but its settled review or teaching flags
        // can still shift; if either would, the whole lesson is rolled back and every region
        // counts as left.
        var openId = OpenDocumentIn(jobId, batch);
        if (openId is not null)
        {
            var before = batch.Documents.FirstOrDefault(document => document.Id == openId);
            var after = ReadSettledDocuments(transaction, jobId, batchId).FirstOrDefault(document => document.Id == openId);
            if (before is not null && after is not null &&
                (before.NeedsReview != after.NeedsReview || before.NeedsTeaching != after.NeedsTeaching))
            {
                transaction.Rollback();
                EngineLog.Write($"Boundary lesson left an open batch as it was while its open document would have moved batch={EngineLogTerm.Word(batchId)} decision={EngineLogTerm.Word(decisionId)}");
                return (0, 0, left + regions.Count);
            }
        }

        // One round-trip ISO 8601 timestamp serves as both applied_at and outcome_at for every
        // region row.
        var updated = DateTimeOffset.UtcNow.ToString("O");
        foreach (var region in regions)
        {
            using var insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO boundary_lesson_regroupings(
    regrouping_id, job_id, batch_id, candidate_id, decision_id, kind,
    replaced_json, grouping_json, applied_at, outcome, outcome_at)
VALUES ($id, $job, $batch, $candidate, $decision, $kind, $replaced, $grouping, $at, 'applied', $at);
""";
            insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            insert.Parameters.AddWithValue("$job", jobId);
            insert.Parameters.AddWithValue("$batch", batchId);
            insert.Parameters.AddWithValue("$candidate", candidateId);
            insert.Parameters.AddWithValue("$decision", decisionId);
            // A region with fewer documents afterwards is recorded as a join; any other region is
            // recorded as a split.
            insert.Parameters.AddWithValue("$kind", region.After.Count < region.Before.Count ? "join" : "split");
            insert.Parameters.AddWithValue("$replaced", JsonSerializer.Serialize(region.Before, _json));
            // The replaced documents are stored whole, but the new grouping keeps only each
            // document's Id and page numbers.
            insert.Parameters.AddWithValue("$grouping", JsonSerializer.Serialize(region.After.Select(document =>
                new LessonGrouping(document.Id!, document.Pages.Select(page => page.Number).ToArray())), _json));
            insert.Parameters.AddWithValue("$at", updated);
            insert.ExecuteNonQuery();
        }
        transaction.Commit();
        // For example, a region of two documents merged into one adds 1 to joined and 0 to split.
        var joined = regions.Sum(region => Math.Max(0, region.Before.Count - region.After.Count));
        var split = regions.Sum(region => Math.Max(0, region.After.Count - region.Before.Count));
        EngineLog.Write($"Boundary lesson regrouped an open batch batch={EngineLogTerm.Word(batchId)} decision={EngineLogTerm.Word(decisionId)} joined={joined} split={split} left={left}");
        return (joined, split, left);
    }

    /// <summary>
    /// Builds the answered pages, the locked document Ids and the page-to-source map that
    /// ApplyLessonToBatch checks before each change.
    /// </summary>
    private LessonGates ReadLessonGates(SqliteTransaction transaction, string jobId, ProcessResult batch)
    {
        // Any boundary observation with a verified start marks its right page as answered.
        var answered = new HashSet<int>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT right_page_number FROM boundary_observations
WHERE job_id = $job AND batch_id = $batch AND verified_start IS NOT NULL;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batch.BatchId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) answered.Add(reader.GetInt32(0));
        }

        var named = new HashSet<string>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT kind, target_id, before_json, after_json, metadata_json FROM correction_events
WHERE job_id = $job AND batch_id = $batch;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batch.BatchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Every correction event of any kind locks the document named by the part of
                // target_id before the first colon.
                named.Add(reader.GetString(1).Split(':', 2)[0]);
                var kind = reader.GetString(0);
                if (kind is "boundary-split" or "boundary-merge" or "boundary-undo" or "boundary-verified")
                    answered.UnionWith(BoundaryCorrectionPages(
                        reader.IsDBNull(2) ? null : reader.GetString(2),
                        reader.IsDBNull(3) ? null : reader.GetString(3),
                        reader.IsDBNull(4) ? null : reader.GetString(4)));
            }
        }

        var exported = ExportedOrFrozenDocumentIds(transaction, batch.BatchId);
        var protection = ReadBatchCorrectionProtection(jobId, batch.BatchId, transaction);
        var open = OpenDocumentIn(jobId, batch);
        // A document is locked if it is exported or frozen, named by a correction, confirmed as
        // whole, changed in review, has reviewed work, or is the open document.
        var locked = batch.Documents.Where(document => exported.Contains(document.Id!) ||
            named.Contains(document.Id!) || document.ConfirmedAsWhole ||
            document.ChangedInReview == true || HasReviewedWork(document, protection) || document.Id == open)
            .Select(document => document.Id!).ToHashSet(StringComparer.Ordinal);
        // Sources are resolved per document; one that fails with InvalidDataException is locked
        // rather than stopping the lesson.
        var sources = new Dictionary<int, string>();
        foreach (var document in batch.Documents)
            try
            {
                foreach (var (pageNumber, source) in ResolveBoundaryPageSources([document]))
                    sources[pageNumber] = source;
            }
            catch (InvalidDataException) { locked.Add(document.Id!); }
        return new LessonGates(answered, locked, sources);
    }

    /// <summary>
    /// Collects pages from metadata properties ending in BatchPage or BatchPages, plus pages that
    /// start a document in only one of the before and after JSON; for example, starts {1,4} before
    /// and {1,4,6} after add page 6.
    /// </summary>
    internal static IReadOnlySet<int> BoundaryCorrectionPages(string? beforeJson, string? afterJson, string? metadataJson)
    {
        var answered = new HashSet<int>();
        foreach (var element in RootElements(metadataJson).Where(element => element.ValueKind == JsonValueKind.Object))
            foreach (var property in element.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.Number &&
                    property.Value.TryGetInt32(out var page) && property.Name.EndsWith("BatchPage", StringComparison.Ordinal))
                    answered.Add(page);
                if (property.Value.ValueKind == JsonValueKind.Array && property.Name.EndsWith("BatchPages", StringComparison.Ordinal))
                    foreach (var child in property.Value.EnumerateArray())
                        if (child.ValueKind == JsonValueKind.Number && child.TryGetInt32(out var listed)) answered.Add(listed);
            }
        var beforeStarts = DocumentStartPages(beforeJson);
        var afterStarts = DocumentStartPages(afterJson);
        answered.UnionWith(beforeStarts.Except(afterStarts));
        answered.UnionWith(afterStarts.Except(beforeStarts));
        return answered;
    }

    /// <summary>
    /// Keeps the previous document's Id, and its fields only when type name, compared ignoring
    /// case, and type id both match; line items are renumbered across both, so 3 rows plus 2 become
    /// rows 1 to 5.
    /// </summary>
    private static DocumentResult JoinedByLesson(
        DocumentResult previous, DocumentResult current, IReadOnlyDictionary<int, string> sources)
    {
        // The absorbed document's first page stops being a start and records the lesson as its
        // boundary reason with zero confidence.
        var pages = previous.Pages.Concat(current.Pages.Select((page, index) => index == 0
                ? page with
                {
                    StartsNewDocument = false,
                    BoundaryConfidence = 0,
                    BoundaryReasons = [JoinedByLessonReason]
                }
                : page))
            .ToList();
        var sameType = string.Equals(previous.DocumentType, current.DocumentType, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(previous.DocumentTypeId, current.DocumentTypeId, StringComparison.Ordinal);
        var joined = previous with
        {
            Pages = pages,
            Fields = sameType ? previous.Fields : [],
            LineItems = [.. previous.LineItems.Concat(current.LineItems)
                .Select((row, index) => row with { RowNumber = index + 1 })],
            ValidationFindings = [],
            NeedsReview = true,
            DocumentTypeTrust = DocumentTypeTrustLevel.Provisional,
            DocumentTypeExampleSupport = 0,
            TypeShapeAgreement = null,
            SourceComplete = false
        };
        // Source details are reapplied because the merged document now spans pages from both
        // inputs.
        return WithSources(joined, sources);
    }

    /// <summary>
    /// The caller only reaches this when the page is inside the document and is not its first page,
    /// so both halves have pages.
    /// </summary>
    private static (DocumentResult Earlier, DocumentResult Later) SplitByLesson(
        DocumentResult document, int pageNumber, IReadOnlyDictionary<int, string> sources)
    {
        var split = document.Pages.ToList().FindIndex(page => page.Number == pageNumber);
        // Fields and line items are divided by the page they came from; fields whose evidence page
        // is in the later half are dropped rather than moved.
        var firstNumbers = document.Pages.Take(split).Select(page => page.Number).ToHashSet();
        var earlier = document with
        {
            Pages = [.. document.Pages.Take(split)],
            Fields = [.. document.Fields.Where(field => firstNumbers.Contains(field.EvidencePageNumber))],
            LineItems = [.. document.LineItems.Where(row => firstNumbers.Contains(row.PageNumber))
                .Select((row, index) => row with { RowNumber = index + 1 })],
            ValidationFindings = [],
            NeedsReview = true,
            DocumentTypeTrust = DocumentTypeTrustLevel.Provisional,
            TypeShapeAgreement = null,
            SourceComplete = false
        };
        earlier = WithSources(earlier, sources);
        // The later half's first page becomes a start with the lesson's confidence and reason.
        var pages = document.Pages.Skip(split).Select((page, index) => index == 0
            ? page with { StartsNewDocument = true, BoundaryConfidence = LessonStartConfidence, BoundaryReasons = [StartedByLessonReason] }
            : page).ToList();
        // The later half gets a fresh Id and an unclassified type, while the original prediction
        // and confidence keep any earlier recorded value.
        var later = document with
        {
            Id = Guid.NewGuid().ToString("N"),
            Pages = pages,
            DocumentType = "Unclassified document",
            DocumentTypeId = null,
            DocumentTypeSchemaVersion = 0,
            DocumentTypeConfidence = 0,
            DocumentTypeVerified = false,
            DocumentTypeOriginalPrediction = document.DocumentTypeOriginalPrediction ?? document.DocumentType,
            DocumentTypeOriginalConfidence = document.DocumentTypeOriginalConfidence ?? document.DocumentTypeConfidence,
            DocumentTypeExampleSupport = 0,
            DocumentTypeMatchingCues = null,
            Fields = [],
            LineItems = [.. document.LineItems.Where(row => !firstNumbers.Contains(row.PageNumber))
                .Select((row, index) => row with { RowNumber = index + 1 })],
            ValidationFindings = [],
            NeedsReview = true,
            DocumentTypeTrust = DocumentTypeTrustLevel.Provisional,
            TypeShapeAgreement = null,
            SourceComplete = false
        };
        later = WithSources(later, sources);
        return (earlier, later);
    }
}
