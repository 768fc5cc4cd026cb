namespace ZaldaRen.DocumentEngine;

/// <summary>Identity of the job that produced an exported training set.</summary>
public sealed record JobTrainingSetOrigin(
    string? SourceJobId,
    string? JobName,
    string? Product,
    string? AppVersion,
    string? EngineCommit,
    DateTimeOffset ExportedAt);

/// <summary>One document of an exported training set and its sample slice.</summary>
public sealed record JobTrainingSetSlice(
    string Document,
    string Slice);
