/*
 * Holds the sums of phase durations and llama.cpp token counts as an immutable record. Add
 * combines two records field by field into a new one, so several totals can be folded into a
 * larger total without changing either input.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Aggregates the timings for one heavy semantic operation or one complete source extraction.
/// Every numeric property starts at zero.
/// </summary>
internal sealed record HeavySemanticPhaseTotals(
    double RuntimeWarmupMilliseconds = 0,
    double QueueWaitMilliseconds = 0,
    double RequestSerializationMilliseconds = 0,
    double RequestProviderMilliseconds = 0,
    double EnvelopeParseMilliseconds = 0,
    double AnswerDecodeMilliseconds = 0,
    int LlamaTimingResponses = 0,
    long LlamaCacheTokens = 0,
    long LlamaPromptTokens = 0,
    double LlamaPromptMilliseconds = 0,
    long LlamaDecodeTokens = 0,
    double LlamaDecodeMilliseconds = 0)
{
    /// <summary>
    /// Each field of the result is the sum of the same field in both records. For example, a queue
    /// wait of 12.5 plus 7.5 gives 20, and LlamaTimingResponses of 2 plus 1 gives 3.
    /// </summary>
    internal HeavySemanticPhaseTotals Add(HeavySemanticPhaseTotals other)
    {
        return new HeavySemanticPhaseTotals(
            RuntimeWarmupMilliseconds + other.RuntimeWarmupMilliseconds,
            QueueWaitMilliseconds + other.QueueWaitMilliseconds,
            RequestSerializationMilliseconds + other.RequestSerializationMilliseconds,
            RequestProviderMilliseconds + other.RequestProviderMilliseconds,
            EnvelopeParseMilliseconds + other.EnvelopeParseMilliseconds,
            AnswerDecodeMilliseconds + other.AnswerDecodeMilliseconds,
            LlamaTimingResponses + other.LlamaTimingResponses,
            LlamaCacheTokens + other.LlamaCacheTokens,
            LlamaPromptTokens + other.LlamaPromptTokens,
            LlamaPromptMilliseconds + other.LlamaPromptMilliseconds,
            LlamaDecodeTokens + other.LlamaDecodeTokens,
            LlamaDecodeMilliseconds + other.LlamaDecodeMilliseconds);
    }
}
