namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Retries opening a source file that another program holds open against
/// every other open, resting between attempts, before the failure is let
/// through.
/// </summary>
internal static class LockedSourceRetry
{
    // What a withheld open reports: sharing with every other open refused.
    private const int SharingViolation = 32;
    /// <summary>
    /// Windows error codes sit in the low 16 bits of an IOException's HResult; 32 and 33 are the
    /// sharing and lock violations.
    /// </summary>
    private const int LockViolation = 33;

    // The rests between attempts, about five seconds in all.
    internal static readonly int[] RestMilliseconds = [500, 1500, 3000];

    /// <summary>
    /// True when the exception, or one it wraps, is a file another program is
    /// holding against every open.
    /// </summary>
    internal static bool IsHeldByAnotherProgram(Exception exception)
    {
        // Walks the whole InnerException chain, so a held file wrapped by another exception type
        // is still recognised.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is IOException ioException &&
                (ioException.HResult & 0xFFFF) is SharingViolation or LockViolation)
                return true;
        }

        return false;
    }

    /// <summary>Runs the open, waiting out a hold another program has on the file; other exceptions propagate at once.</summary>
    internal static T Run<T>(Func<T> open, CancellationToken cancellationToken, IReadOnlyList<int>? restMilliseconds = null)
    {
        var rests = restMilliseconds ?? RestMilliseconds;
        // There is one more attempt than rests: with three rests the open runs four times, and the
        // fourth failure propagates through the filter.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return open();
            }
            catch (Exception exception) when (attempt < rests.Count && IsHeldByAnotherProgram(exception))
            {
                // Waiting on the token's handle ends the rest early on cancellation; the next line
                // then throws instead of retrying.
                cancellationToken.WaitHandle.WaitOne(rests[attempt]);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }

    /// <summary>
    /// Runs the task, waiting out a hold another program has on the file
    /// between attempts; only the held open is retried, every other
    /// exception surfaces at once.
    /// </summary>
    internal static async Task<T> RunAsync<T>(Func<Task<T>> open, CancellationToken cancellationToken, IReadOnlyList<int>? restMilliseconds = null)
    {
        var rests = restMilliseconds ?? RestMilliseconds;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await open().ConfigureAwait(false);
            }
            catch (Exception exception) when (attempt < rests.Count && IsHeldByAnotherProgram(exception))
            {
                // Cancellation during the rest throws from Task.Delay, so no further attempt is
                // made.
                await Task.Delay(rests[attempt], cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
