/*
 * Lets any code running in a setup request report model questions to that request's observer
 * without passing the observer along. Begin stores the observer in an AsyncLocal slot that flows
 * through awaits, and returns a scope whose disposal restores the previous observer. ObserveAsync
 * reads that slot, times one question, and reports and logs its answer or failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>Carries the current observer through the setup request.</summary>
internal static class SetupQuestionObservation
{
    private static readonly AsyncLocal<ISetupQuestionObserver?> Observer = new();

    public static ISetupQuestionObserver? Current => Observer.Value;

    /// <summary>
    /// Scopes must be disposed in reverse order of Begin, because each one restores exactly the
    /// observer it replaced.
    /// </summary>
    public static IDisposable Begin(ISetupQuestionObserver observer)
    {
        var prior = Observer.Value;
        Observer.Value = observer;
        return new Scope(prior);
    }

    public static async Task<string> ObserveAsync(string step, int attempt, Func<Task<string>> ask)
    {
        // The question stays null when no observer is set, so reporting is skipped while timing
        // and logging still run.
        var question = Current?.Asking(step, attempt);
        var timer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var answer = await ask();
            question?.Answered();
            EngineLog.Write($"Setup question {EngineLogTerm.Word(step)} attempt {attempt}: answered in {timer.ElapsedMilliseconds} ms, {answer.Length} characters.");
            return answer;
        }
        catch (Exception exception)
        {
            question?.Failed(exception);
            EngineLog.Write($"Setup question {EngineLogTerm.Word(step)} attempt {attempt}: ended after {timer.ElapsedMilliseconds} ms, {EngineLogTerm.Kind(exception)}.");
            // The exception is rethrown unchanged after the observer and the log have seen it.
            throw;
        }
    }

    private sealed class Scope(ISetupQuestionObserver? prior) : IDisposable
    {
        public void Dispose() => Observer.Value = prior;
    }
}
