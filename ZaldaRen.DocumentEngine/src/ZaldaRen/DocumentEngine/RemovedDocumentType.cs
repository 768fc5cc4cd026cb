namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A document type the job's owner removed from the list, kept with its id, its name and the time
/// it was removed.
/// </summary>
public sealed record RemovedDocumentType(string Id, string Name, DateTimeOffset RemovedAt);
