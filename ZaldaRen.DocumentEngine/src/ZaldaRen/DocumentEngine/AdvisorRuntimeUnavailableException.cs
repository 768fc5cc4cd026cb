using System.Net;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A reader that could not be reached, or that reached nothing that answered.
/// </summary>
internal sealed class AdvisorRuntimeUnavailableException : InvalidOperationException
{
    public HttpStatusCode Status { get; }

    /// <summary>
    /// Statuses that mean the runtime is unavailable rather than answering:
    /// too many requests, bad gateway, service unavailable and gateway timeout.
    /// </summary>
    public static bool IsUnavailable(HttpStatusCode status)
        => status is HttpStatusCode.TooManyRequests
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;
}
