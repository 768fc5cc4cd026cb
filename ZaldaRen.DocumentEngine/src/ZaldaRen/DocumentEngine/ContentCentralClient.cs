/*
 * Wraps one HttpClient rooted at the server's integration API, with the API key as a default
 * bearer header, so every call made through it is authorized. Each JSON call builds a relative
 * path, escaping ids and query values, and goes through SendAsync. SendAsync serializes any body
 * with web JSON defaults, adds an Idempotency-Key when one is given, and reads the typed answer.
 * The PDF upload builds its own request because it streams raw bytes instead of JSON. Any
 * non-success answer goes through RefusalAsync, which turns it into the exception the caller sees.
 * The client owns the HttpClient and disposes it with itself.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The engine's client of a Content Central server's integration API: capabilities, catalogs,
/// filing previews and the provisioning plans and operations. Each call carries the connection's
/// API key as a bearer token; a refused call becomes a <see cref="ContentCentralApiException"/>
/// with the server's code, retry hint and request id.
/// </summary>
internal sealed class ContentCentralClient : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase member names, read case-insensitively. The same options are used
    /// to write request bodies and to read answers and error bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public ContentCentralClient(string baseUrl, string apiKey, TimeSpan timeout)
    {
        var root = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        // The base also ends in a slash, and every path below has no leading slash, so
        // "capabilities" resolves under v1/ instead of at the host root.
        _http = new HttpClient { BaseAddress = new Uri(new Uri(root), "api/integration/v1/"), Timeout = timeout };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
    }

    public Task<ContentCentralCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
        => SendAsync<ContentCentralCapabilities>(HttpMethod.Get, "capabilities", null, null, cancellationToken);

    /// <summary>
    /// Both parameters are always sent. A null query and cursor give "catalogs?query=&amp;cursor=".
    /// </summary>
    public Task<ContentCentralCatalogPage> ListCatalogsAsync(string? query, string? cursor,
        CancellationToken cancellationToken)
        => SendAsync<ContentCentralCatalogPage>(HttpMethod.Get,
            "catalogs?query=" + Uri.EscapeDataString(query ?? "") + "&cursor=" + Uri.EscapeDataString(cursor ?? ""),
            null, null, cancellationToken);

    /// <summary>
    /// Escaping keeps an id containing "/" or "?" inside a single path segment.
    /// </summary>
    public Task<ContentCentralCatalogDefinition> GetCatalogAsync(string catalogId, CancellationToken cancellationToken)
        => SendAsync<ContentCentralCatalogDefinition>(HttpMethod.Get,
            "catalogs/" + Uri.EscapeDataString(catalogId), null, null, cancellationToken);

    public Task<ContentCentralFilingPreview> PreviewFilingAsync(string catalogId,
        ContentCentralFilingPreviewRequest request, CancellationToken cancellationToken)
        => SendAsync<ContentCentralFilingPreview>(HttpMethod.Post,
            "catalogs/" + Uri.EscapeDataString(catalogId) + "/filing-preview", request, null, cancellationToken);

    public Task<ContentCentralProvisioningPlan> CreatePlanAsync(IntegrationProvisioningRequest request,
        CancellationToken cancellationToken)
        => SendAsync<ContentCentralProvisioningPlan>(HttpMethod.Post, "provisioning/plans", request, null,
            cancellationToken);

    /// <summary>Applies a plan once: the idempotency key makes a repeated dispatch the same operation.</summary>
    public Task<ContentCentralOperation> ApplyPlanAsync(string planId, string planFingerprint,
        string idempotencyKey, CancellationToken cancellationToken)
        => SendAsync<ContentCentralOperation>(HttpMethod.Post,
            "provisioning/plans/" + Uri.EscapeDataString(planId) + "/apply",
            new { planFingerprint }, idempotencyKey, cancellationToken);

    public Task<ContentCentralOperation> GetOperationAsync(string operationId, CancellationToken cancellationToken)
        => SendAsync<ContentCentralOperation>(HttpMethod.Get,
            "operations/" + Uri.EscapeDataString(operationId), null, null, cancellationToken);

    /// <summary>
    /// Reserves one document export: the server takes the request (values, file details) and
    /// answers its operation. The key makes a repeated reservation of the same request the same
    /// operation.
    /// </summary>
    public Task<ContentCentralDocumentExportOperation> ReserveDocumentExportAsync(ExportWireRequest request,
        string idempotencyKey, CancellationToken cancellationToken)
        => SendAsync<ContentCentralDocumentExportOperation>(HttpMethod.Post, "document-exports", request,
            idempotencyKey, cancellationToken);

    public Task<ContentCentralDocumentExportOperation> GetDocumentExportAsync(string operationId,
        CancellationToken cancellationToken)
        => SendAsync<ContentCentralDocumentExportOperation>(HttpMethod.Get,
            "document-exports/" + Uri.EscapeDataString(operationId), null, null, cancellationToken);

    /// <summary>Sends the reserved operation's PDF, named by its hash so the server can prove it.</summary>
    public async Task<ContentCentralDocumentExportOperation> UploadDocumentExportAsync(string operationId,
        Stream pdf, string sha256, CancellationToken cancellationToken)
    {
        // StreamContent reads the PDF from the stream's current position as the request is sent,
        // without buffering it first.
        using var request = new HttpRequestMessage(HttpMethod.Put,
            "document-exports/" + Uri.EscapeDataString(operationId) + "/content")
        {
            Content = new StreamContent(pdf),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        // The hash travels beside the bytes so the server can check what it received against the
        // digest that was reserved.
        request.Headers.Add("X-Content-Sha256", sha256);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A refusal maps exactly as it does in SendAsync.
        if (!response.IsSuccessStatusCode)
            throw await RefusalAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<ContentCentralDocumentExportOperation>(Json, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Content Central answered with no body.");
    }

    /// <summary>
    /// The operation id is both the body and the idempotency key, so a commit repeated for one
    /// operation is the same commit.
    /// </summary>
    public Task<ContentCentralDocumentExportOperation> CommitDocumentExportAsync(string operationId,
        CancellationToken cancellationToken)
        => SendAsync<ContentCentralDocumentExportOperation>(HttpMethod.Post,
            "document-exports/" + Uri.EscapeDataString(operationId) + "/commit", new { operationId }, operationId,
            cancellationToken);

    /// <summary>
    /// Unlike commit, cancel sends no idempotency key.
    /// </summary>
    public Task<ContentCentralDocumentExportOperation> CancelDocumentExportAsync(string operationId,
        CancellationToken cancellationToken)
        => SendAsync<ContentCentralDocumentExportOperation>(HttpMethod.Post,
            "document-exports/" + Uri.EscapeDataString(operationId) + "/cancel", new { operationId }, null,
            cancellationToken);

    /// <summary>
    /// The one path for JSON calls. It serializes, optionally keys, sends, and either reads the
    /// typed body or throws the mapped refusal.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? idempotencyKey,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        if (idempotencyKey is not null)
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw await RefusalAsync(response, cancellationToken).ConfigureAwait(false);
        // A body of JSON null deserializes to null and is reported as missing.
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Content Central answered with no body.");
    }

    /// <summary>
    /// The server's refusal. A structured error keeps its code; any other answer is a plain HTTP
    /// failure. A client error other than a timeout or throttling proves nothing was done remotely.
    /// </summary>
    private static async Task<Exception> RefusalAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var status = response.StatusCode;
        ErrorBody? error = null;
        // An empty or non-JSON error body leaves error null, and the refusal becomes a plain HTTP
        // failure.
        try { error = await response.Content.ReadFromJsonAsync<ErrorBody>(Json, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { }
        // Only 408, 429 and 5xx count as retryable here.
        var retryable = status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;
        // Without a server code there is nothing structured to keep, so only the status is
        // reported.
        if (error?.Code is null)
            return new HttpRequestException($"Content Central answered HTTP {(int)status}.", null, status);
        // Retry-After may be a date or a delay. "Retry-After: 30" gives now plus 30 seconds, and a
        // header with neither gives now.
        var retryAt = response.Headers.RetryAfter is { } after
            ? after.Date ?? DateTimeOffset.UtcNow + (after.Delta ?? TimeSpan.Zero)
            : (DateTimeOffset?)null;
        // The server's own retryable flag overrides the status-based one, but the no-remote-effect
        // proof always uses the status. A 404 proves no effect, while 429 and 500 do not. The code
        // and request id are passed through SafeCode and SafeRequestId before they are kept.
        return new ContentCentralApiException(status, SafeCode(error.Code),
            error.Message ?? $"Content Central answered HTTP {(int)status}.",
            error.Retryable ?? retryable,
            provesNoRemoteEffect: !retryable && (int)status is >= 400 and < 500,
            retryNotBeforeUtc: retryAt, retryAfterAuthoritative: retryAt is not null)
        {
            RequestId = SafeRequestId(error.RequestId
                ?? (response.Headers.TryGetValues("X-Request-Id", out var ids) ? ids.FirstOrDefault() : null)),
        };
    }

    /// <summary>
    /// Members the server's error body may carry. Any of them may be absent.
    /// </summary>
    private sealed record ErrorBody(string? Code, string? Message, bool? Retryable, string? RequestId);

    /// <summary>A remote code as the engine may show and store it, or a generic one.</summary>
    internal static string SafeCode(string? code)
        => code is not null && CodeShape.IsMatch(code) ? code : "content-central-error";

    /// <summary>A remote request id as the engine may show it, or null.</summary>
    internal static string? SafeRequestId(string? requestId)
        => requestId is not null && RequestIdShape.IsMatch(requestId) ? requestId : null;

    /// <summary>
    /// 1 to 100 characters: a lowercase letter or digit, then lowercase letters, digits, '.', '_'
    /// or '-'. "Bad Code" fails and becomes "content-central-error".
    /// </summary>
    private static readonly Regex CodeShape = new("^[a-z0-9][a-z0-9._-]{0,99}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// 1 to 128 characters of ASCII letters, digits, '.', '_', ':' or '-'. Anything else makes the
    /// request id null.
    /// </summary>
    private static readonly Regex RequestIdShape = new("^[A-Za-z0-9._:-]{1,128}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Disposing the client disposes its HttpClient, so no call may follow.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
