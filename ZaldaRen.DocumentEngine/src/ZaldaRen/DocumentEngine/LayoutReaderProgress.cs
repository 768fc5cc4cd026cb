namespace ZaldaRen.DocumentEngine;

// The Layout Reader's learning state and its candidate-free resume state, split apart so a finished
// diagnostic search is never redone.
internal sealed record LayoutReaderProgress(
    LayoutReaderLearningState Learning,
    LayoutReaderResumeState Resume
);

/// <summary>
/// Holds only where a finished search stopped and how it went, with no candidates, so resuming can
/// skip a search already done.
/// </summary>
internal sealed record LayoutReaderResumeState(
    string Phase,
    int? Step,
    int? BestStep,
    string StoppedBy,
    double? Seconds,
    double? SearchSeconds,
    IReadOnlyList<LayoutReaderValidationPoint> Curve,
    string SavedAt
);
