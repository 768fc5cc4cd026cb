using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The engine's HTTP client for one Content Central server, authenticated with the connection's
/// engine key. Every answer is JSON; a refusal comes back as a <see cref="ContentCentralApiException"/>
/// carrying the server's error code, whether trying again can help, whether it proves nothing
/// changed on the server, when to retry and the server's request id.
/// </summary>
internal sealed class ContentCentralClient : IDisposable
{
    private const string ApiRoot = "api/v1/";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    internal ContentCentralClient(string baseUrl, string apiKey, TimeSpan timeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute),
            Timeout = timeout,
        };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>The server's identity, the connection the key belongs to, and what it supports.</summary>
    internal Task<ContentCentralCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken) =>
        SendAsync<ContentCentralCapabilities>(HttpMethod.Get, "capabilities", null, null, cancellationToken);

    /// <summary>One page of the catalogs the key can see, optionally filtered, from a cursor.</summary>
    internal Task<ContentCentralCatalogPage> ListCatalogsAsync(string? query, string? cursor, CancellationToken cancellationToken)
    {
        var parameters = new List<string>();
        if (!string.IsNullOrWhiteSpace(query)) parameters.Add("query=" + Uri.EscapeDataString(query));
        if (!string.IsNullOrWhiteSpace(cursor)) parameters.Add("cursor=" + Uri.EscapeDataString(cursor));
        string path = parameters.Count == 0 ? "catalogs" : "catalogs?" + string.Join('&', parameters);
        return SendAsync<ContentCentralCatalogPage>(HttpMethod.Get, path, null, null, cancellationToken);
    }

    /// <summary>One catalog with its document types, fields and filing.</summary>
    internal Task<ContentCentralCatalogDefinition> GetCatalogAsync(string catalogId, CancellationToken cancellationToken) =>
        SendAsync<ContentCentralCatalogDefinition>(HttpMethod.Get, "catalogs/" + Segment(catalogId), null, null, cancellationToken);

    /// <summary>Where the catalog would file a document with the given values.</summary>
    internal Task<ContentCentralFilingPreview> PreviewFilingAsync(
        string catalogId, ContentCentralFilingPreviewRequest request, CancellationToken cancellationToken) =>
        SendAsync<ContentCentralFilingPreview>(HttpMethod.Post, "catalogs/" + Segment(catalogId) + "/filing-preview", request, null, cancellationToken);

    /// <summary>Asks the server to plan the catalog changes a setup proposal needs; nothing is applied.</summary>
    internal Task<ContentCentralProvisioningPlan> CreatePlanAsync(IntegrationProvisioningRequest request, CancellationToken cancellationToken) =>
        SendAsync<ContentCentralProvisioningPlan>(HttpMethod.Post, "provisioning/plans", request, null, cancellationToken);

    /// <summary>Applies a plan exactly as it was fingerprinted; the idempotency key makes a repeat of
    /// the same apply return the same operation instead of applying twice.</summary>
    internal Task<ContentCentralOperation> ApplyPlanAsync(
        string planId, string planFingerprint, string idempotencyKey, CancellationToken cancellationToken) =>
        SendAsync<ContentCentralOperation>(HttpMethod.Post, "provisioning/plans/" + Segment(planId) + "/apply",
            new { fingerprint = planFingerprint }, idempotencyKey, cancellationToken);

    /// <summary>The state of a provisioning operation.</summary>
    internal Task<ContentCentralOperation> GetOperationAsync(string operationId, CancellationToken cancellationToken) =>
        SendAsync<ContentCentralOperation>(HttpMethod.Get, "provisioning/operations/" + Segment(operationId), null, null, cancellationToken);

    /// <summary>A server error code fit to show and log: lower-case letters, digits, '-', '_' and
    /// '.', at most 64 characters; anything else becomes "content-central-error".</summary>
    internal static string SafeCode(string? code)
    {
        string trimmed = (code ?? string.Empty).Trim().ToLowerInvariant();
        return trimmed.Length is > 0 and <= 64 && trimmed.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.')
            ? trimmed
            : "content-central-error";
    }

    /// <summary>The server's request id when it is a plain token (letters, digits, '-', '_', '.', ':',
    /// at most 128 characters); otherwise null.</summary>
    internal static string? SafeRequestId(string? requestId)
    {
        string trimmed = (requestId ?? string.Empty).Trim();
        return trimmed.Length is > 0 and <= 128 && trimmed.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.' or ':')
            ? trimmed
            : null;
    }

    public void Dispose() => _http.Dispose();

    private static string Segment(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return Uri.EscapeDataString(value.Trim());
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? idempotencyKey, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, ApiRoot + path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        }
        if (idempotencyKey is not null)
        {
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        }
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        string? requestId = response.Headers.TryGetValues("X-Request-Id", out var ids) ? ids.FirstOrDefault() : null;
        if (!response.IsSuccessStatusCode)
        {
            throw await RefusalAsync(response, requestId, cancellationToken).ConfigureAwait(false);
        }
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("Content Central sent an empty answer.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Content Central sent an answer that could not be read.", exception);
        }
    }

    private static async Task<ContentCentralApiException> RefusalAsync(HttpResponseMessage response, string? requestId, CancellationToken cancellationToken)
    {
        string code = "http-" + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string message = "Content Central refused the request (HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) + ").";
        bool structured = false;
        try
        {
            string text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(text.Length > 65536 ? text[..65536] : text);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                var root = document.RootElement.TryGetProperty("error", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : document.RootElement;
                if (root.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String)
                {
                    code = SafeCode(codeValue.GetString());
                    structured = true;
                }
                if (root.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(messageValue.GetString()))
                {
                    message = ContentCentralFailure.SafeLine(messageValue.GetString(), 300);
                }
            }
        }
        catch (JsonException)
        {
            // A body that is not JSON leaves the status-based code and message.
        }
        var status = response.StatusCode;
        bool retryable = status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout or HttpStatusCode.InternalServerError;
        // A refusal before the server acted (bad request, unauthorised, forbidden, not found,
        // too many requests) proves nothing changed; a server error or conflict does not.
        bool provesNoRemoteEffect = (int)status is >= 400 and < 500 && status != HttpStatusCode.Conflict && status != HttpStatusCode.RequestTimeout;
        DateTimeOffset? retryAt = response.Headers.RetryAfter switch
        {
            { Date: { } date } => date,
            { Delta: { } delta } => DateTimeOffset.UtcNow + delta,
            _ => null,
        };
        return new ContentCentralApiException(status, code, message, retryable, provesNoRemoteEffect, retryAt, retryAt is not null)
        {
            RequestId = SafeRequestId(requestId),
            StructuredError = structured,
        };
    }
}
