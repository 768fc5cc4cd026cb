namespace ZaldaRen.DocumentEngine;

/// <summary>A document type's id and name.</summary>
public sealed record DocumentTypeName(string Id, string Name);
