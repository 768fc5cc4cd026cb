namespace ZaldaRen.DocumentEngine;

// The thresholds, product defaults: document type 70%, highlighted fields
// 50%, internal review boundary 90%. HoldForReview asks the host to send
// its threshold-triggered releases to a human.
/// <summary>
/// The review threshold policy: three floats, plus the Review step's
/// applicability flags and the processing mode.
/// </summary>
// ProcessingMode is one three-position control: human-reviewed,
// ai-reviewed, straight-through.
public sealed record ReviewPolicy(
    double DocumentType = ReviewPolicy.DefaultDocumentType,
    double Fields = ReviewPolicy.DefaultFields,
    double Boundary = ReviewPolicy.DefaultBoundary,
    bool HoldForReview = true,
    bool DocumentTypeEnabled = true,
    bool FieldsEnabled = true,
    bool BoundaryEnabled = true,
    bool LineItemArithmeticEnabled = true,
    string? ProcessingMode = null
)
{
    /// <summary>
    /// Thresholds are fractions of one, so 0.7 means 70%.
    /// </summary>
    public const double DefaultDocumentType = 0.7;
    public const double DefaultFields = 0.5;
    public const double DefaultBoundary = 0.9;

    /// <summary>
    /// Autopilot and AiReview hold the same string, so a mode matching one always matches the
    /// other.
    /// </summary>
    public const string Autopilot = "ai-reviewed";
    public const string AiReview = "ai-reviewed";
    public const string HumanReview = "human-reviewed";
    public const string FullAuto = "straight-through";

    public bool IsFullAuto => ProcessingMode == FullAuto;

    /// <summary>
    /// A null ProcessingMode, like human-reviewed, is not autopilot.
    /// </summary>
    public bool OnAutopilot() => ProcessingMode is AiReview or FullAuto;

    /// <summary>
    /// On autopilot, a document releases without a person when its AI review is unsettled or no
    /// reviewer is at the workstation.
    /// </summary>
    public bool ReleasesWithoutPerson(DocumentResult document) =>
        OnAutopilot() && (document.AiReviewUnsettled != null || !AiReviewWorkstation.ReviewerHere());
}
