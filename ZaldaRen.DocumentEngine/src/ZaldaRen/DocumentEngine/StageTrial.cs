namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One measured shape: its rate on this machine's own page, whether its answers were identical to
/// the reference, and why it was rejected when it was.
/// </summary>
internal sealed record StageTrial(int Workers, int Threads, double RatePerMinute, bool Identical, string? Rejected = null);
