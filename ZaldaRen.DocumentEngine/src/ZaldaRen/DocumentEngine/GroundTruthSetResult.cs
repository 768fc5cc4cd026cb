namespace ZaldaRen.DocumentEngine;

/// <summary>One page in a requested confirm set: the document matched it and
/// the save reconciled over it. Present in the active version before anything
/// was changed, so the confirmation applies.</summary>
public sealed record GroundTruthSetDocument(string DocumentId, bool Confirmed);

/// <summary>One page in a requested confirm set that was left unconfirmed —
/// either it needed a human decision and carried none, or a decision that
/// named its rows was not applied at every row it named.</summary>
public sealed record GroundTruthSetRefusal(string DocumentId, string Reason);

/// <summary>The answer to one requested confirm set.
///
/// Only an explicit set is confirmed; every row outside it keeps its current
/// confirmation, so a lineage page none of a carried decision's rows produced
/// keeps the same decision-signature it carried and is never asked about.
/// Every key answers exactly one way — a lineage key is answered per row the
/// set produced for it, so confirmed and not confirmed can each name one key.</summary>
public sealed record GroundTruthSetResult(
    IReadOnlyList<GroundTruthSetDocument> Documents,
    IReadOnlyList<string> MissingDocumentIds,
    IReadOnlyList<GroundTruthSetRefusal> NotConfirmed,
    IReadOnlyList<string> BoundaryDocumentIds,
    bool RowTargeted,
    long ReadMilliseconds,
    long ProveMilliseconds,
    long GateMilliseconds,
    long SaveMilliseconds);
