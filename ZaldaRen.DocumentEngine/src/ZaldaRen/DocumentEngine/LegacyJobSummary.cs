namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One job read out of a legacy database, with its document types; Id is text, the legacy
/// identity kept as it is.
/// </summary>
public sealed record LegacyJobSummary(string Id, string Name, IReadOnlyList<LegacyTypeSummary> Types);
