
/*
 * Records for a barcode replay run: each document brings its pages, reader answer and confirmed
 * values, and each field's before/after correctness is tallied and paired with a candidate
 * symbology and prefix.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record BarcodeReplayDocument(
    string DocumentId,
    IReadOnlyList<PageResult> Pages,
    SemanticExtractionResult ReaderAnswer,
    IReadOnlyDictionary<string, string> ConfirmedValues,
    string SourceFingerprint);

internal sealed record BarcodeReplayAnswer(
    string DocumentId,
    string FieldId,
    bool BeforeRight,
    bool AfterRight);

/// <summary>
/// One benchmark-wide replay measurement. Per-field regressions are measured.
/// </summary>
internal sealed record BarcodeReplayMeasurement(
    IReadOnlyList<BarcodeReplayAnswer> Answers,
    int UnconfirmedFields,
    int UnmeasuredTables,
    int NewWarningsOnCorrectValues = 0,
    IReadOnlyList<ProductionTableCollateral>? Tables = null)
{
    /// <summary>
    /// These counts are recomputed from Answers on each access.
    /// </summary>
    public int BeforeRight => Answers.Count(answer => answer.BeforeRight);
    public int AfterRight => Answers.Count(answer => answer.AfterRight);
    /// <summary>
    /// Counts only fields that were right before and wrong after; a field going from wrong to right
    /// raises AfterRight but not this.
    /// </summary>
    public int Regressions => Answers.Count(answer => answer.BeforeRight && !answer.AfterRight);
}

internal sealed record BarcodeReadingCandidate(string Symbology, string Prefix);

internal sealed record BarcodeCandidateMeasurement(
    BarcodeReadingCandidate Candidate,
    BarcodeReplayMeasurement Measurement);
