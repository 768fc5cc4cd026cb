namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One captured field under one learned posture: the model's raw read counted
/// against the adjudicated truth, then re-counted with that posture's table
/// applied.
/// </summary>
public sealed record LearningFieldMeasurement(
    string SessionId,
    string DocumentType,
    string Field,
    string EvidenceKey,
    DateTimeOffset RecordedAt,
    string Outcome,
    int? ModelReads,
    int Judged,
    int BeforeRight,
    int AfterRight,
    int Regressions,
    bool Applied,
    IReadOnlyList<LearningAttemptMeasurement>? Attempts = null);
