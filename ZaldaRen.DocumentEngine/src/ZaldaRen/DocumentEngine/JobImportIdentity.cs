namespace ZaldaRen.DocumentEngine;

/// <summary>Metadata overrides for create-from-import. Each non-null value replaces the bundle's:
/// <see cref="Name"/> is the new job's name, <see cref="Description"/> its description.</summary>
public sealed record JobImportIdentity(string? Name = null, string? Description = null);
