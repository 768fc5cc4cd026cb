/*
 * Immutable record of a template's source job, app version, export time and optional identifiers.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record JobTemplateOrigin(
    string JobName,
    string AppVersion,
    DateTimeOffset ExportedAt,
    string? SourceJobId = null,
    string? Product = null,
    string? EngineCommit = null);
