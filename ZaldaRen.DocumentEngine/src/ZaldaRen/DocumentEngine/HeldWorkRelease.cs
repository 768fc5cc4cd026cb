namespace ZaldaRen.DocumentEngine;

/// <summary>One sweep of held work that people stopped waiting for.</summary>
/// <param name="Reopened">How many of the released documents were reopened.</param>
public sealed record HeldWorkRelease(
    string ReleaseId,
    string ReleasedAt,
    string Cause,
    IReadOnlyList<HeldWorkReleasedDocument> Documents,
    int Reopened);

/// <summary>One released document, with what it was waiting for and whether it was reopened.</summary>
public sealed record HeldWorkReleasedDocument(
    string BatchId,
    string DocumentId,
    IReadOnlyList<string> WaitedFor,
    bool Reopened);
