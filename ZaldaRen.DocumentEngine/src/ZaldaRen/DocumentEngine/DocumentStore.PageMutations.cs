/*
 * Removes a page from a settled document and can later put it back, logging each edit as a
 * correction event in the store's SQLite correction log. Removal keeps a versioned copy of the
 * whole page (a tombstone) in the event's before-JSON. Restoring reads the newest
 * removal-or-restore event for that document and page, and accepts it only when it is a removal.
 * Both edits move opening-page boundary evidence and rebuild the document's source files from
 * per-page sources. Each then saves the whole batch with the correction and answers with a fresh
 * overview and the document as reread. Helpers also judge teaching concerns and job-type
 * membership, and the writer connection can check the gate lock.
 */
using Microsoft.Data.Sqlite;
using ZaldaRen.CloudSemanticProtocol;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>Owns persisted batches and settled document results.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns one source path per page, in page order; an entry is null when the evidence cannot
    /// settle it. Pages that name a source keep it. The rest draw from the document's source list
    /// minus paths already claimed by other pages, or from the whole list when every path is
    /// claimed.
    /// </summary>
    internal static IReadOnlyList<string> ResolveDocumentPageSources(DocumentResult document)
    {
        // Fast path: when every page names its own source, the result is those paths exactly as
        // stored, untrimmed.
        if (document.Pages.All(page => !string.IsNullOrWhiteSpace(page.SourcePath)))
        {
            return document.Pages.Select(page => page.SourcePath).ToList();
        }

        // SourcePaths wins when non-empty, else the single SourcePath is used; blanks are dropped,
        // and duplicates that differ only in case collapse to the first.
        IReadOnlyList<string> batchSources = (document.SourcePaths is { Count: > 0 }
            ? document.SourcePaths
            : new[] { document.SourcePath })
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        List<string?> resolved = document.Pages.Select(page =>
            string.IsNullOrWhiteSpace(page.SourcePath) ? null : page.SourcePath).ToList();
        HashSet<string> claimed = resolved
            .OfType<string>()
            .Select(path => path.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: with sources a.pdf and b.pdf and one page naming a.pdf, only b.pdf is left for
        // the unnamed pages.
        List<string> available = batchSources.Where(path => !claimed.Contains(path)).ToList();
        IReadOnlyList<string> pool = available.Count > 0 ? available : batchSources;

        List<int> missing = Enumerable.Range(0, document.Pages.Count)
            .Where(index => resolved[index] is null)
            .ToList();
        // Zero or one candidate: an empty pool leaves every missing page null, because
        // FirstOrDefault yields null.
        if (pool.Count <= 1)
        {
            // One source cannot produce conflicting page-to-source evidence.
            // It is only handed out when no page is claimed or the unclaimed
            // pages share one preview folder.
            bool hasFileEvidence =
                missing.Select(index => PreviewFolder(document.Pages[index].PreviewPath))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() <= 1;
            // When some page is claimed and the unnamed pages sit in several preview folders, the
            // single candidate is withheld and those pages stay null.
            string? only = claimed.Count == 0 || hasFileEvidence
                ? pool.FirstOrDefault()
                : null;
            foreach (int index in missing)
            {
                resolved[index] = only;
            }

            return resolved;
        }

        // For each missing page, the number from a source-N folder segment in its preview path, or
        // null when there is none.
        List<int?> batchIndices = missing
            .Select(index => SourceFolderNumber(document.Pages[index].PreviewPath))
            .ToList();
        // This branch needs all missing pages under one run prefix, every number at least 1, and
        // the distinct numbers forming exactly 1..pool.Count. Example: pool [a.pdf, b.pdf] with
        // preview paths run\source-2\p3.png and run\source-1\p1.png gives b.pdf and a.pdf.
        if (missing.Select(index => SourceFolderRun(document.Pages[index].PreviewPath))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() == 1 &&
            batchIndices.All(number => number is >= 1) &&
            batchIndices.Select(number => number!.Value).Distinct().Order().SequenceEqual(
                Enumerable.Range(1, pool.Count)))
        {
            // Folder identity is stronger than array order: each source folder
            // number picks its file from the pool.
            for (int i = 0; i < missing.Count; i++)
            {
                resolved[missing[i]] = pool[batchIndices[i]!.Value - 1];
            }

            return resolved;
        }

        // Fallback: the distinct preview folders of the missing pages, in order of first
        // appearance.
        List<string> foldersToFill = missing
            .Select(index => PreviewFolder(document.Pages[index].PreviewPath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (foldersToFill.Count != pool.Count)
        {
            // A partial or ambiguous count cannot decide between several
            // unclaimed files. Keep those pages explicitly unknown.
            foreach (int index in missing)
            {
                resolved[index] = null;
            }

            return resolved;
        }

        // The nth folder met takes the nth pool entry, so the mapping follows page order. Example:
        // pages in folder x, then folder y, with pool [a.pdf, b.pdf] give x→a.pdf and y→b.pdf.
        Dictionary<string, string> filled = foldersToFill
            .Select((folder, index) => (folder, path: pool[index]))
            .ToDictionary(item => item.folder, item => item.path, StringComparer.OrdinalIgnoreCase);
        foreach (int index in missing)
        {
            // Every missing page's folder is a key here, so the lookup always finds a path.
            resolved[index] = filled.GetValueOrDefault(PreviewFolder(document.Pages[index].PreviewPath));
        }

        return resolved;
    }

    /// <summary>
    /// Text before the first source-&lt;digits&gt; path segment, with forward slashes turned into
    /// backslashes. It is empty both when that segment opens the path and when no such segment
    /// exists. Example: run/source-3/p.png gives run.
    /// </summary>
    private static string SourceFolderRun(string previewPath) => Regex.Match(
        previewPath,
        @"^(.*?)(?:^|[\\/])source-\d+(?:[\\/]|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) is { Success: true } match
        ? match.Groups[1].Value.Replace('/', '\\')
        : string.Empty;

    /// <summary>
    /// Digits of the first source-&lt;digits&gt; segment. NumberStyles.None accepts plain digits
    /// only, and a value too large for int makes TryParse fail, giving null.
    /// </summary>
    private static int? SourceFolderNumber(string previewPath) => Regex.Match(
        previewPath,
        @"(?:^|[\\/])source-(\d+)(?:[\\/]|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) is { Success: true } match &&
        int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
        ? number
        : null;

    /// <summary>
    /// Folder part of a preview path, treating both separator kinds alike and returning
    /// backslashes. A bare file name gives an empty string, so all such pages count as one folder.
    /// </summary>
    private static string PreviewFolder(string previewPath)
    {
        string normalized = previewPath.Replace('/', '\\');
        int separator = normalized.LastIndexOf('\\');
        return separator < 0 ? string.Empty : normalized[..separator];
    }

    /// <summary>
    /// Takes one page out of a document and records a page-removed correction whose before-JSON is
    /// the tombstone that RestorePage reads. Throws InvalidDataException when the batch, document
    /// or page is gone, when the page is the document's last one, or when the correction does not
    /// name this exact edit; nothing is saved in those cases.
    /// </summary>
    public BatchBoundaryMutationResult RemovePage(
        string jobId,
        string batchId,
        string documentId,
        int pageNumber,
        CorrectionInput correction)
    {
        // Readings for the batch are warmed before the guard is entered, and skipWarm: true is
        // passed to EnterWarmed after that step.
        WarmSaveReadings(jobId, new[] { batchId });
        using Guard guard = EnterWarmed(jobId, new[] { batchId }, () => Enter(nameof(RemovePage)),
            skipWarm: true);

        ProcessResult batch = GetBatch(jobId, batchId) ??
            throw new InvalidDataException("That batch no longer exists.");
        DocumentResult document = batch.Documents.FirstOrDefault(item =>
            item.Id.Equals(documentId, StringComparison.Ordinal)) ??
            throw new InvalidDataException("That document no longer exists. Reload the batch before trying again.");
        PageResult removed = document.Pages.FirstOrDefault(item => item.Number == pageNumber) ??
            throw new InvalidDataException("That page is not part of this document any more.");
        // This method never leaves a document empty.
        if (document.Pages.Count <= 1)
        {
            throw new InvalidDataException(
                "This is the document's only page. Removing it would delete the document - merge it into a neighbour instead.");
        }

        // Target ids take the form documentId:pageNumber, e.g. doc-7:12. The caller's correction
        // must already carry this exact id and kind.
        string target = PageMutationTarget(documentId, pageNumber);
        ValidatePageMutationCorrection(correction, "page-removed", target);
        List<PageResult> pages = document.Pages.Where(item => item.Number != pageNumber).ToList();
        // This checks list position, not the lowest number. If the removed page was stored first,
        // the page now first inherits its boundary evidence, so the document keeps an opening.
        if (document.Pages[0].Number == pageNumber)
        {
            pages[0] = WithOpeningOf(pages[0], removed);
        }

        // Sources are worked out from the document as it was, so a page whose source came from the
        // pool keeps that source.
        DocumentResult replacement = WithSourcesOfPages(document, document with { Pages = pages }, removed);
        // Only the edited document is swapped; every other document keeps its place.
        var afterBatch = batch with
        {
            Documents = new ReadOnlyCollection<DocumentResult>(
                batch.Documents.Select(item => item.Id.Equals(documentId, StringComparison.Ordinal) ? replacement : item).ToList())
        };
        // Version 1 is the only tombstone shape ReadRemovedPageTombstone accepts. The full page,
        // boundary evidence included, is stored so a restore can rebuild it.
        var tombstone = new RemovedPageTombstone(1, documentId, removed);
        CorrectionInput rebound = correction with
        {
            Kind = "page-removed",
            TargetId = target,
            BeforeJson = JsonSerializer.Serialize(tombstone, _json),
            AfterJson = JsonSerializer.Serialize<object>(new
            {
                documentId,
                pageNumbers = replacement.Pages.Select(item => item.Number).ToList()
            }, _json)
        };
        // Batch and correction are saved together. The settled reread comes after, so the response
        // reflects what the store now holds.
        SavePageCorrection(jobId, afterBatch, rebound);
        IReadOnlyList<DocumentResult> settled = ReadSettledDocuments(
            null, jobId, batchId, new[] { documentId });
        // Falls back to the in-memory replacement when the settled read does not return the
        // document.
        return new BatchBoundaryMutationResult(
            GetBatchOverview(jobId, batchId) ?? throw new InvalidDataException("The updated batch projection is unavailable."),
            GetBatchDocumentIndex(jobId, batchId),
            new[] { documentId },
            new[] { settled.FirstOrDefault(candidate => candidate.Id.Equals(documentId, StringComparison.Ordinal)) ?? replacement });
    }

    /// <summary>
    /// Carries the opening page's boundary evidence onto the page that now
    /// opens the document.
    /// </summary>
    private static PageResult WithOpeningOf(PageResult page, PageResult opening) => page with
    {
        StartsNewDocument = opening.StartsNewDocument,
        BoundaryConfidence = opening.BoundaryConfidence,
        BoundaryReasons = opening.BoundaryReasons
    };

    /// <summary>
    /// Rebuilds a document's source file names after its page set changes.
    /// When the moved page or any remaining page has no known source, the
    /// document's sources are left untouched.
    /// </summary>
    private static DocumentResult WithSourcesOfPages(
        DocumentResult before, DocumentResult after, PageResult moved)
    {
        // A moved page with no source leaves the document's sources as they were.
        if (string.IsNullOrWhiteSpace(moved.SourcePath))
        {
            return after;
        }

        // Per-page sources of the document before the change, matched to before.Pages by index and
        // keyed by page number. The moved page's own source is added last, so a restored page
        // counts.
        IReadOnlyList<string> currentSources = ResolveDocumentPageSources(before);
        Dictionary<int, string?> sourceByPage = new();
        for (int index = 0; index < before.Pages.Count; index++)
        {
            sourceByPage[before.Pages[index].Number] = currentSources[index];
        }

        sourceByPage[moved.Number] = moved.SourcePath;
        List<string> pageSources = new();
        foreach (PageResult page in after.Pages)
        {
            string? source = sourceByPage.GetValueOrDefault(page.Number);
            if (string.IsNullOrWhiteSpace(source))
            {
                // Any page in the new set without a source aborts the rebuild, leaving sources
                // untouched.
                return after;
            }

            pageSources.Add(source.Trim());
        }

        // Duplicates collapse case-insensitively. The first page's source stays first and becomes
        // the document's SourcePath.
        pageSources = pageSources.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        IReadOnlyList<string> existingSources = before.SourcePaths is { Count: > 0 }
            ? before.SourcePaths
            : new[] { before.SourcePath };
        HashSet<string> existing = existingSources
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The same file set as before, ignoring order and case, means there is nothing to rewrite.
        if (pageSources.Count == 0 || existing.SetEquals(pageSources))
        {
            return after;
        }

        string name = Path.GetFileName(pageSources[0]);
        if (string.IsNullOrWhiteSpace(name))
        {
            return after;
        }

        // Example: pages from a.pdf, a.pdf and b.pdf give SourcePaths [a.pdf, b.pdf] and
        // SourceName "a.pdf + 1 files".
        return after with
        {
            SourcePath = pageSources[0],
            SourcePaths = pageSources,
            SourceName = pageSources.Count == 1
                ? name
                : $"{name} + {pageSources.Count - 1} files"
        };
    }

    /// <summary>
    /// Puts a removed page back into its document from its stored tombstone and records a
    /// page-restored correction. Only the Number of the passed page is used; the content restored
    /// is the tombstone's copy.
    /// </summary>
    public BatchBoundaryMutationResult RestorePage(
        string jobId,
        string batchId,
        string documentId,
        PageResult page,
        CorrectionInput correction)
    {
        WarmSaveReadings(jobId, new[] { batchId });
        using Guard guard = EnterWarmed(jobId, new[] { batchId }, () => Enter(nameof(RestorePage)),
            skipWarm: true);

        ProcessResult batch = GetBatch(jobId, batchId) ??
            throw new InvalidDataException("That batch no longer exists.");
        DocumentResult document = batch.Documents.FirstOrDefault(item =>
            item.Id.Equals(documentId, StringComparison.Ordinal)) ??
            throw new InvalidDataException("That document no longer exists. Reload the batch before trying again.");
        // A page number found anywhere in the batch blocks the restore; this check gives the
        // clearer message when the page is in this same document.
        if (document.Pages.Any(item => item.Number == page.Number))
        {
            throw new InvalidDataException("That page is already back in the document.");
        }

        if (batch.Documents.Any(item => item.Pages.Any(other => other.Number == page.Number)))
        {
            // Page numbers are assigned at extraction, so the removed page can
            // have been replaced by a later scan with the same number; silently
            // moving the replacement is the cross-document damage this edit
            // must never cause.
            throw new InvalidDataException(
                "That page's number is now used by a page scanned later, so it cannot be put back. " +
                "Read the source again instead.");
        }

        // The document was found above, so its index is non-negative. The nearest non-empty
        // documents before and after it bound where the page may go.
        int sequenceIndex = batch.Documents.ToList().FindIndex(item =>
            item.Id.Equals(documentId, StringComparison.Ordinal));
        DocumentResult? previous = batch.Documents.Take(sequenceIndex).LastOrDefault(item => item.Pages.Count > 0);
        DocumentResult? next = batch.Documents.Skip(sequenceIndex + 1).FirstOrDefault(item => item.Pages.Count > 0);
        // Example: if the previous document ends at page 9, or the next starts at page 6, then
        // page 7 falls outside this document's span and the restore is refused.
        if (previous is not null && previous.Pages.Max(item => item.Number) > page.Number ||
            next is not null && next.Pages.Min(item => item.Number) < page.Number)
        {
            throw new InvalidDataException(
                "That page's place is now in another document, so it cannot be put back here. " +
                "Read the source again instead.");
        }

        string target = PageMutationTarget(documentId, page.Number);
        ValidatePageMutationCorrection(correction, "page-restored", target);
        // Throws unless the newest removed-or-restored event for this target is a removal, so each
        // removal can be undone only once.
        PageResult restoredPage = ReadRemovedPageTombstone(jobId, batchId, documentId, page.Number);
        // Pages are re-sorted by number, so the restored page lands in number order.
        List<PageResult> pages = document.Pages.Append(restoredPage).OrderBy(item => item.Number).ToList();
        // When the restored page now opens the document, the old opener is always stripped of its
        // boundary evidence. That evidence moves to the restored page only when the old opener had
        // StartsNewDocument set.
        if (pages[0].Number == restoredPage.Number && pages.Count > 1)
        {
            PageResult neighbour = pages[1];
            if (neighbour.StartsNewDocument)
            {
                // The neighbour opened the document until now; the restored
                // page takes over its opening evidence.
                pages[0] = WithOpeningOf(pages[0], neighbour);
            }

            pages[1] = neighbour with { StartsNewDocument = false, BoundaryConfidence = 0, BoundaryReasons = Array.Empty<string>() };
        }
        else if (pages.Count > 1)
        {
            // Restored page inside the document: its stored boundary evidence is cleared.
            int restoredIndex = pages.FindIndex(item => item.Number == restoredPage.Number);
            pages[restoredIndex] = pages[restoredIndex] with { StartsNewDocument = false, BoundaryConfidence = 0, BoundaryReasons = Array.Empty<string>() };
        }

        DocumentResult replacement = WithSourcesOfPages(document, document with { Pages = pages }, restoredPage);
        var afterBatch = batch with
        {
            Documents = new ReadOnlyCollection<DocumentResult>(
                batch.Documents.Select(item => item.Id.Equals(documentId, StringComparison.Ordinal) ? replacement : item).ToList())
        };
        // The before-JSON names only the page; the after-JSON carries the full restored page.
        CorrectionInput rebound = correction with
        {
            Kind = "page-restored",
            TargetId = target,
            BeforeJson = JsonSerializer.Serialize(new { documentId, pageNumber = restoredPage.Number }, _json),
            AfterJson = JsonSerializer.Serialize(new { documentId, page = restoredPage }, _json)
        };
        SavePageCorrection(jobId, afterBatch, rebound);
        IReadOnlyList<DocumentResult> settled = ReadSettledDocuments(
            null, jobId, batchId, new[] { documentId });
        return new BatchBoundaryMutationResult(
            GetBatchOverview(jobId, batchId) ?? throw new InvalidDataException("The updated batch projection is unavailable."),
            GetBatchDocumentIndex(jobId, batchId),
            new[] { documentId },
            new[] { settled.FirstOrDefault(candidate => candidate.Id.Equals(documentId, StringComparison.Ordinal)) ?? replacement });
    }

    /// <summary>
    /// Builds the documentId:pageNumber target id with invariant digits; corrections and the
    /// tombstone lookup share this format.
    /// </summary>
    private static string PageMutationTarget(string documentId, int pageNumber) =>
        documentId + ":" + pageNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The highest page number named by a recorded page removal in the batch.
    /// </summary>
    private int HighestRemovedPageNumber(string batchId)
    {
        using SqliteCommand command = _connection.CreateCommand();
        // Filters on batch id and kind only; DISTINCT drops repeated targets.
        command.CommandText = """
SELECT DISTINCT target_id FROM correction_events
WHERE batch_id = $batchId AND kind = $removed;
""";
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$removed", "page-removed");
        int highest = 0;
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(0))
            {
                continue;
            }

            string target = reader.GetString(0);
            // Takes the number after the last colon. Targets with no colon or a non-digit tail are
            // skipped, and 0 is returned when none parse.
            int separator = target.LastIndexOf(':');
            if (separator >= 0 && int.TryParse(
                target.AsSpan(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int number))
            {
                highest = Math.Max(highest, number);
            }
        }

        return highest;
    }

    /// <summary>
    /// Kind and target are compared ordinally, case included; a mismatch throws before anything is
    /// written.
    /// </summary>
    private static void ValidatePageMutationCorrection(CorrectionInput correction, string expectedKind, string expectedTargetId)
    {
        if (!correction.Kind.Equals(expectedKind, StringComparison.Ordinal) ||
            !correction.TargetId.Equals(expectedTargetId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The page change does not name the page and operation being saved. Reload the document before trying again.");
        }
    }

    /// <summary>
    /// Loads the page copy stored by RemovePage for this document and page number, after checking
    /// that a removal is still the latest event on that target.
    /// </summary>
    private PageResult ReadRemovedPageTombstone(string jobId, string batchId, string documentId, int pageNumber)
    {
        using SqliteCommand command = _connection.CreateCommand();
        // Newest event first; rowid breaks ties between events with equal occurred_at.
        command.CommandText = """
SELECT kind, before_json
FROM correction_events
WHERE job_id = $jobId
  AND batch_id = $batchId
  AND target_id = $targetId
  AND kind IN ($removed, $restored)
ORDER BY occurred_at DESC, rowid DESC
LIMIT 1;
""";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$targetId", PageMutationTarget(documentId, pageNumber));
        command.Parameters.AddWithValue("$removed", "page-removed");
        command.Parameters.AddWithValue("$restored", "page-restored");
        using SqliteDataReader reader = command.ExecuteReader();
        // No event, a latest event that is a restore, or a null before-JSON all mean there is
        // nothing to restore.
        if (!reader.Read() || !reader.GetString(0).Equals("page-removed", StringComparison.Ordinal) || reader.IsDBNull(1))
        {
            throw new InvalidDataException("That page has no authoritative removal copy to restore. Reload or read the source again instead.");
        }

        RemovedPageTombstone? tombstone;
        try
        {
            // Malformed JSON is rethrown as InvalidDataException, so callers see one error type.
            tombstone = JsonSerializer.Deserialize<RemovedPageTombstone>(reader.GetString(1), _json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("That page's authoritative removal copy is damaged and cannot be restored safely.", exception);
        }

        // The stored copy must be version 1 and name the same document and page number as the
        // lookup.
        if (tombstone is null || tombstone.Version != 1 ||
            !tombstone.DocumentId.Equals(documentId, StringComparison.Ordinal) ||
            tombstone.Page.Number != pageNumber)
        {
            throw new InvalidDataException("That page's removal copy does not match this document and cannot be restored safely.");
        }

        return tombstone.Page;
    }

    /// <summary>
    /// A document is a teaching concern when it needs review for some reason other than being
    /// uncertain alone.
    /// </summary>
    private static bool IsTeachingConcern(DocumentResult document, int index, JobDefinition? job, bool skeleton,
        IReadOnlyDictionary<string, TeachingProjection>? stored)
    {
        // Example for a skeletal batch: NeedsReview true, with no stored map or no entry for its
        // id, counts as a concern.
        if (skeleton)
        {
            // A skeletal batch relies on each document's stored verdict.
            // Documents held only for being uncertain are not a teaching
            // concern; documents with a concrete hold are.
            return document.NeedsReview && (stored is null ||
                !(stored.TryGetValue(document.Id, out TeachingProjection projection) && projection.HeldOnlyAsUncertain));
        }

        // Otherwise review is assessed afresh from the job, passing whether this is the document
        // at index 0. The document counts only when that assessment needs review and its reasons
        // are not uncertainty alone.
        ReviewState.Assessment assessment = ReviewState.Assess(
            document,
            index == 0,
            TypeOf(job, document),
            false,
            job.ReviewPolicy,
            false,
            false,
            false,
            true,
            job.Filing,
            NamesTypeNotInJob(job, document));
        return assessment.Document.NeedsReview &&
               !ReviewState.HeldOnlyAsUncertain(assessment.Reasons, document.DocumentTypeSource);
    }

    /// <summary>
    /// Matches by exact id when the document has one, falling back to a case-insensitive name
    /// match. Null when there is no job or no match.
    /// </summary>
    private static JobDocumentTypeDefinition? TypeOf(JobDefinition? job, DocumentResult document)
    {
        JobDocumentTypeDefinition? type = job?.DocumentTypes.FirstOrDefault(type =>
            !string.IsNullOrWhiteSpace(document.DocumentTypeId) &&
            type.Id.Equals(document.DocumentTypeId, StringComparison.Ordinal)) ??
            job?.DocumentTypes.FirstOrDefault(type =>
                type.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase));

        return type;
    }

    /// <summary>
    /// True when a settled result names a type the job does not carry and
    /// that no recorded type removal covers.
    /// </summary>
    internal static bool NamesTypeNotInJob(JobDefinition? job, DocumentResult document)
    {
        // Jobs with no types, blank types and "Unclassified document" never count.
        if (job?.DocumentTypes is not { Count: > 0 } || string.IsNullOrWhiteSpace(document.DocumentType) ||
            document.DocumentType.Equals("Unclassified document", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (TypeOf(job, document) is not null)
        {
            return false;
        }

        // A removed-type entry matching by SameTypeName or by exact id excuses the unknown type; a
        // null removal list counts as empty.
        return !(job.RemovedDocumentTypes ?? Array.Empty<RemovedDocumentType>()).Any(entry =>
            SameTypeName(entry.Name, document.DocumentType) ||
            entry.Id.Equals(document.DocumentTypeId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Writer connection used by every query here. With AssertGate on, use from a thread not
    /// holding _gate is reported, but the connection is still returned.
    /// </summary>
    private SqliteConnection _connection
    {
        get
        {
            if (AssertGate && !Monitor.IsEntered(_gate))
            {
                ReportUngated();
            }

            return _writerConnection;
        }
    }

    /// <summary>
    /// Starts a DurableHandOffScope for this store, labelled with the given site name.
    /// </summary>
    private DurableHandOffScope DurableHandOff(string site) => new(this, site);

    internal Action<string, long>? DurableHandOffForTests { get; set; }

    /// <summary>
    /// Reads SQLite's synchronous setting on the writer connection under the guard; -1 stands for
    /// no value.
    /// </summary>
    internal long WriterSynchronousForTests()
    {
        using Guard guard = Enter(nameof(WriterSynchronousForTests));
        return ReadWriterSynchronous() ?? -1;
    }

    private long? ReadWriterSynchronous()
    {
        using SqliteCommand command = _connection.CreateCommand();
        command.CommandText = "PRAGMA synchronous;";
        object? value = command.ExecuteScalar();
        return value is null or DBNull
            ? null
            : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Static, so turning it on affects the gate check in every store instance.
    /// </summary>
    internal static bool AssertGate { get; set; }

    internal static Action<string>? UngatedUseForTests { get; set; }
}
