namespace ZaldaRen.DocumentEngine;

/// <summary>One complete-field format to try: the value pattern and the example shown with it.</summary>
internal sealed record FieldFormatCandidate(string Pattern, string Example);

/// <summary>One candidate format measured on the search partition.</summary>
internal sealed record FieldFormatMeasurement(FieldFormatCandidate Candidate, BarcodeReplayMeasurement Measurement);

/// <summary>
/// How a format experiment ended: the outcome, the winning candidate (if any), every search
/// measurement, the one validation measurement on the final partition (if it was taken) and
/// the number of reader calls spent.
/// </summary>
internal sealed record FieldFormatExperimentResult(
    string Outcome,
    FieldFormatCandidate? Winner,
    IReadOnlyList<FieldFormatMeasurement> Search,
    BarcodeReplayMeasurement? Validation,
    int ReaderCalls)
{
    /// <summary>The configured field the experiment changed the format of.</summary>
    public string? TargetFieldId { get; init; }

    /// <summary>The reader and evidence the search was measured against, so a held search is
    /// reused only on the same evidence.</summary>
    public string? SearchContextKey { get; init; }
}
