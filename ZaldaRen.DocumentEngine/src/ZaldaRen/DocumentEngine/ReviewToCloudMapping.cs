namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Aggregate review progress in the shape the local review UI shows.
/// </summary>
public sealed record ReviewReleasePreview(
    string Mode,
    int Documents,
    int GoWithoutReview,
    int WaitForPerson,
    int Flagged,
    int AlreadyConfirmed,
    IReadOnlyList<ReviewReasonCount> Reasons,
    ReviewCheckCounts? Checks = null,
    int CannotExportNotRead = 0,
    int CannotExportNoType = 0,
    int ToExceptions = 0,
    int SentToExceptions = 0,
    int DeletedAutomatically = 0);

/// <summary>
/// One reason behind holds or flags, with the number of documents it applies to; a document with
/// several reasons may be counted under each.
/// </summary>
public sealed record ReviewReasonCount(string Reason, int Documents);

/// <summary>
/// Accuracy estimate for reviewed readings.
/// </summary>
/// <param name="Accuracy">
/// Share of correct readings; null when no estimate is available.
/// </param>
public sealed record ReviewedAccuracyEstimate(
    int ReviewedDocuments,
    int TotalValues,
    int CorrectValues,
    int AssumedCorrectValues,
    double? Accuracy)
{
    /// <summary>
    /// What drove the estimate.
    /// </summary>
    public string Basis { get; init; } = "original-readings";

    /// <summary>
    /// Number of values whose correctness came from replaying readings rather than from the
    /// original ones; stays zero unless set.
    /// </summary>
    public int ReplayedValues { get; init; }
}

/// <summary>
/// Documents affected by a field.
/// </summary>
public sealed record FieldImpactHistogram(
    string? FieldId,
    string? FieldName,
    IReadOnlyList<int> Documents);
