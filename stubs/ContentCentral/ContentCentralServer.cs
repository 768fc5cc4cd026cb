// Stands in for a Content Central document-management server: the integration API under
// /api/integration/v1/ that the engine's ContentCentralClient calls (capabilities, catalogs, filing
// previews, provisioning plans with their apply and operations, document exports with their content
// upload, commit and cancel), on one HttpListener on 127.0.0.1. It holds nothing at first: catalogs are
// made by applying plans, documents are kept with their PDF and values and can be read back
// (GET /stand-in/documents, GET /stand-in/documents/<id>/content). Every API key belongs to one API
// connection: POST /stand-in/api-keys issues a key for a new connection (?connection=<id> for another
// key of that connection), and a key it did not issue is refused.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZaldaRen.Stubs.ContentCentral;

public sealed partial class ContentCentralServer : IDisposable
{
    private const string Api = "/api/integration/v1/";
    private const long MaximumUploadBytes = 256L * 1024 * 1024;

    private static readonly string[] Capabilities =
    [
        "connectionRead", "readCatalogs", "readSchema", "serverAuthoritativeFiling",
        "reserveDocument", "uploadDocument", "commitDocument", "reconcileDocument", "returnRealizedFilingReceipt",
    ];

    private static readonly string[] Scopes = ["connection.read", "catalogs.read", "documents.create"];

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly string _instance = Guid.NewGuid().ToString("D");
    /// <summary>Each issued key and the API connection it belongs to.</summary>
    private readonly Dictionary<string, string> _keys = new(StringComparer.Ordinal);
    private readonly List<string> _connections = [];
    private long _requests;

    private ContentCentralServer(int port)
    {
        Origin = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Origin + "/");
    }

    public string Origin { get; }

    public static ContentCentralServer Start(int port = 0)
    {
        if (port == 0)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var server = new ContentCentralServer(port);
        server._listener.Start();
        _ = Task.Run(server.ServeAsync);
        return server;
    }

    public void Dispose() => _listener.Close();

    /// <summary>A new API key, for the named connection or else for a new one; null when that connection is unknown.</summary>
    public string? IssueKey(string? connection)
    {
        lock (_gate)
        {
            if (connection is null)
            {
                connection = Guid.NewGuid().ToString("D");
                _connections.Add(connection);
            }
            else if (!_connections.Contains(connection, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }
            var key = "ccp_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            _keys[key] = _connections.First(value => value.Equals(connection, StringComparison.OrdinalIgnoreCase));
            return key;
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        using var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        var raw = request.RawUrl ?? "/";
        var path = raw.Split('?')[0];
        var query = System.Web.HttpUtility.ParseQueryString(raw.Contains('?') ? raw[(raw.IndexOf('?') + 1)..] : string.Empty);
        var call = new Call(request.HttpMethod, path, query, body.ToArray(), request.Headers, context.Response,
            "req-" + Interlocked.Increment(ref _requests).ToString(System.Globalization.CultureInfo.InvariantCulture));
        context.Response.Headers["X-Request-Id"] = call.RequestId;
        try
        {
            lock (_gate)
            {
                Route(call);
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException
                                       or NullReferenceException or KeyNotFoundException)
        {
            call.Error(400, "invalid-request", "The request is not in the integration API's form: " + ex.Message);
        }
        context.Response.Close();
    }

    private void Route(Call call)
    {
        var p = call.Path;
        if (p == "/stand-in/api-keys" && call.Method == "POST")
        {
            if (IssueKey(call.Query["connection"]) is { } key)
                call.Text(200, key);
            else
                call.Error(404, "connection-not-found", "No API connection has that id.");
            return;
        }
        if (p.StartsWith("/stand-in/documents", StringComparison.Ordinal))
        {
            ReadBack(call, p["/stand-in/documents".Length..].Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries));
            return;
        }
        if (!p.StartsWith(Api, StringComparison.Ordinal))
        {
            call.Error(404, "not-found", "No such call.");
            return;
        }
        var header = call.Headers["Authorization"];
        if (header is null || !header.StartsWith("Bearer ", StringComparison.Ordinal)
            || !_keys.TryGetValue(header[7..], out var connection))
        {
            call.Error(401, "integration_key_invalid", "This API key was not issued by this Content Central server.");
            return;
        }
        var parts = p[Api.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        switch (call.Method, parts)
        {
            case ("GET", ["capabilities"]):
                call.Json(200, CapabilitiesOf(connection));
                break;
            case ("GET", ["catalogs"]):
                ListCatalogs(call);
                break;
            case ("GET", ["catalogs", var id]):
                if (Find(call, id) is { } catalog)
                    call.Json(200, Definition(catalog));
                break;
            case ("POST", ["catalogs", var id, "filing-preview"]):
                if (Find(call, id) is { } previewed)
                    PreviewFiling(call, previewed);
                break;
            case ("POST", ["provisioning", "plans"]):
                CreatePlan(call, connection);
                break;
            case ("POST", ["provisioning", "plans", var id, "apply"]):
                ApplyPlan(call, connection, id);
                break;
            case ("GET", ["operations", var id]):
                if (_operations.TryGetValue(id, out var operation) && operation.Connection == connection)
                    call.Json(200, operation.Json.DeepClone());
                else
                    call.Error(404, "operation-not-found", "No operation of this connection has that id.");
                break;
            case ("POST", ["document-exports"]):
                ReserveExport(call, connection);
                break;
            case ("GET", ["document-exports", var id]):
                if (FindExport(call, connection, id) is { } export)
                    call.Json(200, export.Operation());
                break;
            case ("PUT", ["document-exports", var id, "content"]):
                if (FindExport(call, connection, id) is { } uploaded)
                    Upload(call, uploaded);
                break;
            case ("POST", ["document-exports", var id, "commit"]):
                if (FindExport(call, connection, id) is { } committed)
                    Commit(call, committed);
                break;
            case ("POST", ["document-exports", var id, "cancel"]):
                if (FindExport(call, connection, id) is { } canceled)
                    Cancel(call, canceled);
                break;
            default:
                call.Error(404, "not-found", "The integration API has no such call.");
                break;
        }
    }

    private JsonObject CapabilitiesOf(string connection) => new()
    {
        ["contractId"] = "zaldaren.contentcentral.v1",
        ["serverInstanceId"] = _instance,
        ["protocolVersion"] = "1.0",
        ["serverVersion"] = "stand-in",
        ["connection"] = new JsonObject
        {
            ["id"] = connection,
            ["name"] = "API connection " + (_connections.IndexOf(connection) + 1),
            ["scopes"] = Strings(Scopes),
            ["catalogGrantMode"] = "all",
        },
        ["capabilities"] = Strings(Capabilities),
        ["limits"] = new JsonObject
        {
            ["maximumUploadBytes"] = MaximumUploadBytes,
            ["maximumPendingDocumentExports"] = 100,
            ["maximumPendingDocumentExportBytes"] = 4 * MaximumUploadBytes,
            ["maximumRetainedDocumentExports"] = 10_000,
            ["maximumRetainedDocumentExportRequestBytes"] = 1024 * 1024,
            ["maximumPageSize"] = PageSize,
            ["maximumCatalogDocumentTypes"] = 500,
            ["maximumCatalogFields"] = 10_000,
            ["maximumCatalogChoices"] = 100_000,
            ["maximumCatalogChoiceCharacters"] = 4_000_000,
            ["maximumProvisioningPlanRequestBytes"] = 16 * 1024 * 1024,
            ["maximumProvisioningProposalTextCharacters"] = 2_000_000,
            ["maximumOutstandingProvisioningPlans"] = 100,
            ["maximumRetainedProvisioningPlans"] = 1000,
            ["maximumRetainedProvisioningPlanBytes"] = 256L * 1024 * 1024,
            ["provisioningPlanRetentionDays"] = 1,
            ["digestAlgorithms"] = Strings(["sha-256"]),
            ["pdfProfiles"] = Strings(["searchable-pdf"]),
        },
        ["serverTimeUtc"] = DateTimeOffset.UtcNow,
    };

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(value => (JsonNode)value!).ToArray());

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>One request and the means to answer it.</summary>
    private sealed record Call(string Method, string Path, System.Collections.Specialized.NameValueCollection Query, byte[] Body,
        System.Collections.Specialized.NameValueCollection Headers, HttpListenerResponse Response, string RequestId)
    {
        public JsonObject JsonBody => JsonNode.Parse(Body)!.AsObject();

        public void Json(int status, JsonNode body) => Bytes(status, Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json");

        public void Text(int status, string text) => Bytes(status, Encoding.UTF8.GetBytes(text), "text/plain");

        public void Bytes(int status, byte[] bytes, string type)
        {
            Response.StatusCode = status;
            Response.ContentType = type;
            Response.OutputStream.Write(bytes);
        }

        /// <summary>The integration API's error: a code, a message, whether a retry may help, and the request's id.</summary>
        public void Error(int status, string code, string message) => Json(status, new JsonObject
        {
            ["code"] = code,
            ["message"] = message,
            ["retryable"] = status >= 500,
            ["requestId"] = RequestId,
        });
    }
}
