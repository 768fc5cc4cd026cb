namespace ZaldaRen.DocumentEngine;

/// <summary>Per-document review outcome counters.</summary>
public sealed record ReviewOutcomes(int WaitedThisWeek, int WaitedConfirmedUnchanged, int RecentDocuments, int RecentChanged);

/// <summary>Checks-this-week counters: documents checked and how many of them were confirmed unchanged.</summary>
public sealed record ReviewWeek(int Checked, int CheckedUnchanged);
