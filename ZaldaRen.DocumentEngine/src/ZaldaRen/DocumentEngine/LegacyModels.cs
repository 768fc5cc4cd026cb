using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One legacy document type with its name and field names; Id is text, as the legacy identity is
/// kept as-is rather than converted.
/// </summary>
public sealed record LegacyTypeSummary(string Id, string Name, IReadOnlyList<string> Fields);

/// <summary>
/// A legacy ZaldaRen database that's visible on this machine, with the jobs read out of it.
/// </summary>
/// <param name="ConnectionSource">Where the connection string itself was discovered.</param>
/// <param name="Connections">Every server/database connection visible to this installation.</param>
public sealed record LegacyInstallation(
    string DatabaseName,
    IReadOnlyList<LegacyJobSummary> Jobs,
    string? ConnectionSource = null,
    IReadOnlyList<LegacyConnectionChoice>? Connections = null);

/// <param name="Id">Stable identity - the discovered connection string.</param>
/// <param name="Label">Human-facing label.</param>
public sealed record LegacyConnectionChoice(
    string Id,
    string Label,
    string? DatabaseName,
    string? Server);

/// <summary>One legacy example image and its authored origin.</summary>
internal sealed record LegacyExample(
    string Id,
    string FileName,
    string Origin,
    string TrainingTypeId,
    string TrainingLayoutId,
    IReadOnlyList<string>? AdditionalFileNames = null);

/// <summary>
/// A legacy job prepared as a job definition, plus the warnings the importer has to stop and review.
/// </summary>
internal sealed record LegacyPreparedSetup(JobDefinition Job, IReadOnlyList<string> Warnings);
