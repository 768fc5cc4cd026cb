namespace ZaldaRen.DocumentEngine;

/// <summary>One ranked full-text hit: enough to navigate to the exact page row by batch id, else by document id.</summary>
public sealed record PageSearchResult(string? BatchId, string? DocumentId, string SourceName, int PageNumber, string Snippet, double Rank);
