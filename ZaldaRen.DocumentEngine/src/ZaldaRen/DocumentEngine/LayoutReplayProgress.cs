using System;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Progress report for layout replays: completed replays, folds done, fold total and update time.
/// </summary>
public sealed record LayoutReplayProgress(int Replays, int FoldsDone, int FoldsTotal, DateTimeOffset UpdatedAt);
