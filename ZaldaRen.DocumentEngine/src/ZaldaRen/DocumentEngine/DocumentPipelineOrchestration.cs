/*
 * Holds the small state-carrying helper classes nested in DocumentPipeline, whose methods are
 * handed out as callbacks and delegates during a run. PreparedStreamCursor exposes per-group
 * lookups over its group list, understood results and semantic work-item keys. The progress
 * reporters, boundary recorder, continuation selector and setup-recovery runner read that cursor's
 * timers, journal and progress callback. The other classes build provisional documents, map
 * re-read page numbers to durable ones, rebuild not-read findings and read page fingerprints with
 * progress. In DocumentRenumberer, pages must be renumbered before fields, rows and findings,
 * because that step fills the map the later steps check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private sealed partial class PreparedStreamCursor
    {
        /// <summary>
        /// Builds a semantic scope over the group's pages and hands classification to the pipeline.
        /// It passes that group's progressive type assignment, or null when the assignment map is
        /// absent or has no entry for this index.
        /// </summary>
        internal async Task<PreparedDiscoveryClassificationState> ClassifyGroupAsync(
            int groupIndex,
            CancellationToken cancellationToken)
        {
            var group = groupsToUnderstand[groupIndex];
            var semanticGroup = RunScope.semanticScope.ForDocument(group.Pages);
            return await RunScope.RunContext.Pipeline.ClassifyPreparedDiscoveryAsync(
                group.Pages,
                cancellationToken,
                semanticGroup,
                progressiveTypeAssignments?.GetValueOrDefault(groupIndex));
        }

        /// <summary>
        /// Resolves the originating input through the page's preview path, so the page must come
        /// from a registered preview.
        /// </summary>
        internal string GetSourcePath(PageResult page)
        {
            return inputByPreview[page.PreviewPath].SourcePath;
        }

        internal string GetSourceName(PageResult page)
        {
            return inputByPreview[page.PreviewPath].SourceName;
        }

        /// <summary>
        /// Same path as UnderstandGroupWithWavesAsync, but with no waves object.
        /// </summary>
        internal async Task UnderstandGroupAsync(int groupIndex, CancellationToken token)
        {
            await StartUnderstanding(groupIndex, token, null);
        }

        /// <summary>
        /// A non-null slot in understood marks the group as finished.
        /// </summary>
        internal bool IsGroupUnderstood(int groupIndex)
        {
            return understood[groupIndex] is not null;
        }

        internal async Task UnderstandGroupWithWavesAsync(
            int groupIndex,
            HomogeneousUnderstandingWaves<PreparedDiscoveryClassificationState, SemanticDiscoveryResult> waves,
            CancellationToken token)
        {
            await StartUnderstanding(groupIndex, token, waves);
        }

        internal bool HasSemanticWorkItem(int index)
        {
            return semanticWorkItemKeys[index] is not null;
        }

        /// <summary>
        /// Precondition: IsGroupUnderstood must be true for this index, otherwise dereferencing the
        /// empty slot throws.
        /// </summary>
        internal string GetDocumentId(int index)
        {
            return understood[index].Id;
        }

        /// <summary>
        /// Reads the key stored for the grouping's first index, so every index in one grouping is
        /// expected to share that key.
        /// </summary>
        internal string GetGroupWorkItemKey(IGrouping<string, int> group)
        {
            return semanticWorkItemKeys[group.First()];
        }
    }

    /// <summary>
    /// Fields are set by the creator before ReportProgress is passed on; mine is the document just
    /// produced and may be null, as the null-conditional uses allow.
    /// </summary>
    private sealed class UnderstandingProgressReporter
    {
        public DocumentResult? mine;
        public GroupContext Understanding;

        internal void ReportProgress(UnderstandingProgressSnapshot snapshot)
        {
            var documents = snapshot.Documents;
            var cursor = Understanding.Cursor;
            // Once a stop is requested, documents that RereadStop marks as stopped are subtracted
            // from the completed and page counts, so they are not reported as done.
            var stopped = cursor.RunScope.RunContext.stopBeforeNextDocument.IsCancellationRequested
                ? documents.Where(RereadStop.IsStopped).ToList()
                : new List<DocumentResult>();
            // Merges snapshot types with bootstrap type names, drops blanks, then dedupes and
            // sorts case-insensitively; for "invoice", "Invoice", "Receipt" the first spelling
            // seen is kept, giving ["invoice", "Receipt"].
            var documentTypes = documents
                .Select(item => item.DocumentType)
                .Concat(cursor.namedBootstrapTypes)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var progress = cursor.progress;
            if (progress is null)
                return;

            // Completed counts exclude stopped documents. Field totals skip any field named
            // "Document type" in any casing. The activity is keyed "document:{groupIndex}" and
            // points at the group's first page.
            progress(new PipelineProgress(
                "understanding",
                snapshot.Completed - stopped.Count,
                cursor.groupsToUnderstand.Count,
                mine?.SourceName ?? Understanding.sourceName,
                cursor.pageResults.Length,
                cursor.pageResults.Sum(page => page.Barcodes.Count),
                cursor.groups.Count,
                documentTypes,
                documents.Sum(item => item.Fields.Count(field =>
                    !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))),
                documents.Sum(item => item.LineItems.Count),
                cursor.RunScope.totalTimer.ElapsedMilliseconds,
                cursor.understandingTimer.ElapsedMilliseconds,
                new PipelineActivity(
                    $"document:{Understanding.groupIndex}",
                    "document",
                    Understanding.understandingFailed ? "failed" : "completed",
                    Understanding.sourceName,
                    Understanding.understandingFailed
                        ? "Document retained for review"
                        : $"{mine?.DocumentType ?? "Document"} · {mine?.Fields.Count ?? 0} fields · {mine?.LineItems.Count ?? 0} rows",
                    cursor.groupsToUnderstand[Understanding.groupIndex].Pages[0].Number,
                    cursor.groupsToUnderstand[Understanding.groupIndex].Pages[0].PreviewPath),
                mine,
                snapshot.CompletedPageCount - stopped.Sum(item => item.Pages.Count),
                cursor.RunScope.semanticScope.Origin == SemanticExecutionOrigin.Benchmark && !Understanding.understandingFailed,
                cursor.RunScope.semanticScope.Origin == SemanticExecutionOrigin.Benchmark ? cursor.preparation.BatchId : null));
        }
    }

    /// <summary>
    /// Reports organizing progress that only moves forward, even when ReportOrganizing is called
    /// from several threads.
    /// </summary>
    private sealed class OrganizingProgressReporter
    {
        public int reportedUnits;
        public System.Diagnostics.Stopwatch boundaryTimer;
        public PreparedStreamCursor Understanding;

        internal void ReportOrganizing(int done, int total)
        {
            if (Understanding.progress is null)
                return;

            // Compare-and-swap loop: it publishes done only if it exceeds the highest value
            // already stored. If another thread changes the value between the read and the swap,
            // it retries. Example: stored 5, calls with 4 and 7; 4 returns silently and 7 is
            // stored and reported.
            int reported;
            do
            {
                reported = Volatile.Read(ref reportedUnits);
                if (done <= reported)
                    return;
            } while (Interlocked.CompareExchange(ref reportedUnits, done, reported) != reported);

            Understanding.progress(new PipelineProgress(
                "organizing",
                done,
                total,
                null,
                Understanding.pageResults.Length,
                0,
                0,
                null,
                0,
                0,
                Understanding.RunScope.totalTimer.ElapsedMilliseconds,
                boundaryTimer.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// Writes the analysed boundary decisions to the cursor's journal under its stream key.
    /// </summary>
    private sealed class BoundaryRecordingCallback
    {
        public IReadOnlyList<SemanticBoundaryDecision> analysed;
        public OrganizingProgressReporter Progress;

        internal void RecordBoundaries()
        {
            Progress.Understanding.journal.RecordBoundaries(Progress.Understanding.streamKey, analysed);
        }
    }

    private sealed class ContinuationPageSelector
    {
        public HashSet<int> grouped;
        public PreparedStreamCursor Understanding;

        internal IReadOnlyList<PageResult> SelectUngroupedPages(IReadOnlyList<BoundaryContinuationProfile> continuations)
        {
            // Keeps the pages the cascade outcome marks under the given continuations, minus pages
            // already in a group, and copies them into a new list.
            return [.. Understanding.cascadeOutcome.MarkedUnder(continuations).Where(IsUngrouped)];
        }

        internal bool IsUngrouped(PageResult page)
        {
            // The set is checked for membership exactly as it stands, so this is true for pages
            // whose numbers are not in grouped.
            return !grouped.Contains(page.Number);
        }
    }

    /// <summary>
    /// Runs setup-type recovery over the cursor's groups, bootstrap documents and work-item keys,
    /// seeded with the receipts already recorded.
    /// </summary>
    private sealed class SetupRecoveryRunner
    {
        public SetupSchemaDecisionReceipt[] recorded;
        public PreparedStreamCursor Understanding;

        internal async Task<bool> RecoverSetupTypesAsync()
        {
            await Understanding.RunScope.RunContext.Pipeline.DesignRecoveredSetupTypesAsync(
                Understanding.groupsToUnderstand,
                Understanding.recoveredBootstrapDocuments,
                Understanding.semanticWorkItemKeys,
                Understanding.RunScope.semanticScope,
                recorded,
                receipt =>
                {
                    // The lock serializes additions to the shared decision list while the callback
                    // runs.
                    lock (Understanding.setupSchemaDecisions)
                        Understanding.setupSchemaDecisions.Add(receipt);
                },
                Understanding.ObserveUnderstandingProgress,
                Understanding.cancellationToken);
            // Returns true whenever the await completes; exceptions from the recovery call
            // propagate instead.
            return true;
        }
    }

    private sealed class ProvisionalDocumentFactory
    {
        public IGrouping<string, ProgressiveDocumentTypeSurvey.Assignment> provisionalGroup;

        /// <summary>
        /// Deterministic id: uppercase hex SHA-256 of the group key, "|" and the document id, so
        /// the same pair always gives the same 64-character id.
        /// </summary>
        internal string ComputeProvisionalGroupId(ProgressiveDocumentTypeSurvey.Assignment assignment)
        {
            return Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(provisionalGroup.Key + "|" + assignment.DocumentId)));
        }
    }

    private sealed class GroupDocumentFactory
    {
        public Dictionary<int, ProgressiveDocumentTypeSurvey.Assignment> assignmentByIndex;
        public PreparedStreamCursor Understanding;

        /// <summary>
        /// Builds an empty placeholder document for a page group, typed from the progressive
        /// assignment for that index.
        /// </summary>
        internal DocumentResult CreateGroupDocument(PageGroup group, int index)
        {
            assignmentByIndex.TryGetValue(index, out var assignment);
            // Without an assignment the type is UnclassifiedDocumentType, confidence is 0.5 and
            // the source is "unresolved". A "fast-provisional" source raises confidence to 0.75.
            var documentType = assignment?.DocumentType ?? UnclassifiedDocumentType;
            // Source paths and names are deduped case-insensitively; the first path becomes the
            // primary path, so the group needs at least one page.
            var sourcePaths = group.Pages
                .Select(Understanding.GetSourcePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var sourceNames = group.Pages
                .Select(Understanding.GetSourceName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Unlike ComputeProvisionalGroupId, this id is a fresh random GUID in "N" form (32 hex
            // digits), so it changes on every call. Several names collapse to a label; "a.pdf",
            // "b.pdf", "c.pdf" gives "a.pdf + 2 files".
            return new DocumentResult(
                Guid.NewGuid().ToString("N"),
                sourceNames.Length == 1 ? sourceNames[0] : $"{sourceNames[0]} + {sourceNames.Length - 1} files",
                sourcePaths[0],
                documentType,
                assignment?.Source == "fast-provisional" ? 0.75 : 0.5,
                group.Pages,
                Array.Empty<FieldResult>(),
                Array.Empty<LineItemRow>(),
                Array.Empty<ValidationFinding>(),
                true,
                sourcePaths,
                false,
                null,
                0,
                assignment?.Source ?? "unresolved");
        }
    }

    private sealed class DocumentRenumberer
    {
        /// <summary>
        /// Maps page numbers from the re-read to durable page numbers.
        /// </summary>
        public Dictionary<int, int> durableByTransient;

        internal DocumentResult RenumberDocumentPages(DocumentResult document)
        {
            // A fresh map per document means evidence can only point at pages of this same
            // document.
            var renumbering = new RenumberingContext
            {
                Owner = this,
                document = document,
                documentMap = new Dictionary<int, int>()
            };
            // ToList runs every RenumberPage now, filling documentMap before fields, rows and
            // findings are looked up against it.
            var pages = renumbering.document.Pages.Select(renumbering.RenumberPage).ToList();
            var withSentences = WithNotReadSentencesFor(renumbering.document, pages);
            return withSentences with
            {
                Pages = pages,
                Fields = [.. withSentences.Fields.Select(renumbering.RenumberField)],
                LineItems = [.. renumbering.document.LineItems.Select(renumbering.RenumberLineItem)],
                ValidationFindings = [.. withSentences.ValidationFindings.Select(renumbering.RenumberFinding)]
            };
        }
    }

    private sealed class RenumberingContext
    {
        public Dictionary<int, int> documentMap;
        public DocumentResult document;
        public DocumentRenumberer Owner;

        internal PageResult RenumberPage(PageResult page)
        {
            // Throws if the page is missing from the durable map or appears twice in this
            // document, where TryAdd fails. Example: with 3→12, page 3 becomes 12 and is recorded;
            // a second page 3 throws.
            if (!Owner.durableByTransient.TryGetValue(page.Number, out var durable)
                || !documentMap.TryAdd(page.Number, durable))
                throw new InvalidDataException("The reviewed re-read returned a page outside its prepared active scope.");
            return page with { Number = durable };
        }

        internal int RenumberPageNumber(int pageNumber)
        {
            // Zero and negative numbers are returned as they are, without lookup.
            if (pageNumber <= 0)
                return pageNumber;
            // Positive numbers must belong to a page renumbered for this document, otherwise the
            // re-read is rejected.
            if (!documentMap.TryGetValue(pageNumber, out var mapped))
                throw new InvalidDataException("The reviewed re-read attached extracted evidence to a page outside its document.");
            return mapped;
        }

        internal FieldResult RenumberField(FieldResult field)
        {
            // The learned route use is also pointed at this document's Id and its renumbered page.
            return field with
            {
                EvidencePageNumber = RenumberPageNumber(field.EvidencePageNumber),
                LearnedScalarRouteUse = field.LearnedScalarRouteUse is { } routeUse
                    ? routeUse with
                    {
                        DocumentId = document.Id,
                        PageNumber = RenumberPageNumber(routeUse.PageNumber)
                    }
                    : null
            };
        }

        internal LineItemRow RenumberLineItem(LineItemRow row)
        {
            return row with
            {
                PageNumber = RenumberPageNumber(row.PageNumber),
                CellEvidence = row.CellEvidence is not null
                    ? row.CellEvidence with { PageNumber = RenumberPageNumber(row.CellEvidence.PageNumber) }
                    : null
            };
        }

        internal ValidationFinding RenumberFinding(ValidationFinding finding)
        {
            return finding.WithPagesRenumbered(TryRenumberPage);
        }

        /// <summary>
        /// Lenient counterpart of RenumberPageNumber: unknown numbers, including zero or negatives,
        /// give null instead of throwing, leaving the choice to WithPagesRenumbered.
        /// </summary>
        internal int? TryRenumberPage(int number)
        {
            if (!documentMap.TryGetValue(number, out var mapped))
                return null;
            return mapped;
        }
    }

    private sealed class PageNotReadFindingFilter
    {
        public List<PageResult> holes;

        /// <summary>
        /// Replaces every "page_not_read" finding with one rebuilt from holes, keeping the original
        /// page numbers; all other findings pass through unchanged.
        /// </summary>
        internal ValidationFinding ReplaceNotReadFinding(ValidationFinding finding)
        {
            if (finding.Code != "page_not_read")
                return finding;
            return PageNotReadFinding(holes) with { PageNumbers = finding.PageNumbers };
        }
    }

    private sealed class FieldPresenceChecker
    {
        public IReadOnlyList<FieldResult> precomputedFields;

        /// <summary>
        /// True when no precomputed answer matches the schema field under SameField; with an empty
        /// list it is always true. Each call scans the whole list.
        /// </summary>
        internal bool IsNotPrecomputed(FieldSchema field)
        {
            return !precomputedFields.Any(answer => SameField(field, answer));
        }
    }

    private sealed class FingerprintContext
    {
        public DocumentPipeline Pipeline;
        public PageResult[] pages;
        public List<string> fingerprintErrors;
        public CancellationToken cancellationToken;
        public Action<int, int>? onProgress;

        /// <summary>
        /// Formats each error as "page {number}: {error}" in the shared error list.
        /// </summary>
        internal void AddFingerprintError(int pageNumber, string error)
        {
            fingerprintErrors.Add($"page {pageNumber}: {error}");
        }
    }

    private sealed class FingerprintPageReader
    {
        public IReadOnlySet<int> wanted;
        public int read;
        public FingerprintContext Fingerprints;

        internal Task<IReadOnlyList<BoundaryCascade.PageFingerprint>> ReadFingerprintsAsync()
        {
            // Sends every page's preview path with the wanted set, so only wanted pages are
            // fingerprinted while errors and per-page progress flow back through the callbacks.
            return Fingerprints.Pipeline._semantic.FingerprintPagesAsync(
                Fingerprints.pages.Select(page => page.PreviewPath).ToList(),
                wanted,
                Fingerprints.AddFingerprintError,
                Fingerprints.cancellationToken,
                ReportFingerprintProgress);
        }

        internal void ReportFingerprintProgress()
        {
            // Pages outside wanted count as done already. With 10 pages and 4 wanted, the first
            // callback reports 7 of 10. Min keeps the total from passing the page count, and
            // Interlocked keeps the counter exact under concurrent calls.
            Fingerprints.onProgress?.Invoke(
                Math.Min(
                    Fingerprints.pages.Length,
                    Fingerprints.pages.Length - wanted.Count + Interlocked.Increment(ref read)),
                Fingerprints.pages.Length);
        }
    }

    private sealed partial class FocusedRecoveryState
    {
        public bool attempted;
        public FocusedRecoveryAdmissionGate admission;
        /// <summary>
        /// Re-read delegate: takes a focused recovery plan and a token and yields the OCR
        /// candidates found for that plan.
        /// </summary>
        public Func<FastTableFocusedRecovery.Plan, CancellationToken, Task<IReadOnlyList<FocusedOcrCandidate>>> reread;
    }
}
