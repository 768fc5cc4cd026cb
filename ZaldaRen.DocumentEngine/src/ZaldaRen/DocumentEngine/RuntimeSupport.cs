/*
 * Immutable records carry results between engine steps: retiring a document's stored answers
 * within a batch, local-export eligibility totals with per-document assessments, a nothing-ready
 * stamp and a cloud route delivery outcome.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record DocumentTruthRetirement(
    string DocumentId,
    string BatchId,
    IReadOnlyList<string> Fields,
    bool Type,
    int Boundaries,
    bool DocumentConfirmed,
    int Events,
    string? Refused = null,
    IReadOnlyList<RevertedFieldAnswer>? Reverted = null,
    IReadOnlyDictionary<string, string>? FieldsRefused = null);

internal sealed record LocalExportEligibility(
    int Considered,
    int Eligible,
    IReadOnlyList<string> Blockers)
{
    /// <summary>
    /// Collection defaults are empty rather than null, so readers can enumerate them when an
    /// initializer omits them.
    /// </summary>
    public IReadOnlyList<string> EligibleDocumentIds { get; init; } = [];
    public int DestinationHeld { get; init; }
    /// <summary>
    /// Ordinal comparison counts type keys that differ only by letter case separately.
    /// </summary>
    public IReadOnlyDictionary<string, int> DestinationHeldByType { get; init; } = new Dictionary<string, int>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, int> RouteHeld { get; init; } = new Dictionary<string, int>(StringComparer.Ordinal);
    public int ToExceptions { get; init; }
    public IReadOnlyList<string> ExceptionDocumentIds { get; init; } = [];
}

/// <summary>Per-document local-export assessment.</summary>
internal sealed record LocalExportDocumentAssessment(
    JobDocumentTypeDefinition? Schema,
    DocumentResult Document,
    FilingResult? Filing,
    IReadOnlyList<string> Blockers)
{
    /// <summary>
    /// Eligible needs all three conditions: a document with no blockers is still ineligible when
    /// Schema or Filing is null.
    /// </summary>
    public bool Eligible => Blockers.Count == 0 && Schema is not null && Filing is not null;
    public ExportExceptionSnapshot? Exception { get; init; }
}

internal sealed record NothingReadyStamp(string Store, bool? ReviewerHere);

public sealed record CloudRouteDelivery(bool Delivered, string Message);
