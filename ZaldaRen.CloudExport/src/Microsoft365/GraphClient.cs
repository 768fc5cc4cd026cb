using System.Globalization;
using System.Net.Http.Headers;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Microsoft365;

/// <summary>Sends Microsoft 365 what it is asked.</summary>
public sealed class GraphClient
{
    private HttpClient http;
    private CloudEndpoints endpoints;
    private TimeProvider timeProvider;

    public GraphClient(HttpClient http, CloudEndpoints endpoints, TimeProvider timeProvider)
    {
        this.http = http;
        this.endpoints = endpoints;
        this.timeProvider = timeProvider;
    }

    /// <summary>The name every failure carries.</summary>
    public const string Product = "Microsoft 365";

    /// <summary>How long a busy Microsoft 365 is asked to wait on inside the write's own attempt.</summary>
    public static readonly TimeSpan MaxInlineWait = TimeSpan.FromSeconds(20);

    /// <summary>How many waits an answer that only ever says not-now is answered.</summary>
    public const int InlineRetries = 2;

    /// <summary>How much of its own words an answer may keep on the status line.</summary>
    private const int DetailLimit = 200;

    /// <summary>Where a relative service url is answered from.</summary>
    public Uri Url(string relative)
        => new(endpoints.MicrosoftGraph.TrimEnd('/') + "/v1.0" + relative);

    /// <summary>Sends what is asked, judges the answer in one place, and says a busy answer the way it says a failed one.</summary>
    /// <remarks>
    /// A throttled answer that outlives the attempt is told as Unreachable rather than as Invalid,
    /// because not-now is not refused.
    /// </remarks>
    public async Task<GraphAnswer> SendAsync(GraphCall call, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(call);

        // The loop ends only by returning or throwing; attempt counts the busy answers already
        // waited on.
        for (var attempt = 0; ; attempt++)
        {
            // Each attempt disposes its response before the next, and TrySendAsync builds a fresh
            // request and content every time.
            using var response = await TrySendAsync(call, cancellationToken);
            var status = (int)response.StatusCode;

            // Only these statuses are waited on; 423 and other 5xx answers fall through to
            // Refused.
            if (status is 429 or 503 or 504)
            {
                // With no Retry-After the wait doubles per attempt: 1 s, then 2 s, and the third
                // busy answer throws.
                var wait = RetryAfterOf(response) ?? TimeSpan.FromSeconds(1 << attempt);
                // A wait longer than MaxInlineWait throws at once instead of holding the write;
                // RetryAfter lets the caller wait later.
                if (attempt >= InlineRetries || wait > MaxInlineWait)
                {
                    throw new EgressException(
                        EgressFailure.Unreachable,
                        $"{Product} is busy and asked ZaldaRen to wait {Math.Ceiling(wait.TotalSeconds)} s",
                        status)
                    { RetryAfter = wait };
                }

                // Waiting through the TimeProvider lets a test clock skip the delay; cancellation
                // ends the wait with an exception.
                await Task.Delay(wait, timeProvider, cancellationToken);
                continue;
            }

            // The body is read before judging so that an accepted non-success answer and a refusal
            // both see it.
            var body = await BodyAsync(response, cancellationToken);
            // A status listed in Accept is returned like a success, so the caller judges it.
            if (response.IsSuccessStatusCode || (call.Accept is { } accepted && accepted.Contains(status)))
                return new GraphAnswer(status, body);

            throw Refused(status, body);
        }
    }

    /// <summary>How Microsoft 365 asked to be waited on, when it asked at all.</summary>
    public TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);

        var after = response.Headers.RetryAfter;
        if (after?.Delta is { } delta)
            return delta;
        // A Retry-After with neither a delta nor a date counts as not asked.
        if (after?.Date is not { } at)
            return null;

        // An answer past the time it was given waits nothing, and a clock skipped back must not ask to.
        return Max(at - timeProvider.GetUtcNow(), TimeSpan.Zero);
    }

    /// <summary>The later of two spans.</summary>
    private static TimeSpan Max(TimeSpan a, TimeSpan b)
        => a > b ? a : b;

    private async Task<HttpResponseMessage> TrySendAsync(GraphCall call, CancellationToken cancellationToken)
    {
        // The request is disposed when the send returns; the response is what the caller keeps.
        using var request = new HttpRequestMessage(call.Method, call.Url)
        {
            Content = call.Content?.Invoke(),
        };

        if (call.Bearer != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", call.Bearer);
        request.Headers.UserAgent.ParseAdd("ZaldaRen/6");
        // Added without validation, so a header value is sent as given.
        foreach (var (name, value) in call.Headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);

        try
        {
            return await http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new EgressException(EgressFailure.Unreachable, $"Could not reach {Product}", null, ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new EgressException(EgressFailure.Unreachable, $"{Product} did not answer within the timeout", null, ex);
        }
    }

    /// <summary>Reads the body where there was one and it was JSON.</summary>
    private static async Task<JsonNode> BodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(text))
            return null;

        try
        {
            // Any valid JSON is returned, including one that is not an object; Refused then reads
            // no error from it.
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            // A body that is not JSON is treated as no body rather than failing the call.
            return null;
        }
    }

    /// <summary>Turns a refused answer into the failure it means; not-now has already been taken.</summary>
    private static EgressException Refused(int status, JsonNode body)
    {
        var code = body?["error"]?["code"]?.GetValue<string>();
        var message = body?["error"]?["message"]?.GetValue<string>()?.ReplaceLineEndings(" ");
        // Blank parts are dropped, so the detail is code alone, message alone, or both as "code:
        // message".
        var detail = string.Join(": ", new[] { code, message }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // With neither part the bare status stands in, e.g. "404"; longer detail is cut to
        // DetailLimit characters.
        detail = detail.Length == 0 ? status.ToString(CultureInfo.InvariantCulture) : detail.Length <= DetailLimit ? detail : detail[..DetailLimit];

        // Arms are tried in order, so 507 must stay before the >= 500 arm or full storage would be
        // told as retryable.
        return status switch
        {
            // A storage that cannot take the bytes is something the operator has to repair elsewhere.
            507 => new EgressException(EgressFailure.Invalid, $"The {Product} storage is full ({detail})", status),

            // Any other service-side failure is downstream of ZaldaRen and retryable.
            >= 500 => new EgressException(EgressFailure.Unreachable, $"{Product} failed ({detail})", status),

            401 => new EgressException(EgressFailure.AuthFailed, $"{Product} refused ZaldaRen's sign-in ({detail})", status),
            403 => new EgressException(EgressFailure.Invalid, $"The connected {Product} account may not do this here ({detail})", status),
            404 => new EgressException(EgressFailure.Invalid, $"{Product} has no such place ({detail})", status),
            423 => new EgressException(EgressFailure.Unreachable, $"{Product} has the file locked ({detail})", status),
            _ => new EgressException(EgressFailure.Invalid, $"{Product} refused this ({detail})", status),
        };
    }
}
