namespace ZaldaRen.DocumentEngine;

/// <summary>How one field of one document type scores in a fresh read: the confirmed values it
/// read right, out of those it was scored on.</summary>
internal sealed record FreshFieldScore(string DocumentType, string Field, int Right, int Of);
