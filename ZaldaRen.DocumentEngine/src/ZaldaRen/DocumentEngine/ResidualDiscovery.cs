namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a residual discovery pass focuses on: the pass, the document type, and the exclusions it carries.
/// </summary>
public sealed record ResidualDiscoveryFocus(
    string Pass,
    string DocumentType,
    IReadOnlyList<ResidualDiscoveryExclusion> Exclusions);

/// <summary>
/// SemanticRole is carried as given; nothing in these records checks it.
/// </summary>
public sealed record ResidualDiscoveryExclusion(string Name, string SemanticRole);

/// <summary>
/// The prepared residual discovery work for one document, with its focus and an identity digest.
/// </summary>
internal sealed record ResidualDiscoveryPlan(
    string DocumentId,
    ResidualDiscoveryFocus Focus,
    string IdentityDigest);
