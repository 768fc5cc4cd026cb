using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.GoogleDrive;

/// <summary>What one call to Google Drive asks. <see cref="Token"/> is null on an upload piece, whose address authorises itself.</summary>
public sealed record DriveCall(HttpMethod Method, Uri Url, string? Token, Func<HttpContent>? Content = null, IReadOnlyList<int>? Accept = null)
{
    /// <summary>Headers beyond authorization.</summary>
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
}

/// <summary>What Google Drive answered: its status, its body, and the two headers an upload reads.</summary>
public sealed record DriveAnswer(int Status, JsonNode? Body, Uri? Location, string? Range);

/// <summary>Sends Google Drive what it is asked and judges the answer in one place.</summary>
public sealed class DriveClient
{
    public const string Product = "Google Drive";

    private readonly HttpClient _http;
    private readonly CloudEndpoints _endpoints;
    private readonly TimeProvider _clock;

    public DriveClient(HttpClient http, CloudEndpoints endpoints, TimeProvider clock)
    {
        _http = http;
        _endpoints = endpoints;
        _clock = clock;
    }

    /// <summary>The host every Drive call and upload address must be on.</summary>
    public string Host => new Uri(_endpoints.GoogleDrive).Host;

    public Uri Url(string relative) => new(_endpoints.GoogleDrive.TrimEnd('/') + "/drive/v3" + relative);

    public Uri UploadUrl(string relative) => new(_endpoints.GoogleDrive.TrimEnd('/') + "/upload/drive/v3/files" + relative);

    public async Task<DriveAnswer> SendAsync(DriveCall call, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(call.Method, call.Url) { Content = call.Content?.Invoke() };
        if (call.Token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", call.Token);
        }
        request.Headers.UserAgent.ParseAdd("ZaldaRen/6");
        foreach (var (name, value) in call.Headers ?? new Dictionary<string, string>())
        {
            request.Headers.TryAddWithoutValidation(name, value);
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
            JsonNode? body = null;
            try
            {
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (JsonException)
            {
            }
            var range = response.Headers.TryGetValues("Range", out var ranges) ? ranges.FirstOrDefault() : null;
            if (response.IsSuccessStatusCode || (call.Accept?.Contains(status) ?? false))
            {
                return new DriveAnswer(status, body, response.Headers.Location, range);
            }
            var refused = DriveErrors.Refused(status, body);
            throw status is 429 or >= 500 ? new EgressException(refused.Failure, refused.Message, status) { RetryAfter = EgressHttp.RetryAfterOf(response, _clock) } : refused;
        }
    }
}

/// <summary>What a refusal from Google Drive means.</summary>
public static class DriveErrors
{
    private static readonly string[] Full = ["storageQuotaExceeded", "quotaExceeded", "teamDriveFileLimitExceeded", "numChildrenInNonRootLimitExceeded", "cannotDeleteFile", "insufficientFilePermissions"];
    private static readonly string[] Busy = ["rateLimitExceeded", "userRateLimitExceeded", "sharingRateLimitExceeded"];

    /// <summary>
    /// A 403 that Drive gives as a reason the account itself must resolve (storage full, not allowed
    /// on that file) is Invalid; a rate limit is Unreachable; any other 403 is Unreachable too, so a
    /// caller that accepted 403 can treat it as not visible.
    /// </summary>
    public static EgressException Refused(int status, JsonNode? body)
    {
        var reason = (body?["error"]?["errors"] as JsonArray)?.FirstOrDefault()?["reason"]?.GetValue<string>();
        var message = body?["error"]?["message"]?.GetValue<string>() ?? status.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var said = $"{DriveClient.Product} refused this ({message})";
        return status switch
        {
            401 => new EgressException(EgressFailure.AuthFailed, $"{DriveClient.Product} refused ZaldaRen's sign-in ({message})", status),
            403 when reason is not null && Full.Contains(reason) => new EgressException(EgressFailure.Invalid, said, status),
            403 or 429 or >= 500 => new EgressException(EgressFailure.Unreachable, reason is not null && Busy.Contains(reason) ? $"{DriveClient.Product} is busy ({message})" : said, status),
            404 => new EgressException(EgressFailure.Invalid, $"{DriveClient.Product} has no such place ({message})", status),
            _ => new EgressException(EgressFailure.Invalid, said, status),
        };
    }
}

/// <summary>Google Drive as a storage provider, signed in with OAuth.</summary>
public sealed class GoogleDriveStorage : IStorageProvider
{
    private readonly DriveClient _client;
    private readonly CloudEndpoints _endpoints;

    public GoogleDriveStorage(DriveClient client, CloudEndpoints endpoints)
    {
        _client = client;
        _endpoints = endpoints;
        Info = new StorageProviderInfo(
            StorageKinds.GoogleDrive,
            DriveClient.Product,
            new Uri(endpoints.GoogleAccounts.TrimEnd('/') + "/o/oauth2/v2/auth"),
            new Uri(endpoints.GoogleOAuth.TrimEnd('/') + "/token"),
            ["https://www.googleapis.com/auth/drive", "openid", "email"],
            NameRules,
            new Dictionary<string, string> { ["access_type"] = "offline", ["prompt"] = "consent" },
            LoopbackRedirect.AnyPortIPv4);
    }

    /// <summary>Drive takes any character; the limits are the ones a synced Windows copy needs.</summary>
    public static readonly StorageNameRules NameRules = new("\"*:<>?/\\|", 255, 1024, StorageNameRules.WindowsReserved, [], []);

    public StorageProviderInfo Info { get; }

    public IStorageSession Open(string accessToken) => new DriveSession(_client, accessToken);

    /// <summary>Drive reports a file's MD5, in lower-case hex.</summary>
    public string? ContentHash(byte[] content) => Convert.ToHexStringLower(MD5.HashData(content));

    public async Task<bool> RevokeAsync(StorageTokens tokens, CancellationToken cancellationToken)
    {
        var token = tokens.RefreshToken ?? tokens.AccessToken;
        var answer = await _client.SendAsync(new DriveCall(HttpMethod.Post,
            new Uri(_endpoints.GoogleOAuth.TrimEnd('/') + "/revoke?token=" + Uri.EscapeDataString(token)), null, null, [400]), cancellationToken);
        return answer.Status == 200;
    }
}
