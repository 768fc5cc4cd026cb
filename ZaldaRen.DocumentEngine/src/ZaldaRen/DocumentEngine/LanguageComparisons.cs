namespace ZaldaRen.DocumentEngine;

/// <summary>One language's accumulated verdict for a learned date convention.</summary>
internal sealed record DateOrderEntry(string Order, int Support, int Against);

/// <summary>
/// A learned date convention's accumulated record for one sender (canonical
/// name or identity key): which order this sender's documents have been read
/// as, and how often the opposite order was seen.
/// </summary>
internal sealed record SenderDateOrder(string Key, string Order, int Support, int Against);
