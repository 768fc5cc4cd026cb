namespace ZaldaRen.DocumentEngine;

/// <summary>One page the deterministic lexical reading classified as a package/window
/// start, with its confidence and the reasons behind it.</summary>
public sealed record BoundaryAnalysisStart(
    int PageNumber,
    double Confidence,
    IReadOnlyList<string> Reasons);

/// <summary>One training example for the package-boundary seam: the lexical pairwise features
/// at one adjacent-page edge, what the deterministic reading predicted, and — once it has been
/// verified — whether a new document really began there.</summary>
public sealed record BoundaryExample(
    string BatchId,
    int LeftPageNumber,
    int RightPageNumber,
    bool PredictedStart,
    double PredictedConfidence,
    bool? VerifiedStart,
    string VerificationSource,
    DateTimeOffset? VerifiedAt,
    string FeaturesJson);
