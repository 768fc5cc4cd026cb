/*
 * Adds the token counts and durations taken from each model response into process-wide counters,
 * and logs the difference between two snapshots of them. A caller takes Now() before a run and
 * passes it to Log afterwards. Because the counters are static, every Add made between those two
 * snapshots counts toward the run, including Adds from other runs.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

// The time the local model spends per advisor call. Monotonic counters, no output:
// an engine run that makes no advisor calls logs nothing.
internal static class AdvisorTimings
{
    internal readonly record struct Totals(long Calls, long PromptTokens, long PromptMicros, long AnswerTokens, long AnswerMicros);

    private static long _calls, _promptTokens, _promptMicros, _answerTokens, _answerMicros;

    internal static Totals Now() => new(
        Interlocked.Read(ref _calls),
        Interlocked.Read(ref _promptTokens),
        Interlocked.Read(ref _promptMicros),
        Interlocked.Read(ref _answerTokens),
        Interlocked.Read(ref _answerMicros));

    internal static void Add(string responseText)
    {
        // Malformed JSON is swallowed, and nothing is counted for that response.
        try
        {
            using var json = JsonDocument.Parse(responseText);
            // A response with no "timings" object is not counted as a call, so Log stays silent
            // for it.
            if (!json.RootElement.TryGetProperty("timings", out var timings) || timings.ValueKind != JsonValueKind.Object)
                return;
            Interlocked.Increment(ref _calls);
            Interlocked.Add(ref _promptTokens, (long)ReadNumber(timings, "prompt_n"));
            // Times are kept as whole microseconds so fractional milliseconds survive in long
            // counters; 12.3456 ms adds 12345.
            Interlocked.Add(ref _promptMicros, (long)(ReadNumber(timings, "prompt_ms") * 1000));
            Interlocked.Add(ref _answerTokens, (long)ReadNumber(timings, "predicted_n"));
            Interlocked.Add(ref _answerMicros, (long)(ReadNumber(timings, "predicted_ms") * 1000));
        }
        catch (JsonException)
        {
        }
    }

    internal static void Log(Totals start)
    {
        var t = Now();
        var calls = t.Calls - start.Calls;
        if (calls <= 0) return;
        var pt = t.PromptTokens - start.PromptTokens;
        var at = t.AnswerTokens - start.AnswerTokens;
        // Dividing back to milliseconds after subtracting loses sub-millisecond time once per run
        // rather than once per call.
        var pms = (t.PromptMicros - start.PromptMicros) / 1000;
        var ams = (t.AnswerMicros - start.AnswerMicros) / 1000;
        EngineLog.Write(
            $"AI review model time: {calls} calls, {pt} prompt tokens in {pms} ms, {at} answer tokens in {ams} ms.");
    }

    /// <summary>
    /// A missing or non-numeric field reads as 0, so a call with partial timings is still counted.
    /// </summary>
    internal static double ReadNumber(JsonElement owner, string name)
        => owner.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0;
}
