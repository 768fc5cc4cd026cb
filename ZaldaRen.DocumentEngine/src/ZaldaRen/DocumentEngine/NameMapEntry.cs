/*
 * Immutable record holding a key, an answer and two integer tallies.
 */
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed record NameMapEntry(string Key, string Answer, int Support, int Against);
