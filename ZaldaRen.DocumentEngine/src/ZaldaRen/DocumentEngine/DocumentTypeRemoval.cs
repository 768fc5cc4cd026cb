namespace ZaldaRen.DocumentEngine;

/// <summary>The counts produced by one truth-row write, together with the rows it refused.</summary>
public sealed record TruthRowsResult(int Rows, int Applied, int AlreadyApplied, int Confirmed, int Training, IReadOnlyList<TruthRowRefusal> Refused)
{
    /// <summary>
    /// Moved and Captured are init-only and default to zero when a write leaves them unset.
    /// </summary>
    public int Moved { get; init; }

    public int Captured { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it when no documents
    /// were confirmed.
    /// </summary>
    public IReadOnlyList<string> ConfirmedDocuments { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One document type's removal request. The schema version binds the confirmation to the exact
/// document-type collection that supplied the impact preview.
/// </summary>
public sealed record DocumentTypeRemovalRequest(string TypeId, int ExpectedSchemaVersion, bool Confirmed);

/// <summary>
/// What removing one document type will cost: documents moving to Review, documents already exported,
/// confirmed documents, and whether the removal is blocked.
/// </summary>
internal sealed record DocumentTypeRemovalImpact(
    string TypeId,
    string TypeName,
    int ExpectedSchemaVersion,
    int DocumentsToReview,
    int DocumentsExported,
    int ConfirmedDocuments,
    bool LastType,
    string? BlockedReason,
    int DocumentsToRepick = 0,
    int DocumentsWithConfirmedValues = 0)
{
    /// <summary>
    /// Blocking is derived solely from the reason, so any non-null reason, even an empty one,
    /// blocks the removal; no separate flag can disagree with it.
    /// </summary>
    public bool Blocked => BlockedReason is not null;
}

/// <summary>The outcome of a removal: the job now carrying its reduced schema, and what actually happened.</summary>
internal sealed record DocumentTypeRemovalResult(JobDefinition Job, DocumentTypeRemovalImpact Removed, int DocumentsStillMoving = 0);
