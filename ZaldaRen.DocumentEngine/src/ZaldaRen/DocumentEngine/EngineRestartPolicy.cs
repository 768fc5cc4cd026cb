namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Which failures mean the engine process has to be replaced, and how a request that met one
/// finishes: a store that could not recover from a failed save
/// (<see cref="StoreWriterUnusableException"/>) or an OCR process that could not be confirmed
/// stopped (<see cref="FocusedOcrResourceHandoffException"/>). The request's answer is still
/// written first; only then are its resources released and the process ended, so the supervisor
/// starts a fresh engine.
/// </summary>
internal static class EngineRestartPolicy
{
    /// <summary>The exit code of an engine that ended itself to be replaced.</summary>
    internal const int ReplacementExitCode = BackgroundEngineReplacement.ReplacementExitCode;

    /// <summary>Whether the failure itself is one that requires replacing the process.</summary>
    internal static bool RequiresProcessReplacement(Exception? error) =>
        error is StoreWriterUnusableException or FocusedOcrResourceHandoffException;

    /// <summary>The failure requiring replacement that <paramref name="error"/> is or carries
    /// (through inner and aggregated exceptions), or null.</summary>
    internal static Exception? ReplacementFailureIn(Exception? error)
    {
        var pending = new Stack<Exception>();
        if (error is not null)
        {
            pending.Push(error);
        }
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!seen.Add(current))
            {
                continue;
            }
            if (RequiresProcessReplacement(current))
            {
                return current;
            }
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions.Reverse())
                {
                    pending.Push(inner);
                }
            }
            else if (current.InnerException is { } inner)
            {
                pending.Push(inner);
            }
        }
        return null;
    }

    /// <summary>
    /// Finishes a request: writes its answer, then releases what it held, and when the request met
    /// a failure that requires replacing the process, ends the process with
    /// <see cref="ReplacementExitCode"/> once the answer is out.
    /// </summary>
    internal static async Task CompleteRequestAsync(
        Exception? replacementFailure,
        Func<Task> writeResponse,
        Action release,
        Action<int> exitProcess)
    {
        try
        {
            await writeResponse().ConfigureAwait(false);
        }
        finally
        {
            release();
            if (replacementFailure is not null)
            {
                EngineLog.Write($"The engine is replaced after answering: {EngineLogTerm.Kind(replacementFailure)}.");
                exitProcess(ReplacementExitCode);
            }
        }
    }
}
