/*
 * Builds the JSON requests for a one-type invoice job in the shapes the engine takes, and drives
 * one page from being read to being confirmed. Save and Field make the save-job body, Request puts
 * the command, job, batch and optional document ids into a new or given object, and Result unwraps
 * an answer, failing on ok=false. ReadCorrectedAndConfirmed chains process,
 * save-document-corrections, batch-document and save-document-correction on one engine session.
 * That order matters because each step needs the batch id, document id or stored document produced
 * by the step before.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>An invoice job as the engine tests save it, and the requests they ask about its batches, in the desktop's shapes.</summary>
internal static class InvoiceJob
{
    /// <summary>A save-job of one Invoice type (id dt-invoice) with these fields; reviewed by the AI reviewer when a mode is given.</summary>
    public static JsonObject Save(string job, JsonObject[] fields, string? processingMode = null)
    {
        // The job's single type has id dt-invoice at schema version 1; the corrections in
        // ReadCorrectedAndConfirmed name that id and version.
        var definition = new JsonObject
        {
            ["id"] = job, ["name"] = "Invoices", ["description"] = "Supplier invoices", ["accent"] = "blue", ["bootstrapMode"] = "manual",
            ["status"] = "active", ["schemaVersion"] = 1, ["createdAt"] = "2024-01-01T00:00:00Z", ["updatedAt"] = "2024-01-01T00:00:00Z",
            ["documentTypes"] = new JsonArray(new JsonObject
            {
                ["id"] = "dt-invoice", ["name"] = "Invoice", ["semanticId"] = "invoice", ["description"] = "A supplier invoice",
                ["status"] = "active", ["schemaVersion"] = 1, ["position"] = 0, ["fields"] = new JsonArray(fields),
            }),
        };
        // reviewPolicy is only added when a processing mode is given; otherwise the job is saved
        // without one.
        if (processingMode is not null) definition["reviewPolicy"] = new JsonObject { ["processingMode"] = processingMode };
        return new JsonObject { ["command"] = "save-job", ["job"] = definition };
    }

    /// <summary>
    /// The semantic id reuses the field id, and the description repeats the name.
    /// </summary>
    public static JsonObject Field(string id, string name, string kind, int position) => new()
    {
        ["id"] = id, ["name"] = name, ["semanticId"] = id, ["kind"] = kind, ["required"] = false, ["readText"] = true,
        ["readBarcode"] = false, ["description"] = name, ["multiple"] = false, ["position"] = position,
    };

    public static JsonObject Request(string job, string command, string batch, string? document, JsonObject? more = null)
    {
        // When an object is passed in as more, it is changed in place and returned, so the
        // caller's object gains the command and ids.
        var request = more ?? new JsonObject();
        request["command"] = command;
        request["jobId"] = job;
        request["batchId"] = batch;
        // documentId is left out when document is null, as for save-document-corrections, where
        // the document travels inside the body.
        if (document is not null) request["documentId"] = document;
        return request;
    }

    public static JsonElement Result(JsonElement answer)
    {
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.GetRawText());
        return answer.GetProperty("result");
    }

    /// <summary>
    /// A document-confirmed correction whose before and after JSON both hold only the document id,
    /// with metadata marking it as confirmed with the document.
    /// </summary>
    public static JsonObject Confirmation(string id) => new()
    {
        ["kind"] = "document-confirmed", ["targetId"] = id, ["beforeJson"] = $"{{\"id\":\"{id}\"}}", ["afterJson"] = $"{{\"id\":\"{id}\"}}",
        ["metadataJson"] = "{\"confirmedWithDocument\":true}",
    };

    /// <summary>A page read, given the Invoice type and this invoice number by correction, then confirmed as a whole.</summary>
    public static (string Batch, string Document) ReadCorrectedAndConfirmed(EngineProcess.Session engine, string job, string page, string number)
    {
        // Processes the one page without passing document types; the first returned document is
        // the one corrected and confirmed.
        var read = Result(engine.Ask(new JsonObject { ["command"] = "process", ["jobId"] = job, ["files"] = new JsonArray(page) }));
        var batch = read.GetProperty("batchId").GetString()!;
        // The document is parsed into a mutable node so its type and fields can be rewritten.
        // before keeps the JSON as read, for the type correction's before state.
        var document = JsonNode.Parse(read.GetProperty("documents")[0].GetRawText())!.AsObject();
        var id = document["id"]!.GetValue<string>();
        var before = document.ToJsonString();
        document["documentType"] = "Invoice";
        document["documentTypeId"] = "dt-invoice";
        document["documentTypeSchemaVersion"] = 1;
        document["documentTypeVerified"] = true;
        // This operator-entered field replaces every field that was read. Its fieldId f-number and
        // name "Invoice No" must match a field in the caller's saved job.
        var field = new JsonObject
        {
            ["name"] = "Invoice No", ["value"] = number, ["confidence"] = 1, ["source"] = "operator", ["needsReview"] = false,
            ["evidencePageNumber"] = 1, ["verified"] = true, ["fieldId"] = "f-number", ["fieldKind"] = "text",
        };
        document["fields"] = new JsonArray(field);
        Result(engine.Ask(Request(job, "save-document-corrections", batch, null, new JsonObject
        {
            ["correctionEntries"] = new JsonArray(new JsonObject
            {
                ["document"] = document,
                ["corrections"] = new JsonArray(
                    new JsonObject { ["kind"] = "document-type-correction", ["targetId"] = id, ["beforeJson"] = before, ["afterJson"] = "{\"type\":\"Invoice\",\"verifiedDocument\":true}" },
                    new JsonObject
                    {
                        ["kind"] = "field-value-correction", ["targetId"] = id + ":Invoice No",
                        ["beforeJson"] = new JsonObject { ["documentId"] = id, ["fieldName"] = "Invoice No", ["field"] = null }.ToJsonString(),
                        ["afterJson"] = new JsonObject { ["documentId"] = id, ["fieldName"] = "Invoice No", ["field"] = field.DeepClone() }.ToJsonString(),
                    }),
            }),
        })));
        // The document is read back from the engine so that the confirmation is saved against the
        // stored version after the corrections, not against the local copy.
        var stored = Result(engine.Ask(Request(job, "batch-document", batch, id)));
        Result(engine.Ask(Request(job, "save-document-correction", batch, null, new JsonObject
        {
            ["document"] = JsonNode.Parse(stored.GetRawText()), ["correction"] = Confirmation(id),
        })));
        return (batch, id);
    }
}
