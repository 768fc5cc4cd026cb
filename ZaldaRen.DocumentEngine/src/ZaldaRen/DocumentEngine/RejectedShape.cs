namespace ZaldaRen.DocumentEngine;

// An alternative shape that was refused: its skeleton, its lead, and how many
// fields it would have replaced.
internal sealed record RejectedShape(string Skeleton, string Lead, int Replaced);
