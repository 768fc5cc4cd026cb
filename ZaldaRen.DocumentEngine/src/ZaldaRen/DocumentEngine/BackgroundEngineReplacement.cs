namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A background worker met a failure that needs a new engine process (see
/// <see cref="EngineRestartPolicy"/>). The process is not ended under a request or a foreground
/// operation: it is ended the first time the engine is idle once a replacement is required.
/// </summary>
internal sealed class BackgroundEngineReplacement(Func<bool> busy, Action<int> exitProcess)
{
    /// <summary>The exit code of an engine that ended itself to be replaced (EngineRestartPolicy's).</summary>
    internal const int ReplacementExitCode = 75;

    private int _required;
    private int _replaced;

    /// <summary>Whether a replacement has been asked for.</summary>
    internal bool Required => Volatile.Read(ref _required) != 0;

    /// <summary>Asks for the engine to be replaced, at once when it is idle.</summary>
    internal void Require()
    {
        Interlocked.Exchange(ref _required, 1);
        ReplaceWhenIdle();
    }

    /// <summary>Ends the process, once, when a replacement is required and nothing is in progress.</summary>
    internal void ReplaceWhenIdle()
    {
        if (!Required || busy() || Interlocked.Exchange(ref _replaced, 1) != 0)
        {
            return;
        }
        EngineLog.Write($"The engine is replaced now that no request is in flight.");
        exitProcess(ReplacementExitCode);
    }
}
