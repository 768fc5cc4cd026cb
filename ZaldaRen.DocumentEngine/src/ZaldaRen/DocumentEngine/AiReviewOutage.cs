namespace ZaldaRen.DocumentEngine;

// Whether an error means the reader is out of reach, as opposed to a
// cancellation, a timeout or an answer.
internal static class AiReviewOutage
{
    public static bool Is(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Cancellations and timeouts are never outages, even when they wrap an unavailable
        // exception.
        if (error is OperationCanceledException or TimeoutException)
            return false;
        // Walks the whole inner-exception chain, so a wrapped unavailable exception still counts
        // as an outage.
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is AdvisorRuntimeUnavailableException)
                return true;
        }
        return ModelReachability.WhyUnreachable(error) is not null;
    }
}
