using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Dropbox;

/// <summary>
/// One call to Dropbox: a procedure call sends <see cref="Arg"/> as its JSON body; a content call
/// (<see cref="Upload"/> set, or a content route) sends it in the Dropbox-API-Arg header and the bytes
/// as the body.
/// </summary>
public sealed record DropboxCall(Uri Url, string Token, JsonNode? Arg = null)
{
    public string? PathRoot { get; init; }

    /// <summary>The non-success statuses the caller judges itself.</summary>
    public IReadOnlyList<int>? Accept { get; init; }

    public ArraySegment<byte>? Upload { get; init; }
}

/// <summary>What Dropbox answered.</summary>
public sealed record DropboxAnswer(int Status, JsonNode? Body)
{
    /// <summary>Whether an error answer names this reason anywhere in its summary, e.g. "not_found" in "path/not_found/..".</summary>
    public bool Says(string reason) =>
        Body?["error_summary"] is JsonValue value && value.TryGetValue<string>(out var summary)
        && summary.Split('/').Any(part => part.Trim('.') == reason);
}

/// <summary>How big a file goes in one call, and the pieces a bigger one is sent in.</summary>
public sealed record DropboxUploadLimits(long SimpleUploadLimit, int ChunkSize)
{
    /// <summary>Dropbox takes up to 150 MB in one call; pieces of 8 MiB.</summary>
    public static readonly DropboxUploadLimits Default = new(150L * 1024 * 1024, 8 * 1024 * 1024);
}

/// <summary>Sends Dropbox what it is asked and judges the answer in one place.</summary>
public sealed class DropboxClient
{
    public const string Product = "Dropbox";

    private readonly HttpClient _http;
    private readonly CloudEndpoints _endpoints;
    private readonly TimeProvider _clock;

    public DropboxClient(HttpClient http, CloudEndpoints endpoints, TimeProvider clock)
    {
        _http = http;
        _endpoints = endpoints;
        _clock = clock;
    }

    public Uri Rpc(string route) => new(_endpoints.DropboxApi.TrimEnd('/') + "/2/" + route);

    public Uri Content(string route) => new(_endpoints.DropboxContent.TrimEnd('/') + "/2/" + route);

    public async Task<DropboxAnswer> SendAsync(DropboxCall call, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, call.Url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", call.Token);
        request.Headers.UserAgent.ParseAdd("ZaldaRen/6");
        if (call.PathRoot is not null)
        {
            request.Headers.TryAddWithoutValidation("Dropbox-API-Path-Root", call.PathRoot);
        }
        if (call.Upload is { } bytes)
        {
            request.Content = new ByteArrayContent(bytes.Array!, bytes.Offset, bytes.Count);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The header carries JSON in ASCII: anything else is escaped as \uXXXX.
            request.Headers.TryAddWithoutValidation("Dropbox-API-Arg", AsciiJson(call.Arg));
        }
        else if (call.Arg is not null)
        {
            request.Content = EgressHttp.JsonContent(call.Arg);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new EgressException(EgressFailure.Unreachable, $"Could not reach {Product}", null, ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new EgressException(EgressFailure.Unreachable, $"{Product} did not answer within the timeout", null, ex);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            JsonNode? body = null;
            try
            {
                body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (JsonException)
            {
            }
            if (response.IsSuccessStatusCode || (call.Accept?.Contains(status) ?? false))
            {
                return new DropboxAnswer(status, body);
            }
            var refused = DropboxErrors.Refused(status, body, text);
            throw status is 429 or >= 500 ? new EgressException(refused.Failure, refused.Message, status) { RetryAfter = EgressHttp.RetryAfterOf(response, _clock) } : refused;
        }
    }

    private static string AsciiJson(JsonNode? arg)
    {
        var json = arg?.ToJsonString() ?? "null";
        var ascii = new StringBuilder(json.Length);
        foreach (var c in json)
        {
            ascii.Append(c < 0x7f ? c.ToString() : $"\\u{(int)c:x4}");
        }
        return ascii.ToString();
    }
}

/// <summary>What a refusal from Dropbox means.</summary>
public static class DropboxErrors
{
    /// <param name="text">The answer's raw text, said when it carries no error summary.</param>
    public static EgressException Refused(int status, JsonNode? body, string text)
    {
        var summary = body?["error_summary"] is JsonValue value && value.TryGetValue<string>(out var s) ? s : text;
        summary = summary.ReplaceLineEndings(" ").Trim();
        var detail = summary.Length == 0 ? status.ToString(System.Globalization.CultureInfo.InvariantCulture) : summary.Length <= 200 ? summary : summary[..200];
        return status switch
        {
            401 => new EgressException(EgressFailure.AuthFailed, $"{DropboxClient.Product} refused ZaldaRen's sign-in ({detail})", status),
            429 or >= 500 => new EgressException(EgressFailure.Unreachable, $"{DropboxClient.Product} is busy or failed ({detail})", status),
            409 when detail.Contains("insufficient_space", StringComparison.Ordinal) => new EgressException(EgressFailure.Invalid, $"The {DropboxClient.Product} account is full ({detail})", status),
            _ => new EgressException(EgressFailure.Invalid, $"{DropboxClient.Product} refused this ({detail})", status),
        };
    }
}

/// <summary>Dropbox as a storage provider, signed in with OAuth.</summary>
public sealed class DropboxStorage : IStorageProvider
{
    private const int HashBlock = 4 * 1024 * 1024;

    private readonly DropboxClient _client;

    public DropboxStorage(DropboxClient client, CloudEndpoints endpoints)
    {
        _client = client;
        Info = new StorageProviderInfo(
            StorageKinds.Dropbox,
            DropboxClient.Product,
            new Uri(endpoints.DropboxWeb.TrimEnd('/') + "/oauth2/authorize"),
            new Uri(endpoints.DropboxApi.TrimEnd('/') + "/oauth2/token"),
            [],
            NameRules,
            new Dictionary<string, string> { ["token_access_type"] = "offline" },
            LoopbackRedirect.AnyPortLocalhost);
    }

    /// <summary>Dropbox refuses a slash and trailing dots and spaces; the rest are what a synced Windows copy needs.</summary>
    public static readonly StorageNameRules NameRules = new("\"*:<>?/\\|", 255, 1024, StorageNameRules.WindowsReserved, [], []);

    public DropboxUploadLimits Limits { get; init; } = DropboxUploadLimits.Default;

    public StorageProviderInfo Info { get; }

    /// <summary>Dropbox revokes the access token it is called with.</summary>
    public bool RevokeNeedsAccessToken => true;

    public IStorageSession Open(string accessToken) => new DropboxSession(_client, accessToken, Limits);

    /// <summary>Dropbox's content hash: the SHA-256 of the SHA-256 of each 4 MiB block, in lower-case hex.</summary>
    public string? ContentHash(byte[] content)
    {
        var blocks = new List<byte>();
        for (var at = 0; at < content.Length; at += HashBlock)
        {
            blocks.AddRange(SHA256.HashData(content.AsSpan(at, Math.Min(HashBlock, content.Length - at))));
        }
        return Convert.ToHexStringLower(SHA256.HashData(blocks.ToArray()));
    }

    public async Task<bool> RevokeAsync(StorageTokens tokens, CancellationToken cancellationToken)
    {
        await _client.SendAsync(new DropboxCall(_client.Rpc("auth/token/revoke"), tokens.AccessToken) { Accept = [401] }, cancellationToken);
        return true;
    }
}
