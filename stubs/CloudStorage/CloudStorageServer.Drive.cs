// Stands in for Google Drive's API (drive/v3) and its multipart and media uploads, on My Drive only
// (no shared drives), answering the queries DriveQuery writes.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZaldaRen.Stubs.CloudStorage;

public sealed partial class CloudStorageServer
{
    private const string FolderType = "application/vnd.google-apps.folder";

    private void Drive(Call call)
    {
        var upload = call.Path.StartsWith("/upload/", StringComparison.Ordinal);
        var rest = call.Path[(upload ? "/upload/drive/v3" : "/drive/v3").Length..];
        var fileId = rest.StartsWith("/files/", StringComparison.Ordinal) ? Uri.UnescapeDataString(rest["/files/".Length..]) : null;
        var file = fileId is null ? null : _nodes.GetValueOrDefault(fileId);
        if (file is not null && file.Space != "drive")
        {
            file = null;
        }

        switch (call.Method, rest)
        {
            case ("GET", "/about"):
                call.Json(200, new JsonObject { ["user"] = new JsonObject { ["displayName"] = "Stand-in Person", ["emailAddress"] = "person@stand-in.test", ["permissionId"] = "perm1" } });
                return;
            case ("GET", "/drives"):
                call.Json(200, new JsonObject { ["drives"] = new JsonArray() });
                return;
            case ("GET", "/files"):
                var found = DriveQuery(call.Query["q"] ?? string.Empty);
                // Only orderBy=name is honoured, and any other value gives creation order; all
                // matches come back in one page, with no nextPageToken.
                found = call.Query["orderBy"] == "name" ? found.OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase) : found.OrderBy(n => n.Created);
                call.Json(200, new JsonObject { ["files"] = new JsonArray(found.Select(n => (JsonNode?)DriveFile(n)).ToArray()) });
                return;
            case ("POST", "/files") when upload:
                // Only multipart uploads are taken here; Drive itself also takes media and
                // resumable uploads.
                if (call.Query["uploadType"] != "multipart" || Multipart(call) is not { } parts)
                {
                    call.Error(400, "badRequest", "Only multipart uploads are taken here.");
                    return;
                }
                DriveCreate(call, JsonNode.Parse(parts.Metadata)!, parts.Content);
                return;
            case ("POST", "/files"):
                DriveCreate(call, call.JsonBody!, null);
                return;
        }

        // A trashed file gives 404 to anything but GET in this stub, so a PATCH setting trashed to
        // false cannot restore it, as it can in Drive.
        if (file is null || (file.Trashed && call.Method != "GET"))
        {
            call.Error(404, "notFound", $"File not found: {fileId}.");
            return;
        }
        switch (call.Method)
        {
            case "GET" when call.Query["alt"] == "media":
                // Content is always served as application/pdf here; Drive serves the file's own
                // type.
                call.Bytes(200, file.Bytes, "application/pdf");
                return;
            case "GET":
                call.Json(200, DriveFile(file));
                return;
            case "DELETE":
                // Only this node is removed; Drive also deletes a folder's descendants.
                _nodes.Remove(file.Id);
                call.Response.StatusCode = 204;
                return;
            case "PATCH" when upload:
                file.Bytes = call.Body;
                call.Json(200, DriveFile(file));
                return;
            case "PATCH":
                var change = call.JsonBody!;
                if (change["trashed"]?.GetValue<bool>() is { } trashed)
                {
                    file.Trashed = trashed;
                }
                foreach (var (key, value) in change["appProperties"]?.AsObject() ?? new JsonObject())
                {
                    file.Properties[key] = value?.DeepClone();
                }
                if (change["description"] is { } description)
                {
                    file.Properties["description"] = description.DeepClone();
                }
                call.Json(200, DriveFile(file));
                return;
            default:
                call.Error(405, "badRequest", "Not a call Drive takes here.");
                return;
        }
    }

    private void DriveCreate(Call call, JsonNode metadata, byte[]? content)
    {
        var parent = metadata["parents"]?[0]?.GetValue<string>() ?? "root";
        if (!_nodes.TryGetValue(parent, out var folder) || folder.Space != "drive" || !folder.Folder || folder.Trashed)
        {
            call.Error(404, "notFound", $"File not found: {parent}.");
            return;
        }
        // Drive lets two files share a name: what to do about it is the caller's.
        var node = Add("drive", parent, metadata["name"]?.GetValue<string>() ?? "Untitled", metadata["mimeType"]?.GetValue<string>() == FolderType, content);
        call.Json(200, DriveFile(node));
    }

    /// <summary>The nodes a query of DriveQuery's clauses, joined by "and", picks out.</summary>
    private IEnumerable<Node> DriveQuery(string q)
    {
        IEnumerable<Node> nodes = _nodes.Values.Where(n => n.Space == "drive" && n.Id != "root");
        foreach (var clause in Regex.Split(q, @"\s+and\s+(?=(?:[^']*'[^']*')*[^']*$)"))
        {
            var match = Regex.Match(clause.Trim(), @"^(?:'(?<left>(?:[^'\\]|\\.)*)'\s+in\s+parents|(?<field>\w+)\s*(?<op>!=|=|contains)\s*(?:'(?<value>(?:[^'\\]|\\.)*)'|(?<flag>true|false)))$");
            if (!match.Success)
            {
                throw new InvalidOperationException("A query this stand-in does not read: " + clause);
            }
            var value = Regex.Unescape(match.Groups["value"].Value);
            var flag = match.Groups["flag"].Value == "true";
            // Here name contains is a case-insensitive substring test, whereas Drive matches it as
            // a prefix; mimeType compares only folder against non-folder, and sharedWithMe = true
            // matches nothing.
            nodes = match.Groups["left"].Success
                ? nodes.Where(n => n.Parent == Regex.Unescape(match.Groups["left"].Value)).ToList()
                : (match.Groups["field"].Value, match.Groups["op"].Value) switch
                {
                    ("name", "=") => nodes.Where(n => n.Name == value).ToList(),
                    ("name", "contains") => nodes.Where(n => n.Name.Contains(value, StringComparison.OrdinalIgnoreCase)).ToList(),
                    ("mimeType", "=") => nodes.Where(n => n.Folder == (value == FolderType)).ToList(),
                    ("mimeType", "!=") => nodes.Where(n => n.Folder != (value == FolderType)).ToList(),
                    ("trashed", "=") => nodes.Where(n => n.Trashed == flag).ToList(),
                    ("sharedWithMe", "=") => nodes.Where(_ => !flag).ToList(),
                    _ => throw new InvalidOperationException("A query this stand-in does not read: " + clause),
                };
        }
        return nodes;
    }

    private JsonObject DriveFile(Node node)
    {
        var file = new JsonObject
        {
            ["id"] = node.Id,
            ["name"] = node.Id == "root" ? "My Drive" : node.Name,
            ["mimeType"] = node.Folder ? FolderType : "application/pdf",
            ["trashed"] = node.Trashed,
            ["webViewLink"] = $"{Origin}/stand-in/file?space=drive&path={Uri.EscapeDataString(PathOf(node))}",
        };
        if (!node.Folder)
        {
            file["size"] = node.Bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
            file["md5Checksum"] = Hex(System.Security.Cryptography.MD5.HashData(node.Bytes));
        }
        return file;
    }

    /// <summary>A multipart/related body's two parts: the metadata as text, then the content.</summary>
    private static (string Metadata, byte[] Content)? Multipart(Call call)
    {
        var type = call.Headers["Content-Type"] ?? string.Empty;
        var boundary = Regex.Match(type, "boundary=\"?(?<b>[^\";]+)\"?").Groups["b"].Value;
        if (boundary.Length == 0)
        {
            return null;
        }
        var marker = Encoding.ASCII.GetBytes("--" + boundary);
        var parts = new List<byte[]>();
        var body = call.Body.AsSpan();
        var at = body.IndexOf(marker);
        while (at >= 0)
        {
            var start = at + marker.Length;
            var next = body[start..].IndexOf(marker);
            if (next < 0)
            {
                break;
            }
            var part = body.Slice(start, next).ToArray();
            // Each part is its headers, a blank line, and its bytes up to the line break before the next marker.
            var split = part.AsSpan().IndexOf("\r\n\r\n"u8);
            parts.Add(part[(split + 4)..^2]);
            at = start + next;
        }
        return parts.Count == 2 ? (Encoding.UTF8.GetString(parts[0]), parts[1]) : null;
    }
}
