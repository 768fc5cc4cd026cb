using System.Collections.Generic;
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reader width in Select mode.
///
/// Ceiling = CPU budget - max(1, visible cores / 4), the room left for OCR.
/// Unmeasured is the visible cores clipped by Ceiling. Candidates are the visible cores,
/// two and four more, and the CPU budget, each clipped to Ceiling; when that leaves fewer
/// than three, Ceiling - 2 and Ceiling - 4 join them.
///
/// ChooseAsync times one run at each candidate width. The fastest wins.
/// </summary>
internal static class ReaderThreadPlan
{
    /// <summary>
    /// Quarter of the cores, at least one. For example, 16 cores give 4 and 3 cores give 1.
    /// </summary>
    internal static int OcrRoom(int physicalCores) => Math.Max(1, Math.Max(1, physicalCores) / 4);
    internal static int Ceiling(int physicalCores, int cpuBudget)
        => Math.Max(1, cpuBudget - OcrRoom(Visible(physicalCores, cpuBudget)));
    private static int Visible(int physicalCores, int cpuBudget)
        => Math.Clamp(physicalCores, 1, Math.Max(1, cpuBudget));
    internal static int Unmeasured(int physicalCores, int cpuBudget)
        => Math.Clamp(Visible(physicalCores, cpuBudget), 1, Ceiling(physicalCores, cpuBudget));
    internal static IReadOnlyList<int> Candidates(int physicalCores, int cpuBudget)
    {
        var ceiling = Ceiling(physicalCores, cpuBudget);
        var offline = Visible(physicalCores, cpuBudget);
        // Clamping can collapse several entries to the same width; the set removes the duplicates.
        // For example, with 4 cores and a budget of 4, the ceiling is 3 and the set is only {3}.
        var set = new HashSet<int>(new[] { offline, offline + 2, offline + 4, cpuBudget }
            .Select(w => Math.Clamp(w, 1, ceiling)));
        // The fallback widths below 1 are skipped. In the example above, it adds 1, giving {1, 3}.
        if (set.Count < 3) foreach (var width in new[] { ceiling - 2, ceiling - 4 })
            if (width >= 1) set.Add(width);
        var result = new List<int>();
        result.AddRange(set.Order());
        return result;
    }
    /// <summary>A measured tuning keeps its width, clipped to the CPU budget; otherwise Unmeasured.</summary>
    internal static int Threads(StageTuning tuned, int physicalCores, int cpuBudget)
        => tuned is { Source: "measured", Best.Threads: > 0 } ? Math.Clamp(tuned.Best.Threads, 1, Math.Max(1, cpuBudget))
            : Unmeasured(physicalCores, cpuBudget);
    /// <summary>
    /// Candidates within 3% of the fastest rate go to the smallest width -- less CPU at parity.
    /// </summary>
    internal static async Task<(int Threads, IReadOnlyList<StageTrial> Trials)?> ChooseAsync(
        IReadOnlyList<int> candidates, Func<int, CancellationToken, Task<StageTrial>> measure,
        CancellationToken cancellationToken)
    {
        var trials = new List<StageTrial>();
        foreach (var threads in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Widths are measured one after another, so runs do not compete for CPU.
            trials.Add(await measure(threads, cancellationToken));
        }
        // Only trials that were accepted, returned identical output and had a positive rate count;
        // if none qualify, the result is null.
        var measured = trials.Where(trial => trial.Rejected is null && trial.Identical && trial.RatePerMinute > 0).ToList();
        if (measured.Count == 0) return null;
        var fastest = measured.Max(trial => trial.RatePerMinute);
        // For example, with the fastest at 100 per minute, any width at 97 or more qualifies, and
        // the narrowest of those wins.
        var chosen = measured.Where(trial => trial.RatePerMinute >= fastest * 0.97)
            .MinBy(trial => trial.Threads)!;
        return (chosen.Threads, trials);
    }
}
