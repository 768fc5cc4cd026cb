namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One document in a recorded field day and the batch it belongs to,
/// so a run's counts can be read per batch.
/// </summary>
internal sealed record FieldTrialDocument(string BatchId, string DocumentId);

/// <summary>
/// One document's recorded answer: whether its value was right before
/// and after the build being measured.
/// </summary>
internal sealed record FieldTrialAnswer(
    string DocumentId,
    bool BeforeRight,
    bool AfterRight);
