namespace ZaldaRen.DocumentEngine;

/// <summary>The immutable record that makes whole-document split conversion durable.</summary>
internal sealed record BoundaryImprovementReceipt(
    string JobId,
    string AdoptedAt,
    bool? StartsNewDocument = null);
