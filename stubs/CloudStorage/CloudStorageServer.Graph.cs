// Stands in for Microsoft Graph (v1.0) as a GraphSession calls it: the signed-in person, their OneDrive
// library (drive "drv1"), its folders and files by id or by path, simple uploads, and the library's
// columns and a file's list item fields.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZaldaRen.Stubs.CloudStorage;

public sealed partial class CloudStorageServer
{
    private const string GraphDrive = "drv1";

    private static readonly JsonArray Columns = new(
        new JsonObject { ["name"] = "FileLeafRef", ["displayName"] = "Name", ["text"] = new JsonObject() },
        new JsonObject { ["name"] = "InvoiceNo", ["displayName"] = "Invoice No", ["text"] = new JsonObject() },
        new JsonObject { ["name"] = "Amount", ["displayName"] = "Amount", ["number"] = new JsonObject() });

    private void Graph(Call call)
    {
        var rest = call.Path["/v1.0".Length..];
        switch (rest)
        {
            case "/me":
                call.Json(200, new JsonObject { ["id"] = "g-person", ["userPrincipalName"] = "person@stand-in.test", ["displayName"] = "Stand-in Person" });
                return;
            case "/me/drive":
                call.Json(200, new JsonObject { ["id"] = GraphDrive });
                return;
            case "/me/followedSites" or "/sites":
                call.Json(200, new JsonObject { ["value"] = new JsonArray() });
                return;
            case $"/drives/{GraphDrive}/list/columns":
                call.Json(200, new JsonObject { ["value"] = Columns.DeepClone() });
                return;
        }

        // /drives/{drive}/(root|items/{id})[:/{name}][:/content|/children|/listItem/fields]
        var match = Regex.Match(rest, @"^/drives/(?<drive>[^/]+)/(?:root|items/(?<item>[^/:]+))(?::/(?<name>[^/:]+))?(?<tail>:/content|/children|/listItem/fields)?$");
        if (!match.Success || Uri.UnescapeDataString(match.Groups["drive"].Value) != GraphDrive)
        {
            call.Error(404, "itemNotFound", "No such place.");
            return;
        }
        var item = match.Groups["item"].Success ? Uri.UnescapeDataString(match.Groups["item"].Value) : "groot";
        var at = _nodes.GetValueOrDefault(item) is { Space: "graph", Trashed: false } node ? node : null;
        var name = match.Groups["name"].Success ? Uri.UnescapeDataString(match.Groups["name"].Value) : null;
        var target = at is null ? null : name is null ? at : Child("graph", at.Id, name);
        var tail = match.Groups["tail"].Value;

        switch (call.Method, tail)
        {
            // Success is always 201 here, even when replacing; Graph answers 200 when an existing
            // file is replaced.
            case ("PUT", ":/content") when at is { Folder: true } && name is not null:
                if (target is not null && call.Query["@microsoft.graph.conflictBehavior"] != "replace")
                {
                    call.Error(409, "nameAlreadyExists", "A file has that name.");
                    return;
                }
                target ??= Add("graph", at.Id, name, false);
                target.Bytes = call.Body;
                call.Json(201, GraphItem(target));
                return;
            case ("POST", "/children") when target is { Folder: true }:
                var asked = call.JsonBody!;
                var named = asked["name"]?.GetValue<string>() ?? string.Empty;
                if (Child("graph", target.Id, named) is not null)
                {
                    call.Error(409, "nameAlreadyExists", "Something has that name.");
                    return;
                }
                call.Json(201, GraphItem(Add("graph", target.Id, named, asked["folder"] is not null)));
                return;
        }

        if (target is null)
        {
            call.Error(404, "itemNotFound", "The resource could not be found.");
            return;
        }
        switch (call.Method, tail)
        {
            case ("GET", ""):
                call.Json(200, GraphItem(target));
                return;
            case ("GET", ":/content"):
                // The bytes are sent directly as application/pdf; Graph answers this call with a
                // 302 redirect to a download URL.
                call.Bytes(200, target.Bytes, "application/pdf");
                return;
            case ("GET", "/children"):
                // All children come in one response, with no @odata.nextLink paging.
                call.Json(200, new JsonObject { ["value"] = new JsonArray(Children("graph", target.Id).Select(n => (JsonNode?)GraphItem(n)).ToArray()) });
                return;
            case ("DELETE", ""):
                target.Trashed = true;
                call.Response.StatusCode = 204;
                return;
            case ("PATCH", "/listItem/fields"):
                foreach (var (key, value) in call.JsonBody!.AsObject())
                {
                    if (!Columns.Any(c => c!["name"]!.GetValue<string>() == key.Split('@')[0]))
                    {
                        call.Error(400, "invalidRequest", $"Field '{key}' is not recognized.");
                        return;
                    }
                    target.Properties[key] = value?.DeepClone();
                }
                call.Json(200, target.Properties.DeepClone());
                return;
            default:
                call.Error(400, "invalidRequest", "Not a call Graph takes here.");
                return;
        }
    }

    private JsonObject GraphItem(Node node)
    {
        var item = new JsonObject
        {
            ["id"] = node.Id,
            ["name"] = node.Id == "groot" ? "root" : node.Name,
            ["webUrl"] = $"{Origin}/personal/person/Documents/{Uri.EscapeDataString(PathOf(node))}",
        };
        if (node.Id == "groot")
        {
            item["root"] = new JsonObject();
        }
        if (node.Folder)
        {
            item["folder"] = new JsonObject { ["childCount"] = Children("graph", node.Id).Count() };
        }
        else
        {
            item["size"] = node.Bytes.Length;
            // Every file reports application/pdf as its type, whatever its name or content.
            item["file"] = new JsonObject { ["mimeType"] = "application/pdf", ["hashes"] = new JsonObject { ["quickXorHash"] = QuickXorHash(node.Bytes) } };
        }
        return item;
    }

    /// <summary>Graph's quickXorHash of a file: byte n is XORed in at bit 11n of a 160-bit circle, the
    /// length as 64 bits little-endian into its last 8 bytes; shown in Base64.</summary>
    private static string QuickXorHash(byte[] bytes)
    {
        var circle = new byte[20];
        for (var n = 0; n < bytes.Length; n++)
        {
            for (var bit = 0; bit < 8; bit++)
            {
                if ((bytes[n] >> bit & 1) == 1)
                {
                    var at = (int)((11L * n + bit) % 160);
                    circle[at / 8] ^= (byte)(1 << (at % 8));
                }
            }
        }
        for (var i = 0; i < 8; i++)
        {
            circle[12 + i] ^= (byte)((long)bytes.Length >> (8 * i));
        }
        return Convert.ToBase64String(circle);
    }
}
