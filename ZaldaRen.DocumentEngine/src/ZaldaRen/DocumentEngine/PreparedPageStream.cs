/*
 * Immutable records carry the outcome of preparing a batch of pages: the pages and warnings,
 * optional timing, helper-dispatch and image-preparation reports, and counts of dropped sources.
 * PipelineTimings.Combine merges two timing records field by field, so measurements from several
 * runs can be accumulated into one.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The optional reports default to null and both dropped-source counts to zero, so callers can omit
/// whatever they did not collect.
/// </summary>
public sealed record PreparedPageStream(
    string BatchId,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    IReadOnlyList<PreparedPage> Pages,
    IReadOnlyList<string> Warnings,
    PipelineTimings? Timings = null,
    HelperDispatchReport? HelperDispatch = null,
    PageImagePreparationReceipt? ImagePreparation = null,
    int DroppedSourceCount = 0,
    int RecoverableDroppedSourceCount = 0);

public sealed record PipelineTimings(
    double RasterizationMilliseconds,
    double RecognitionWallMilliseconds,
    double OcrComputeMilliseconds,
    double BoundaryAnalysisMilliseconds,
    double ExtractionMilliseconds,
    double TotalMilliseconds,
    double BarcodeComputeMilliseconds = 0,
    int? RasterizedPages = null,
    int? RecognizedPages = null,
    int? BarcodeDecodedPages = null,
    int? ExtractedPages = null,
    int? ReadPages = null,
    int? ReadDocuments = null)
{
    /// <summary>Sums the per-stage times and page/read counts of two runs into one combined
    /// measurement. Either side may be null, in which case the other is returned unchanged.</summary>
    public static PipelineTimings? Combine(PipelineTimings? previous, PipelineTimings? addition)
    {
        if (previous is null) return addition;
        if (addition is null) return previous;
        // A count survives only when both sides have it: 3 and 4 give 7, but 3 and null give null.
        // Checked addition throws OverflowException rather than wrapping past int.MaxValue.
        static int? Add(int? left, int? right) => left is { } a && right is { } b ? checked(a + b) : null;
        // The millisecond fields are plain double sums with no null handling, for example 120.5
        // plus 80 gives 200.5.
        return new PipelineTimings(
            previous.RasterizationMilliseconds + addition.RasterizationMilliseconds,
            previous.RecognitionWallMilliseconds + addition.RecognitionWallMilliseconds,
            previous.OcrComputeMilliseconds + addition.OcrComputeMilliseconds,
            previous.BoundaryAnalysisMilliseconds + addition.BoundaryAnalysisMilliseconds,
            previous.ExtractionMilliseconds + addition.ExtractionMilliseconds,
            previous.TotalMilliseconds + addition.TotalMilliseconds,
            previous.BarcodeComputeMilliseconds + addition.BarcodeComputeMilliseconds,
            Add(previous.RasterizedPages, addition.RasterizedPages),
            Add(previous.RecognizedPages, addition.RecognizedPages),
            Add(previous.BarcodeDecodedPages, addition.BarcodeDecodedPages),
            Add(previous.ExtractedPages, addition.ExtractedPages),
            Add(previous.ReadPages, addition.ReadPages),
            Add(previous.ReadDocuments, addition.ReadDocuments));
    }
}

/// <summary>
/// Pairs how many sources went into image preparation with how many pages came out.
/// </summary>
public sealed record PageImagePreparationReceipt(
    int SourceCount,
    int PageCount);
