/*
 * Defines small state holders whose public fields are assigned one by one, with no constructor,
 * before their methods run. PageRenumberingContext moves recovered document evidence (fields, line
 * items, findings) onto current page numbers. RecoveredPageMatcher pairs a recovered page with a
 * current page by source file and source page number. DocumentRunContext and
 * DocumentSessionContext carry run and session settings and forward discovery and classification
 * calls to the owning pipeline and its semantic service.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    // PageRecognitionState's lambdas stand restored in PreparePagesAsync's ProcessPageAsync (DocumentPipeline.Prepare.cs).

    sealed class PageRenumberingContext
    {
        /// <summary>
        /// Keyed by a recovered page number and giving the current page number; MapPageNumber and
        /// TryMapPageNumber read only this map.
        /// </summary>
        public Dictionary<int, int> pageNumberMap = null!;
        public Dictionary<int, PageResult> restoredByCurrentNumber = null!;
        public DocumentResult document = null!;

        internal int MapPageNumber(int number)
        {
            // Zero and negative numbers pass through unchanged, so a value of 0 stays 0; only
            // positive numbers must be found in the map.
            if (number <= 0) return number;
            if (!pageNumberMap.TryGetValue(number, out var mapped))
            {
                // A positive number with no entry aborts the remapping with InvalidDataException
                // instead of keeping a stale page number.
                throw new InvalidDataException("Recovered document evidence refers to a page outside its current source group.");
            }
            return mapped;
        }

        /// <summary>
        /// The plain indexer throws KeyNotFoundException when no restored page is stored under the
        /// page's current number.
        /// </summary>
        internal PageResult RestorePage(PageResult page)
            => restoredByCurrentNumber[page.Number];

        /// <summary>
        /// Returns a copy and leaves the input record unchanged. Learned route evidence is
        /// re-pointed to this document's Id, and both of its page numbers go through MapPageNumber,
        /// so they can throw the same way.
        /// </summary>
        internal FieldResult RemapField(FieldResult field) => field with
        {
            EvidencePageNumber = MapPageNumber(field.EvidencePageNumber),
            LearnedScalarRouteUse = field.LearnedScalarRouteUse is null
                ? null
                : field.LearnedScalarRouteUse with
                {
                    DocumentId = document.Id,
                    PageNumber = MapPageNumber(field.LearnedScalarRouteUse.PageNumber),
                },
        };

        /// <summary>
        /// Cell evidence, when present, is remapped together with the row, so the row and its
        /// evidence name the same current page.
        /// </summary>
        internal LineItemRow RemapLineItem(LineItemRow row) => row with
        {
            PageNumber = MapPageNumber(row.PageNumber),
            CellEvidence = row.CellEvidence is not null
                ? row.CellEvidence with { PageNumber = MapPageNumber(row.CellEvidence.PageNumber) }
                : null,
        };

        /// <summary>
        /// Passes the lenient lookup, so pages with no entry in the map become null instead of
        /// throwing.
        /// </summary>
        internal ValidationFinding RenumberFinding(ValidationFinding finding)
            => finding.WithPagesRenumbered(TryMapPageNumber);

        /// <summary>
        /// Unlike MapPageNumber, this does not pass zero or negative numbers through: an unmapped 0
        /// gives null.
        /// </summary>
        internal int? TryMapPageNumber(int number)
            => pageNumberMap.TryGetValue(number, out var mapped) ? mapped : null;
    }

    sealed class RecoveredPageMatcher
    {
        public PageResult recoveredPage = null!;

        /// <summary>
        /// Both paths must be non-blank. They are expanded with Path.GetFullPath, which resolves
        /// relative paths against the current directory, and compared ignoring case, so "a.pdf" and
        /// "A.PDF" in the same folder match. The source page numbers must also be equal.
        /// </summary>
        internal bool IsSameSourcePage(PageResult candidate)
            => !string.IsNullOrWhiteSpace(recoveredPage.SourcePath)
                && !string.IsNullOrWhiteSpace(candidate.SourcePath)
                && Path.GetFullPath(recoveredPage.SourcePath).Equals(Path.GetFullPath(candidate.SourcePath), StringComparison.OrdinalIgnoreCase)
                && recoveredPage.SourcePageNumber == candidate.SourcePageNumber;
    }

    sealed class DocumentRunContext
    {
        public IWaveJournal? journal;
        public DocumentPipeline Pipeline = null!;
        public string[] files = null!;
        public IReadOnlyList<FileSource> fileSources = null!;
        public BoundaryTuning boundaryTuning = null!;
        public string separationMode = null!;
        public string? separationBarcodeText;
        public IReadOnlyList<BoundaryOpeningProfile> boundaryOpeningProfiles = null!;
        public IReadOnlyList<BoundaryContinuationProfile> boundaryContinuationProfiles = null!;
        public IReadOnlyList<DocumentTypeSchema>? documentTypes;
        public int? maxDocumentsToUnderstand;
        public CancellationToken stopBeforeNextDocument;
        public LayoutIndex layouts = null!;
        public IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap>? layoutLineItemDescriptionMaps;
        public Func<DocumentResult, DocumentTypeSuggestion>? earnedType;
        public IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>>? layoutFieldMaps;
        public IntakeRules? intakeRules;
        public IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap>? layoutNumericTableMaps;
        public IReadOnlyDictionary<string, LayoutTableMapper.TableMap>? layoutTableMaps;
        public LookupPlan? lookups;
        public IReadOnlyList<ReviewedReprocessSource> reprocessSources = null!;
        public Func<CancellationToken, Task<bool>> CanContinueAsync = null!;

        /// <summary>
        /// Reads the pipeline's current setting on every call, so a later change to it is seen
        /// here.
        /// </summary>
        internal bool ReaderOnProcessorEnabled()
            => Pipeline.ReaderOnProcessor;

        /// <summary>
        /// Only the classification state and token reach the pipeline call.
        /// </summary>
        internal async Task<SemanticDiscoveryResult> StartPreparedDiscovery(
            int documentIndex,
            PreparedDiscoveryClassificationState classification,
            CancellationToken token)
            => await Pipeline.DiscoverPreparedFieldsAsync(classification, token);

        internal async Task<SemanticDiscoveryResult> StartCompletePreparedDiscovery(
            int documentIndex,
            PreparedDiscoveryClassificationState classification,
            SemanticDiscoveryResult discovery,
            CancellationToken token)
            => await Pipeline.CompletePreparedDiscoveryAsync(classification, discovery, token);

        internal async Task<SemanticDiscoveryResult> StartCompletePreparedDiscoveryAlt(
            int documentIndex,
            PreparedDiscoveryClassificationState classification,
            SemanticDiscoveryResult discovery,
            CancellationToken token)
            => await Pipeline.CompletePreparedDiscoveryAsync(classification, discovery, token);

        /// <summary>
        /// Forwards the arguments in the same order to the semantic service's classify-or-none
        /// call.
        /// </summary>
        internal Task<string> ClassifyTextOrNone(
            string text,
            IReadOnlyList<string> candidates,
            CancellationToken token,
            SemanticWorkContext context,
            IReadOnlyList<string> images)
            => Pipeline._semantic.ClassifyThisOrNoneAsync(text, candidates, token, context, images);
    }

    sealed partial class DocumentSessionContext
    {
        public string schemaSignature = null!;
        public SemanticWorkContext semanticScope = null!;
        public Stopwatch totalTimer = null!;
        public IReadOnlySet<string> truthSupplied = null!;
        public LabCpuOcrSemanticOverlap? speculativeUnderstanding;
        public bool homogeneousLabRequested;
        public BatchReadingReport.Open readingReport = null!;
        public DocumentRunContext RunContext = null!;

        /// <summary>
        /// Builds the semantic scope for these pages on each call and uses it for that one
        /// discovery.
        /// </summary>
        internal Task<SemanticDiscoveryResult> DiscoverDocument(IReadOnlyList<PageResult> pages, CancellationToken token)
        {
            var documentScope = semanticScope.ForDocument(pages);
            return RunContext.Pipeline.DiscoverPreparedDocumentAsync(pages, token, documentScope);
        }

        /// <summary>
        /// Runs the shared prepared-document path on the prefix with its own journal. The third
        /// argument is null.
        /// </summary>
        internal Task ProcessStreamedPrefix(
            PreparedPageStream prefix,
            IWaveJournal prefixJournal,
            StreamedUnderstanding.Pass pass,
            CancellationToken token)
            => ProcessPreparedAsync(prefix, prefixJournal, null, pass, token);

        /// <summary>
        /// Normalizes the page's source path to a full path first; whether the match ignores case
        /// depends on the comparer of the set that was supplied.
        /// </summary>
        internal bool IsPageTruthSupplied(PreparedPage item)
            => truthSupplied.Contains(Path.GetFullPath(item.SourcePath));

        internal async Task<string> ClassifyDocumentTypeAsync(
            ProgressiveDocumentTypeSurvey.Document document,
            IReadOnlyList<string> knownTypes,
            CancellationToken token)
        {
            // Parsing with the invariant culture throws FormatException or OverflowException when
            // the document Id is not an integer, so the check fails before any semantic call is
            // made.
            _ = int.Parse(document.Id, CultureInfo.InvariantCulture);
            var documentScope = semanticScope.ForDocument(document.Pages);
            // Sends the classification text built from the pages, together with each page's
            // preview path as an image, all under a scope limited to this document.
            return await RunContext.Pipeline._semantic.ClassifyKnownOrNewAsync(
                BuildClassificationText(document.Pages),
                knownTypes,
                token,
                documentScope,
                document.Pages.Select(page => page.PreviewPath).ToArray());
        }

        /// <summary>
        /// Gives the same full-path lookup as IsPageTruthSupplied for callers that hold a raw path.
        /// </summary>
        internal bool IsPathTruthSupplied(string path)
            => truthSupplied.Contains(Path.GetFullPath(path));
    }
}
