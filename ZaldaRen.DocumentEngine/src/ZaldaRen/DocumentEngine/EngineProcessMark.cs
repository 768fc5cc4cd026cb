namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The machine-wide statement that an engine process is running.
/// </summary>
/// <remarks>
/// A named mutex the process holds for its whole lifetime, named per process id. The kernel
/// releases it when the process ends, so its presence answers whether that process is still
/// an engine.
/// </remarks>
internal static class EngineProcessMark
{
    private const string Prefix = @"Global\ZaldaRen.DocumentEngine.Engine.";

    private static Mutex? _mark;

    internal static string NameFor(int processId) =>
        Prefix + processId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Creates this process's mark once; a failure leaves the process unmarked.
    /// </summary>
    internal static void Claim()
    {
        lock (Sync)
        {
            // A later Claim keeps the first handle, so the name stays held as long as the process
            // runs.
            if (_mark is not null) return; // one process may be started more than once
            try
            {
                // Not owned; it is the named object's existence that marks the process, not
                // ownership of it.
                _mark = new Mutex(initiallyOwned: false, name: NameFor(Environment.ProcessId));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
            {
                // Left unmarked.
            }
        }
    }

    internal static bool Claimed { get { lock (Sync) { return _mark is not null; } } }

    /// <summary>
    /// True while the given process holds its mark, or when whether it does cannot be read.
    /// </summary>
    internal static bool IsEngine(int processId)
    {
        try
        {
            if (!Mutex.TryOpenExisting(NameFor(processId), out var mark)) return false;
            // Only the opened handle is disposed; the mark that the target holds is unaffected.
            mark.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true; // exists, and says so
        }
        catch (Exception exception) when (exception is IOException
            or WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
        {
            // Errs toward "engine", so when it cannot be read a process is taken to still be
            // running.
            return true; // unreadable counts as present
        }
    }

    private static readonly object Sync = new();
}
