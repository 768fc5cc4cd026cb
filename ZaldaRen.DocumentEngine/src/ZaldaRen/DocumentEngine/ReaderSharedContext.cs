using System;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Whether one document's reading is shared across the questions asked of it, and the token reservation each
/// structured extraction request holds against the reader's pool.
/// </summary>
/// <remarks>
/// The model is <b>reserve first</b>: a request's reservation is computed before it runs, from its prompt's token
/// ceiling, its page images at the configured per-image cost, and the output cap its own schema allows.
/// </remarks>
internal static class ReaderSharedContext
{
    internal const bool OnByDefault = true;
    internal static bool On
    {
        get
        {
            // Only the exact trimmed values "1" and "0" override; an unset, blank or other value
            // falls back to OnByDefault.
            return Environment.GetEnvironmentVariable("ZALDAREN_LAB_READER_SHARED_CACHE")?.Trim() switch { "1" => true, "0" => false, _ => OnByDefault };
        }
    }

    /// <summary>
    /// The reservation for one structured extraction request: its prompt ceiling plus its output cap, at most 16384 tokens.
    /// </summary>
    internal static int Need(HeavySemanticRequest request, int imageTokens)
    {
        int text = ExtractionBudget.CeilingTokens(request.Prompt);
        int outputCap = ReaderRequestBounds.OutputCap(request.Operation, request.ResponseFormat, request.Images.Count, text);
        // The sum is taken in long so a large image count cannot overflow before the 16384 clamp,
        // which also bounds text plus output.
        return (int)Math.Min(16384L, (long)ReaderRequestBounds.PromptTokenCeiling(text, request.Images.Count, imageTokens) + outputCap);
    }

    /// <summary>Whether a new document may register alongside those already registered.</summary>
    internal static bool Admits(int pool, long inFlight, int asks, int need)
    {
        // A non-positive pool or no asks admits unconditionally; otherwise the new need must fit
        // beside what is already in flight.
        return pool <= 0 || asks <= 0 || inFlight + need <= pool;
    }
}
