using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace ZaldaRen.DocumentEngine;
/// <summary>
/// Recognizes one prepared packet: rasterizes every page, reads each page with the local
/// OCR reader, composes the page text with the vision-extracted field values, and turns the whole work
/// into document-shaped results the user can review.
/// </summary>
internal sealed partial class DocumentPipeline : IDisposable
{
    internal const string FasterDocumentsAtOnceVariable = "ZALDAREN_FASTER_DOCUMENTS_AT_ONCE";

    // The variable is a laboratory override only; absent, a beside wave stays serial.
    internal const string BoundedBootstrapTablesLabVariable = "ZALDAREN_LAB_BOUNDED_BOOTSTRAP_TABLES";

    internal const string RetireOcrBeforeSemanticVariable = "ZALDAREN_RETIRE_OCR_BEFORE_SEMANTIC";
    private readonly bool? _hostEnhancedCloserReads;
    private readonly bool _hostEnhancedProfileWaves;
    private readonly FocusedRecoveryAdmissionGate _focusedRecoveryAdmission;
    // The table escalation's VLM reader, started on its first read.
    private readonly Lazy<TableVlmClient> _tableVlm = new(() => new TableVlmClient());

    private readonly IPageReader _sharedOcr;
    private ILocalPageReader? _finiteOcr;
    private string? _finiteOcrGroup;
    private bool _finiteEnhancedOcr;
    private string? _enhancedOcrUnavailableReason;
    private FiniteProcessingMode _finiteProcessingMode;
    private IDisposable? _finiteSemanticLease;
    private bool _finiteBesideReaderOnItsCard;
    private IDisposable? _finiteOperatorWait;
    private Exception? _finiteOcrOwnershipFailure;
    internal const string RequestScopedEnhancedDirectOwner = "enhanced-direct:";
    internal const string RequestScopedEnhancedEscalationOwner = "enhanced-escalation:";
    private readonly SemanticExtractionClient _semantic;
    private readonly SupplementalEvidencePool _supplemental;
    private readonly ITableReader _tables;
    private FastScalarClient? _fastScalarClient;
    private LayoutFieldReaderPool? _layoutFieldReaderPool;
    private int _layoutBesideHeavyFailureLogged;
    private readonly IPageRaster _raster;
    private readonly string _dataRoot;
    private readonly IBarcodeReader _barcodes;
    private readonly SemaphoreSlim _barcodeGate;
    private readonly int _barcodeConcurrency;
    private readonly HelperPool _helpers;
    private readonly HelperHttpTransport _helperTransport;

    /// <summary>A reader that answered but found no value is not the same thing as a reader that failed.</summary>
    internal const string NoValueReadSource = "the reader answered with no value";
    internal const string NotReadSource = "not read - the reading model could not be reached";
    internal const string FailedReadSource = "Awaiting local document understanding";
    internal const string MisplacedValueSource = "set aside - printed where another field's label points";
    /// <summary>
    /// Evidence says the vision may still be right about the value's home, so the field is KEPT for
    /// the board to show, as a Suggested value it never asserts as Accepted. This threshold clears the
    /// documented home-share and distance rules with margin, and sits far below the level at which an
    /// unreviewed vision value is asserted.
    /// </summary>
    internal const double DoubtedValueConfidence = 0.45;
    internal const string PageBarcodesNotDecoded = "The barcode reader failed on this page every time it was tried, so the page is held as not read rather than passed on without its barcodes. If it does this every time, re-scan or remove this page.";
    internal const string PageImageNotOpened = "The page image could not be opened.";

    internal const int SpeculativeTablePagesLimit = 2;

    private const string NotObservedInDocument = "Not observed in this document";
    private const string NoFieldsReturned = "The reader returned no header values for this document";
    private const string AddedAfterDocumentRead = "Added to this type after this document was read";

    internal const int TableAnswerSplitAmountLines = 48;
    internal const int TableAnswerSplitAmountLinesPerPage = 16;
    private const int TableAnswerSplitRegionHeadroomTokens = 192;
    private const int PageLabelTokens = 16;
    internal const int SpatialRenderVersion = 3;
    private const double ColumnArtifactHeightFactor = 3;
    private const double StackedOverlapShare = 0.5;
    private const double SkewWorthFollowing = 0.5;
    private const double MinimumBaselineSlope = 0.004;
    private const double MaximumBaselineSlope = 0.14;

    // Match structural/table detection's bounded geometry rather than the visual line renderer. The
    // renderer deliberately keeps narrow Skia geometry readable on one line; here the detector ingests
    // every OCR observation and must therefore see totals, footers and notes that sit outside the
    // projected table boundary.
    private const double DetectorUnclipRatio = 1.6;
    private const int UniqueSubtotalAmountMaximumRows = 256;
    internal const int LongTableCitationRowBound = 5000;
    private const int GroundingCancellationStride = 64;
    private const int RereadDetectionSideLength = 1600;
    private const int RereadNeighbourhood = 2;
    private ProcessingModeResolver _mode;
    private const int ExactDescriptionMaximumCharacters = 360;
    private const int ExactDescriptionMaximumSourceCharactersPerFragment = 4096;
    private const int ExactDescriptionMaximumSourceCharactersPerPage = 131072;
    private const int ExactDescriptionMaximumNormalizedCharactersPerBand = 8192;
    private const int ExactDescriptionMaximumNormalizedCharactersPerPage = 65536;
    private const int ExactDescriptionMaximumPages = 256;
    private const int ExactDescriptionMaximumFragmentsPerDocument = 8192;
    private const int ExactDescriptionMaximumSourceCharactersPerDocument = 262144;
    private const int ExactDescriptionMaximumFragmentsPerBand = 256;
    private const int ExactDescriptionMaximumFragmentsPerPage = 4096;
    private const int ExactDescriptionMaximumStackedBands = 3;
    private const int ExactDescriptionMaximumSearchTransitions = 65536;
    private const int ExactDescriptionMaximumPendingStates = 4096;
    private const int ExactDescriptionMaximumMatches = 32;
    private const int ExactDescriptionMaximumHeaderCandidates = 64;
    private System.Nullable<bool> _enhancedCardPresent;
    internal const string SetupReadTruncated = "The reader ran out of room to write this document's answer before it finished. What could not be written is missing, not wrong.";
    internal const string UnclassifiedDocumentType = "Unclassified Document";
    internal const int SetupEvidenceTokenBudget = 5000;
    internal const int SetupExcerptDocuments = 6;
    private const int SetupExcerptPageSeparatorTokens = 2;
    private const int SetupExcerptShrinkAttempts = 3;
    internal const int SetupTableOpeningPages = 4;
    private const string SetupTableDeferredOpening = "Setup read this document's line items on its first ";

    internal static System.Collections.Generic.List<string> RasterizeSource(string source, string destination, System.Threading.CancellationToken cancellationToken)
        => RasterizeSource(EngineHostDefaults.PageRaster, source, destination, cancellationToken);

    internal static System.Collections.Generic.List<string> RasterizeSource(
        IPageRaster raster, string source, string destination, System.Threading.CancellationToken cancellationToken)
    {
        System.Collections.Generic.List<string> paths = LockedSourceRetry.Run(() =>
        {
            // A fresh list is built on each attempt, so pages from a failed attempt never leak
            // into the retried result.
            System.Collections.Generic.List<string> once = [];
            foreach (string path in raster.Rasterize(source, destination, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                once.Add(path);
            }
            return once;
        }, cancellationToken);
        // An empty page list is refused here, so callers never receive a packet with zero pages.
        if (paths.Count == 0) throw new System.IO.InvalidDataException("This file has no pages.");
        return paths;
    }

    internal static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> RasterizeSourceAsync(
        IPageRaster raster, string source, string destination, System.Threading.CancellationToken cancellationToken)
    {
        System.Collections.Generic.IReadOnlyList<string> paths = await LockedSourceRetry.RunAsync(
            () => raster.RasterizeAsync(source, destination, cancellationToken), cancellationToken);
        // Cancellation is checked once more after the retry wrapper returns, so a cancel that
        // arrives during the last attempt is not turned into a page list.
        cancellationToken.ThrowIfCancellationRequested();
        if (paths.Count == 0) throw new System.IO.InvalidDataException("This file has no pages.");
        return paths;
    }

    internal static System.Collections.Generic.IEnumerable<string> Rasterize(string source, string destination)
        => EngineHostDefaults.PageRaster.Rasterize(source, destination);

    /// <summary>Whether the boundary cascade decides page breaks; off only when the boundary mode
    /// variable asks for "windowed".</summary>
    internal static bool UseBoundaryCascade =>
        System.Environment.GetEnvironmentVariable("ZALDAREN_BOUNDARY_MODE")?.Trim().ToLowerInvariant()
            is not "windowed";

    private async System.Threading.Tasks.Task<BoundaryCascadeOutcome> ApplyBoundaryCascadeAsync(
        PageResult[] pages, System.Collections.Generic.List<string> warnings,
        System.Threading.CancellationToken cancellationToken,
        System.Action<int, int>? onProgress = null,
        System.Collections.Generic.IReadOnlyList<BoundaryContinuationProfile>? taughtContinuations = null)
    {
        BoundaryCascade.PageFingerprint[] fingerprints = pages.Select(BoundaryCascade.FingerprintFromText).ToArray();
        BoundaryCascade.CascadeResult result = BoundaryCascade.Decode(pages, fingerprints, taughtContinuations: taughtContinuations);
        // Progress counts every page except two per uncertain gap, clamped at zero. For example,
        // 10 pages with 2 uncertain gaps report 6 of 10 before any second opinion.
        onProgress?.Invoke(System.Math.Max(0, pages.Length - result.UncertainGaps.Count * 2), pages.Length);
        System.Collections.Generic.List<string> fingerprintErrors = [];
        // Uncertain gaps are re-read only when the reader is not running on the processor; a gap that
        // is not re-read keeps its printed-evidence answer.
        if (result.UncertainGaps.Count > 0 && _semantic.ReadsBoundaries && ReaderRunsOnProcessor)
        {
            if (!ReaderOnProcessor) NoteGapsNotAskedOnFallback(result.UncertainGaps.Count, warnings);
        }
        else if (result.UncertainGaps.Count > 0 && _semantic.ReadsBoundaries)
        {
            System.Collections.Generic.IReadOnlySet<int> wanted = BoundaryCascadeEvidence.RequestedPositions(
                pages.Length, result.UncertainGaps);
            int read = 0;
            IReadOnlyList<BoundaryCascade.PageFingerprint>? second = await SecondOpinionOrTextAsync(() =>
            {
                System.Collections.Generic.List<PageResult> selected = [];
                for (int index = 0; index < pages.Length; index++)
                {
                    PageResult page = pages[index];
                    // A page is sent when its own number was asked for. It is also sent when it
                    // follows an asked-for page and carries a page label (its printed "page n of m"),
                    // or when it precedes an asked-for page that carries a page label.
                    bool wantedPage = wanted.Contains(page.Number)
                        || (index > 0 && wanted.Contains(pages[index - 1].Number) && fingerprints[index].PageSequence is not null)
                        || (index + 1 < pages.Length && wanted.Contains(pages[index + 1].Number)
                            && fingerprints[index + 1].PageSequence is not null);
                    if (wantedPage) selected.Add(page);
                }
                // The count is captured from inside the delegate, so it reflects the selection
                // actually handed to the reader.
                read = selected.Count;
                return _semantic.ReadBoundaryFingerprintsAsync(selected, wanted, cancellationToken);
            }, wanted, fingerprintErrors, cancellationToken);
            if (second is not null)
            {
                // Positions are 1-based page numbers used as array indices, so this relies on
                // pages being numbered 1 to Length in order. Only the asked-for positions are
                // merged; every other fingerprint keeps its printed-evidence value.
                foreach (int position in wanted) fingerprints[position - 1] = BoundaryCascadeEvidence.Merge(
                    fingerprints[position - 1], second[position - 1]);
                // The cascade is decoded again so the merged evidence can settle the gaps. Without
                // this second opinion the first result stands.
                result = BoundaryCascade.Decode(pages, fingerprints, taughtContinuations: taughtContinuations);
            }
        }
        NoteGapsKeptText(fingerprintErrors, warnings);
        // Page starts are marked from whichever result is final, and the fingerprints returned are
        // the merged ones.
        return new BoundaryCascadeOutcome(BoundaryCascade.MarkStarts(pages, result), result, fingerprints, pages);
    }

    internal static void NoteGapsKeptText(
        System.Collections.Generic.IReadOnlyList<string> fingerprintErrors,
        System.Collections.Generic.List<string> warnings)
    {
        // With no errors, nothing is registered or warned. At most three error texts are quoted in
        // the warning.
        if (fingerprintErrors.Count == 0) return;
        FallbackRegister.Take("separation-second-opinion", "document-reader", "not-answered");
        warnings.Add($"{fingerprintErrors.Count} contested page{(fingerprintErrors.Count == 1 ? "" : "s")} could not be re-examined; their gaps keep the printed-evidence answer. " +
            string.Join("; ", fingerprintErrors.Take(3)));
    }

    // Records that the uncertain page breaks were not re-read because the reader runs on the processor.
    internal static void NoteGapsNotAskedOnFallback(int uncertainGaps, System.Collections.Generic.List<string> warnings)
    {
        FallbackRegister.Take("separation-second-opinion", "document-reader", "reader-on-processor");
        warnings.Add($"{uncertainGaps} uncertain page break{(uncertainGaps == 1 ? "" : "s")} kept the printed-evidence answer because the reader is running on the processor.");
    }

    private static BarcodePageEvidence? MatchingBarcode(IReadOnlyList<PageResult> pages, string value)
    {
        // Values are trimmed and compared ignoring case. Anything shorter than 4 characters never
        // matches, and null is treated as empty.
        string wanted = value?.Trim() ?? string.Empty;
        if (wanted.Length < 4) return null;
        // Pages are searched in list order, so the first matching barcode wins when a value
        // repeats.
        return pages.SelectMany(page => page.Barcodes.Select(barcode => new BarcodePageEvidence(page.Number, barcode)))
            .FirstOrDefault(candidate => candidate.Barcode.Value.Trim().Equals(wanted, StringComparison.OrdinalIgnoreCase));
    }

    private static BarcodePageEvidence? SelectBarcodeEvidence(FieldSchema field, string? semanticValue, IReadOnlyList<PageResult> pages, IReadOnlyList<FieldSchema> barcodeFields)
    {
        // Reads are de-duplicated by symbology plus value, ignoring case. The NUL separator keeps
        // a pair such as "A"+"BC" distinct from "AB"+"C".
        var observed = pages.SelectMany(page => page.Barcodes.Select(barcode => new BarcodePageEvidence(page.Number, barcode)))
            .GroupBy(candidate => candidate.Barcode.Symbology + "\0" + candidate.Barcode.Value, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).Where(candidate => CanUseBarcodeForField(field, candidate.Barcode)).ToList();
        if (observed.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(semanticValue))
        {
            // An exact match against the reader's value wins only when it is unique. Two or more
            // equal matches fall through to the rules below.
            List<BarcodePageEvidence> exact = observed.Where(candidate =>
                NormalizeIdentifier(candidate.Barcode.Value).Equals(NormalizeIdentifier(semanticValue), StringComparison.Ordinal)).ToList();
            if (exact.Count == 1) return exact[0];
        }
        // Only decoder-trusted rows may supply a barcode fallback. A low-confidence read can contain
        // a long numeric token that is not a barcode and has no independent printed/text witness on
        // its page; treat it as absent evidence.
        List<BarcodePageEvidence> trustedCandidates = observed.Where(candidate =>
            !candidate.Barcode.Confidence.Equals("Low", StringComparison.OrdinalIgnoreCase) ||
            HasIndependentTextMatch(candidate, pages)).ToList();
        string description = field.Name + " " + field.Description;
        // A candidate is picked by its symbology only when that symbology is named in the field's
        // name or description and exactly one trusted candidate qualifies.
        List<BarcodePageEvidence> described = trustedCandidates.Where(candidate =>
            description.Contains(candidate.Barcode.Symbology, StringComparison.OrdinalIgnoreCase)).ToList();
        if (described.Count == 1) return described[0];
        // A lone trusted candidate is assigned only when no other barcode field could also take
        // it. Otherwise the field gets no barcode.
        if (trustedCandidates.Count == 1 && barcodeFields.Count(other => CanUseBarcodeForField(other, trustedCandidates[0].Barcode)) == 1)
            return trustedCandidates[0];
        return null;
    }

    private static bool HasIndependentTextMatch(BarcodePageEvidence candidate, IReadOnlyList<PageResult> pages)
    {
        string barcodeValue = NormalizeEvidence(candidate.Barcode.Value);
        // A value that normalizes to empty never counts as a witness, so an empty barcode cannot
        // match an empty text line.
        if (barcodeValue.Length == 0)
            return false;
        PageResult? page = pages.FirstOrDefault(item => item.Number == candidate.PageNumber);
        // The barcode value must equal a whole normalized text line on its own page. A match
        // inside a longer line does not count.
        return page is not null && page.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(NormalizeEvidence)
            .Any(line => line.Equals(barcodeValue, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Anything other than "high" or "medium", in any case, scores 0.70.
    /// </summary>
    private static double BarcodeConfidence(string confidence) => confidence.ToLowerInvariant() switch { "high" => 0.99, "medium" => 0.90, _ => 0.70 };

    /// <summary>Reads one page with the same recognizer and the same barcode gate as the packet read,
    /// and composes it the same way.</summary>
    public System.Threading.Tasks.Task<PageResult> RecognizeSinglePageAsync(
        string imagePath, int pageNumber, bool wantBarcodes, System.Threading.CancellationToken cancellationToken)
    {
        // OCR and the barcode read are both started before either is awaited, so the two run at
        // the same time.
        var ocr = _ocr.RecognizeAsync(imagePath, cancellationToken);
        var barcodes = ReadBarcodesAsync(imagePath, wantBarcodes, cancellationToken);
        return ReadPageAsync(pageNumber, imagePath, ocr, barcodes, cancellationToken);
    }

    /// <summary>Re-reads a page's barcodes thoroughly when the policy asks for it and the page was not
    /// yet read thoroughly, and publishes the upgraded page. A page whose barcodes cannot be decoded is
    /// returned as not read.</summary>
    internal static async System.Threading.Tasks.Task<PageResult> UpgradeJournalledBarcodePolicyAsync(
        PageResult page, bool thorough, System.Func<System.Threading.Tasks.Task<TimedBarcodes>> read,
        System.Action<PageResult> publish)
    {
        // A page already read thoroughly, or a policy that does not ask for it, returns the same
        // instance without publishing.
        if (!thorough || page.BarcodeReadThorough) return page;
        TimedBarcodes scan;
        try { scan = await read(); }
        catch (BarcodePageUndecodableException failure)
        {
            // The page is held as not read rather than passed on without its barcodes.
            EngineFailureLog.PageBarcodesUndecodable(failure);
            // The not-read page copies the source identity and orientation from the original page,
            // so it stays traced to its file and page. It carries no barcodes.
            PageResult failed = ComposePage(page.Number, page.PreviewPath,
                System.Threading.Tasks.Task.FromException<OcrPageResult>(new PageNotReadException(
                    PageBarcodesNotDecoded, failure.Attempts, failure)),
                new TimedBarcodes(System.Array.Empty<BarcodeResult>(), 0)) with
            {
                DeskewDegrees = page.DeskewDegrees, RotationDegrees = page.RotationDegrees,
                SourcePath = page.SourcePath, SourcePageNumber = page.SourcePageNumber,
                SourceOccurrenceId = page.SourceOccurrenceId,
                TeachingSourceHash = page.TeachingSourceHash
            };
            return failed;
        }
        // The thorough flag is set only after a successful scan, so a failed scan leaves the page
        // eligible for a later upgrade.
        PageResult result = page with { Barcodes = scan.Barcodes, BarcodeElapsedMilliseconds = scan.ElapsedMilliseconds,
            BarcodeReadThorough = true };
        // If publishing fails, the failure is logged and the upgraded page is still returned.
        TryCheckpoint("page", () => publish(result));
        return result;
    }

    /// <summary>Runs a checkpoint write after a completed unit of work. A write failure is logged and
    /// the in-memory decisions stay in force.</summary>
    internal static void TryCheckpoint(string unit, System.Action write)
    {
        try { write(); }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException and not System.InvalidOperationException and not System.OutOfMemoryException)
        { EngineFailureLog.WaveCheckpointNotWritten(unit, ex); }
    }

    private async System.Threading.Tasks.Task<TimedBarcodes> ReadBarcodesAsync(string imagePath, bool thorough, System.Threading.CancellationToken cancellationToken)
    {
        // The wait happens before the try block, so a cancelled wait never releases a slot it did
        // not take. The timer starts after the gate, so elapsed time excludes queueing.
        await _barcodeGate.WaitAsync(cancellationToken);
        try
        {
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            IReadOnlyList<BarcodeResult> barcodes = await _barcodes.DecodeAsync(imagePath, thorough, cancellationToken);
            return new TimedBarcodes(barcodes, timer.Elapsed.TotalMilliseconds);
        }
        finally { _barcodeGate.Release(); }
    }

    internal System.Threading.Tasks.Task<DocumentParties> IdentifyDocumentPartiesAsync(string firstPageText, System.Threading.CancellationToken cancellationToken)
        => _semantic.IsAvailable
            ? _semantic.IdentifyDocumentPartiesAsync(firstPageText, cancellationToken)
            : System.Threading.Tasks.Task.FromResult(LayoutNamer.NoParties);

    internal static System.Collections.Generic.IReadOnlyList<string> EveryPageBlankNotes(
        System.Collections.Generic.IReadOnlyList<PageResult> pages, System.Func<PageResult, bool> ownDocument)
    {
        // Pages are grouped per source file, ignoring case. Pages without a source path share the
        // empty key.
        System.Collections.Generic.List<System.Linq.IGrouping<string, PageResult>> files = pages
            .GroupBy(page => page.SourcePath ?? "", StringComparer.OrdinalIgnoreCase).ToList();
        var everyBlank = files.Where(file => file.All(page => page.Blank)).ToList();
        if (everyBlank.Count == 0) return [];
        // A file without a path is never claimed as this document's own. Ownership is judged by
        // the file's first page.
        var ours = everyBlank.Where(file => file.Key.Length > 0 && ownDocument(file.First())).ToList();
        System.Collections.Generic.List<string> notes = ours.Select(file => EveryPageBlankNote(System.IO.Path.GetFileName(file.Key))).ToList();
        // When every file was blank, the blank files that are not this document's own are named too.
        if (everyBlank.Count == files.Count)
        {
            var remaining = everyBlank.Except(ours).ToList();
            // A single leftover file is named, or called "This capture" when it has no path.
            // Several leftovers produce one unnamed note.
            if (remaining.Count == 1) notes.Add(EveryPageBlankNote(remaining[0].Key.Length == 0 ? null : System.IO.Path.GetFileName(remaining[0].Key)));
            else if (remaining.Count > 1) notes.Add(EveryPageBlankNote(null));
        }
        return notes;
    }

    internal static string EveryPageBlankNote(string? fileName)
        => (string.IsNullOrWhiteSpace(fileName) ? "This capture" : fileName) + ": every page was blank, nothing to export.";

    /// <summary>
    /// Asks the reader how a packet's pages group into logical documents. A single page, or a reader
    /// that does not read boundaries, gets no decisions.
    /// </summary>
    public System.Threading.Tasks.Task<IReadOnlyList<SemanticBoundaryDecision>> BoundaryVotesAsync(
        System.Collections.Generic.IReadOnlyList<PageResult> pages, System.Collections.Generic.IReadOnlyList<DocumentTypeSchema> documentTypes,
        IBoundaryWindowDispatcher dispatcher, System.Threading.CancellationToken cancellationToken)
    {
        // A packet of one page, or none, has no break to decide, so an empty decision list is
        // returned without calling the reader.
        if (!_semantic.ReadsBoundaries || pages.Count <= 1)
            return System.Threading.Tasks.Task.FromResult<IReadOnlyList<SemanticBoundaryDecision>>(Array.Empty<SemanticBoundaryDecision>());
        return _semantic.AnalyzeBoundariesAsync(pages, documentTypes, cancellationToken, dispatcher, onWindowDone: null);
    }
}
