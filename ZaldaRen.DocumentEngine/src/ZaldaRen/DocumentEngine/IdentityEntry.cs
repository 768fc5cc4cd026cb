namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A sender answer kept under a key, with how many readings supported it and how many went against it.
/// </summary>
internal sealed record IdentityEntry(string Key, string Answer, int Support, int Against);
