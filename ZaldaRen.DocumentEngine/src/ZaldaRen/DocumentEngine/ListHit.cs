namespace ZaldaRen.DocumentEngine;

/// <summary>A list entry found on a page, and the line it was read from.</summary>
public sealed record ListHit(string Entry, CaseLine Line);
