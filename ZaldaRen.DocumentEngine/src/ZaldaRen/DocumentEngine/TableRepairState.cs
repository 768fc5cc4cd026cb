namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One confirmed document with the inputs its current answer was derived from.
/// </summary>
internal sealed record TableRepairDocumentEvidence(string BatchId, string DocumentId,
    IReadOnlyList<PageResult> Originals, TableRepairExperiment.Truth Truth);

/// <summary>
/// The confirmed evidence for one document type, read in one consistent pass
/// together with the revision it belongs to.
/// </summary>
internal sealed record TableRepairEvidence(JobDocumentTypeDefinition Type, long Revision,
    IReadOnlyList<TableRepairDocumentEvidence> Documents, IReadOnlyList<string> HeldDocumentIds)
{
    /// <summary>
    /// Empty by default, so callers that set nothing treat the evidence as having no collateral
    /// documents.
    /// </summary>
    public IReadOnlyList<TableRepairDocumentEvidence> ScalarCollateral { get; init; } = [];

    /// <summary>
    /// Confirmed documents whose originals can no longer be checked — deleted or
    /// no longer on this computer. They sit outside <see cref="Documents"/> and
    /// <see cref="HeldDocumentIds"/> on purpose, because only identical original
    /// pages can prove a pending and a current document are the same document;
    /// nothing else says which of its old confirmed history is no longer valid
    /// against the table the learner is reading now.
    /// </summary>
    public int MissingOriginals { get; init; }

    /// <summary>
    /// Words for the missing originals that the engineer is actually shown, or
    /// nothing when there are none. 0 and "missing" are different facts.
    /// </summary>
    internal string MissingOriginalsSentence() => MissingOriginals == 0
        ? ""
        : " " + MissingOriginals + " confirmed document(s) of this type were not checked: their original "
            + "files are no longer on this computer.";
}
