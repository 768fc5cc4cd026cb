/*
 * Merges a fresh re-read of a reviewed batch's documents into the batch's latest stored state, all
 * in memory, and reads the confirmation fingerprints recorded for a batch.
 * PrepareReviewedReprocessState loads the latest batch and its stored and removed page rows. It
 * then takes one of two paths: a durable-identity path that maps every re-read page back to a
 * stored page and its source provenance, or a legacy path that only compares page-number sets.
 * Both paths throw InvalidDataException when boundaries, identities or page sets disagree. Both
 * build the candidate from the latest state, take completion, timing and helper data from the
 * re-read, and merge warnings through MergeReprocessWarnings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Transactions;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>Durable local store for reviewed-batch workspaces.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns the latest stored batch together with the merged candidate, or throws
    /// InvalidDataException with a user-facing message when the re-read cannot be reconciled with
    /// what is stored.
    /// </summary>
    private (ProcessResult Opening, ProcessResult Latest) PrepareReviewedReprocessState(
        string jobId,
        ProcessResult openingSnapshot,
        ProcessResult reprocessedSnapshot)
    {
        using var _ = Enter(nameof(PrepareReviewedReprocessState));

        // Work only in memory until the carefully-merged batch is valid end to
        // end. A rejected candidate leaves the current reviewed state untouched.
        var latest = GetBatch(jobId, openingSnapshot.BatchId)
            ?? throw new InvalidDataException("The active batch was closed while its documents were being read again.");

        // Stored rows for pages still in the workspace and for pages that have left it; both feed
        // the legacy check below and the page ledger.
        var activePages = ReadStoredReprocessPages(openingSnapshot.BatchId);
        var removedPages = ReadCurrentlyRemovedReprocessPages(jobId, openingSnapshot.BatchId);
        // These two flags tell a batch with current envelopes apart from an older one: any framed
        // stored page or any removed row counts as current.
        var currentEnvelopesPresent = activePages.Any(page => page.Frame is not null);
        var removedCurrentEnvelopesPresent = removedPages.Count > 0;

        // Flattened page lists of the opening and re-read snapshots, used only for the
        // identity-completeness test.
        var openingProjection = openingSnapshot.Documents.SelectMany(document => document.Pages).ToList();
        var readProjection = reprocessedSnapshot.Documents.SelectMany(document => document.Pages).ToList();
        // The current path is taken only when every page in the opening, re-read and stored sets
        // has positive numbers and a source path. Stored pages also need their source frame, and
        // no removed page may already carry an occurrence id.
        var durableIdentityComplete =
            openingProjection.All(page =>
                page.Number > 0 && page.SourcePageNumber > 0 && !string.IsNullOrWhiteSpace(page.SourcePath)) &&
            readProjection.All(page =>
                page.Number > 0 && page.SourcePageNumber > 0 && !string.IsNullOrWhiteSpace(page.SourcePath)) &&
            activePages.All(page =>
                page.PageNumber > 0 && !string.IsNullOrWhiteSpace(page.SourcePath) &&
                page.Frame is { SourcePageNumber: > 0 }) &&
            removedPages.All(page => page.SourceOccurrenceId is null);

        // Legacy rows from before page removal existed do not prove which pages
        // were removed, so never guess the active or terminal boundary for them.
        // New workspaces carry every current and removed durable envelope.
        if (!durableIdentityComplete)
        {
            // A batch with current envelopes but incomplete identity is rejected outright rather
            // than falling back to the page-number comparison of the legacy path.
            if (currentEnvelopesPresent || removedCurrentEnvelopesPresent)
            {
                throw new InvalidDataException(
                    "This older batch does not retain enough page-source history to read only its active documents safely after pages left the workspace.");
            }

            // Only batches with no framed stored page and no removed row reach the legacy merge.
            return (latest, PrepareLegacyReviewedReprocessState(
                openingSnapshot,
                reprocessedSnapshot,
                latest));
        }

        // Existing copies already carry immutable assignments. Removed pages
        // receive the same durable assignment as readable candidates so a later
        // restoration repackages the same bytes without aliasing another source.
        var copiedRegistrations = AssignReprocessOccurrenceIds(
            activePages.Concat(removedPages));
        // pageLedger indexes active and removed stored pages by durable page number, so a re-read
        // page number resolves straight to its stored row; pagesByFrame groups pages that share
        // one frame.
        var pageLedger = new Dictionary<int, StoredReprocessPage>();
        var pagesByFrame = new Dictionary<ReprocessFrame, List<StoredReprocessPage>>();
        foreach (var page in copiedRegistrations)
        {
            // A non-positive number, or the same number appearing twice across active and removed
            // rows, rejects the whole batch.
            if (page.PageNumber <= 0 || !pageLedger.TryAdd(page.PageNumber, page))
            {
                throw new InvalidDataException(
                    "The batch contains duplicate or invalid durable page numbers and cannot be read again safely.");
            }

            var frame = page.Frame!.Value;
            if (!pagesByFrame.TryGetValue(frame, out var group))
            {
                pagesByFrame.Add(frame, group = new List<StoredReprocessPage>());
            }

            group.Add(page);
        }

        // Each opening page must appear only once across all opening documents, exist in the
        // ledger, and carry the same frame as the one derived from the opening page; openingIds
        // keeps each document's stored pages in opening order.
        var openingPageNumbers = new HashSet<int>();
        var openingIds = new Dictionary<string, IReadOnlyList<StoredReprocessPage>>(StringComparer.Ordinal);
        foreach (var document in openingSnapshot.Documents)
        {
            var pages = new List<StoredReprocessPage>(document.Pages.Count);
            foreach (var openingPage in document.Pages)
            {
                var expectedFrame = RequiredReprocessFrame(openingPage);
                if (!openingPageNumbers.Add(openingPage.Number) ||
                    !pageLedger.TryGetValue(openingPage.Number, out var storedPage) ||
                    storedPage.Frame != expectedFrame)
                {
                    throw new InvalidDataException(
                        "The active batch contains a duplicate or changed durable page identity and cannot be read again safely.");
                }

                pages.Add(storedPage);
            }

            // Two opening documents with the same ordinal id are rejected.
            if (!openingIds.TryAdd(document.Id, pages))
            {
                throw new InvalidDataException(
                    "The active batch contains duplicate document identities and cannot be read again safely.");
            }
        }

        var latestById = latest.Documents.ToDictionary(document => document.Id, StringComparer.Ordinal);
        // A document whose pages all have frames passes. A document with no framed page passes
        // only when the latest batch still holds it, and its stored page numbers and frames match,
        // in order, those derived from that latest document. Partly framed documents, or ones
        // missing from latest, throw.
        foreach (var document in openingSnapshot.Documents)
        {
            var pages = openingIds[document.Id];
            var frames = pages.Select(page => page.Frame).ToList();
            // Frame-less rows have edited bytes and no parent physical envelope.
            // If an older sibling split before the planner could validate the
            // descriptor, the signed batch may retain boundaries that nothing in
            // this index can later reconstruct. An exact signed-boundary match
            // is the only documented recovery; everything else fails closed.
            if (frames.All(frame => frame is not null))
            {
                continue;
            }

            if (!frames.Any(frame => frame is not null) &&
                latestById.TryGetValue(document.Id, out var signedDocument) &&
                pages.Select(page => page.PageNumber).SequenceEqual(signedDocument.Pages.Select(page => page.Number)) &&
                pages.Select(page => page.Frame).SequenceEqual(
                    signedDocument.Pages.Select(page => (ReprocessFrame?)RequiredReprocessFrame(page))))
            {
                continue;
            }

            throw new InvalidDataException(
                "A page or document boundary changed while the batch was being read again. Retry against the current batch.");
        }

        // Opening page numbers sorted ascending, e.g. opening pages 7, 3, 4 give [3, 4, 7]; the
        // re-read must emit active pages in exactly this order.
        var activeInOpeningOrder = openingPageNumbers.Where(number => number > 0).Order().ToList();
        // Framed stored page numbers, including pages of documents outside the opening snapshot;
        // these are the pages a re-read document must not straddle.
        var copiedActiveNumbers = activePages.Where(page => page.Frame is not null)
            .Select(page => page.PageNumber).ToHashSet();
        var copiedPageNumbers = new HashSet<int>();
        var readActiveNumbers = new List<int>();
        var resolvedDocuments = new List<DocumentResult>();
        foreach (var freshDocument in reprocessedSnapshot.Documents)
        {
            // Each re-read page number is looked up in the ledger; a null entry means the number
            // has no stored row at all.
            var resolved = freshDocument.Pages.Select(page =>
                pageLedger.TryGetValue(page.Number, out var stored) ? stored : null).ToList();
            var documentIsCopied = resolved.Any(page => page is not null);
            var documentOwnsRemovedPage = resolved.Any(page => page is null);
            // A document mixing ledger pages with unknown pages is rejected rather than split or
            // joined.
            if (documentIsCopied && documentOwnsRemovedPage)
            {
                // A removed page is preserved as an inert terminal packet. It
                // must never be implicitly joined to an active copy during a
                // later separation reprocess.
                throw new InvalidDataException(
                    "The new separation combined an active page with a removed or already exported page. No changes were saved.");
            }

            // A re-read document whose pages are all unknown is dropped from the candidate
            // entirely.
            if (!documentIsCopied)
            {
                continue;
            }

            var resolvedActiveNumbers = resolved.Select(page => page!.PageNumber).Order().ToList();
            // For example, a re-read document resolving to pages 3 and 7 throws when framed page 5
            // exists but was not in the opening snapshot, because 5 lies strictly between 3 and 7
            // and belongs to another document.
            if (resolvedActiveNumbers.Count > 1 &&
                copiedActiveNumbers.Any(number =>
                    !openingPageNumbers.Contains(number) &&
                    number > resolvedActiveNumbers[0] &&
                    number < resolvedActiveNumbers[^1]))
            {
                throw new InvalidDataException(
                    "The new separation crossed pages owned by another document outside this re-read scope. No changes were saved.");
            }

            // Do not invent provenance. If the recognizer produced more pages
            // than its descriptor/source evidence can express, fail closed
            // before exposing a batch that would later package a blank or
            // phantom output page.
            var pageNumbers = new Dictionary<int, int>();
            // Because the ledger is keyed by PageNumber, the stored number always equals the
            // re-read number. The rewrite below therefore mainly replaces the source path, source
            // page number and occurrence id with stored values.
            var readablePages = new List<PageResult>(freshDocument.Pages.Count);
            for (var index = 0; index < freshDocument.Pages.Count; index++)
            {
                var rescanned = freshDocument.Pages[index];
                var stored = resolved[index]!;
                var frame = stored.Frame!.Value;
                // copiedPageNumbers spans all re-read documents, so a stored page claimed twice,
                // in one document or in two, is caught here.
                if (!copiedPageNumbers.Add(stored.PageNumber))
                {
                    throw new InvalidDataException(
                        "The re-read produced the same active durable page more than once.");
                }

                // Appended in re-read order across documents, for the order check after the loop.
                readActiveNumbers.Add(stored.PageNumber);
                if (!pageNumbers.TryAdd(rescanned.Number, stored.PageNumber))
                {
                    throw new InvalidDataException(
                        "The re-read produced duplicate page numbers inside one document.");
                }

                // The recognizer's page content is kept; only numbering and provenance come from
                // the stored row.
                readablePages.Add(rescanned with
                {
                    Number = stored.PageNumber,
                    SourcePath = stored.SourcePath,
                    SourcePageNumber = frame.SourcePageNumber,
                    SourceOccurrenceId = stored.SourceOccurrenceId
                });
            }

            // Evidence page numbers in fields, findings and line items are passed through the same
            // map, and numbers missing from it stay as they are; a null finding page list stays
            // null. ConfirmedAsWhole is cleared on every re-read document.
            resolvedDocuments.Add(freshDocument with
            {
                Pages = readablePages,
                Fields = [.. freshDocument.Fields.Select(field => field with
                {
                    EvidencePageNumber = pageNumbers.TryGetValue(field.EvidencePageNumber, out var page)
                        ? page : field.EvidencePageNumber
                })],
                ValidationFindings = [.. freshDocument.ValidationFindings.Select(finding => finding with
                {
                    PageNumbers = finding.PageNumbers?.Select(page =>
                        pageNumbers.TryGetValue(page, out var number) ? number : page).ToList()
                })],
                LineItems = [.. freshDocument.LineItems.Select(item => item with
                {
                    PageNumber = pageNumbers.TryGetValue(item.PageNumber, out var page)
                        ? page : item.PageNumber
                })],
                ConfirmedAsWhole = false
            });
        }

        // For example, with opening pages [3, 4, 7], re-read documents [3, 4] then [7] give [3, 4,
        // 7] and pass. [7] then [3, 4] fails the order test, and dropping page 4 fails both tests.
        if (!readActiveNumbers.SequenceEqual(activeInOpeningOrder) ||
            !copiedPageNumbers.SetEquals(activeInOpeningOrder))
        {
            throw new InvalidDataException(
                "The re-read lost, duplicated, or reordered a page that was still active when it finished. No changes were saved.");
        }

        // Ids of opening documents, compared ordinally, decide which latest documents are carried
        // over unchanged.
        var openingDocumentIds = openingSnapshot.Documents.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
        // Documents that were not in the opening snapshot, for example ones from a later
        // acquisition, are carried over unchanged. Ordering by first page interleaves them with the
        // re-read documents.
        var retained = latest.Documents.Where(document => !openingDocumentIds.Contains(document.Id)).ToList();
        // Re-read and retained documents are combined and sorted by FirstPageNumber; OrderBy is
        // stable, so ties keep re-read documents ahead of retained ones.
        var candidateDocuments = resolvedDocuments.Concat(retained).OrderBy(FirstPageNumber).ToList();
        // Terminal pages mark exported documents; no merged or retained document may reuse one of
        // those ids.
        var terminalDocumentIds = activePages
            .Where(page => page.State == ReprocessFrameState.Terminal)
            .Select(page => page.DocumentId).ToHashSet(StringComparer.Ordinal);
        // Any candidate document reusing one of these exported ids rejects the merge.
        if (candidateDocuments.Any(document => terminalDocumentIds.Contains(document.Id)))
        {
            throw new InvalidDataException(
                "The re-read reused the identity of an exported document. No changes were saved.");
        }

        // Catches an id produced twice, e.g. a re-read document whose id matches a retained
        // document from a later acquisition.
        if (candidateDocuments.Select(document => document.Id).Distinct(StringComparer.Ordinal).Count() !=
            candidateDocuments.Count)
        {
            throw new InvalidDataException(
                "The re-read produced a document identity already used by a later acquisition.");
        }

        // The candidate starts from latest. Completion time, timings and helper dispatch and
        // stages come from the re-read. The bootstrap proposal is the re-read one unless that is
        // null, and every other property stays as stored.
        var mergedSnapshot = latest with
        {
            CompletedAt = reprocessedSnapshot.CompletedAt,
            Documents = candidateDocuments,
            Warnings = MergeReprocessWarnings(openingSnapshot, latest, reprocessedSnapshot),
            Timings = reprocessedSnapshot.Timings,
            BootstrapProposal = reprocessedSnapshot.BootstrapProposal ?? latest.BootstrapProposal,
            HelperDispatch = reprocessedSnapshot.HelperDispatch,
            HelperStages = reprocessedSnapshot.HelperStages
        };
        return (latest, mergedSnapshot);
    }

    /// <summary>
    /// Merges a legacy batch by checking that each opening document is unchanged in latest and that
    /// the re-read covers the same page numbers; re-read documents are used as produced, with no
    /// provenance rewrite.
    /// </summary>
    private ProcessResult PrepareLegacyReviewedReprocessState(
        ProcessResult openingSnapshot,
        ProcessResult reprocessedSnapshot,
        ProcessResult latest)
    {
        var openingById = openingSnapshot.Documents.ToDictionary(document => document.Id, StringComparer.Ordinal);
        var latestById = latest.Documents.ToDictionary(document => document.Id, StringComparer.Ordinal);
        // Each opening document must still exist in latest with an ordinally equal
        // DocumentPageKey; otherwise the boundaries moved during the re-read.
        foreach (var (id, document) in openingById)
        {
            if (!latestById.TryGetValue(id, out var latestDocument) ||
                !DocumentPageKey(document).Equals(DocumentPageKey(latestDocument), StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "A page or document boundary changed while this older batch was being read again. Retry against the current batch.");
            }
        }

        // Sorted lists are compared, so page multiplicity matters: opening [1, 2, 2] against
        // re-read [1, 2] fails, while a different grouping of the same pages passes.
        var expectedPages = openingSnapshot.Documents
            .SelectMany(document => document.Pages)
            .Select(page => page.Number)
            .Order()
            .ToList();
        var readPages = reprocessedSnapshot.Documents
            .SelectMany(document => document.Pages)
            .Select(page => page.Number)
            .Order()
            .ToList();
        if (!expectedPages.SequenceEqual(readPages))
        {
            throw new InvalidDataException(
                "This older batch returned a different page set when it was read again. No changes were saved.");
        }

        // Legacy batches have no retained identity for removed pages. This path
        // deliberately preserves the historical full-record behaviour and
        // therefore is not selected once current envelopes are present.
        var mergedDocuments = reprocessedSnapshot.Documents
            .Concat(latest.Documents.Where(document => !openingById.ContainsKey(document.Id)))
            .ToList();
        // Re-read documents come first and later-acquisition documents follow, with no reordering;
        // an id produced by both sides throws.
        if (mergedDocuments.Select(document => document.Id).Distinct(StringComparer.Ordinal).Count() !=
            mergedDocuments.Count)
        {
            throw new InvalidDataException(
                "The re-read produced a document identity already used by a later acquisition.");
        }

        // Same property choices as the current path, so both paths yield candidates of the same
        // shape.
        var mergedSnapshot = latest with
        {
            CompletedAt = reprocessedSnapshot.CompletedAt,
            Documents = mergedDocuments,
            Warnings = MergeReprocessWarnings(openingSnapshot, latest, reprocessedSnapshot),
            Timings = reprocessedSnapshot.Timings,
            BootstrapProposal = reprocessedSnapshot.BootstrapProposal ?? latest.BootstrapProposal,
            HelperDispatch = reprocessedSnapshot.HelperDispatch,
            HelperStages = reprocessedSnapshot.HelperStages
        };
        return mergedSnapshot;
    }

    /// <summary>
    /// Keeps every latest warning and adds re-read warnings that the opening snapshot did not have.
    /// For example, opening {A}, latest {A, B} and re-read {A, C} give [A, B, C]; Distinct keeps
    /// first-seen order.
    /// </summary>
    private static IReadOnlyList<string> MergeReprocessWarnings(
        ProcessResult openingSnapshot,
        ProcessResult latest,
        ProcessResult reprocessedSnapshot)
    {
        var openingWarnings = openingSnapshot.Warnings.ToHashSet(StringComparer.Ordinal);
        return latest.Warnings.Concat(
            reprocessedSnapshot.Warnings.Where(warning => !openingWarnings.Contains(warning)))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns, per document id, the fingerprint of its newest confirmation that has no later
    /// withdrawal, reading through the caller's transaction when one is given.
    /// </summary>
    private IReadOnlyDictionary<string, string> ReadDocumentConfirmationFingerprints(
        string jobId,
        string batchId,
        SqliteTransaction? transaction = null)
    {
        // With a transaction, the command runs on that transaction's connection so it sees
        // uncommitted writes; otherwise it uses the store's own connection.
        using var command = (transaction?.Connection ?? _connection).CreateCommand();
        command.Transaction = transaction;
        // A confirmation counts only if no 'confirmation-withdrawn' event for the same document
        // has a larger rowid. The LEFT JOIN leaves the rebase columns null when no rebase row
        // exists, and rows come newest first by time, then event id.
        command.CommandText = """
            SELECT events.target_id, events.metadata_json,
                   rebases.derivation_version, rebases.original_fingerprint, rebases.settled_fingerprint
            FROM correction_events events
            LEFT JOIN confirmation_review_rebases rebases
              ON rebases.event_id=events.event_id AND rebases.job_id=events.job_id
              AND rebases.batch_id=events.batch_id AND rebases.document_id=events.target_id
            WHERE events.job_id=$jobId AND events.batch_id=$batchId AND events.kind=$kind
              AND NOT EXISTS (SELECT 1 FROM correction_events withdrawal
                WHERE withdrawal.job_id=events.job_id AND withdrawal.batch_id=events.batch_id
                  AND withdrawal.target_id=events.target_id AND withdrawal.kind='confirmation-withdrawn'
                  AND withdrawal.rowid>events.rowid)
            ORDER BY events.occurred_at DESC,events.event_id DESC;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$kind", "document-confirmed");
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var documentId = reader.GetString(0);
            // Only the first, newest row per document is used, and a document is marked seen
            // before its fingerprint is checked. So a blank newest fingerprint leaves the document
            // out instead of falling back to an older confirmation.
            if (!seen.Add(documentId)) { continue; }
            var metadataJson = reader.IsDBNull(1) ? null : reader.GetString(1);
            int? derivationVersion = reader.IsDBNull(2) ? null : reader.GetInt32(2);
            // The effective fingerprint comes from the event metadata and the optional rebase
            // columns, each passed as null when the column is NULL.
            var fingerprint = EffectiveConfirmationFingerprint(
                metadataJson, derivationVersion,
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4));
            // Blank fingerprints are skipped, so a document missing from the result may still have
            // a confirmation event.
            if (!string.IsNullOrWhiteSpace(fingerprint)) { fingerprints.Add(documentId, fingerprint); }
        }

        return fingerprints;
    }
}
