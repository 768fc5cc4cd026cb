using System;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One typed record in an agent's suggestion memory. It holds what the
/// agent proposed, what the operator decided, and the status the
/// suggestion ended up in.
/// </summary>
public sealed record JobSuggestionHistoryEntry(
    string Id,
    string SuggestionId,
    string Kind,
    string Title,
    string Decision,
    string CurrentStatus,
    int JobSchemaVersion,
    DateTimeOffset OccurredAt);
