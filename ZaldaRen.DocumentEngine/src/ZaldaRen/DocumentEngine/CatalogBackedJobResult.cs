namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Result of binding a job against a remote catalog: the job, its destination
/// binding and any warnings raised on the way.
/// </summary>
public sealed record CatalogBackedJobResult(
    JobDefinition Job,
    JobDestinationBinding Binding,
    IReadOnlyList<string> Warnings);
