/*
 * Stores predicted values with JSON feature snapshots for a processed batch, and keeps the page
 * search index in step with the batch. Boundary, document-type and field-value observations are
 * each written inside the caller's SQLite transaction. There is one row per adjacent page pair,
 * per document or per kept field. A batch's search rows are removed through a stored rowid map
 * when the batch is marked as mapped, and by batch and document filter otherwise; the map is
 * cleared after that. A start-up step renames the former backup copy folder to backup-copies, and
 * it writes a mark first so that a later start can finish an interrupted move.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Security;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Removes a batch's page_search rows, optionally only those of the given documents. A null
    /// documentIds means every document of the batch. An empty collection serialises to [] and so
    /// matches no document.
    /// </summary>
    private void DeleteSearchRows(
        SqliteTransaction transaction,
        string batchId,
        bool batchExisted,
        IReadOnlyCollection<string>? documentIds)
    {
        // A batch that did not exist before has no search rows or rowid map to remove.
        if (!batchExisted)
        {
            return;
        }

        // The ids travel as one JSON array that json_each reads, so any number of ids needs only
        // one parameter. A null becomes DBNull, so the IS NULL branch of each query selects the
        // whole batch.
        var documentIdsJson = documentIds == null
            ? null
            : JsonSerializer.Serialize(documentIds, _json);
        bool mappedBatch;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT 1 FROM page_search_mapped_batches WHERE batch_id = $batchId LIMIT 1;";
            command.Parameters.AddWithValue("$batchId", batchId);
            // Any row at all means the batch's search rows are listed in page_search_rowids, so
            // they are deleted by rowid.
            mappedBatch = command.ExecuteScalar() != null;
        }

        if (mappedBatch)
        {
            // All pairs are collected first, so the reader is disposed before any delete runs on
            // the same connection.
            var rowids = new List<(long Rowid, string DocumentId)>();
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
SELECT search_rowid, document_id
FROM page_search_rowids
WHERE batch_id = $batchId
  AND ($documentIds IS NULL OR document_id IN (
      SELECT value FROM json_each($documentIds)));
""";
                command.Parameters.AddWithValue("$batchId", batchId);
                command.Parameters.AddWithValue(
                    "$documentIds",
                    documentIdsJson as object ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    rowids.Add((reader.GetInt64(0), reader.GetString(1)));
                }
            }

            using var delete = _connection.CreateCommand();
            delete.Transaction = transaction;
            // Each delete also matches batch_id and document_id, so a row whose rowid now belongs
            // to another batch or document is left alone.
            delete.CommandText = """
DELETE FROM page_search
WHERE rowid = $rowid
  AND batch_id = $batchId
  AND document_id = $documentId;
""";
            // One command is reused for every pair. Only the rowid and document id change per
            // pair, and the starting values 0 and empty are overwritten before each run.
            var rowidParameter = delete.Parameters.AddWithValue("$rowid", 0L);
            delete.Parameters.AddWithValue("$batchId", batchId);
            var documentIdParameter = delete.Parameters.AddWithValue("$documentId", "");
            foreach (var item in rowids)
            {
                rowidParameter.Value = item.Rowid;
                documentIdParameter.Value = item.DocumentId;
                delete.ExecuteNonQuery();
            }
        }
        else
        {
            // An unmapped batch is removed with one statement that filters by batch and document.
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
DELETE FROM page_search
WHERE batch_id = $batchId
  AND ($documentIds IS NULL OR document_id IN (
      SELECT value FROM json_each($documentIds)));
""";
            command.Parameters.AddWithValue("$batchId", batchId);
            command.Parameters.AddWithValue(
                "$documentIds",
                documentIdsJson as object ?? DBNull.Value);
            command.ExecuteNonQuery();
        }

        // The rowid map is cleared in both branches with the same filter, so it keeps no entries
        // for rows just removed. In the mapped branch this must come after the read above.
        using var rowMap = _connection.CreateCommand();
        rowMap.Transaction = transaction;
        rowMap.CommandText = """
DELETE FROM page_search_rowids
WHERE batch_id = $batchId
  AND ($documentIds IS NULL OR document_id IN (
      SELECT value FROM json_each($documentIds)));
""";
        rowMap.Parameters.AddWithValue("$batchId", batchId);
        rowMap.Parameters.AddWithValue(
            "$documentIds",
            documentIdsJson as object ?? DBNull.Value);
        rowMap.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks a batch's search rows as listed in page_search_rowids, which switches DeleteSearchRows
    /// to rowid deletion for that batch. INSERT OR IGNORE keeps the first job id when the batch is
    /// marked again.
    /// </summary>
    private void MarkSearchRowsMapped(
        SqliteTransaction transaction,
        string jobId,
        string batchId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT OR IGNORE INTO page_search_mapped_batches(batch_id, job_id)
VALUES ($batchId, $jobId);
""";
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$jobId", jobId);
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Writes one boundary_observations row for each adjacent pair of pages in page order. Each row
    /// holds the right page's start prediction and a JSON snapshot of both pages. With
    /// fromPageNumber, only boundaries from the seam onward are written.
    /// </summary>
    private void IndexBoundaryObservations(
        SqliteTransaction transaction,
        string jobId,
        ProcessResult result,
        int? fromPageNumber = null)
    {
        var job = ReadJob(transaction, jobId);
        // Jobs whose separation mode is file-per-document record no boundary observations.
        if (SeparationMode.IsFilePerDocument(job?.SeparationMode))
        {
            return;
        }

        var all = result.Documents
            .SelectMany(document => document.Pages.Select(page => (Document: document, Page: page)))
            .ToList();
        // seamLeft is the highest result page below the first new page, or null when the result
        // holds no such page. For example, pages 1, 2, 5 and 6 with fromPageNumber 5 give 2.
        int? seamLeft = fromPageNumber is int seamFrom
            ? all.Where(item => item.Page.Number < seamFrom).Select(item => (int?)item.Page.Number).Max()
            : null;
        // Without fromPageNumber every page is kept. With it, pages from seamLeft onward are kept,
        // or from the first new page when seamLeft is null, so the example keeps 2, 5 and 6.
        var pages = all
            .Where(item => fromPageNumber is not int fromPage || item.Page.Number >= (seamLeft ?? fromPage))
            .OrderBy(item => item.Page.Number)
            .ToList();
        // For a later part, the nearest stored page strictly between seamLeft (0 when null) and
        // the first new page becomes the left side of the seam. In the example a stored page 4
        // replaces page 2, giving pages 4, 5 and 6 and the boundaries 4 to 5 and 5 to 6. Page 1
        // has nothing before it, so nothing is looked up for it.
        if (fromPageNumber is int firstNewPage && firstNewPage > 1)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT document.document_json, page.page_number
FROM batch_pages AS page
JOIN batch_documents AS document
  ON document.batch_id = page.batch_id
 AND document.document_id = page.document_id
WHERE page.batch_id = $batchId AND page.page_number < $pageNumber AND page.page_number > $activeLeft
ORDER BY page.page_number DESC
LIMIT 1;
""";
            command.Parameters.AddWithValue("$batchId", result.BatchId);
            command.Parameters.AddWithValue("$pageNumber", firstNewPage);
            command.Parameters.AddWithValue("$activeLeft", seamLeft ?? 0);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                var document = JsonSerializer.Deserialize<DocumentResult>(
                    reader.GetString(0),
                    _json);
                if (document != null)
                {
                    var number = reader.GetInt64(1);
                    // The stored document JSON holds all of its pages, so the row's page is picked
                    // out by number. When it is absent, the list keeps seamLeft as the left page.
                    var page = document.Pages.FirstOrDefault(page => page.Number == number);
                    if (page != null)
                    {
                        // Every kept page below the first new page is dropped before the stored
                        // page is put first, so exactly one page comes before the seam.
                        pages.RemoveAll(item => item.Page.Number < firstNewPage);
                        pages.Insert(0, (document, page));
                    }
                }
            }
        }
        var orderedPages = pages.Select(item => item.Page).ToArray();
        // Resolved once over the whole ordered run. The entry at a pair's index is read for the
        // boundary whose right page sits at that index.
        var sourceSeparation = SourceSeparationPolicy.Resolve(orderedPages);
        // Starting at 1 pairs each page with the one before it, so n pages yield n - 1 rows and a
        // single page yields none.
        for (var index = 1; index < pages.Count; index++)
        {
            var left = pages[index - 1];
            var right = pages[index];
            var source = sourceSeparation[index];
            // The source block is null when the separation is unknown and no kind was found.
            // Otherwise an unknown separation is written as a null value.
            // observedBreakSheetSeparation is true when the right page has a break sheet, or when
            // any reason starts with one of the two document-start barcode phrases.
            var sourceResult = source.Separation != "unknown" || source.Kind != null
                ? new
                {
                    value = source.Separation == "unknown" ? null : source.Separation,
                    source = source.Kind ?? "unknown",
                    fileIdentity = SourceSeparationLearning.FileIdentity(right.Page),
                    opensFile = source.OpensFile,
                    detectedStart = right.Page.DetectedStart ?? right.Page.StartsNewDocument,
                    detectedByRulesOnly = right.Page.DetectedByRulesOnly,
                    observedBreakSheetSeparation = right.Page.BreakSheet != null
                        || (right.Page.BoundaryReasons ?? []).Any(reason =>
                            reason.StartsWith("Explicit document-start barcode", StringComparison.Ordinal)
                            || reason.StartsWith("Configured document-start barcode", StringComparison.Ordinal))
                }
                : null;
            var featuresJson = JsonSerializer.Serialize(
                new
                {
                    documentBreakSheetSeparation = sourceResult,
                    left = BoundaryObservationLeft(left.Document, left.Page),
                    right = new
                    {
                        pageNumber = right.Page.Number,
                        documentType = right.Document.DocumentType,
                        pageOcrConfidence = right.Page.OcrConfidence,
                        wordCount = right.Page.Words.Count,
                        lineCount = right.Page.Lines.Count,
                        openingTerms = DocumentBoundaryDetector.OpeningTermsForLearning(right.Page.Text),
                        beforeHeaderTerms = DocumentBoundaryDetector.HeaderTermsForLearning(right.Page.Text),
                        barcodes = right.Page.Barcodes.Select(barcode => new
                        {
                            barcode.Symbology,
                            barcode.Value
                        }).ToArray(),
                        breakSheet = right.Page.BreakSheet,
                        pageBeforeHeaderTerms = PageBeforeHeaderTerms(orderedPages, index)
                    },
                    reasons = right.Page.BoundaryReasons ?? []
                },
                _json);
            // INSERT OR IGNORE skips a row that conflicts with an existing one, so re-indexing the
            // same pairs leaves earlier features unchanged.
            using var insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT OR IGNORE INTO boundary_observations(
    job_id, batch_id, left_page_number, right_page_number, predicted_start,
    predicted_confidence, features_json)
VALUES ($jobId, $batchId, $leftPage, $rightPage, $predictedStart, $confidence, $features);
""";
            insert.Parameters.AddWithValue("$jobId", jobId);
            insert.Parameters.AddWithValue("$batchId", result.BatchId);
            insert.Parameters.AddWithValue("$leftPage", left.Page.Number);
            insert.Parameters.AddWithValue("$rightPage", right.Page.Number);
            insert.Parameters.AddWithValue("$predictedStart", right.Page.StartsNewDocument ? 1 : 0);
            // Confidence is recorded only for a predicted start; a page predicted to continue its
            // document stores 0.
            insert.Parameters.AddWithValue(
                "$confidence",
                right.Page.StartsNewDocument ? right.Page.BoundaryConfidence : 0);
            insert.Parameters.AddWithValue("$features", featuresJson);
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The left page gets the right page's core features, without the break sheet or the header
    /// terms before it.
    /// </summary>
    private static object BoundaryObservationLeft(DocumentResult document, PageResult page) =>
        new
        {
            pageNumber = page.Number,
            documentType = document.DocumentType,
            pageOcrConfidence = page.OcrConfidence,
            wordCount = page.Words.Count,
            lineCount = page.Lines.Count,
            openingTerms = DocumentBoundaryDetector.OpeningTermsForLearning(page.Text),
            beforeHeaderTerms = DocumentBoundaryDetector.HeaderTermsForLearning(page.Text),
            barcodes = page.Barcodes.Select(barcode => new { barcode.Symbology, barcode.Value }).ToArray()
        };

    /// <summary>
    /// Returns the header signature found before the page at index, sorted ordinally so equal sets
    /// serialise alike. It returns null when the signature is null or empty.
    /// </summary>
    private static IReadOnlyList<string>? PageBeforeHeaderTerms(IReadOnlyList<PageResult> pages, int index)
    {
        var signature = DocumentBoundaryDetector.HeaderSignatureBefore(pages, index);
        return signature is { Count: > 0 }
            ? [.. signature.Order(StringComparer.Ordinal)]
            : null;
    }

    /// <summary>
    /// Passes the result's batch id and documents to the overload below.
    /// </summary>
    private void IndexDocumentTypeObservations(
        SqliteTransaction transaction,
        string jobId,
        ProcessResult result)
    {
        IndexDocumentTypeObservations(transaction, jobId, result.BatchId, result.Documents);
    }

    /// <summary>
    /// Stores one document_type_observations row per document. On a repeat for the same job, batch
    /// and document, only features_json is refreshed, so the first predicted type and confidence
    /// stay as recorded.
    /// </summary>
    private void IndexDocumentTypeObservations(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        IReadOnlyList<DocumentResult> documents)
    {
        foreach (var document in documents)
        {
            var feats = DocumentTypeSuggestionEngine.BuildFeaturesJson(document, _json);
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO document_type_observations(
    job_id, batch_id, document_id, predicted_type, predicted_confidence, features_json)
VALUES ($jobId, $batchId, $documentId, $predictedType, $confidence, $features)
ON CONFLICT(job_id, batch_id, document_id) DO UPDATE SET
    features_json = excluded.features_json;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$batchId", batchId);
            command.Parameters.AddWithValue("$documentId", document.Id);
            // The original prediction wins over the current type when present, so a type changed
            // after prediction is not stored as the prediction.
            command.Parameters.AddWithValue(
                "$predictedType",
                document.DocumentTypeOriginalPrediction ?? document.DocumentType);
            command.Parameters.AddWithValue(
                "$confidence",
                document.DocumentTypeOriginalConfidence ?? document.DocumentTypeConfidence);
            command.Parameters.AddWithValue("$features", feats);
            command.ExecuteNonQuery();
        }
    }

    /// The resolution attempt the feature snapshot carries: which rule ran, the
    /// value it read, the winning rung, the stored row, and every matched row.
    internal static object? LookupAttempt(
        DocumentResult document,
        FieldResult field,
        IReadOnlyDictionary<string, FieldLookupAssignment> lookups)
    {
        // Recorded evidence is reported as it stands. The outcome is matched when a row was
        // chosen, ambiguous when no row was chosen but choices exist, and unmatched otherwise.
        if (field.LookupEvidence is { } evidence)
        {
            return new
            {
                ruleId = evidence.RuleId,
                sourceValue = evidence.SourceValue,
                matchedRung = evidence.Rung,
                chosenRow = evidence.RowNumber,
                outcome = evidence.RowNumber != null
                    ? "matched"
                    : evidence.Choices is { Count: > 0 } ? "ambiguous" : "unmatched",
                choices = evidence.Choices?.Select(choice => choice.RowNumber).ToList()
            };
        }
        // Without evidence, a field with no id, or with no lookup assignment for its id, has no
        // attempt to report.
        if (field.FieldId is not { } fieldId || !lookups.TryGetValue(fieldId, out var assignment))
        {
            return null;
        }
        // The rule reads its value from the assignment's source field, or from the field itself
        // when no source is named. A missing source gives an empty value, and the attempt is
        // reported as unmatched at rung none.
        var sourceId = string.IsNullOrWhiteSpace(assignment.SourceFieldId)
            ? fieldId
            : assignment.SourceFieldId;
        var source = document.Fields.FirstOrDefault(
            item => string.Equals(item.FieldId, sourceId, StringComparison.Ordinal));
        return new
        {
            ruleId = assignment.RuleId,
            sourceValue = source?.Value ?? "",
            matchedRung = "none",
            chosenRow = (int?)null,
            outcome = "unmatched",
            choices = (List<int>?)null
        };
    }

    /// <summary>
    /// Passes the result's batch id and documents to the overload below.
    /// </summary>
    private void IndexFieldValueObservations(
        SqliteTransaction transaction,
        string jobId,
        ProcessResult result)
    {
        IndexFieldValueObservations(transaction, jobId, result.BatchId, result.Documents);
    }

    /// <summary>
    /// Stores one field_value_observations row per kept field of each document, with a JSON feature
    /// snapshot that includes the lookup attempt.
    /// </summary>
    private void IndexFieldValueObservations(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        IReadOnlyList<DocumentResult> documents)
    {
        // A removed or unread field is not observed.
        var removed = RemovedFieldIds(jobId, _connection, transaction);
        // Fields of all the job's document types are gathered. A missing job yields an empty list,
        // so no lookups and no unread fields apply.
        var assignedFields = (ReadJob(transaction, jobId)?.DocumentTypes ?? [])
            .SelectMany(type => type.Fields)
            .ToList();
        // The same field id can appear under several document types. Grouping keeps the first
        // field that has assignments and that field's first assignment, so ToDictionary never
        // meets a duplicate key.
        var lookups = assignedFields
            .Where(field => LookupApplication.Assignments(field).Count > 0)
            .GroupBy(field => field.Id, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => LookupApplication.Assignments(group.First())[0],
                StringComparer.Ordinal);
        // A field counts as unread only if it has no lookup assignment, so fields filled by a
        // lookup are still observed.
        var unread = assignedFields
            .Where(field => UnreadFields.IsUnread(field)
                && LookupApplication.Assignments(field).Count == 0)
            .Select(field => field.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var document in documents)
        {
            // Skips the Document type field, compared ignoring case, along with removed values and
            // unread field ids.
            foreach (var field in document.Fields
                .Where(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                    && !IsRemovedFieldValue(removed, document, field)
                    && !(field.FieldId is { } unreadFieldId && unread.Contains(unreadFieldId))))
            {
                // answeredBy carries RouteAnswer only when ValueAnsweredBy is set; otherwise it is
                // null.
                var featuresJson = JsonSerializer.Serialize(
                    new
                    {
                        fieldId = field.FieldId,
                        evidencePageNumber = field.EvidencePageNumber,
                        evidenceLineIndexes = field.EvidenceLineIndexes ?? [],
                        source = field.Source,
                        learnedScalarRouteUse = field.LearnedScalarRouteUse,
                        readerEvidence = field.ReaderEvidence,
                        tablePages = TableOriginalPages(document.Pages),
                        documentType = document.DocumentType,
                        valueSetAside = CorrectionRules.SetAsideValue(field),
                        readerCheck = field.ReaderCheck,
                        formRead = field.FormRead,
                        otherReading = field.OtherReading,
                        answeredBy = field.ValueAnsweredBy == null ? null : field.RouteAnswer,
                        recognisedLayoutId = document.RecognisedLayoutId,
                        lookupAttempt = LookupAttempt(document, field, lookups)
                    },
                    _json);

                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // INSERT OR IGNORE keeps an existing observation unchanged, unlike the
                // document-type upsert above.
                command.CommandText = """
INSERT OR IGNORE INTO field_value_observations(
    job_id, batch_id, document_id, field_name, predicted_value, predicted_confidence, features_json)
VALUES ($jobId, $batchId, $documentId, $fieldName, $predictedValue, $confidence, $features);
""";
                command.Parameters.AddWithValue("$jobId", jobId);
                command.Parameters.AddWithValue("$batchId", batchId);
                command.Parameters.AddWithValue("$documentId", document.Id);
                command.Parameters.AddWithValue("$fieldName", field.Name);
                command.Parameters.AddWithValue("$predictedValue", field.Value);
                command.Parameters.AddWithValue("$confidence", field.Confidence);
                command.Parameters.AddWithValue("$features", featuresJson);
                command.ExecuteNonQuery();
            }
        }
    }

    /// The folder move the once-only rename uses.
    internal static Action<string, string> MoveFolderForRename { get; set; }
        = Directory.Move;

    /// <summary>
    /// Renames the former backup copy folder under the data root to backup-copies, or resumes an
    /// earlier attempt that was interrupted. It runs only when _timesWriterGate is set, and each
    /// failure is logged and left for a later start.
    /// </summary>
    private void RenameFormerBackupCopyFolder()
    {
        if (!_timesWriterGate)
        {
            return;
        }
        // The data root is made absolute and its trailing separator trimmed, so all three folder
        // paths are built from the same root.
        var installedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataRoot));
        var former = Path.Combine(installedRoot, FormerBackupCopyDirectoryName);
        var current = Path.Combine(installedRoot, "backup-copies");
        var aside = Path.Combine(installedRoot, EmptyBackupCopiesAsideName);
        // A move that set an empty backup-copies aside and stopped before
        // finishing leaves the set-aside folder behind.
        RecoverEmptyFolderSetAside(aside, current);
        // With no former folder, the rename is either done or was never needed, so only a leftover
        // mark needs action.
        if (!Directory.Exists(former))
        {
            var markerPresent = HasRenameMark();
            if (markerPresent && Directory.Exists(current))
            {
                // A start stopped between copying and tidying: finish moving
                // the stored paths.
                MoveStoredPathsAndClearMark(former, current, rename: false);
            }
            else if (markerPresent)
            {
                // Neither folder is there any more: the tidying finished
                // before the mark could be cleared.
                ClearRenameMark();
            }
            return;
        }
        string? setAsideEmpty = null;
        // When backup-copies already exists, the rename goes on only if backup-copies is empty.
        if (Directory.Exists(current))
        {
            // This case returns without writing the rename mark, because no stored path moves.
            if (!HoldsNoFiles(current) && HoldsNoFiles(former))
            {
                // An empty exported-documents beside a non-empty
                // backup-copies is removed.
                try
                {
                    DeleteEmptyTree(former);
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException)
                {
                    // The tree turned out not to be empty any more: it stays
                    // and the next start checks again.
                    EngineLog.Write($"Backup copy folder: an empty exported-documents beside backup-copies could not be removed ({EngineLogTerm.Kind(exception)}); it stays the backup copy folder and a later start removes it.");
                    return;
                }
                EngineLog.Write($"Backup copy folder: an empty exported-documents beside backup-copies was removed.");
                return;
            }
            // Reaching here with a non-empty backup-copies means the former folder also holds
            // files, so both stay.
            if (!HoldsNoFiles(current))
            {
                EngineLog.Write($"Backup copy folder: both exported-documents and backup-copies hold files; nothing moves, each past copy stays where its stored path names it, and new copies go to exported-documents.");
                return;
            }
            // An empty backup-copies is set aside rather than removed.
            try
            {
                // The set-aside path is handed to the move below. If this start stops before then,
                // the recovery call at the top of a later start finds the set-aside folder.
                Directory.Move(current, aside);
                setAsideEmpty = aside;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                EngineLog.Write($"Backup copy folder: exported-documents was not renamed, an empty backup-copies could not be set aside ({EngineLogTerm.Kind(exception)}); exported-documents stays the backup copy folder and the rename is tried again at the next start.");
                return;
            }
        }
        // Marked before anything is moved, so an interruption after this
        // point is finished by a later start.
        WriteRenameMark();
        // rename is true here, where the former folder still exists, against false in the resume
        // case above, where it is already gone.
        MoveStoredPathsAndClearMark(former, current, rename: true, setAsideEmpty);
    }
}
