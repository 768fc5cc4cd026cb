namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What the Reader cell trains on for one attempt, after the training set's
/// poison is taken out. The cell sits between the training projection and
/// the network, so this is where data that would make validation nonsense
/// gets removed — each removal receipted onto the plan rather than silently
/// dropped.
/// </summary>
internal sealed record ReaderAttemptPlan(
    IReadOnlyList<ReaderTrainingDocument> Held,
    IReadOnlyList<ReaderTrainingDocument> Training,
    IReadOnlyList<ReaderTrainingDocument> Validation,
    IReadOnlyList<string> TrainLines,
    IReadOnlyList<string> ValidationLines,
    int Located,
    int Missing,
    int ValidationAnswers,
    int Epochs,
    int Trainable);
