using System;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The reader's observed speed: prompt and predicted tokens per second across requests, read from
/// <see cref="LlamaCompletionTimings"/>.
/// </summary>
/// <remarks>
/// Each observation is scaled by the share of slots busy when it was taken. A slower observation is adopted at once;
/// a faster one moves the estimate a tenth of the way and at most 1.1x per fold, so one anomalous fast sample cannot
/// shorten the deadline every later request gets.
/// </remarks>
internal sealed class ReaderSpeed
{
    private readonly object _sync = new();
    private double _prefill;
    private double _decode;
    private int _prefillSamples;
    private int _decodeSamples;
    internal const int MinimumSamples = 3;

    internal void Observe(LlamaCompletionTimings timings, int busySlots, int slots)
    {
        if (timings is null)
        {
            return;
        }

        // Busy slots are clamped to at least one and at most the slot count, so occupancy stays in
        // (0, 1].
        var occupancy = (double)Math.Clamp(busySlots, 1, Math.Max(1, slots)) / Math.Max(1, slots);
        lock (_sync)
        {
            // Small prompts and short decodes are skipped because their per-second rates are
            // dominated by fixed overhead.
            if (timings.PromptTokens >= 64 && timings.PromptMilliseconds > 0)
            {
                Fold(ref _prefill, ref _prefillSamples, timings.PromptTokens / (timings.PromptMilliseconds / 1000) * occupancy);
            }

            if (timings.DecodeTokens >= 16 && timings.DecodeMilliseconds > 0)
            {
                Fold(ref _decode, ref _decodeSamples, timings.DecodeTokens / (timings.DecodeMilliseconds / 1000) * occupancy);
            }
        }
    }

    private static void Fold(ref double estimate, ref int samples, double observed)
    {
        if (!double.IsFinite(observed) || observed <= 0)
        {
            return;
        }

        // E.g. an estimate of 100 and a sample of 300 gives min(110, 120) = 110; a sample of 80
        // replaces it outright.
        estimate = samples == 0 || observed < estimate ? observed : Math.Min(estimate * 1.1, (estimate * 0.9) + (observed * 0.1));
        samples++;
    }

    /// <summary>The observed speeds, or nothing until ≥ <see cref="MinimumSamples"/> exist for both.</summary>
    internal Rates? Current
    {
        get
        {
            lock (_sync)
            {
                return _prefillSamples >= MinimumSamples && _decodeSamples >= MinimumSamples
                    ? new Rates(_prefill, _decode, Math.Min(_prefillSamples, _decodeSamples))
                    : null;
            }
        }
    }

    internal readonly record struct Rates(double PrefillTokensPerSecond, double DecodeTokensPerSecond, int Samples);
}
