
/*
 * Declares an immutable record that carries one document's junk verdict, kind, timestamp and
 * per-page results.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Record equality compares Pages and Marks by reference, not by their contents, and FromAi is
/// false unless it is set.
/// </summary>
internal sealed record JunkAnswer(
    string BatchId,
    string DocumentId,
    bool Junk,
    string Kind,
    DateTimeOffset At,
    IReadOnlyList<PageResult> Pages,
    IReadOnlyList<HashSet<string>> Marks,
    bool FromAi = false);
