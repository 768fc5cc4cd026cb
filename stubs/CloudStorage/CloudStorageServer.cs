// Stands in for the cloud storage services ZaldaRen files to - Dropbox, Google Drive, Microsoft Graph
// (OneDrive/SharePoint) and Nucleus One - and for their OAuth sign-in: one HttpListener on 127.0.0.1
// answering the calls the sessions make from what it was sent. Uploads are kept in memory, folders are
// listed, and a filed document can be read back (GET /stand-in/file?space=...&path=...). The sign-in
// approves every request at once, issues tokens for the desktop flow (PKCE checked), and refuses any
// token it did not issue. POST /stand-in/api-keys issues an API key, as Nucleus One's own page does.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZaldaRen.Stubs.CloudStorage;

public sealed partial class CloudStorageServer : IDisposable
{
    /// <summary>A file or folder in one service's space.</summary>
    private sealed class Node
    {
        public required string Id { get; init; }
        public required string Space { get; init; }
        public required string Name { get; set; }
        public string? Parent { get; set; }
        public bool Folder { get; init; }
        public byte[] Bytes { get; set; } = [];
        public long Created { get; init; }
        public bool Trashed { get; set; }
        public JsonObject Properties { get; } = new();
    }

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Node> _nodes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _refresh = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Challenge, string Redirect)> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _staged = new(StringComparer.Ordinal);
    private long _next;

    private CloudStorageServer(int port)
    {
        Origin = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Origin + "/");
        // Each service's own top: Dropbox's namespace, My Drive, the OneDrive library, a Nucleus One project.
        foreach (var (space, id) in new[] { ("dropbox", "dbroot"), ("drive", "root"), ("graph", "groot") })
        {
            _nodes[id] = new Node { Id = id, Space = space, Name = string.Empty, Folder = true };
        }
    }

    public string Origin { get; }

    public static CloudStorageServer Start(int port = 0)
    {
        if (port == 0)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var server = new CloudStorageServer(port);
        server._listener.Start();
        _ = Task.Run(server.ServeAsync);
        return server;
    }

    public void Dispose() => _listener.Close();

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
        var call = new Call(request.HttpMethod, path, query, body.ToArray(), request.Headers, context.Response);
        // The listener drops a kept-alive connection after 15 idle seconds, sooner than a client's
        // pool lets it go: each answer closes its own connection, so no call is sent on a dead one.
        context.Response.KeepAlive = false;
        try
        {
            lock (_gate)
            {
                Route(call);
            }
        }
        catch (Exception ex)
        {
            call.Error(500, "serverError", ex.Message);
        }
        context.Response.Close();
    }

    private void Route(Call call)
    {
        var p = call.Path;
        if (p.EndsWith("/authorize", StringComparison.Ordinal) || p == "/o/oauth2/v2/auth")
        {
            Authorize(call);
        }
        else if (p.EndsWith("/token", StringComparison.Ordinal))
        {
            Token(call);
        }
        else if (p == "/stand-in/api-keys")
        {
            call.Text(200, Issue());
        }
        else if (p == "/stand-in/file")
        {
            ReadBack(call);
        }
        else if (p.StartsWith("/stand-in/upload/", StringComparison.Ordinal))
        {
            NucleusPiece(call);
        }
        else if (p == "/revoke")
        {
            // Only the named token is removed, so revoking an access token leaves its refresh
            // token usable and revoking a refresh token leaves its access tokens accepted, unlike
            // Google, which also revokes the refresh token that belongs to a revoked access token.
            _tokens.Remove(call.Query["token"] ?? string.Empty);
            _refresh.Remove(call.Query["token"] ?? string.Empty);
            call.Json(200, new JsonObject());
        }
        else if (Bearer(call) is not { } token || !_tokens.Contains(token))
        {
            call.Error(401, "invalid_access_token", "The token was not issued by this sign-in.");
        }
        else if (p.StartsWith("/2/", StringComparison.Ordinal))
        {
            Dropbox(call, token);
        }
        else if (p.StartsWith("/drive/v3/", StringComparison.Ordinal) || p.StartsWith("/upload/drive/v3/", StringComparison.Ordinal))
        {
            Drive(call);
        }
        else if (p.StartsWith("/v1.0/", StringComparison.Ordinal))
        {
            Graph(call);
        }
        else if (p.StartsWith("/api/v1/", StringComparison.Ordinal))
        {
            Nucleus(call);
        }
        else
        {
            call.Error(404, "notFound", "No such call.");
        }
    }

    // Sign-in

    private void Authorize(Call call)
    {
        var redirect = call.Query["redirect_uri"];
        if (call.Query["client_id"] is null || call.Query["code_challenge"] is null || call.Query["code_challenge_method"] != "S256"
            || !Uri.TryCreate(redirect, UriKind.Absolute, out var back) || !back.IsLoopback)
        {
            call.Error(400, "invalid_request", "A desktop sign-in needs a client, a PKCE challenge and a loopback redirect.");
            return;
        }
        var code = NewId("code");
        _codes[code] = (call.Query["code_challenge"]!, redirect!);
        // Any client_id is accepted here, even one never registered, whereas the real services
        // refuse an authorize request from an app that is not registered with them.
        call.Response.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(call.Query["state"] ?? string.Empty)}");
    }

    private void Token(Call call)
    {
        var form = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(call.Body));
        string? refresh = null;
        // Only the presence of client_id is checked, not that it matches the client the code was
        // issued to, and an unused code never lapses; real OAuth token endpoints bind a code to
        // its client and let it expire after a short time.
        if (form["grant_type"] == "authorization_code" && form["code"] is { } code && _codes.Remove(code, out var asked)
            && asked.Redirect == form["redirect_uri"] && Challenge(form["code_verifier"] ?? string.Empty) == asked.Challenge)
        {
            refresh = NewId("refresh");
        }
        else if (form["grant_type"] == "refresh_token" && form["refresh_token"] is { } old && _refresh.ContainsKey(old))
        {
            refresh = old;
        }
        if (refresh is null || form["client_id"] is null)
        {
            call.Json(400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "This sign-in was not issued here." });
            return;
        }
        var access = Issue();
        _refresh[refresh] = access;
        // expires_in is always 3600, yet nothing here ever expires an access token: it stays
        // accepted until revoked, whereas the real services stop accepting it once its lifetime
        // has passed.
        call.Json(200, new JsonObject { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600, ["token_type"] = "Bearer" });
    }

    private string Issue()
    {
        var token = NewId("tok") + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _tokens.Add(token);
        return token;
    }

    private static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string? Bearer(Call call) =>
        call.Headers["Authorization"] is { } value && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value[7..] : null;

    // The tree every service keeps its files in.

    private string NewId(string prefix) => prefix + Interlocked.Increment(ref _next).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private IEnumerable<Node> Children(string space, string? parent) =>
        _nodes.Values.Where(n => n.Space == space && n.Parent == parent && !n.Trashed && n.Id != parent).OrderBy(n => n.Created);

    private Node? Child(string space, string? parent, string name) =>
        Children(space, parent).FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

    private Node Add(string space, string? parent, string name, bool folder, byte[]? bytes = null)
    {
        var node = new Node { Id = NewId("n"), Space = space, Name = name, Parent = parent, Folder = folder, Bytes = bytes ?? [], Created = _next };
        _nodes[node.Id] = node;
        return node;
    }

    /// <summary>A node by its slash path under a space's top; null when any part is missing.</summary>
    private Node? Walk(string space, string? top, string path)
    {
        var node = top is null ? null : _nodes[top];
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            node = Child(space, node?.Id, part);
            if (node is null)
            {
                return null;
            }
        }
        return node;
    }

    private string PathOf(Node node) =>
        node.Parent is { } parent && _nodes.TryGetValue(parent, out var up) && up.Name.Length > 0 ? PathOf(up) + "/" + node.Name : node.Name;

    private void ReadBack(Call call)
    {
        var space = call.Query["space"] ?? string.Empty;
        var top = space switch { "dropbox" => "dbroot", "drive" => "root", "graph" => "groot", _ => null };
        var node = Walk(space, top, call.Query["path"] ?? string.Empty);
        if (node is null || node.Folder)
        {
            call.Error(404, "notFound", "Nothing is filed there.");
            return;
        }
        call.Response.Headers["X-Stand-In-Properties"] = node.Properties.ToJsonString();
        call.Bytes(200, node.Bytes, "application/pdf");
    }

    private static string Hex(byte[] hash) => Convert.ToHexStringLower(hash);

    /// <summary>One request and the means to answer it.</summary>
    private sealed record Call(string Method, string Path, System.Collections.Specialized.NameValueCollection Query, byte[] Body,
        System.Collections.Specialized.NameValueCollection Headers, HttpListenerResponse Response)
    {
        public JsonNode? JsonBody => Body.Length == 0 ? null : JsonNode.Parse(Body);

        public void Json(int status, JsonNode body) => Bytes(status, Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json");

        public void Text(int status, string text) => Bytes(status, Encoding.UTF8.GetBytes(text), "text/plain");

        public void Bytes(int status, byte[] bytes, string type)
        {
            Response.StatusCode = status;
            Response.ContentType = type;
            Response.OutputStream.Write(bytes);
        }

        /// <summary>One error shape every client reads: Graph's and Drive's error object, Dropbox's summary, Nucleus One's message.</summary>
        public void Error(int status, string code, string message) => Json(status, new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["errors"] = new JsonArray(new JsonObject { ["reason"] = code }) },
            ["error_summary"] = code + "/",
            ["message"] = message,
        });
    }
}
