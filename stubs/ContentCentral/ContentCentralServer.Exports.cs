// Stands in for Content Central's document intake: an export is reserved with its values (checked against
// the catalog's type), takes the PDF it announced (size and SHA-256 proved), and is committed as a filed
// document with a receipt, or canceled before that. Filed documents are read back under /stand-in/documents.
using System.Text.Json.Nodes;

namespace ZaldaRen.Stubs.ContentCentral;

public sealed partial class ContentCentralServer
{
    private sealed class Export
    {
        public required string Id { get; init; }
        public required string Connection { get; init; }
        public required string Key { get; init; }
        public required JsonObject Request { get; init; }
        public required DateTimeOffset Created { get; init; }
        public DateTimeOffset Updated { get; set; }
        public string State { get; set; } = "awaiting-upload";
        public byte[]? Content { get; set; }
        public JsonObject? Receipt { get; set; }
        public string? ErrorMessage { get; set; }

        public JsonObject Operation() => new()
        {
            ["operationId"] = Id,
            ["exportId"] = Request["exportId"]!.DeepClone(),
            ["state"] = State,
            ["outcomeKnown"] = State is "completed" or "canceled",
            ["contentState"] = Content is null ? "awaiting" : "received",
            ["receipt"] = Receipt?.DeepClone(),
            ["errorCode"] = null,
            ["errorMessage"] = ErrorMessage,
            ["createdAtUtc"] = Created,
            ["updatedAtUtc"] = Updated,
        };
    }

    private readonly Dictionary<string, Export> _exports = new(StringComparer.OrdinalIgnoreCase);

    private Export? FindExport(Call call, string connection, string id)
    {
        if (_exports.TryGetValue(id, out var export) && export.Connection == connection)
            return export;
        call.Error(404, "export-not-found", "No document export of this connection has that id.");
        return null;
    }

    /// <summary>
    /// Reserves one document: the catalog's current schema, the type's fields and their kinds of value, its
    /// required values and the file's size and profile must all hold. The same idempotency key with the same
    /// request answers the same operation.
    /// </summary>
    private void ReserveExport(Call call, string connection)
    {
        var key = call.Headers["Idempotency-Key"];
        var request = call.JsonBody;
        if (string.IsNullOrWhiteSpace(key))
        {
            call.Error(400, "idempotency-key-required", "Reserving a document export needs an Idempotency-Key.");
            return;
        }
        if (_exports.Values.FirstOrDefault(value => value.Connection == connection && value.Key == key) is { } earlier)
        {
            if (earlier.Request.ToJsonString() == request.ToJsonString())
                call.Json(200, earlier.Operation());
            else
                call.Error(409, "idempotency-key-reused", "That idempotency key was used for another request.");
            return;
        }
        if (Find(call, (string?)request["catalogId"] ?? string.Empty) is not { } catalog)
            return;
        if (catalog.Type((string?)request["documentTypeId"]) is not { } type)
        {
            call.Error(404, "document-type-not-found", "The catalog has no document type with that id.");
            return;
        }
        if ((string?)request["deliverySchemaRevision"] != catalog.SchemaRevision)
        {
            call.Error(409, "schema-revision-changed", $"{catalog.Name} changed since this document was prepared.");
            return;
        }
        if (Refusal(request, type) is { } refusal)
        {
            call.Error(422, refusal.Code, refusal.Message);
            return;
        }
        var now = DateTimeOffset.UtcNow;
        var export = new Export
        {
            Id = Guid.NewGuid().ToString("D"), Connection = connection, Key = key, Request = request, Created = now, Updated = now,
        };
        _exports[export.Id] = export;
        call.Json(201, export.Operation());
    }

    /// <summary>Why the type would not take this document, or null.</summary>
    private static (string Code, string Message)? Refusal(JsonObject request, JsonObject type)
    {
        var fields = type["fields"]!.AsArray().Select(value => value!.AsObject())
            .ToDictionary(field => (string)field["id"]!, StringComparer.OrdinalIgnoreCase);
        var bytes = (long?)request["byteLength"] ?? 0;
        if (bytes is < 1 or > MaximumUploadBytes || ((string?)request["sha256"])?.Length != 64
            || (string?)request["pdfProfile"] != "searchable-pdf")
            return ("invalid-file", "The document's file must be a searchable PDF of at most " + MaximumUploadBytes + " bytes, with its SHA-256.");
        var rows = request["lineItems"]?.AsArray().Select(row => (row!["cells"]?.AsArray() ?? [], true)) ?? [];
        foreach (var (values, lineItem) in rows.Prepend((request["values"]?.AsArray() ?? [], false)))
        {
            foreach (var value in values.Select(value => value!.AsObject()))
            {
                var id = (string?)value["fieldId"] ?? string.Empty;
                if (!fields.TryGetValue(id, out var field) || field["lineItemGroupId"] is null == lineItem)
                    return ("field-not-in-type", $"{(string)type["name"]!} has no {(lineItem ? "line-item " : "")}field {id}.");
                var kind = (string?)value["valueType"];
                if (kind != "null" && kind != (string?)field["valueType"])
                    return ("value-type-mismatch", $"{(string)field["name"]!} takes {(string?)field["valueType"]} values, not {kind}.");
                if (kind == "text" && field["maximumLength"] is { } most && ((string?)value["value"])?.Length > (int)most)
                    return ("value-too-long", $"{(string)field["name"]!} takes at most {(int)most} characters.");
                var choices = field["choices"]?.AsArray().Select(choice => (string?)choice).ToList() ?? [];
                if (kind == "text" && choices.Count > 0 && !choices.Contains((string?)value["value"]))
                    return ("value-not-a-choice", $"{(string?)value["value"]} is not one of {(string)field["name"]!}'s choices.");
            }
        }
        var given = (request["values"]?.AsArray() ?? []).Where(value => value!["value"] is not null)
            .Select(value => (string)value!["fieldId"]!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = fields.Values.FirstOrDefault(field => (bool?)field["required"] == true && field["lineItemGroupId"] is null
                                                            && !given.Contains((string)field["id"]!));
        return missing is null ? null : ("required-value-missing", $"{(string)missing["name"]!} needs a value.");
    }

    /// <summary>Takes the reserved document's PDF: the bytes must be the size and hash the reservation announced.</summary>
    private void Upload(Call call, Export export)
    {
        var sha256 = Sha256(call.Body);
        if (export.State is not ("awaiting-upload" or "uploaded"))
        {
            call.Error(409, "export-closed", "This document export is " + export.State + ".");
            return;
        }
        if (!string.Equals(call.Headers["X-Content-Sha256"], sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals((string?)export.Request["sha256"], sha256, StringComparison.OrdinalIgnoreCase)
            || call.Body.LongLength != (long?)export.Request["byteLength"])
        {
            call.Error(422, "content-mismatch", "The content is not the file this export announced.");
            return;
        }
        export.Content = call.Body;
        export.State = "uploaded";
        export.Updated = DateTimeOffset.UtcNow;
        call.Json(200, export.Operation());
    }

    /// <summary>Files the uploaded document by its type's filing rule, under a name no other document in that folder has.</summary>
    private void Commit(Call call, Export export)
    {
        if (export.State != "uploaded")
        {
            if (export.State == "completed")
                call.Json(200, export.Operation());
            else
                call.Error(409, "export-not-uploaded", "This document export is " + export.State + ", not uploaded.");
            return;
        }
        var catalog = _catalogs.First(value => value.Id.Equals((string)export.Request["catalogId"]!, StringComparison.OrdinalIgnoreCase));
        var type = catalog.Type((string)export.Request["documentTypeId"]!)!;
        var (folders, filename, _) = Render((string)type["name"]!, type["filing"]!.AsObject(),
            FieldNames(type["fields"]!.AsArray(), "id"), Values(export.Request));
        var taken = _exports.Values.Where(value => value.Receipt is not null
                && (string?)value.Request["catalogId"] == catalog.Id
                && value.Receipt["logicalFolders"]!.ToJsonString() == Strings(folders).ToJsonString())
            .Select(value => (string)value.Receipt!["filename"]!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var stem = filename[..^4];
        for (var n = 2; taken.Contains(filename); n++)
            filename = $"{stem} ({n}).pdf";
        var now = DateTimeOffset.UtcNow;
        export.Receipt = new JsonObject
        {
            ["operationId"] = export.Id,
            ["exportId"] = export.Request["exportId"]!.DeepClone(),
            ["documentId"] = Guid.NewGuid().ToString("D"),
            ["catalogId"] = catalog.Id,
            ["documentTypeId"] = type["id"]!.DeepClone(),
            ["logicalFolders"] = Strings(folders),
            ["filename"] = filename,
            ["displayFilename"] = filename,
            ["versionId"] = Guid.NewGuid().ToString("D"),
            ["versionNumber"] = "1",
            ["byteLength"] = export.Content!.LongLength,
            ["sha256"] = Sha256(export.Content),
            ["committedAtUtc"] = now,
            ["deliverySchemaRevision"] = export.Request["deliverySchemaRevision"]!.DeepClone(),
            ["filingRuleRevision"] = catalog.FilingRevision,
            ["indexingState"] = "completed",
            ["workflowState"] = "completed",
        };
        export.State = "completed";
        export.Updated = now;
        call.Json(200, export.Operation());
    }

    /// <summary>Drops a document export not yet committed; a committed one answers as committed.</summary>
    private void Cancel(Call call, Export export)
    {
        if (export.State is "awaiting-upload" or "uploaded")
        {
            export.State = "canceled";
            export.Content = null;
            export.ErrorMessage = "The document export was canceled before it was committed.";
            export.Updated = DateTimeOffset.UtcNow;
        }
        call.Json(200, export.Operation());
    }

    /// <summary>The filed documents with their values (GET /stand-in/documents), or one's PDF (…/&lt;id&gt;/content).</summary>
    private void ReadBack(Call call, string[] parts)
    {
        var filed = _exports.Values.Where(value => value.Receipt is not null).OrderBy(value => value.Updated).ToList();
        if (parts is [var id, "content"])
        {
            if (filed.FirstOrDefault(value => (string?)value.Receipt!["documentId"] == id) is { } document)
                call.Bytes(200, document.Content!, "application/pdf");
            else
                call.Error(404, "document-not-found", "No filed document has that id.");
            return;
        }
        call.Json(200, new JsonArray(filed.Select(value =>
        {
            var catalog = _catalogs.First(c => c.Id == (string?)value.Request["catalogId"]);
            var type = catalog.Type((string?)value.Request["documentTypeId"])!;
            var names = FieldNames(type["fields"]!.AsArray(), "id");
            JsonObject Named(JsonArray values) => new(values.Select(v => new KeyValuePair<string, JsonNode?>(
                names.GetValueOrDefault((string)v!["fieldId"]!, (string)v["fieldId"]!), v["value"]?.DeepClone())));
            return (JsonNode)new JsonObject
            {
                ["documentId"] = value.Receipt!["documentId"]!.DeepClone(),
                ["exportId"] = value.Request["exportId"]!.DeepClone(),
                ["catalog"] = catalog.Name,
                ["documentType"] = type["name"]!.DeepClone(),
                ["logicalFolders"] = value.Receipt["logicalFolders"]!.DeepClone(),
                ["filename"] = value.Receipt["filename"]!.DeepClone(),
                ["values"] = Named(value.Request["values"]!.AsArray()),
                ["lineItems"] = new JsonArray((value.Request["lineItems"]?.AsArray() ?? [])
                    .Select(row => (JsonNode)Named(row!["cells"]!.AsArray())).ToArray()),
                ["byteLength"] = value.Content!.LongLength,
                ["sha256"] = value.Receipt["sha256"]!.DeepClone(),
            };
        }).ToArray()));
    }
}
