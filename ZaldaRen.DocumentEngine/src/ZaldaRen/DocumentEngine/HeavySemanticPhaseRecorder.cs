/*
 * Accumulates the phase costs of one heavy request in a single totals record and replaces that
 * record with an updated copy on every add. Each millisecond adder sends its value through one
 * shared validation step before the matching field is summed. AddLlama folds in llama.cpp token
 * counts and durations and counts how many responses carried timings. Snapshot hands back the
 * record as it stands at that moment.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Records the phase costs of one heavy request.
/// It accepts measurements from transport, parsing, queue, warm-up, and llama.cpp timings.
/// Negative and non-finite durations are ignored.
/// </summary>
internal sealed class HeavySemanticPhaseRecorder
{
    /// <summary>
    /// Starts with every field at zero. Each add builds a new record with `with`, so a record
    /// already returned by Snapshot keeps its values when later measurements arrive.
    /// </summary>
    private HeavySemanticPhaseTotals _totals = new();

    internal void AddRuntimeWarmup(double milliseconds)
    { AddMilliseconds(milliseconds, value => _totals = _totals with { RuntimeWarmupMilliseconds = _totals.RuntimeWarmupMilliseconds + value }); }

    internal void AddQueueWait(double milliseconds)
    { AddMilliseconds(milliseconds, value => _totals = _totals with { QueueWaitMilliseconds = _totals.QueueWaitMilliseconds + value }); }

    internal void AddRequestSerialization(double milliseconds)
    { AddMilliseconds(milliseconds, value => _totals = _totals with { RequestSerializationMilliseconds = _totals.RequestSerializationMilliseconds + value }); }

    internal void AddRequestProvider(double milliseconds)
    { AddMilliseconds(milliseconds, value => _totals = _totals with { RequestProviderMilliseconds = _totals.RequestProviderMilliseconds + value }); }

    internal void AddEnvelopeParse(double milliseconds)
    { AddMilliseconds(milliseconds, value => _totals = _totals with { EnvelopeParseMilliseconds = _totals.EnvelopeParseMilliseconds + value }); }

    internal void AddAnswerDecode(double milliseconds)
    { AddMilliseconds(milliseconds, value => _totals = _totals with { AnswerDecodeMilliseconds = _totals.AnswerDecodeMilliseconds + value }); }

    internal void AddLlama(LlamaCompletionTimings? timings)
    {
        // Responses without llama.cpp timings are skipped entirely, so LlamaTimingResponses counts
        // only responses that carried timings. For example, three responses where one has null
        // timings leave the count at 2.
        if (timings is null)
        { return; }
        _totals = _totals with
        {
            LlamaTimingResponses = _totals.LlamaTimingResponses + 1,
            LlamaCacheTokens = _totals.LlamaCacheTokens + timings.CacheTokens,
            LlamaPromptTokens = _totals.LlamaPromptTokens + timings.PromptTokens,
            LlamaPromptMilliseconds = _totals.LlamaPromptMilliseconds + timings.PromptMilliseconds,
            LlamaDecodeTokens = _totals.LlamaDecodeTokens + timings.DecodeTokens,
            LlamaDecodeMilliseconds = _totals.LlamaDecodeMilliseconds + timings.DecodeMilliseconds
        };
    }

    internal HeavySemanticPhaseTotals Snapshot()
    { return _totals; }

    /// <summary>
    /// Every millisecond adder passes its field update as a callback, which runs only after the
    /// value is validated here.
    /// </summary>
    private static void AddMilliseconds(double milliseconds, Action<double> add)
    {
        // NaN, infinities and negative values such as -3.5 are dropped silently and change no
        // total. Zero passes the check but adds nothing.
        if (!double.IsFinite(milliseconds) || milliseconds < 0)
        { return; }
        add(milliseconds);
    }
}
