namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager
{
    /// <summary>
    /// Awaits a Content Central operation and turns a technical failure into the operator's
    /// failure (<see cref="ContentCentralFailure.ToOperatorException"/>) for the server's host, so
    /// the person sees what went wrong in plain words with the technical detail kept beside it.
    /// A cancellation the caller asked for passes through unchanged.
    /// </summary>
    private static async Task<T> WithOperatorFailureAsync<T>(
        Task<T> operation,
        Func<string?> host,
        CancellationToken cancellationToken)
    {
        try
        {
            return await operation.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error)
        {
            var replacement = ContentCentralFailure.ToOperatorException(error, host());
            if (ReferenceEquals(replacement, error))
            {
                throw;
            }
            throw replacement;
        }
    }
}
