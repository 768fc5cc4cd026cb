// Stands in for Nucleus One's API (api/v1) with one organization and one project, and for the upload
// storage its reservations point at (a resumable upload under /stand-in/upload/).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZaldaRen.Stubs.CloudStorage;

public sealed partial class CloudStorageServer
{
    private const string Organization = "org1";
    private const string Project = "prj1";

    private static readonly JsonArray ProjectFields = new(
        new JsonObject { ["ID"] = "fld1", ["Name"] = "Invoice No", ["Type"] = "FieldType_Text" },
        new JsonObject { ["ID"] = "fld2", ["Name"] = "Amount", ["Type"] = "FieldType_Number" });

    private void Nucleus(Call call)
    {
        var rest = call.Path["/api/v1/".Length..];
        if (rest == "organizations")
        {
            call.Json(200, new JsonObject { ["Organizations"] = new JsonArray(new JsonObject { ["ID"] = Organization, ["Name"] = "Stand-in Organization" }) });
            return;
        }
        var match = Regex.Match(rest, @"^organizations/(?<org>[^/]+)/projects(?:/(?<project>[^/]+)/(?<what>fields|documentFolders|documentUploads)(?:/(?<folder>[^/]+))?)?$");
        if (!match.Success || Uri.UnescapeDataString(match.Groups["org"].Value) != Organization
            || (match.Groups["project"].Success && Uri.UnescapeDataString(match.Groups["project"].Value) != Project))
        {
            call.Error(404, "notFound", "No such organization or project.");
            return;
        }
        if (!match.Groups["project"].Success)
        {
            call.Json(200, new JsonObject { ["Projects"] = new JsonArray(new JsonObject { ["ID"] = Project, ["Name"] = "Invoices" }) });
            return;
        }

        switch (call.Method, match.Groups["what"].Value)
        {
            case ("GET", "fields"):
                call.Json(200, new JsonObject { ["Fields"] = ProjectFields.DeepClone() });
                return;
            case ("GET", "documentFolders") when match.Groups["folder"].Success:
                if (_nodes.GetValueOrDefault(Uri.UnescapeDataString(match.Groups["folder"].Value)) is { Space: "nucleus", Folder: true } one)
                {
                    call.Json(200, NucleusFolder(one));
                }
                else
                {
                    call.Error(404, "notFound", "No such folder.");
                }
                return;
            case ("GET", "documentFolders"):
                var parent = call.Query["parentId"];
                call.Json(200, new JsonObject
                {
                    ["DocumentFolders"] = new JsonArray(Children("nucleus", parent).Where(n => n.Folder).Select(n => (JsonNode?)NucleusFolder(n)).ToArray()),
                    ["Cursor"] = null,
                });
                return;
            case ("POST", "documentFolders"):
                var made = new JsonArray();
                foreach (var asked in call.JsonBody!.AsArray())
                {
                    var under = asked!["ParentID"]?.GetValue<string>() is { Length: > 0 } id ? id : null;
                    made.Add(NucleusFolder(Add("nucleus", under, asked["Name"]!.GetValue<string>(), true)));
                }
                call.Json(200, made);
                return;
            case ("GET", "documentUploads"):
                var upload = NewId("obj");
                _staged[upload] = [];
                call.Json(200, new JsonObject { ["UniqueId"] = NewId("up"), ["ObjectName"] = upload, ["SignedUrl"] = $"{Origin}/stand-in/upload/{upload}" });
                return;
            case ("POST", "documentUploads"):
                foreach (var record in call.JsonBody!.AsArray())
                {
                    var name = record!["ObjectName"]?.GetValue<string>() ?? string.Empty;
                    if (!_staged.Remove(name, out var bytes))
                    {
                        call.Error(400, "badRequest", "Nothing was uploaded for that reservation.");
                        return;
                    }
                    var folder = record["DocumentFolderID"]?.GetValue<string>();
                    var file = Add("nucleus", folder, record["OriginalFilename"]?.GetValue<string>() ?? name, false, bytes);
                    foreach (var (key, value) in record["FieldIDsAndValues"]?.AsObject() ?? new JsonObject())
                    {
                        file.Properties[key] = value?.DeepClone();
                    }
                }
                call.Json(200, new JsonObject());
                return;
            default:
                call.Error(405, "badRequest", "Not a call Nucleus One takes here.");
                return;
        }
    }

    /// <summary>The upload storage: a POST marked "start" opens a session; pieces with Content-Range fill it (308 until whole).</summary>
    private void NucleusPiece(Call call)
    {
        var name = call.Path["/stand-in/upload/".Length..];
        if (call.Method != (call.Headers["x-goog-resumable"] == "start" ? "POST" : "PUT") || !_staged.TryGetValue(name, out var held))
        {
            call.Error(404, "notFound", "No such upload.");
            return;
        }
        if (call.Headers["x-goog-resumable"] == "start")
        {
            call.Response.Headers["Location"] = $"{Origin}/stand-in/upload/{name}?session=1";
            call.Response.StatusCode = 201;
            return;
        }
        var range = Regex.Match(call.Headers["Content-Range"] ?? string.Empty, @"bytes (?<from>\d+)-(?<to>\d+)/(?<total>\d+)");
        var from = range.Success ? int.Parse(range.Groups["from"].Value) : 0;
        var total = range.Success ? int.Parse(range.Groups["total"].Value) : call.Body.Length;
        held = [.. held.Take(from), .. call.Body];
        _staged[name] = held;
        if (held.Length < total)
        {
            // With no bytes held this writes bytes=0--1; Cloud Storage leaves out the Range header
            // when it has persisted nothing.
            call.Response.Headers["Range"] = $"bytes=0-{held.Length - 1}";
            call.Response.StatusCode = 308;
            return;
        }
        call.Json(200, new JsonObject());
    }

    private static JsonObject NucleusFolder(Node node) => new()
    {
        ["ID"] = node.Id,
        ["Name"] = node.Name,
        ["ParentID"] = node.Parent,
        ["CreatedOn"] = DateTimeOffset.UnixEpoch.AddSeconds(node.Created).ToString("O"),
    };
}
