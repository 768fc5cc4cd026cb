// Stands in for Content Central's catalogs: listing and reading them, previewing where a document would be
// filed, and provisioning (a plan computed from what the request asks for, applied once per plan under an
// idempotency key, its operation kept and answered again).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.Stubs.ContentCentral;

public sealed partial class ContentCentralServer
{
    private const int PageSize = 50;

    /// <summary>A catalog: its document types in the integration API's definition form.</summary>
    private sealed class Catalog
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public string? Description { get; init; }
        public required JsonArray Types { get; init; }

        /// <summary>Changes whenever a type or field changes; the filing rules have their own revision.</summary>
        public string SchemaRevision => "schema-" + Sha256(Encoding.UTF8.GetBytes(new JsonArray(Types
            .Select(type => (JsonNode)new JsonObject { ["id"] = type!["id"]!.DeepClone(), ["name"] = type["name"]!.DeepClone(), ["fields"] = type["fields"]!.DeepClone() })
            .ToArray()).ToJsonString()))[..16];

        public string FilingRevision => "filing-" + Sha256(Encoding.UTF8.GetBytes(new JsonArray(Types
            .Select(type => type!["filing"]!.DeepClone()).ToArray()).ToJsonString()))[..16];

        public JsonObject? Type(string? id) => Types.Select(type => type!.AsObject())
            .FirstOrDefault(type => string.Equals((string?)type["id"], id, StringComparison.OrdinalIgnoreCase));
    }

    private sealed class Plan
    {
        public required string Id { get; init; }
        public required string Connection { get; init; }
        public required JsonObject Request { get; init; }
        public required JsonObject Json { get; init; }
        public string? AppliedKey { get; set; }
        public string? OperationId { get; set; }
    }

    private sealed record Operation(string Connection, JsonObject Json);

    private readonly List<Catalog> _catalogs = [];
    private readonly Dictionary<string, Plan> _plans = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Operation> _operations = new(StringComparer.OrdinalIgnoreCase);

    private Catalog? Find(Call call, string id)
    {
        var catalog = _catalogs.FirstOrDefault(value => value.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (catalog is null)
            call.Error(404, "catalog-not-found", "No catalog has that id.");
        return catalog;
    }

    private static JsonObject Summary(Catalog catalog) => new()
    {
        ["id"] = catalog.Id,
        ["name"] = catalog.Name,
        ["description"] = catalog.Description,
        ["documentTypeCount"] = catalog.Types.Count,
        ["canAddDocuments"] = true,
        ["schemaRevision"] = catalog.SchemaRevision,
        ["filingRevision"] = catalog.FilingRevision,
    };

    private static JsonObject Definition(Catalog catalog) => new()
    {
        ["catalog"] = Summary(catalog),
        ["documentTypes"] = catalog.Types.DeepClone(),
    };

    /// <summary>The catalogs whose name holds the query, a page at a time; the cursor is where the next page starts.</summary>
    private void ListCatalogs(Call call)
    {
        var query = call.Query["query"] ?? string.Empty;
        var start = int.TryParse(call.Query["cursor"], out var cursor) && cursor > 0 ? cursor : 0;
        var matching = _catalogs.Where(value => value.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        call.Json(200, new JsonObject
        {
            ["items"] = new JsonArray(matching.Skip(start).Take(PageSize).Select(value => (JsonNode)Summary(value)).ToArray()),
            ["nextCursor"] = start + PageSize < matching.Count ? (start + PageSize).ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
        });
    }

    /// <summary>Where one document of a catalog's type would be filed, from the values sent.</summary>
    private void PreviewFiling(Call call, Catalog catalog)
    {
        var request = call.JsonBody;
        var typeId = (string?)request["documentTypeId"];
        if (catalog.Type(typeId) is not { } type)
        {
            call.Error(404, "document-type-not-found", "The catalog has no document type with that id.");
            return;
        }
        var (folders, filename, diagnostics) = Render((string)type["name"]!, type["filing"]!.AsObject(),
            FieldNames(type["fields"]!.AsArray(), "id"), Values(request));
        call.Json(200, new JsonObject
        {
            ["externalDocumentTypeId"] = typeId,
            ["logicalFolders"] = Strings(folders),
            ["filename"] = filename,
            ["diagnostics"] = Strings(diagnostics),
        });
    }

    private static Dictionary<string, string> FieldNames(JsonArray fields, string idName) => fields
        .ToDictionary(field => (string)field![idName]!, field => (string)field!["name"]!, StringComparer.OrdinalIgnoreCase);

    /// <summary>A request's typed values (and its first line row's cells) by field id.</summary>
    private static Dictionary<string, JsonNode?> Values(JsonObject request)
    {
        var values = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
        var cells = request["lineItems"]?.AsArray().FirstOrDefault()?["cells"]?.AsArray() ?? [];
        foreach (var value in (request["values"]?.AsArray() ?? []).Concat(cells))
            values.TryAdd((string)value!["fieldId"]!, value["value"]);
        return values;
    }

    /// <summary>
    /// A document's folders and file name by its type's filing rule: each item's text (the type's name, a
    /// literal, a field's value or a part of its date), cut to the item's length; a new folder at each
    /// new-folder item; characters a name cannot hold replaced; the empty-field text for a missing value.
    /// </summary>
    private static (List<string> Folders, string Filename, List<string> Diagnostics) Render(string typeName,
        JsonObject filing, Dictionary<string, string> fieldNames, Dictionary<string, JsonNode?> values)
    {
        var empty = (string?)filing["emptyFieldText"] ?? string.Empty;
        var replacement = (string?)filing["invalidCharacterReplacement"] ?? "_";
        var diagnostics = new List<string>();
        string FieldText(JsonNode item)
        {
            var id = (string)item["fieldId"]!;
            if (!values.TryGetValue(id, out var value) || value is null || value.ToString().Length == 0)
            {
                diagnostics.Add($"{fieldNames.GetValueOrDefault(id, id)} has no value, so \"{empty}\" stands in for it.");
                return empty;
            }
            var text = value.GetValueKind() == JsonValueKind.String ? (string)value! : value.ToJsonString();
            return (string?)item["datePart"] switch
            {
                "year" when text.Length >= 4 => text[..4],
                "month" when text.Length >= 7 => text[5..7],
                "day" when text.Length >= 10 => text[8..10],
                _ => text,
            };
        }
        string Text(JsonNode item)
        {
            var text = (string)item["kind"]! switch
            {
                "document-type" => typeName,
                "literal" => (string?)item["literal"] ?? string.Empty,
                "field" => FieldText(item),
                _ => string.Empty,
            };
            return item["maximumCharacters"] is { } most && text.Length > (int)most ? text[..(int)most] : text;
        }
        string Clean(string text)
        {
            var clean = new StringBuilder();
            foreach (var c in text)
                clean.Append(char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? replacement : c.ToString());
            return clean.ToString().Trim();
        }
        var folders = new List<string>();
        if ((bool?)filing["folderBuildingEnabled"] == true)
        {
            var segment = new StringBuilder();
            foreach (var item in filing["folderItems"]!.AsArray())
            {
                if ((string?)item!["kind"] == "new-folder")
                {
                    folders.Add(Clean(segment.ToString()));
                    segment.Clear();
                }
                else
                {
                    segment.Append(Text(item));
                }
            }
            folders.Add(Clean(segment.ToString()));
            folders.RemoveAll(string.IsNullOrWhiteSpace);
        }
        var name = (bool?)filing["fileBuildingEnabled"] == true
            ? Clean(string.Concat(filing["fileItems"]!.AsArray().Select(item => Text(item!))))
            : string.Empty;
        return (folders, (name.Length == 0 ? Clean(typeName) : name) + ".pdf", diagnostics);
    }

    /// <summary>
    /// What applying the request would do, object by object in the request's order: a new catalog (and this
    /// connection's right to add to it) with its types, fields and filing rules, or the reuse of an existing
    /// catalog's types and fields; blockers where the existing catalog lacks one or changed since it was read.
    /// </summary>
    private void CreatePlan(Call call, string connection)
    {
        var request = call.JsonBody;
        var mode = (string?)request["mode"];
        var jobId = (string?)request["jobId"];
        var types = request["documentTypes"]?.AsArray();
        if (mode is not ("create-new" or "bind-existing") || !Guid.TryParse(jobId, out _) || types is not { Count: > 0 }
            || mode == "create-new" && string.IsNullOrWhiteSpace((string?)request["catalogName"]))
        {
            call.Error(422, "invalid-provisioning-request", "A plan needs a mode, the job's id, a catalog and its document types.");
            return;
        }
        Catalog? existing = null;
        if (mode == "bind-existing" && (existing = Find(call, (string?)request["catalogId"] ?? string.Empty)) is null)
            return;
        var changes = new JsonArray();
        var blockers = new List<string>();
        if (existing is null)
        {
            changes.Add(Change("catalog", "create", jobId!, null, (string)request["catalogName"]!));
            changes.Add(Change("permission", "create", jobId!, null, "Documents added by API connection " + (_connections.IndexOf(connection) + 1)));
        }
        else
        {
            changes.Add(Change("catalog", "reuse", jobId!, existing.Id, existing.Name));
            if ((string?)request["expectedSchemaRevision"] != existing.SchemaRevision)
                blockers.Add($"{existing.Name} changed in Content Central after it was read. Prepare the setup again.");
        }
        var previews = new JsonArray();
        foreach (var type in types.Select(value => value!.AsObject()))
        {
            var name = (string)type["name"]!;
            var remoteType = existing?.Type((string?)type["remoteId"]);
            if (existing is not null && remoteType is null)
                blockers.Add($"{existing.Name} has no document type for {name}.");
            var reuse = existing is null ? "create" : remoteType is null ? "conflict" : "reuse";
            changes.Add(Change("document-type", reuse, (string)type["externalId"]!, (string?)remoteType?["id"], name));
            foreach (var field in type["fields"]!.AsArray().Select(value => value!.AsObject()))
            {
                var remoteField = remoteType?["fields"]!.AsArray().FirstOrDefault(value =>
                    string.Equals((string?)value!["id"], (string?)field["remoteId"], StringComparison.OrdinalIgnoreCase));
                if (remoteType is not null && remoteField is null)
                    blockers.Add($"{name} has no field for {(string)field["name"]!}.");
                changes.Add(Change("field", existing is null ? "create" : remoteField is null ? "conflict" : "reuse",
                    (string)field["externalId"]!, (string?)remoteField?["id"], (string)field["name"]!,
                    new JsonObject { ["valueType"] = field["valueType"]!.DeepClone(), ["required"] = field["required"]!.DeepClone() }));
            }
            changes.Add(Change("filing-rule", existing is null ? "create" : remoteType is null ? "conflict" : "unchanged",
                (string)type["externalId"]!, (string?)remoteType?["id"], name + " filing"));
            var examples = (type["exampleValues"] as JsonObject ?? []).ToDictionary(pair => pair.Key, pair => pair.Value?.DeepClone(),
                StringComparer.OrdinalIgnoreCase);
            var (folders, filename, diagnostics) = Render(name, type["filing"]!.AsObject(),
                FieldNames(type["fields"]!.AsArray(), "externalId"), examples);
            previews.Add(new JsonObject
            {
                ["externalDocumentTypeId"] = type["externalId"]!.DeepClone(),
                ["logicalFolders"] = Strings(folders),
                ["filename"] = filename,
                ["diagnostics"] = Strings(diagnostics),
            });
        }
        var planId = Guid.NewGuid().ToString("D");
        var proposal = Sha256(call.Body);
        var plan = new JsonObject
        {
            ["planId"] = planId,
            ["proposalFingerprint"] = proposal,
            ["planFingerprint"] = Sha256(Encoding.UTF8.GetBytes(planId + proposal + changes.ToJsonString())),
            ["targetSchemaRevision"] = existing?.SchemaRevision,
            ["expiresAtUtc"] = DateTimeOffset.UtcNow.AddDays(1),
            ["changes"] = changes,
            ["blockers"] = Strings(blockers),
            ["warnings"] = new JsonArray(),
            ["previews"] = previews,
        };
        _plans[planId] = new Plan { Id = planId, Connection = connection, Request = request, Json = plan };
        call.Json(200, plan.DeepClone());
    }

    private static JsonObject Change(string kind, string action, string externalId, string? remoteId, string displayName,
        JsonObject? details = null) => new()
    {
        ["objectKind"] = kind,
        ["action"] = action,
        ["externalId"] = externalId,
        ["remoteId"] = remoteId,
        ["displayName"] = displayName,
        ["details"] = details ?? new JsonObject(),
    };

    /// <summary>
    /// Applies a plan once, as it was shown: the same idempotency key answers the same operation again. A new
    /// catalog takes each requested type and field under its external id; an existing one binds the ids asked for.
    /// </summary>
    private void ApplyPlan(Call call, string connection, string planId)
    {
        if (!_plans.TryGetValue(planId, out var plan) || plan.Connection != connection)
        {
            call.Error(404, "plan-not-found", "No plan of this connection has that id.");
            return;
        }
        var key = call.Headers["Idempotency-Key"];
        if (string.IsNullOrWhiteSpace(key))
        {
            call.Error(400, "idempotency-key-required", "Applying a plan needs an Idempotency-Key.");
            return;
        }
        if (plan.AppliedKey is { } applied)
        {
            if (applied == key)
                call.Json(200, _operations[plan.OperationId!].Json.DeepClone());
            else
                call.Error(409, "plan-already-applied", "This plan was already applied under another idempotency key.");
            return;
        }
        if (!string.Equals((string?)call.JsonBody["planFingerprint"], (string)plan.Json["planFingerprint"]!, StringComparison.OrdinalIgnoreCase))
        {
            call.Error(409, "plan-fingerprint-mismatch", "That is not the plan this server showed.");
            return;
        }
        if (plan.Json["expiresAtUtc"]!.GetValue<DateTimeOffset>() < DateTimeOffset.UtcNow)
        {
            call.Error(410, "plan-expired", "This plan has expired. Prepare the setup again.");
            return;
        }
        if (plan.Json["blockers"]!.AsArray().Count > 0)
        {
            call.Error(409, "plan-blocked", "This plan has blockers and cannot be applied.");
            return;
        }
        var request = plan.Request;
        var bindings = new JsonObject();
        Catalog catalog;
        string? error = null;
        if ((string?)request["mode"] == "create-new")
        {
            catalog = new Catalog
            {
                Id = Guid.NewGuid().ToString("D"),
                Name = (string)request["catalogName"]!,
                Description = (string?)request["catalogDescription"],
                Types = new JsonArray(request["documentTypes"]!.AsArray().Select(type => (JsonNode)CreatedType(type!.AsObject(), bindings)).ToArray()),
            };
            _catalogs.Add(catalog);
        }
        else
        {
            catalog = _catalogs.First(value => value.Id.Equals((string?)request["catalogId"], StringComparison.OrdinalIgnoreCase));
            if (catalog.SchemaRevision != (string?)plan.Json["targetSchemaRevision"])
                error = "schema-revision-changed";
            foreach (var type in request["documentTypes"]!.AsArray())
            {
                bindings[(string)type!["externalId"]!] = type["remoteId"]!.DeepClone();
                foreach (var field in type["fields"]!.AsArray())
                    bindings[(string)field!["externalId"]!] = field["remoteId"]!.DeepClone();
            }
        }
        var now = DateTimeOffset.UtcNow;
        var operationId = Guid.NewGuid().ToString("D");
        var operation = new JsonObject
        {
            ["operationId"] = operationId,
            ["kind"] = "provisioning",
            ["state"] = error is null ? "completed" : "needs-attention",
            ["outcomeKnown"] = true,
            ["result"] = error is null
                ? new JsonObject
                {
                    ["catalogId"] = catalog.Id,
                    ["schemaRevision"] = catalog.SchemaRevision,
                    ["filingRevision"] = catalog.FilingRevision,
                    ["bindings"] = bindings,
                }
                : null,
            ["errorCode"] = error,
            ["errorMessage"] = error is null ? null : $"{catalog.Name} changed after this plan was made. Prepare the setup again.",
            ["createdAtUtc"] = now,
            ["updatedAtUtc"] = now,
        };
        _operations[operationId] = new Operation(connection, operation);
        plan.AppliedKey = key;
        plan.OperationId = operationId;
        call.Json(200, operation.DeepClone());
    }

    /// <summary>A requested document type as the new catalog holds it, its type and fields bound under their external ids.</summary>
    private static JsonObject CreatedType(JsonObject type, JsonObject bindings)
    {
        var id = (string)type["externalId"]!;
        bindings[id] = id;
        var fields = new JsonArray();
        foreach (var field in type["fields"]!.AsArray().Select(value => value!.AsObject()))
        {
            var fieldId = (string)field["externalId"]!;
            bindings[fieldId] = fieldId;
            fields.Add(new JsonObject
            {
                ["id"] = fieldId,
                ["name"] = field["name"]!.DeepClone(),
                ["valueType"] = field["valueType"]!.DeepClone(),
                ["required"] = field["required"]!.DeepClone(),
                ["multiple"] = field["multiple"]!.DeepClone(),
                ["valueOwner"] = "zaldaren",
                ["maximumLength"] = field["maximumLength"]?.DeepClone(),
                ["decimalPlaces"] = (string?)field["valueType"] switch { "integer" => 0, "decimal" => 2, _ => null },
                ["choices"] = field["choices"]?.DeepClone() ?? new JsonArray(),
                ["lineItemGroupId"] = field["lineItemGroupId"]?.DeepClone(),
                ["lineItemOrder"] = field["lineItemOrder"]?.DeepClone(),
                ["hidden"] = field["hidden"]?.DeepClone() ?? false,
                ["extractable"] = true,
                ["warnings"] = new JsonArray(),
            });
        }
        return new JsonObject
        {
            ["id"] = id,
            ["name"] = type["name"]!.DeepClone(),
            ["canAddDocuments"] = true,
            ["fields"] = fields,
            ["filing"] = type["filing"]!.DeepClone(),
            ["warnings"] = new JsonArray(),
        };
    }
}
