namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The classes and the fields of a legacy job's setup.
/// </summary>
public sealed record LegacySetupSource(
    string JobName,
    IReadOnlyList<LegacySetupClassification> Classifications,
    IReadOnlyList<LegacySetupField> Fields)
{
}

/// <summary>
/// A class as the setup states it: its id, its name, the class it inherits from, whether it has
/// usage, the class it sits under and whether it is a container.
/// </summary>
public sealed record LegacySetupClassification(
    string Id,
    string Name,
    string? InheritsFrom = null,
    bool HasUsage = false,
    string? ParentName = null,
    bool IsContainer = false)
{
}
