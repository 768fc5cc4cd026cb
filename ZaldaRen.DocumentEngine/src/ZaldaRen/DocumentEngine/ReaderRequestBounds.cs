using System;
using System.Linq;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The reader's bounds: the prompt ceiling, output cap and read deadline a request may consume before it is
/// interrupted.
/// </summary>
/// <remarks>
/// <para>
/// These values derive rather than live as flat constants: a per-request prompt ceiling from the request's own
/// size, an output cap sized to the question's declared schema, and a read deadline from observed prefill and
/// decode rates.
/// </para>
/// </remarks>
internal static class ReaderRequestBounds
{
    /// <summary>The largest output cap any question is granted.</summary>
    internal const int ContractCap = 8192;

    /// <summary>Output budget per requested page for structured line-item extraction.</summary>
    internal const int LineItemTokensPerPage = 2048;

    /// <summary>The floor-cooled decode speed a row ask's minimum deadline assumes.</summary>
    internal const double RowAskDecodeTokensPerSecond = 20d;

    /// <summary>The floor-cooled prefill speed a row ask's minimum deadline assumes.</summary>
    internal const double RowAskPrefillTokensPerSecond = 500d;

    /// <summary>
    /// A prompt's token ceiling: its text plus each page image at <paramref name="imageTokens"/>, at most 16384.
    /// </summary>
    internal static int PromptTokenCeiling(int textTokens, int images, int imageTokens)
    {
        // Negative inputs count as zero and the product is widened to long, so e.g. 40 images at
        // 1000 tokens clamps to 16384 rather than wrapping.
        return (int)Math.Min(16384L, Math.Max(0, textTokens) + (long)Math.Max(0, images) * imageTokens);
    }

    /// <summary>
    /// A per-question output cap from the response schema's declared shape (its leaf fields times a per-field
    /// allowance): the server never decodes thousands of tokens the schema could not have emitted.
    /// </summary>
    internal static int OutputCap(HeavySemanticOperation operation, JsonElement responseFormat, int images, int textTokens)
    {
        // A schema with no countable fields still gets one leaf's allowance, e.g. a classify ask
        // with no properties caps at 512 + 64 = 576.
        var leaves = Math.Max(1, CountLeaves(responseFormat));
        var cap = operation switch
        {
            HeavySemanticOperation.ClassifyOpen or HeavySemanticOperation.ClassifyAmong => 512 + (leaves * 64),
            HeavySemanticOperation.ExtractConfiguredScalars => 512 + (leaves * 96),
            HeavySemanticOperation.UnderstandConfiguredDocument or HeavySemanticOperation.ExtractLineItems or HeavySemanticOperation.RetryFocusedLineItems => images > 0
                ? 1536 + (images * LineItemTokensPerPage)
                : 1024 + (int)Math.Min(8192.0, Math.Max(0, textTokens) * 1.5),
            HeavySemanticOperation.ExtractLineItemDescriptions => Math.Max(1024 + (leaves * 128), 1024 + (int)Math.Min(8192.0, Math.Max(0, textTokens) * 1.5)),
            _ => ContractCap
        };
        // Every branch lands in 256..8192, so the text branch's possible 9216 is cut back to
        // ContractCap.
        return Math.Clamp(cap, 256, ContractCap);
    }

    private static int CountLeaves(JsonElement schema, int depth = 0)
    {
        // Non-object nodes and anything deeper than 32 levels count as nothing, which bounds
        // recursion on hostile or cyclic-looking schemas.
        if (depth > 32 || schema.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }

        var leaves = 0;
        if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                var below = CountLeaves(property.Value, depth + 1);
                // A property with no countable structure below it is itself one leaf.
                leaves += below == 0 ? 1 : below;
            }
        }

        foreach (var child in new[] { "json_schema", "schema", "items", "additionalProperties" })
        {
            if (schema.TryGetProperty(child, out var below))
            {
                leaves += CountLeaves(below, depth + 1);
            }
        }

        foreach (var alternation in new[] { "anyOf", "oneOf", "allOf" })
        {
            if (schema.TryGetProperty(alternation, out var choices) && choices.ValueKind == JsonValueKind.Array)
            {
                // Only one alternative is emitted, so the widest choice counts rather than their
                // sum; an empty array adds zero.
                leaves += choices.EnumerateArray().Select(choice => CountLeaves(choice, depth + 1)).DefaultIfEmpty(0).Max();
            }
        }

        return leaves;
    }

    /// <summary>The floor of a granted request's read deadline, so a small busy request is not declared stuck.</summary>
    internal static TimeSpan DeadlineFloor
    {
        get
        {
            // A missing, unparsable or non-positive value yields 90 seconds.
            return int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_READER_DEADLINE_FLOOR_SECONDS"), out var seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : TimeSpan.FromSeconds(90);
        }
    }

    /// <summary>
    /// The seconds a granted read may take: twice the estimated service (prefill plus the decode its bounded output
    /// can reach) from the measured rates, plus a third of <see cref="DeadlineFloor"/> up to 30 seconds, floored at
    /// <see cref="DeadlineFloor"/> and never above <paramref name="ceiling"/>; the ceiling while no rates are known.
    /// </summary>
    internal static TimeSpan Deadline(int promptTokens, int outputCap, ReaderSpeed.Rates? rates, TimeSpan ceiling) => Deadline(promptTokens, outputCap, rates, ceiling, DeadlineFloor);

    private static TimeSpan Deadline(int promptTokens, int outputCap, ReaderSpeed.Rates? rates, TimeSpan ceiling, TimeSpan floor)
    {
        // Until both rates are known and positive the full ceiling is granted, since no estimate
        // exists.
        if (rates is not { PrefillTokensPerSecond: > 0, DecodeTokensPerSecond: > 0 })
        {
            return ceiling;
        }

        // E.g. 4000 prompt tokens at 500/s and 1000 output at 25/s give 2 * (8 + 40) + 30 = 126
        // seconds with the default 90-second floor.
        var estimated = 2 * ((Math.Max(0, promptTokens) / rates.Value.PrefillTokensPerSecond)
            + (Math.Max(1, outputCap) / rates.Value.DecodeTokensPerSecond)) + Math.Min(30, DeadlineFloor.TotalSeconds / 3);
        // A non-finite estimate falls to the ceiling; otherwise the floor raises it and the
        // ceiling caps it, the ceiling winning if it sits below the floor.
        return double.IsFinite(estimated) ? TimeSpan.FromSeconds(Math.Max(estimated, floor.TotalSeconds)) < ceiling ? TimeSpan.FromSeconds(Math.Max(estimated, floor.TotalSeconds)) : ceiling : ceiling;
    }

    /// <summary>Whether an operation's answer is rows.</summary>
    internal static bool WritesRows(HeavySemanticOperation operation)
    {
        return operation is HeavySemanticOperation.UnderstandConfiguredDocument
            or HeavySemanticOperation.ExtractLineItems or HeavySemanticOperation.RetryFocusedLineItems;
    }

    /// <summary>
    /// The time a row ask's own legitimate service needs at the reader's floor-cooled speeds, so its deadline can be
    /// granted rather than derived from observed speed.
    /// </summary>
    internal static TimeSpan RowAskMinimum(int promptTokens, int outputCap)
    {
        // E.g. 7680 output and 8000 prompt tokens need 384 + 16 + 30 = 430 seconds at the
        // floor-cooled speeds.
        return TimeSpan.FromSeconds(Math.Max(1, outputCap) / RowAskDecodeTokensPerSecond + Math.Max(0, promptTokens) / RowAskPrefillTokensPerSecond + 30);
    }

    /// <summary>
    /// <see cref="Deadline(int, int, ReaderSpeed.Rates?, TimeSpan)"/>, except that a row ask is never granted below
    /// <see cref="RowAskMinimum"/> and its ceiling is at least twice that minimum. An overridden fixed limit keeps the
    /// plain deadline with that limit as its ceiling.
    /// </summary>
    internal static TimeSpan Deadline(HeavySemanticOperation operation, int promptTokens, int outputCap,
        ReaderSpeed.Rates? rates, TimeSpan fixedLimit, bool fixedLimitOverridden = false)
    {
        if (!WritesRows(operation) || fixedLimitOverridden)
        {
            return Deadline(promptTokens, outputCap, rates, fixedLimit);
        }

        var own = RowAskMinimum(promptTokens, outputCap);
        var floor = own > DeadlineFloor ? own : DeadlineFloor;
        // Doubling the minimum keeps the ceiling above the raised floor, so a short fixed limit
        // cannot clamp a row ask below its own service time.
        var ceiling = TimeSpan.FromTicks(Math.Max(fixedLimit.Ticks, 2 * own.Ticks));
        return Deadline(promptTokens, outputCap, rates, ceiling, floor);
    }
}
