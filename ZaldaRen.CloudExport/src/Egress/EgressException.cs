using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace ZaldaRen.CloudExport.Egress;

/// <summary>A call to a cloud service that did not do what was asked, and what kind of failure it was.</summary>
public sealed class EgressException : Exception
{
    public EgressException(EgressFailure failure, string message, int? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
        StatusCode = statusCode;
    }

    public EgressFailure Failure { get; }

    /// <summary>The HTTP status the service answered with, when it answered.</summary>
    public int? StatusCode { get; }

    /// <summary>How long the service asked to be left alone, when it asked.</summary>
    public TimeSpan? RetryAfter { get; init; }
}

/// <summary>Small pieces every service client shares.</summary>
public static class EgressHttp
{
    public static HttpContent JsonContent(JsonNode body) =>
        new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>The wait a Retry-After header asks for; a date already past waits nothing.</summary>
    public static TimeSpan? RetryAfterOf(HttpResponseMessage response, TimeProvider clock)
    {
        var after = response.Headers.RetryAfter;
        if (after?.Delta is { } delta)
        {
            return delta;
        }
        return after?.Date is { } at ? (at > clock.GetUtcNow() ? at - clock.GetUtcNow() : TimeSpan.Zero) : null;
    }
}
