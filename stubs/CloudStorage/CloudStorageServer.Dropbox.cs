// Stands in for Dropbox's API and content servers: the /2/ routes a DropboxSession calls, in one
// namespace (1001) whose folders and files are kept by CloudStorageServer.
using System.Text.Json.Nodes;

namespace ZaldaRen.Stubs.CloudStorage;

public sealed partial class CloudStorageServer
{
    private const string Namespace = "1001";

    private void Dropbox(Call call, string token)
    {
        var route = call.Path["/2/".Length..];
        // A content call carries its argument in a header; a procedure call in its body.
        var arg = call.Headers["Dropbox-API-Arg"] is { } header ? JsonNode.Parse(header) : call.JsonBody;
        var path = arg?["path"]?.GetValue<string>() ?? string.Empty;
        switch (route)
        {
            case "users/get_current_account":
                call.Json(200, new JsonObject
                {
                    ["account_id"] = "dbid:stand-in",
                    ["email"] = "person@stand-in.test",
                    ["name"] = new JsonObject { ["display_name"] = "Stand-in Person" },
                    ["root_info"] = new JsonObject { ["root_namespace_id"] = Namespace, ["home_namespace_id"] = Namespace },
                });
                return;
            case "auth/token/revoke":
                _tokens.Remove(token);
                call.Json(200, new JsonObject());
                return;
            case "files/list_folder":
                if (DropboxNode(path) is not { Folder: true } folder)
                {
                    call.Error(409, "path/not_found", "No folder there.");
                    return;
                }
                // Every child comes back in one response with has_more false, so the continue
                // route always answers with no entries.
                call.Json(200, new JsonObject
                {
                    ["entries"] = new JsonArray(Children("dropbox", folder.Id).Select(n => (JsonNode?)DropboxMetadata(n)).ToArray()),
                    ["has_more"] = false,
                    ["cursor"] = "end",
                });
                return;
            case "files/list_folder/continue":
                call.Json(200, new JsonObject { ["entries"] = new JsonArray(), ["has_more"] = false });
                return;
            // An empty path finds the top folder here, while Dropbox refuses get_metadata on the
            // root.
            case "files/get_metadata":
                if (DropboxNode(path) is { } found)
                {
                    call.Json(200, DropboxMetadata(found));
                }
                else
                {
                    call.Error(409, "path/not_found", "Nothing there.");
                }
                return;
            case "files/search_v2":
                var text = arg?["query"]?.GetValue<string>() ?? string.Empty;
                // Search here finds only folders, by a case-insensitive substring of the name;
                // Dropbox also returns files.
                call.Json(200, new JsonObject
                {
                    ["matches"] = new JsonArray(_nodes.Values
                        .Where(n => n.Space == "dropbox" && n.Folder && n.Id != "dbroot" && n.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
                        .Select(n => (JsonNode?)new JsonObject { ["metadata"] = new JsonObject { ["metadata"] = DropboxMetadata(n) } }).ToArray()),
                });
                return;
            case "files/create_folder_v2":
                if (DropboxParent(path, out var name) is not { Folder: true } parent)
                {
                    call.Error(409, "path/not_found", "No folder to make it in.");
                }
                else if (Child("dropbox", parent.Id, name) is not null)
                {
                    call.Error(409, "path/conflict/folder", "Something has that name.");
                }
                else
                {
                    call.Json(200, new JsonObject { ["metadata"] = DropboxMetadata(Add("dropbox", parent.Id, name, true)) });
                }
                return;
            case "files/delete_v2":
                if (DropboxNode(path) is { } gone)
                {
                    gone.Trashed = true;
                    call.Json(200, new JsonObject { ["metadata"] = DropboxMetadata(gone) });
                }
                else
                {
                    call.Error(409, "path_lookup/not_found", "Nothing there.");
                }
                return;
            case "files/upload":
                DropboxCommit(call, arg!, call.Body);
                return;
            case "files/upload_session/start":
                var session = NewId("session");
                _staged[session] = call.Body;
                call.Json(200, new JsonObject { ["session_id"] = session });
                return;
            case "files/upload_session/append_v2" or "files/upload_session/finish":
                var cursor = arg?["cursor"];
                var id = cursor?["session_id"]?.GetValue<string>() ?? string.Empty;
                if (!_staged.TryGetValue(id, out var staged) || staged.Length != cursor!["offset"]!.GetValue<long>())
                {
                    call.Error(409, "incorrect_offset", "The offset is not where the session is.");
                    return;
                }
                _staged[id] = [.. staged, .. call.Body];
                if (route.EndsWith("finish", StringComparison.Ordinal))
                {
                    _staged.Remove(id);
                    DropboxCommit(call, arg!["commit"]!, [.. staged, .. call.Body]);
                }
                else
                {
                    call.Json(200, new JsonObject());
                }
                return;
            case "files/download":
                if (DropboxNode(path) is { Folder: false } file)
                {
                    call.Bytes(200, file.Bytes, "application/octet-stream");
                }
                else
                {
                    call.Error(409, "path/not_found", "No file there.");
                }
                return;
            default:
                call.Error(400, "unknown_route", "No such route.");
                return;
        }
    }

    private void DropboxCommit(Call call, JsonNode commit, byte[] bytes)
    {
        var path = commit["path"]?.GetValue<string>() ?? string.Empty;
        if (DropboxParent(path, out var name) is not { Folder: true } parent)
        {
            call.Error(409, "path/not_found", "No folder to file it in.");
            return;
        }
        var existing = Child("dropbox", parent.Id, name);
        if (existing is not null && commit["mode"]?.GetValue<string>() != "overwrite")
        {
            call.Error(409, "path/conflict/file", "A file has that name.");
            return;
        }
        existing ??= Add("dropbox", parent.Id, name, false);
        existing.Bytes = bytes;
        call.Json(200, DropboxMetadata(existing));
    }

    /// <summary>A path ("" the top, "/A/b") or an "id:" reference.</summary>
    private Node? DropboxNode(string path) =>
        path.StartsWith("id:", StringComparison.Ordinal)
            ? _nodes.TryGetValue(path[3..], out var byId) && byId.Space == "dropbox" && !byId.Trashed ? byId : null
            : Walk("dropbox", "dbroot", path);

    private Node? DropboxParent(string path, out string name)
    {
        var cut = path.LastIndexOf('/');
        name = path[(cut + 1)..];
        return cut < 0 || name.Length == 0 ? null : DropboxNode(path[..cut]);
    }

    private JsonObject DropboxMetadata(Node node)
    {
        var metadata = new JsonObject
        {
            [".tag"] = node.Folder ? "folder" : "file",
            ["name"] = node.Name,
            ["id"] = "id:" + node.Id,
            ["path_display"] = node.Id == "dbroot" ? string.Empty : "/" + PathOf(node),
        };
        if (!node.Folder)
        {
            metadata["size"] = node.Bytes.Length;
            metadata["content_hash"] = DropboxHash(node.Bytes);
        }
        return metadata;
    }

    /// <summary>Dropbox's content hash: SHA-256 over the SHA-256 of each 4 MiB block.</summary>
    private static string DropboxHash(byte[] bytes)
    {
        var blocks = new List<byte>();
        for (var at = 0; at < bytes.Length; at += 4 * 1024 * 1024)
        {
            blocks.AddRange(System.Security.Cryptography.SHA256.HashData(bytes.AsSpan(at, Math.Min(4 * 1024 * 1024, bytes.Length - at))));
        }
        return Hex(System.Security.Cryptography.SHA256.HashData(blocks.ToArray()));
    }
}
