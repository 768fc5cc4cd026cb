namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A plain-language evidence target. These numbers decide whether the engine is
/// ready to try safely; they are not a claim that more documents necessarily
/// improve the reader. Each learning path measures improvement separately.
/// </summary>
public sealed record LearningEvidenceRequirement(
    string Id, string Label, int Current, int Required)
{
    /// <summary>
    /// Remaining is clamped at zero, so surplus evidence never shows as a negative gap; for example
    /// Current 11 against Required 8 gives 0, and Current 3 against 8 gives 5.
    /// </summary>
    public int Remaining => Math.Max(0, Required - Current);
    /// <summary>
    /// Ready follows only from the clamped gap, so a Required of zero or below is always ready.
    /// </summary>
    public bool Ready => Remaining == 0;
}

/// <summary>One area an operator can deliberately choose to improve.</summary>
public sealed record LearningAreaEligibility(
    string Id,
    string Label,
    string? Scope,
    bool Applicable,
    IReadOnlyList<LearningEvidenceRequirement> Requirements,
    string? HoldReason = null)
{
    /// <summary>True only when evidence is sufficient and no hold applies.</summary>
    public bool Ready => Applicable && HoldReason is null &&
        Requirements.Count > 0 && Requirements.All(item => item.Ready);
}

/// <summary>A supported operator teaching path with its readiness status.</summary>
public sealed record TrainingReadinessItem(
    string Id, string Category, string Name, bool Ready, IReadOnlyList<string> Needs);

/// <summary>
/// Explainable readiness for safe learning. "Can start" means at least one
/// path has enough evidence to run. It is not a promise that a specific
/// candidate will pass later value, independence, and collateral validation.
/// </summary>
public sealed record LearningEligibility(
    string JobId,
    DateTimeOffset EvaluatedAt,
    IReadOnlyList<LearningAreaEligibility> Areas,
    IReadOnlyList<TeachingRecommendation>? TeachingRecommendations = null,
    IReadOnlyList<TrainingReadinessItem>? ReadinessItems = null)
{
    /// <summary>
    /// CanStart is true when any single area is ready, so one sufficient path enables a start even
    /// if every other area is held or short of evidence. An empty Areas list gives false.
    /// </summary>
    public bool CanStart => Areas.Any(area => area.Ready);
}

internal static class LearningEligibilityPolicy
{
    // 8 documents / 2 types lets both types be checked for better
    // and worse alike after the final document is reserved.
    internal const int TypeDocuments = 8;
    internal const int TypeKinds = 2;
    internal const int DocumentsPerType = 2;

    internal const int FieldDocuments = 4;

    /// <summary>
    /// The pair total and the two per-class minimums are checked separately, so 8 starts with no
    /// continuations still falls short on continuations.
    /// </summary>
    internal const int BoundaryPairs = 8;
    internal const int BoundaryClassPairs = 2;

    /// <summary>
    /// Both requirements are needed. Eight documents all of one type fail the contrast check, and
    /// counts of 2 and 2 pass contrast but stay 4 short of the document total.
    /// </summary>
    internal static LearningAreaEligibility Types(IReadOnlyList<int> documentsByType) =>
        new(
            "types", "Document types", null, true,
            new[]
            {
                new LearningEvidenceRequirement(
                    "documents", "Confirmed documents", documentsByType.Sum(), TypeDocuments),
                new LearningEvidenceRequirement(
                    "contrast", "Types with at least two confirmed documents",
                    documentsByType.Count(count => count >= DocumentsPerType), TypeKinds)
            });

    internal static LearningAreaEligibility Field(string scope, int documents) =>
        new(
            "fields", "Field values", scope, true,
            new[]
            {
                new LearningEvidenceRequirement(
                    "documents", "Documents confirming this field and document type",
                    documents, FieldDocuments)
            });

    /// <summary>
    /// Deeper field reading needs 12 confirmed documents plus 4 unused final-check documents. Both
    /// counts are compared as given; this method does not check whether the two sets overlap.
    /// </summary>
    internal static LearningAreaEligibility FieldGuidance(
        string scope, int documents, int unusedFinalDocuments) =>
        new(
            "field-guidance", "Deeper field reading", scope, true,
            new[]
            {
                new LearningEvidenceRequirement(
                    "documents", "Confirmed documents for proposing, comparing and checking",
                    documents, 12),
                new LearningEvidenceRequirement(
                    "final-documents", "Unused final-check documents",
                    unusedFinalDocuments, 4)
            });

    internal static LearningAreaEligibility Table(string scope, int documents) =>
        new(
            "tables", "Line items", scope, true,
            new[] { new LearningEvidenceRequirement(
                "documents", "Documents with a confirmed type and at least two confirmed rows",
                documents, 3) });

    /// <summary>
    /// A non-null holdReason keeps this area from being ready even when both evidence counts are
    /// met, because LearningAreaEligibility.Ready also requires HoldReason to be null.
    /// </summary>
    internal static LearningAreaEligibility TableColumns(
        string scope, int documents, int unusedFinalDocuments, string? holdReason) =>
        new(
            "table-columns", "Learn table columns", scope, true,
            new[]
            {
                new LearningEvidenceRequirement(
                    "documents", "Confirmed single-page tables in this layout", documents,
                    11),
                new LearningEvidenceRequirement(
                    "final-documents", "Fresh documents for the final check", unusedFinalDocuments,
                    4)
            }, holdReason);

    /// <summary>
    /// Boundaries and Types pass a null scope, so each reports a single area for the job rather
    /// than one area per scope.
    /// </summary>
    internal static LearningAreaEligibility Boundaries(int starts, int continuations) =>
        new(
            "boundaries", "Document breaks", null, true,
            new[]
            {
                new LearningEvidenceRequirement(
                    "pairs", "Confirmed page pairs", starts + continuations, BoundaryPairs),
                new LearningEvidenceRequirement(
                    "starts", "Confirmed document starts", starts, BoundaryClassPairs),
                new LearningEvidenceRequirement(
                    "continuations", "Confirmed continuations", continuations,
                    BoundaryClassPairs)
            });
}

/// <summary>
/// Operator-facing wording for the outcome code a learning pass ends with. Several codes share one
/// sentence where the operator's next step is the same.
/// </summary>
internal static class LearningHoldNarration
{
    /// <summary>Operator copy for a hold code a learning pass can finish with.
    /// Unknown codes fall back to the honest generic wording rather than
    /// exposing internal vocabulary.</summary>
    internal static string Explain(string outcome) => outcome switch
    {
        "no-candidates" => "No new reading approach was found to test.",
        "current-training-correct" => "The current reader already matches these teaching answers; no change was needed.",
        "operator-guidance" => "Your saved reading instructions were preserved.",
        "operator-refused" => "You turned down a change to this reading earlier, so none was tested.",
        "search-already-measured" or "validation-already-recorded" =>
            "This unchanged comparison was already checked; no new reading was needed.",
        "no-training-improvement" or "search-held" =>
            "The approaches tested did not qualify to replace the current reading.",
        "validation-held" => "The proposed change did not pass the independent final check.",
        "collateral-held" or "job-collateral-held" =>
            "The proposed change could not be proved safe for the other confirmed answers.",
        "validation-already-reserved" => "Fresh independent examples are needed before this change can be checked.",
        "prior-table-final-evidence-needs-reconciliation" => "The saved evidence needs another safety check before this change can be tested.",
        "insufficient-independent-originals" => "More distinct confirmed documents are needed; repeated copies are not new examples.",
        "originals-missing" => "An earlier final check's original files are no longer on this computer and it kept no confirmed value to recognize its paper by, so a change cannot be proved on fresh examples.",
        "insufficient-independent-documents" => "More confirmed documents are needed, ones an earlier final check has not already used.",
        "evidence-changed" => "The setup or confirmations changed before this comparison could finish.",
        "ambiguous-rule" => "The examples did not establish one reliable way to read this table.",
        "search-too-broad" or "source-too-large" => "This comparison reached its work limit without a verified improvement.",
        _ => "This check could not establish a verified improvement."
    };
}
