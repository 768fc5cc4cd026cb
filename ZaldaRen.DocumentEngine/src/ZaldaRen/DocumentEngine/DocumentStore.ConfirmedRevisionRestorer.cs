/*
 * These nested helpers each hold the values that one filter, projection or update step needs as
 * public fields, and expose predicates and transforms over documents, pages and fields. The caller
 * sets the fields before any method runs. Most reference fields start as null!, so a method that
 * runs before its field is assigned fails. ConfirmedRevisionRestorer carries reviewed work from an
 * earlier document onto a re-extracted one covering the same pages, then decides whether the
 * result keeps its confirmation seal. The other classes renumber pages after a re-read, resolve
 * which stored reprocess page a returned page belongs to, apply settlement decisions and re-check
 * stored field values against the current type schema.
 */
using ZaldaRen.CloudSemanticProtocol;
using System.Text.Json;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial class PageNumberLookup
    {
        public BoundaryReplayStream stream = null!;
        /// <summary>
        /// Scans stream.Pages in order, so it is linear in page count and returns true even when
        /// several pages share the number.
        /// </summary>
        internal bool HasPage(int number) => stream.Pages.Any(page => page.Number == number);
    }

    /// <summary>
    /// Replaces one document, matched by its Id, within a document sequence; ids are compared
    /// ordinally, so ids that differ only in case are different documents.
    /// </summary>
    private sealed class DocumentReplacement
    {
        public DocumentStore store = null!;
        public string documentId = null!;
        public DocumentResult replacement = null!;

        internal Guard EnterTurnGuard() => store.Enter("TurnPage");

        internal bool IsSameDocument(DocumentResult item) =>
            item.Id.Equals(documentId, StringComparison.Ordinal);

        /// <summary>
        /// The replacement always comes back with ConfirmedAsWhole cleared, so swapping a document
        /// in never keeps a whole-document confirmation; every other item is returned unchanged.
        /// </summary>
        internal DocumentResult ReplaceMatching(DocumentResult item) =>
            item.Id.Equals(documentId, StringComparison.Ordinal)
                ? replacement with { ConfirmedAsWhole = false }
                : item;

        /// <summary>
        /// The exact complement of IsSameDocument, for filtering the replaced document out.
        /// </summary>
        internal bool IsOtherDocument(DocumentResult item) =>
            !item.Id.Equals(documentId, StringComparison.Ordinal);
    }

    private sealed class PageMatchFilter
    {
        public PageResult page = null!;

        internal bool MatchesPageNumber(PageResult visible) => visible.Number == page.Number;
    }

    private sealed class AcquisitionPageFilter
    {
        public PageResult acquisition = null!;

        /// <summary>
        /// Inclusive bound: with acquisition page 5, pages 5, 6 and 7 pass and page 4 is dropped.
        /// </summary>
        internal bool IsAtOrAfterAcquisition(PageResult page) => page.Number >= acquisition.Number;
    }

    private sealed class TargetPageFilter
    {
        public int right;

        internal bool MatchesTargetPage(PageResult page) => page.Number == right;
    }

    private sealed class AdoptReadingsContext
    {
        public string jobId = null!;
        public string currentContext = null!;
        public DocumentStore store = null!;
        public DocumentStore other = null!;
        public List<((string, string), DocumentDerivation, object)> install = null!;
        public bool all;

        /// <summary>
        /// Only the first element of the key tuple is compared with jobId, so every derivation of
        /// that job matches whatever the second element holds.
        /// </summary>
        internal bool MatchesJobKey(KeyValuePair<(string, string), DocumentDerivation> pair) =>
            pair.Key.Item1 == jobId;

        /// <summary>
        /// An empty context acts as a wildcard and matches any current context; otherwise only an
        /// exact, case-sensitive match counts.
        /// </summary>
        internal bool MatchesContext(string context) =>
            context.Length == 0 || context == currentContext;

        /// <summary>
        /// Forwards the captured fields unchanged, so install and all must be filled before this
        /// runs.
        /// </summary>
        internal void ApplyAdoption() => store.AdoptSaveReadings(other, jobId, install, all);
    }

    private sealed class WaitReasonStamper
    {
        public string jobId = null!;
        public DocumentStore store = null!;
        public RescoreSlices slices = null!;
        public Func<Guard>? enterGuard;

        /// <summary>
        /// Passes null as the last argument of WithoutWaitReasons, using only the job and batch ids
        /// captured here.
        /// </summary>
        internal HashSet<string> ReadWithoutWaitReasons(SqliteConnection connection, SqliteTransaction view, string batchId) =>
            WithoutWaitReasons(connection, view, jobId, batchId, null);

        internal Guard EnterWaitStamping() =>
            store.EnterBesideConfirmations(jobId, slices.Waits, "StampMissingWaitReasonsInSlices");
    }

    private sealed class CandidateExclusion
    {
        public HashSet<string> candidates = null!;

        /// <summary>
        /// True for documents whose id is not in the candidate set; the HashSet uses whatever
        /// comparer it was built with.
        /// </summary>
        internal bool IsNotCandidateDocument(DocumentResult item) => !candidates.Contains(item.Id);
    }

    /// <summary>
    /// The fields are shared across many calls. matchedPages collects every page key that found a
    /// previous document, and NeedsRestore relies on it afterwards. sealedRevisions is keyed by the
    /// previous document's id.
    /// </summary>
    private sealed class ConfirmedRevisionRestorer
    {
        public Dictionary<string, DocumentResult> previousByPages = null!;
        public HashSet<string> matchedPages = null!;
        public IReadOnlyDictionary<string, string> confirmationFingerprints = null!;
        public Dictionary<string, DocumentResult> sealedRevisions = null!;
        public BatchCorrectionProtection protection = null!;
        public JobDefinition confirmationJob = null!;
        public DocumentConfirmationProofSet confirmationProofs = null!;
        public DocumentStore store = null!;
        public Dictionary<string, DocumentResult> writtenById = null!;

        /// <summary>
        /// Carries what the operator reviewed on the previous document covering the same pages onto
        /// the freshly extracted one, or keeps the previous document when its answers cannot be placed.
        /// </summary>
        internal DocumentResult RestoreReviewedDocument(DocumentResult freshDocument)
        {
            // Previous and fresh documents are paired only by their page key; a fresh document
            // with no predecessor keeps its own reading but loses any whole-document confirmation.
            var pageKey = DocumentPageKey(freshDocument);
            if (!previousByPages.TryGetValue(pageKey, out var oldDocument))
                return freshDocument with { ConfirmedAsWhole = false };

            // Recorded before any early return, so even a previous document that is kept whole
            // counts as matched and NeedsRestore will not restore it a second time.
            matchedPages.Add(pageKey);
            // A sealed revision is only recorded for documents that hold a confirmation
            // fingerprint.
            if (confirmationFingerprints.ContainsKey(oldDocument.Id))
                sealedRevisions[oldDocument.Id] = SealedRevisionOnFreshPages(oldDocument, freshDocument);

            // Document ids are compared ordinally, while the protected field names are collected
            // case-insensitively so that later Contains checks ignore case.
            var protectedFieldKeys = protection.FieldKeys
                .Where(item => item.DocumentId.Equals(oldDocument.Id, StringComparison.Ordinal))
                .Select(item => item.FieldName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A field counts as reviewed when it is protected by a batch correction or carries its
            // own Verified flag.
            var reviewedFields = oldDocument.Fields
                .Where(field => protectedFieldKeys.Contains(field.Name) || field.Verified)
                .ToList();
            var typeProtected = TypeHistoryProtects(oldDocument, protection);
            var keepType = typeProtected || oldDocument.DocumentTypeVerified;
            var sameType = TypeIdentityMatches(oldDocument, freshDocument);
            // crossType means the type changed and the old type is neither verified nor
            // history-protected. For example, an unverified old type A read again as type B is
            // cross-type. Only then are reviewed fields carried by shape, and the "Document type"
            // field is left out because the fresh reading supplies it.
            var crossType = !sameType && !keepType;
            var carried = crossType
                ? reviewedFields
                    .Where(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))
                    .ToList()
                : new List<FieldResult>();

            IReadOnlyList<ReviewedFieldMatch.FieldShape>? oldDefinitions = null;
            IReadOnlyList<ReviewedFieldMatch.FieldShape> freshShapes = Array.Empty<ReviewedFieldMatch.FieldShape>();
            // Starts as an empty array, so when nothing is carried the placement loop below does
            // nothing; it becomes null only when CrossTypeHomes cannot place the carried fields.
            int[]? homes = Array.Empty<int>();
            if (carried.Count > 0)
            {
                oldDefinitions = TypeDefinitionShapes(confirmationJob, oldDocument);
                var newDefinitions = TypeDefinitionShapes(confirmationJob, freshDocument);
                freshShapes = [.. freshDocument.Fields.Select(field => ReviewedFieldMatch.ShapeOf(field, newDefinitions))];
                // Yields, for each carried field in order, the index of the fresh field it lands
                // on, pairing old shapes and values with the fresh document's field shapes.
                homes = ReviewedFieldMatch.CrossTypeHomes(
                    [.. carried.Select(field => (ReviewedFieldMatch.ShapeOf(field, oldDefinitions), field.Value))],
                    freshShapes);
            }

            // In the cross-type case, unplaced means placement failed. Otherwise it means the type
            // is history-protected, or some reviewed field has no SameField counterpart among the
            // fresh fields.
            var unplaced = crossType
                ? homes is null
                : typeProtected || reviewedFields.Any(answered =>
                    !freshDocument.Fields.Any(fresh => ReviewedFieldMatch.SameField(answered, fresh)));
            // When the types differ and the answers cannot be placed, the previous document is
            // kept whole. A history-protected type whose fresh reading differs always ends here,
            // because typeProtected alone makes unplaced true. When the types match, the restore
            // goes ahead and copies only reviewed fields that have a fresh counterpart.
            if (unplaced && !sameType)
            {
                // A cross-type document whose old type awaits a re-pick after removal is marked
                // with a source label saying its answers were kept.
                if (crossType && AwaitsRemovedTypeRepick(oldDocument))
                    return oldDocument with
                    {
                        ConfirmedAsWhole = false,
                        DocumentTypeSource = "document type removed, answers kept"
                    };
                return oldDocument with { ConfirmedAsWhole = false };
            }

            // Evidence on the old fields and rows points into the old page list; the remapper
            // translates it to the fresh pages before anything is copied.
            var remapper = EvidenceIndexRemapper.Between(oldDocument.Pages, freshDocument.Pages);
            // In the cross-type case the reviewed fields travel through the homes placement
            // instead, so none are matched by identity.
            var oldFields = crossType
                ? new List<FieldResult>()
                : reviewedFields.Select(field => remapper.Remap(field)).ToList();
            var fields = freshDocument.Fields.Select(field =>
            {
                // The first reviewed field that SameField pairs with the fresh field supplies the
                // value. Name, FieldId and FieldKind still come from the fresh field, so the
                // field's identity follows the current reading.
                var old = oldFields.FirstOrDefault(candidate => ReviewedFieldMatch.SameField(candidate, field));
                return old is null
                    ? field
                    : old with { Name = field.Name, FieldId = field.FieldId, FieldKind = field.FieldKind };
            }).ToList();
            // homes is non-null here. carried is only non-empty when crossType is true, and a
            // cross-type restore with null homes already returned through the unplaced branch.
            // Each carried field overwrites the fresh field at its assigned index.
            for (var index = 0; index < carried.Count; index++)
                fields[homes![index]] = ReviewedFieldMatch.CarriedTo(remapper.Remap(carried[index]),
                    ReviewedFieldMatch.ShapeOf(carried[index], oldDefinitions).Kind, freshShapes[homes[index]]);

            // The name is refreshed from the job's current type definition by id; if that id is no
            // longer configured, the old document's type name stands.
            var schemaType = keepType
                ? confirmationJob.DocumentTypes!.FirstOrDefault(type => type.Id == oldDocument.DocumentTypeId)
                : null;
            // A kept type keeps its source. A type-removed label on the old document that the
            // fresh reading dropped becomes "document type removed, read again" when the fresh
            // document has no NotReadReason; otherwise the old label stays. In every other case
            // the fresh source is used.
            var typeSource = keepType
                ? oldDocument.DocumentTypeSource
                : HasRemovedTypeSource(oldDocument) && !HasRemovedTypeSource(freshDocument)
                    ? string.IsNullOrWhiteSpace(freshDocument.NotReadReason)
                        ? "document type removed, read again"
                        : oldDocument.DocumentTypeSource
                    : freshDocument.DocumentTypeSource;
            var freshTrust = KnownDocumentTypeTrustOrProvisional(freshDocument.DocumentTypeTrust);
            // Any difference in name (ignoring case), type id, schema version or source label
            // counts as a type change.
            var typeChanged =
                !oldDocument.DocumentType.Equals(freshDocument.DocumentType, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(oldDocument.DocumentTypeId, freshDocument.DocumentTypeId, StringComparison.Ordinal) ||
                oldDocument.DocumentTypeSchemaVersion != freshDocument.DocumentTypeSchemaVersion ||
                !string.Equals(oldDocument.DocumentTypeSource, freshDocument.DocumentTypeSource, StringComparison.Ordinal);
            // Old rows, remapped to the fresh pages, win when the document's line items are
            // protected or any row was verified; otherwise the fresh extraction's rows are used.
            IReadOnlyList<LineItemRow> lineItems =
                protection.LineItemDocumentIds.Contains(oldDocument.Id) || oldDocument.LineItems.Any(row => row.Verified)
                    ? oldDocument.LineItems.Select(row => remapper.Remap(row)).ToList()
                    : freshDocument.LineItems;

            // The old id is kept so that references to the document still resolve. Every type
            // attribute comes from one side, chosen by keepType. A changed, unkept type that the
            // fresh reading rated AuthorizedLearned is lowered to Provisional. Learned route uses
            // are re-pointed to the old id. The seal is left to ApplyConfirmationSeal.
            return freshDocument with
            {
                Id = oldDocument.Id,
                DocumentType = keepType ? schemaType?.Name ?? oldDocument.DocumentType : freshDocument.DocumentType,
                DocumentTypeConfidence = keepType ? oldDocument.DocumentTypeConfidence : freshDocument.DocumentTypeConfidence,
                DocumentTypeVerified = keepType && oldDocument.DocumentTypeVerified,
                DocumentTypeId = keepType ? oldDocument.DocumentTypeId : freshDocument.DocumentTypeId,
                DocumentTypeSchemaVersion = keepType ? oldDocument.DocumentTypeSchemaVersion : freshDocument.DocumentTypeSchemaVersion,
                DocumentTypeSource = typeSource,
                ReaderTypeName = keepType ? oldDocument.ReaderTypeName : freshDocument.ReaderTypeName,
                DocumentTypeOriginalPrediction = keepType ? oldDocument.DocumentTypeOriginalPrediction : freshDocument.DocumentTypeOriginalPrediction,
                DocumentTypeOriginalConfidence = keepType ? oldDocument.DocumentTypeOriginalConfidence : freshDocument.DocumentTypeOriginalConfidence,
                DocumentTypeExampleSupport = keepType ? oldDocument.DocumentTypeExampleSupport : freshDocument.DocumentTypeExampleSupport,
                DocumentTypeMatchingCues = keepType ? oldDocument.DocumentTypeMatchingCues : freshDocument.DocumentTypeMatchingCues,
                DocumentTypeTrust = keepType
                    ? KnownDocumentTypeTrustOrProvisional(oldDocument.DocumentTypeTrust)
                    : typeChanged && freshTrust == DocumentTypeTrustLevel.AuthorizedLearned
                        ? DocumentTypeTrustLevel.Provisional
                        : freshTrust,
                Fields = [.. fields.Select(field => field.LearnedScalarRouteUse is { } use
                    ? field with { LearnedScalarRouteUse = use with { DocumentId = oldDocument.Id } }
                    : field)],
                LineItems = lineItems,
                ConfirmedAsWhole = false
            };
        }

        /// <summary>
        /// Selects previous documents that no fresh document claimed by page key but that still
        /// hold reviewed work, so that the work is not silently lost.
        /// </summary>
        internal bool NeedsRestore(DocumentResult document) =>
            !matchedPages.Contains(DocumentPageKey(document)) && HasReviewedWork(document, protection);

        /// <summary>
        /// The seal is cleared first and set again only when all four checks pass in order. A
        /// fingerprint must exist and a proof must exist for the id. The proof must match the job
        /// and the unsealed document under the store's JSON options, and it must seal that
        /// fingerprint. A missing entry stops the chain early.
        /// </summary>
        internal DocumentResult ApplyConfirmationSeal(DocumentResult document)
        {
            var unsealed = document with { ConfirmedAsWhole = false };
            var sealedNow = confirmationFingerprints.TryGetValue(unsealed.Id, out var fingerprint) &&
                confirmationProofs.Proofs.TryGetValue(unsealed.Id, out var proof) &&
                proof.Matches(confirmationJob, unsealed, store._json) &&
                proof.Seals(fingerprint);
            return unsealed with { ConfirmedAsWhole = sealedNow };
        }

        /// <summary>
        /// Compares the UTF-8 JSON of both documents byte for byte under the same options, so any
        /// serialized difference, including ordering inside lists, counts as changed.
        /// </summary>
        internal bool ContentDiffers((DocumentResult, DocumentResult) pair) =>
            !JsonSerializer.SerializeToUtf8Bytes(pair.Item1, store._json).AsSpan()
                .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(pair.Item2, store._json));

        internal Guard EnterPreserveGuard() => store.Enter("PreserveReviewedStateCore");

        /// <summary>
        /// Prefers the version already written in this pass, by id, over the one passed in.
        /// </summary>
        internal DocumentResult ResolveWritten(DocumentResult document) =>
            writtenById.TryGetValue(document.Id, out var written) ? written : document;
    }

    private sealed class SettlementApplier
    {
        public HashSet<string> operatorTyped = null!;
        public HashSet<string> candidates = null!;
        public IReadOnlyDictionary<string, SettlementDecision> decisions = null!;
        public DocumentStore store = null!;
        public SqliteTransaction transaction = null!;
        public string jobId = null!;
        public string batchId = null!;
        public bool tuningRecorded;
        public HashSet<string> touched = null!;

        internal bool IsNotOperatorTyped(string id) => !operatorTyped.Contains(id);

        /// <summary>
        /// Only candidates that still need review and whose type is not verified are settled. Every
        /// such candidate must have a decision, because the dictionary indexer throws
        /// KeyNotFoundException when the id is missing.
        /// </summary>
        internal DocumentResult ApplySettlement(DocumentResult document)
        {
            if (!candidates.Contains(document.Id) || !document.NeedsReview || document.DocumentTypeVerified)
                return document;

            var decision = decisions[document.Id];
            // A decision made against a different ground-truth revision is ignored, so a document
            // edited after the decision was computed stays as it is.
            if (store.GroundTruthRevision(document) != decision.Revision)
                return document;

            // Tuning use is recorded even when the decision leaves the document unchanged.
            // tuningRecorded only ever goes from false to true.
            if (decision.TuningUse is { } tuningUse)
            {
                store.RecordTypeTuningUse(transaction, jobId, batchId, document.Id, tuningUse, decision.Tuning);
                tuningRecorded = true;
            }

            if (decision.Unchanged)
                return document;

            // Only documents actually replaced are marked as touched.
            touched.Add(document.Id);
            return decision.Next;
        }

        internal bool IsOutsideCandidates(DocumentResult item) => !candidates.Contains(item.Id);
    }

    private sealed class ReprocessLedger
    {
        public Dictionary<int, StoredReprocessPage> pageLedger = null!;
        public Dictionary<ReprocessFrame, List<StoredReprocessPage>> pagesByFrame = null!;
        public HashSet<int> openingPageNumbers = null!;
        public HashSet<string> openingIds = null!;
        public HashSet<string> terminalDocumentIds = null!;

        /// <summary>
        /// A page is resolved first by number when the stored entry's frame matches. An empty
        /// occurrence id on the re-read page is accepted, but a different non-empty one throws.
        /// Failing that, the page resolves by frame alone when exactly one stored page has that
        /// frame. Two or more pages with the frame make the answer ambiguous, and none means the
        /// page was not in the batch; both throw with their own message.
        /// </summary>
        internal StoredReprocessPage ResolveReprocessPage(PageResult page)
        {
            var frame = RequiredReprocessFrame(page);
            if (pageLedger.TryGetValue(page.Number, out var stored) && stored.Frame == frame)
            {
                if (!string.IsNullOrWhiteSpace(page.SourceOccurrenceId) &&
                    !page.SourceOccurrenceId.Equals(stored.SourceOccurrenceId, StringComparison.Ordinal))
                    throw new InvalidDataException("The re-read changed a page's physical source-occurrence identity.");
                return stored;
            }

            if (pagesByFrame.TryGetValue(frame, out var occurrences) && occurrences.Count == 1)
                return occurrences[0];

            throw new InvalidDataException(occurrences is { Count: > 1 }
                ? "The re-read did not identify which occurrence of a repeatedly imported source page it returned."
                : "A source file contains a page that was not part of this batch when the re-read began.");
        }

        /// <summary>
        /// Uses the indexer, so a page number missing from the ledger throws instead of returning
        /// false.
        /// </summary>
        internal bool IsLedgerPageActive(int pageNumber) =>
            pageLedger[pageNumber].State == ReprocessFrameState.Active;

        /// <summary>
        /// &amp;&amp; binds tighter than ||: terminal pages are settled, and so are pending pages
        /// that are not opening pages. Active pages never are.
        /// </summary>
        internal bool IsSettledPage(StoredReprocessPage page) =>
            page.State == ReprocessFrameState.Terminal ||
            page.State == ReprocessFrameState.Pending && !openingPageNumbers.Contains(page.PageNumber);

        internal bool IsPendingOpening(StoredReprocessPage page) =>
            page.State == ReprocessFrameState.Pending && openingPageNumbers.Contains(page.PageNumber);

        /// <summary>
        /// The exact negation of IsPendingOpening.
        /// </summary>
        internal bool IsNotPendingOpening(StoredReprocessPage page) =>
            page.State != ReprocessFrameState.Pending || !openingPageNumbers.Contains(page.PageNumber);

        internal bool IsNotOpeningDocument(DocumentResult document) => !openingIds.Contains(document.Id);

        internal bool IsTerminalDocument(DocumentResult document) => terminalDocumentIds.Contains(document.Id);
    }

    private sealed class PageRenumbering
    {
        public DocumentResult freshDocument = null!;
        public List<int> resolvedActiveNumbers = null!;
        public Dictionary<int, int> pageNumbers = null!;

        /// <summary>
        /// Uses the first and last entries as exclusive bounds: with [3, 5, 7], pages 4 to 6
        /// qualify while 3 and 7 do not. The list must not be empty.
        /// </summary>
        internal bool IsBetweenActivePages(int pageNumber) =>
            pageNumber > resolvedActiveNumbers[0] && pageNumber < resolvedActiveNumbers[^1];

        internal int RemapPageNumber(int pageNumber)
        {
            // Non-positive numbers are returned without any lookup.
            if (pageNumber <= 0)
                return pageNumber;
            // Any positive page number missing from the map means the evidence sits outside the
            // document, so it throws instead of guessing.
            if (!pageNumbers.TryGetValue(pageNumber, out var renumbered))
                throw new InvalidDataException("The re-read attached extracted evidence to a page outside its document.");
            return renumbered;
        }

        /// <summary>
        /// A learned route use moves with its evidence: both its page number and its document id
        /// are rewritten to the fresh document.
        /// </summary>
        internal FieldResult RemapFieldEvidence(FieldResult field) =>
            field with
            {
                EvidencePageNumber = RemapPageNumber(field.EvidencePageNumber),
                LearnedScalarRouteUse = field.LearnedScalarRouteUse is { } use
                    ? use with { DocumentId = freshDocument.Id, PageNumber = RemapPageNumber(use.PageNumber) }
                    : null
            };

        /// <summary>
        /// Findings go through TryRemapPageNumber, so an unmapped page yields null instead of
        /// throwing as field and line-item evidence does.
        /// </summary>
        internal ValidationFinding RenumberFindingPages(ValidationFinding finding) =>
            finding.WithPagesRenumbered(TryRemapPageNumber);

        internal int? TryRemapPageNumber(int number) =>
            pageNumbers.TryGetValue(number, out var renumbered) ? renumbered : null;

        /// <summary>
        /// The row page and the optional cell-evidence page are remapped separately, and each can
        /// throw.
        /// </summary>
        internal LineItemRow RemapLineItem(LineItemRow row) =>
            row with
            {
                PageNumber = RemapPageNumber(row.PageNumber),
                CellEvidence = row.CellEvidence is null
                    ? null
                    : row.CellEvidence with { PageNumber = RemapPageNumber(row.CellEvidence.PageNumber) }
            };
    }

    private sealed class DocumentTypeCorrector
    {
        public JobDocumentTypeDefinition schema = null!;
        public IReadOnlyList<JobDocumentTypeDefinition> types = null!;

        /// <summary>
        /// Matches an unverified "Document type" field whose value names a different configured
        /// type than this schema. Every comparison ignores case.
        /// </summary>
        internal bool IsForeignDocumentTypeField(FieldResult field) =>
            field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) &&
            !field.Verified &&
            !field.Value.Equals(schema.Name, StringComparison.OrdinalIgnoreCase) &&
            types.Any(type => type.Name.Equals(field.Value, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Overwrites the value of every unverified "Document type" field with the schema's name,
        /// whatever it held; verified fields and all other fields pass through.
        /// </summary>
        internal FieldResult ForceSchemaTypeName(FieldResult field) =>
            !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) || field.Verified
                ? field
                : field with { Value = schema.Name };
    }

    private sealed class TypeSuggestionMatcher
    {
        public DocumentTypeSuggestion learned = null!;
        public DocumentTypeSuggestion said = null!;
        public DocumentResult document = null!;

        /// <summary>
        /// Only the learned suggestion excludes types with status "removed"; the said and current
        /// matchers accept any status.
        /// </summary>
        internal bool MatchesLearnedRemovableType(JobDocumentTypeDefinition type) =>
            type.Status != "removed" && type.Name.Equals(learned.SuggestedType, StringComparison.OrdinalIgnoreCase);

        internal bool MatchesSaidType(JobDocumentTypeDefinition type) =>
            type.Name.Equals(said.SuggestedType, StringComparison.OrdinalIgnoreCase);

        internal bool MatchesCurrentType(JobDocumentTypeDefinition type) =>
            type.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class PreviewPathRestorer
    {
        public Dictionary<int, PageResult> drawn = null!;

        /// <summary>
        /// Keeps the previously drawn preview and source paths for pages with the same number, so a
        /// re-read does not drop them.
        /// </summary>
        internal PageResult RestorePreviewPaths(PageResult page) =>
            drawn.TryGetValue(page.Number, out var previous)
                ? page with { PreviewPath = previous.PreviewPath, SourcePath = previous.SourcePath }
                : page;
    }

    private sealed class RevalidationContext
    {
        public DocumentStore store = null!;
        public JobDefinition job = null!;
        /// <summary>
        /// Counts changed fields across every document revalidated with this context.
        /// </summary>
        public int cleared;

        internal Guard EnterRevalidation() => store.Enter("RevalidateStoredFieldValues");
    }

    private sealed class ConfirmedDocumentRevalidator
    {
        public bool touched;
        public RevalidationContext context = null!;

        /// <summary>
        /// Documents confirmed as a whole, confirmed copies and documents without a configured type
        /// are returned untouched. shapes is reset so that each document derives its schema shape
        /// lazily, at most once. RevalidateField returns unchanged fields as the same instance, so
        /// when nothing changed SequenceEqual finds the lists equal and the original document comes
        /// back.
        /// </summary>
        internal DocumentResult RevalidateDocument(DocumentResult document)
        {
            var holder = new RevalidationSchemaHolder { revalidator = this };
            if (document.ConfirmedAsWhole || IsConfirmedCopy(document))
                return document;

            holder.schema = TypeOf(context.job, document);
            if (holder.schema is null)
                return document;

            holder.shapes = null;
            var fields = document.Fields.Select(holder.RevalidateField).ToList();
            return fields.SequenceEqual(document.Fields) ? document : document with { Fields = fields };
        }
    }

    private sealed partial class RevalidationSchemaHolder
    {
        public JobDocumentTypeDefinition? schema;
        public DocumentTypeSchema? shapes;
        public ConfirmedDocumentRevalidator revalidator = null!;

        /// <summary>
        /// A field read again under its configured kind and expected format. A verified field, or
        /// one the schema no longer configures, stands as it is; a changed reading marks the
        /// document touched and counts one cleared field.
        /// </summary>
        internal FieldResult RevalidateField(FieldResult field)
        {
            if (field.Verified || field.Value is null) return field;
            shapes ??= ToDocumentTypeSchema(schema!);
            // Matches by field id when the field has one, otherwise by name ignoring case; a field
            // with an id never falls back to name matching.
            var shape = shapes.Fields.FirstOrDefault(item => field.FieldId is not null
                ? item.Id == field.FieldId
                : item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (shape is null) return field;
            var interpretation = DocumentPipeline.ApplyExpectedFormat(
                FieldValueInterpreter.Interpret(shape.Kind, field.Value), field.Value, shape);
            // A field counts as changed only if its canonical value, status or message differs; an
            // identical reading leaves the counters alone.
            if (interpretation.CanonicalValue == field.CanonicalValue
                && interpretation.Status == field.ValidationStatus
                && interpretation.Message == field.ValidationMessage) return field;
            revalidator.touched = true;
            revalidator.context.cleared++;
            return field with
            {
                CanonicalValue = interpretation.CanonicalValue,
                ValidationStatus = interpretation.Status,
                ValidationMessage = interpretation.Message,
            };
        }
    }
}
