using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>
/// Reviewed work on documents the engine read, through the built engine: a reviewed batch read again, a line-item row
/// confirmed and withdrawn, and the AI reviewer's confirmations (on the llama-server stand-in laid as its pack).
/// </summary>
public sealed class ReviewFollowUpTests : IDisposable
{
    private const string Job = "job-inv";
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-follow-up-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ReprocessReviewedKeepsTheCorrectedValueAndTheConfirmation()
    {
        using var engine = Start(StandIns.Ocr);
        Result(engine.Ask(SaveJob(false, null)));
        var read = Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job,
            ["files"] = new JsonArray(Page("invoice.png", "INVOICE", "Acme Supplies Ltd", "Invoice No: INV-1000", "Total: 1,234.50")),
        }));
        var batch = read.GetProperty("batchId").GetString()!;
        var document = JsonNode.Parse(read.GetProperty("documents")[0].GetRawText())!.AsObject();
        var id = document["id"]!.GetValue<string>();
        var before = document.ToJsonString();
        document["documentType"] = "Invoice";
        document["documentTypeId"] = "dt-invoice";
        document["documentTypeSchemaVersion"] = 1;
        document["documentTypeVerified"] = true;
        var field = new JsonObject
        {
            ["name"] = "Invoice No", ["value"] = "INV-1001", ["confidence"] = 1, ["source"] = "operator", ["needsReview"] = false,
            ["evidencePageNumber"] = 1, ["verified"] = true, ["fieldId"] = "f-number", ["fieldKind"] = "text",
        };
        document["fields"] = new JsonArray(field);
        Result(engine.Ask(Request("save-document-corrections", batch, null, new JsonObject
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
        Result(engine.Ask(Request("save-document-correction", batch, null, new JsonObject
        {
            ["document"] = JsonNode.Parse(Result(engine.Ask(Request("batch-document", batch, id))).GetRawText()),
            ["correction"] = new JsonObject
            {
                ["kind"] = "document-confirmed", ["targetId"] = id, ["beforeJson"] = $"{{\"id\":\"{id}\"}}", ["afterJson"] = $"{{\"id\":\"{id}\"}}",
                ["metadataJson"] = "{\"confirmedWithDocument\":true}",
            },
        })));

        Result(engine.Ask(Request("reprocess-reviewed", batch, null)));

        var reread = Result(engine.Ask(Request("batch-document", batch, id)));
        Assert.True(reread.GetProperty("confirmedAsWhole").GetBoolean());
        Assert.Equal("Invoice", reread.GetProperty("documentType").GetString());
        Assert.Equal("INV-1001", Fields(reread)["Invoice No"]);
    }

    [Fact]
    public void ALineItemRowIsConfirmedThenItsConfirmationWithdrawnOnce()
    {
        FieldReadingTests.LayPacks(Path.Combine(_folder, "data"));
        using var engine = Start(StandIns.Ocr.Concat(StandIns.Readers).ToDictionary());
        Result(engine.Ask(SaveJob(true, null)));
        var read = Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job, ["extractionPreference"] = "higher-accuracy", ["documentTypes"] = Types(true),
            ["files"] = new JsonArray(Page("invoice.png", "INVOICE", "Acme Supplies Ltd", "Invoice No: INV-7",
                "Copy paper A4 10 4.50 45.00", "Toner cartridge 2 38.00 76.00", "Total: 121.00")),
        }));
        var batch = read.GetProperty("batchId").GetString()!;
        var id = read.GetProperty("documents")[0].GetProperty("id").GetString()!;
        var document = JsonNode.Parse(Result(engine.Ask(Request("batch-document", batch, id))).GetRawText())!.AsObject();
        Assert.Equal(["Copy paper A4", "Toner cartridge"], document["lineItems"]!.AsArray().Select(row => row!["description"]!.GetValue<string>()));
        var row = document["lineItems"]![1]!.DeepClone().AsObject();
        var confirmed = row.DeepClone().AsObject();
        confirmed["verified"] = true;
        document["lineItems"]![1] = confirmed.DeepClone();
        Result(engine.Ask(Request("save-document-correction", batch, null, new JsonObject
        {
            ["document"] = document,
            ["correction"] = new JsonObject
            {
                ["kind"] = "line-item-correction", ["targetId"] = id + ":2",
                ["beforeJson"] = new JsonObject { ["id"] = id, ["row"] = row }.ToJsonString(),
                ["afterJson"] = new JsonObject { ["id"] = id, ["row"] = confirmed }.ToJsonString(),
            },
        })));
        var stored = Result(engine.Ask(Request("batch-document", batch, id)));
        Assert.Equal([false, true], Verified(stored));

        JsonObject Withdrawal(JsonElement expected) => Request("withdraw-row-confirmation", batch, null, new JsonObject
        {
            ["rowConfirmationWithdrawal"] = new JsonObject { ["expectedDocument"] = JsonNode.Parse(expected.GetRawText()), ["rowNumber"] = 2, ["expectedSchemaVersion"] = 1 },
        });
        Assert.Equal([false, false], Verified(Result(engine.Ask(Withdrawal(stored)))));
        Assert.Equal([false, false], Verified(Result(engine.Ask(Request("batch-document", batch, id)))));
        // The view it was withdrawn from is stale now: a second withdrawal is refused.
        var again = engine.Ask(Withdrawal(stored));
        Assert.False(again.GetProperty("ok").GetBoolean());
        Assert.Equal("That document changed. Its newer answers were preserved.", again.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void TheAiReviewersConfirmationsRecordTheFieldValuesItConfirmed()
    {
        FieldReadingTests.LayPacks(Path.Combine(_folder, "data"));
        using var engine = Start(StandIns.Ocr.Concat(StandIns.Readers).ToDictionary());
        Result(engine.Ask(SaveJob(false, "ai-reviewed")));
        Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job, ["documentTypes"] = Types(false),
            ["files"] = new JsonArray(Page("invoice.png", "INVOICE", "Acme Supplies Ltd", "Invoice No: INV-7", "Total: 121.00")),
        }));

        var review = Result(engine.Ask(new JsonObject { ["command"] = "ai-review-now", ["jobId"] = Job }));
        Assert.Equal(1, review.GetProperty("confirmed").GetInt32());

        var verified = Result(engine.Ask(new JsonObject { ["command"] = "list-operator-corrections", ["jobId"] = Job })).EnumerateArray()
            .Where(item => item.GetProperty("kind").GetString() == "field-value-verified")
            .ToDictionary(item => item.GetProperty("fieldName").GetString()!, item => item.GetProperty("after").GetString());
        Assert.Equal("INV-7", verified["Invoice No"]);
        Assert.Equal("121.00", verified["Total"]);
    }

    private EngineProcess.Session Start(IReadOnlyDictionary<string, string> environment) =>
        EngineProcess.Start(Path.Combine(_folder, "data"), environment);

    private static JsonObject Request(string command, string batch, string? document, JsonObject? more = null)
    {
        var request = more ?? new JsonObject();
        request["command"] = command;
        request["jobId"] = Job;
        request["batchId"] = batch;
        if (document is not null) request["documentId"] = document;
        return request;
    }

    /// <summary>The job's Invoice type, with or without a table of line items; reviewed by the AI reviewer when a mode is given.</summary>
    private static JsonObject SaveJob(bool table, string? processingMode)
    {
        JsonObject Field(string id, string name, string kind, int position) => new()
        {
            ["id"] = id, ["name"] = name, ["semanticId"] = id, ["kind"] = kind, ["required"] = false, ["readText"] = true,
            ["readBarcode"] = false, ["description"] = name, ["multiple"] = false, ["position"] = position,
        };
        var job = new JsonObject
        {
            ["id"] = Job, ["name"] = "Invoices", ["description"] = "Supplier invoices", ["accent"] = "blue", ["bootstrapMode"] = "manual",
            ["status"] = "active", ["schemaVersion"] = 1, ["createdAt"] = "2024-01-01T00:00:00Z", ["updatedAt"] = "2024-01-01T00:00:00Z",
            ["documentTypes"] = new JsonArray(new JsonObject
            {
                ["id"] = "dt-invoice", ["name"] = "Invoice", ["semanticId"] = "invoice", ["description"] = "A supplier invoice",
                ["status"] = "active", ["schemaVersion"] = 1, ["position"] = 0,
                ["fields"] = new JsonArray([Field("f-number", "Invoice No", "text", 0), Field("f-total", "Total", "amount", 1),
                    .. table ? [Field("f-lines", "Line Items", "line-items", 2)] : Array.Empty<JsonObject>()]),
            }),
        };
        if (processingMode is not null) job["reviewPolicy"] = new JsonObject { ["processingMode"] = processingMode };
        return new JsonObject { ["command"] = "save-job", ["job"] = job };
    }

    /// <summary>The job's type as the desktop hands it to <c>process</c>.</summary>
    private static JsonArray Types(bool table) => [new JsonObject
    {
        ["id"] = "dt-invoice", ["name"] = "Invoice", ["schemaVersion"] = 1,
        ["fields"] = new JsonArray([new JsonObject { ["id"] = "f-number", ["name"] = "Invoice No", ["kind"] = "text" },
            new JsonObject { ["id"] = "f-total", ["name"] = "Total", ["kind"] = "amount" },
            .. table ? [new JsonObject { ["id"] = "f-lines", ["name"] = "Line Items", ["kind"] = "line-items" }] : Array.Empty<JsonObject>()]),
    }];

    private static Dictionary<string, string?> Fields(JsonElement document) => document.GetProperty("fields").EnumerateArray()
        .ToDictionary(field => field.GetProperty("name").GetString()!, field => field.GetProperty("value").GetString());

    private static bool[] Verified(JsonElement document) => [.. document.GetProperty("lineItems").EnumerateArray()
        .Select(row => row.TryGetProperty("verified", out var verified) && verified.GetBoolean())];

    private static JsonElement Result(JsonElement answer)
    {
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.GetRawText());
        return answer.GetProperty("result");
    }

    private string Page(string name, params string[] lines) => ScannedPages.Png(Path.Combine(_folder, name), lines);
}
