namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A place in the store's write journal: the sequence of the newest journal row and that row's
/// token. (0, 0) stands for an empty journal. A cursor is only trusted while the journal still
/// names its row with the same token, so a pruned or rewritten journal is never read past.
/// </summary>
internal readonly record struct LedgerCursor(long Sequence, long Token);
