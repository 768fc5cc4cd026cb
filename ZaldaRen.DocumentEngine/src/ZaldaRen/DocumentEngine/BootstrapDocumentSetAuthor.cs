using System.Collections.Generic;
using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine
{
    /// <summary>
    /// A type's discovery point: how many documents had been read when
    /// the bootstrap first met it.
    /// </summary>
    public sealed record TypeDiscovery(string TypeName,
        int AfterDocumentsRead);

    /// <summary>
    /// Evidence for one field's kind within one document type, kept as the list of competing votes
    /// rather than a single chosen kind.
    /// </summary>
    public sealed record BootstrapFieldKindEvidence(
        string DocumentTypeSemanticId, string FieldSemanticId,
        IReadOnlyList<BootstrapFieldKindVote> Votes);

    /// <summary>
    /// One candidate kind: how many observations named it and which observation first did.
    /// </summary>
    public sealed record BootstrapFieldKindVote(string Kind, int Count,
        int FirstObservation);
}
