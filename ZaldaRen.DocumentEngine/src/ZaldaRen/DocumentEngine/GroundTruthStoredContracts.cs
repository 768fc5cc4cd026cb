namespace ZaldaRen.DocumentEngine;

/// <summary>One stored document of the active version — its identity, its
/// locator revision, and the document itself.</summary>
public sealed record GroundTruthStoredDocument(DocumentResult Document, string Revision);

/// <summary>The active version's stored documents one window selects, and the
/// total the whole version holds. A pure read of rows already validated.</summary>
public sealed record GroundTruthDocumentWindow(
    IReadOnlyList<GroundTruthStoredDocument> Documents,
    int Total);
