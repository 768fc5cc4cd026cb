using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Finds the fastest parallel shape a machine can run, measured on the
/// machine's own page, allowed to move in either direction.
///
/// This searches: it measures, keeps what is fastest, and steers away from
/// any shape whose answers differ from the reference.
///
/// The two knobs are independent because they duplicate different work:
/// workers duplicate the model and its arena, intra-worker threads duplicate
/// only transient buffers.
/// </summary>
internal static class ParallelismSearch
{
    /// <summary>A candidate must beat the incumbent by this much to replace
    /// it. Below the noise floor of seconds-long measurements an equal-rate
    /// candidate would otherwise win by luck and then lose in the real run.</summary>
    internal const double Improvement = 0.05;

    /// <summary>A shape may yield up to this much rate to the fastest shape
    /// and still be picked for using fewer cores.</summary>
    internal const double TieBand = 0.03;

    /// <summary>
    /// Hill-climbs from a floor shape, where <paramref name="measure"/>
    /// scores one shape against this machine's own page and the reference
    /// answers. A shape whose answers differ from the reference is
    /// measured but can never win — exactness is not something this machine
    /// gets to vote away. The caller supplies the measurement so this class
    /// stays a pure optimisation with no engine state in it and is testable
    /// against a scripted landscape; the search space caps how many trials
    /// are measured.
    /// </summary>
    internal static async Task<ParallelismSearchResult> HillClimbAsync(
        ParallelismSearchSpace space,
        StageKnobs start,
        Func<StageKnobs, CancellationToken, Task<StageTrial>> measure,
        CancellationToken cancellationToken)
    {
        var trials = new List<StageTrial>();
        // Memo keyed by (workers, threads): a shape asked for again returns its first trial
        // without being measured or counted again.
        var seen = new Dictionary<(int Workers, int Threads), StageTrial>();

        async Task<StageTrial?> Trial(StageKnobs knobs)
        {
            // Order matters: a repeat shape is answered from the memo even after the trial cap is
            // reached, so only new shapes are refused.
            if (!space.Admits(knobs)) return null;
            if (seen.TryGetValue((knobs.Workers, knobs.Threads), out var earlier)) return earlier;
            if (trials.Count >= space.MaxTrials) return null;
            cancellationToken.ThrowIfCancellationRequested();
            var trial = await measure(knobs, cancellationToken);
            // An inexact trial is tagged rejected here, so Finish and Qualifies drop it even if
            // the measure left Rejected null; a reason the measure set itself is kept.
            if (!trial.Identical && trial.Rejected == null)
            {
                trial = trial with { Rejected = "answers differ from the reference" };
            }
            trials.Add(trial);
            seen[(knobs.Workers, knobs.Threads)] = trial;
            return trial;
        }

        // The start shape is snapped into the space first, and is also what Finish falls back to
        // when no trial qualifies.
        var first = Clamp(space, start);
        var best = await Trial(first);
        if (!Qualifies(best))
        {
            // Nothing at the asked shape is exact and fast, so the machine's
            // knee is below it; try the lightest shape directly.
            best = await Trial(new StageKnobs(1, space.ThreadOptions.Min()));
            // Both the asked shape and the lightest shape failed, so no climb can start; Finish
            // still picks any exact trial recorded.
            if (!Qualifies(best)) return Finish(first, trials);
        }

        // At most three rounds of widen, half-probe and thread swap; a round that moves nothing
        // ends the climb early.
        const int rounds = 3;
        for (var round = 0; round < rounds && trials.Count < space.MaxTrials; round++)
        {
            var moved = false;

            // Step-and-confirm: double the workers while that beats the
            // incumbent, then bisect between the last winner and the first
            // shape that failed to beat it.
            var failedAbove = int.MaxValue;
            while (trials.Count < space.MaxTrials)
            {
                var widest = space.WidestAt(best.Threads);
                // Doubling is capped at the widest worker count the space allows at these threads;
                // once the cap equals the incumbent there is nowhere wider to go.
                var step = Math.Min(best.Workers * 2, widest);
                if (step <= best.Workers) break;
                var ahead = await Trial(new StageKnobs(step, best.Threads));
                if (Beats(ahead, best))
                {
                    best = ahead!;
                    moved = true;
                    continue;
                }
                // Remembers the first width that did not win, giving the bisection its upper
                // bound; it stays int.MaxValue when the cap stopped the doubling.
                failedAbove = step;
                break;
            }

            while (failedAbove != int.MaxValue && failedAbove - best.Workers > 1
                && trials.Count < space.MaxTrials)
            {
                // Midpoint between incumbent and failed width, e.g. 4 and 8 probe 6, then 5 or 7,
                // ending when the gap is one.
                var step = (best.Workers + failedAbove) / 2;
                var probe = await Trial(new StageKnobs(step, best.Threads));
                if (Beats(probe, best))
                {
                    best = probe!;
                    moved = true;
                }
                else
                {
                    failedAbove = step;
                }
            }

            // Once at the start of the climb: also measure half the workers,
            // so a lighter shape that is just as fast can be picked at the end.
            if (round == 0 && best.Workers > 1)
            {
                // Measured but never made the incumbent; it only widens the pool Finish chooses
                // from, since a half-width shape cannot beat by 5%.
                await Trial(new StageKnobs(Math.Max(1, best.Workers / 2), best.Threads));
            }

            var options = space.ThreadOptions.OrderBy(o => o).ToArray();
            var index = Array.IndexOf(options, best.Threads);
            foreach (var neighbour in new[] { index - 1, index + 1 })
            {
                if (neighbour < 0 || neighbour >= options.Length) continue;
                var threads = options[neighbour];
                var swapped = new StageKnobs(
                    Math.Max(1, (best.Workers * best.Threads) / threads), threads);
                var trial = await Trial(Clamp(space, swapped));
                if (Beats(trial, best))
                {
                    best = trial!;
                    moved = true;
                    // First neighbour that wins is taken and the round ends, so the other
                    // neighbour waits for the next round's recheck.
                    break;
                }
            }

            if (!moved) break;
        }

        // The incumbent is only the fallback; the returned pick comes from every exact trial, not
        // just the climb's last winner.
        return Finish(new StageKnobs(best.Workers, best.Threads), trials);
    }

    internal static ParallelismSearchResult Finish(
        StageKnobs fallback, IReadOnlyList<StageTrial> trials)
    {
        var eligible = trials
            .Where(t => t.Rejected == null && t.Identical && t.RatePerMinute > 0)
            .ToList();
        if (eligible.Count == 0)
        {
            return new ParallelismSearchResult(fallback, null, null, trials);
        }
        // Among rates within the tie band of the fastest, take the shape
        // using the fewest cores, then the fewest workers, then the faster one.
        var fastest = eligible.MaxBy(t => t.RatePerMinute)!;
        // E.g. fastest 100/min: anything at or above 97 ties, and among those 4x1 (4 cores) beats
        // 2x4 (8 cores) even if slower.
        var pick = eligible
            .Where(t => t.RatePerMinute >= fastest.RatePerMinute * (1 - TieBand))
            .OrderBy(t => t.Workers * t.Threads)
            .ThenBy(t => t.Workers)
            .ThenByDescending(t => t.RatePerMinute)
            .First();
        return new ParallelismSearchResult(
            new StageKnobs(pick.Workers, pick.Threads), pick, fastest, trials);
    }

    internal static StageKnobs Clamp(ParallelismSearchSpace space, StageKnobs knobs)
    {
        // Unknown thread counts snap to the nearest option; on equal distance the one listed first
        // in ThreadOptions wins, as OrderBy is stable.
        var threads = space.ThreadOptions.Contains(knobs.Threads)
            ? knobs.Threads
            : space.ThreadOptions.OrderBy(option => Math.Abs(option - knobs.Threads)).First();

        // At least one worker even if the space reports no room at these threads.
        var ceiling = Math.Max(1, space.WidestAt(threads));
        return new StageKnobs(Math.Clamp(knobs.Workers, 1, ceiling), threads);
    }

    internal static IReadOnlyDictionary<string, StageKnobs> FitTogether(
        IReadOnlyDictionary<string, StageKnobs> best,
        int coreBudget,
        long memoryBudgetBytes,
        Func<string, long> workerMemoryBytes)
    {
        var start = best.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

        // Stages that each won by spending every core on themselves are not
        // affordable together. Take one worker at a time from the stage using
        // the most cores until everything launched together fits the
        // machine's cores and memory.
        while (start.Values.Sum(k => k.Cores) > Math.Max(1, coreBudget)
            || start.Sum(pair => pair.Value.Workers * workerMemoryBytes(pair.Key)) > memoryBudgetBytes)
        {
            // Ordinal key order breaks core ties so the same inputs always shrink the same stage.
            var reduceKey = start
                .Where(pair => pair.Value.Workers > 1)
                .OrderByDescending(pair => pair.Value.Cores)
                .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key)
                .FirstOrDefault();
            // Every stage is down to one worker; the loop stops and the result may still exceed
            // the budgets.
            if (reduceKey == null) break;
            start[reduceKey] = start[reduceKey]
                with { Workers = start[reduceKey].Workers - 1 };
        }

        return start;
    }

    internal static bool Qualifies(StageTrial? trial) =>
        trial != null && trial.Rejected == null && trial.Identical && trial.RatePerMinute > 0;

    /// <summary>
    /// A candidate replaces the incumbent only when it is exact and faster by
    /// more than the noise floor.
    /// </summary>
    internal static bool Beats(StageTrial? candidate, StageTrial best) =>
        Qualifies(candidate)
        && candidate!.RatePerMinute > best.RatePerMinute * (1 + Improvement);
}
