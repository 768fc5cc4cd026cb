/*
 * Drives a started engine through JSON requests to check that reviewed work survives the commands
 * that follow it: re-reading a reviewed batch, listing a type correction, confirming and then
 * withdrawing one line-item row, clearing a row's amount, and the AI reviewer's confirmations.
 * Each test starts an engine over a data folder inside its own temporary folder, saves the job's
 * Invoice type with SaveJob, and processes PNG pages drawn by Page. It then asks for the stored
 * document back with batch-document and checks it. Tests that read line items or use the AI
 * reviewer lay the reader packs first and add the Readers environment to Ocr.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static ZaldaRen.DocumentEngine.Tests.InvoiceJob;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>
/// Reviewed work on documents the engine read, through the built engine: a reviewed batch read again, a type correction
/// in the corrections list, a line-item row confirmed and withdrawn, and the AI reviewer's confirmations (on the llama-server stand-in laid as its pack).
/// </summary>
public sealed class ReviewFollowUpTests : IDisposable
{
    /// <summary>
    /// The job id every request here names; SaveJob saves the type under it and Request passes it
    /// on.
    /// </summary>
    private const string Job = "job-inv";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder for the engine's
    /// data and its drawn pages.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-follow-up-").FullName;

    /// <summary>
    /// Runs after the test body, when each test's using-scoped engine has already been disposed;
    /// the delete is recursive.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ReprocessReviewedKeepsTheCorrectedValueAndTheConfirmation()
    {
        using var engine = Start(StandIns.Ocr);
        // The Invoice type without a line-items table and with no processing mode.
        Result(engine.Ask(SaveJob(false, null)));
        // The page reads INV-1000, and the helper's last argument is the value it corrects Invoice
        // No to, as the assertion below expects INV-1001.
        var (batch, id) = ReadCorrectedAndConfirmed(engine, Job,
            Page("invoice.png", "INVOICE", "Acme Supplies Ltd", "Invoice No: INV-1000", "Total: 1,234.50"), "INV-1001");

        // No document id is given, so the command names the whole batch.
        Result(engine.Ask(Request("reprocess-reviewed", batch, null)));

        var reread = Result(engine.Ask(Request("batch-document", batch, id)));
        Assert.True(reread.GetProperty("confirmedAsWhole").GetBoolean());
        Assert.Equal("Invoice", reread.GetProperty("documentType").GetString());
        // Re-reading would find INV-1000 on the page again; INV-1001 here shows the stored
        // correction outlasts the reprocess, along with the whole-document confirmation and the
        // Invoice type.
        Assert.Equal("INV-1001", Fields(reread)["Invoice No"]);
    }

    [Fact]
    public void ATypeCorrectionIsListedWithItsNewType()
    {
        using var engine = Start(StandIns.Ocr);
        Result(engine.Ask(SaveJob(false, null)));
        // A page with no invoice words, confirmed through the helper, so the listed correction
        // shows the type it was moved to.
        ReadCorrectedAndConfirmed(engine, Job, Page("letter.png", "Dear Mr Smith", "Thank you for your visit last week."), "INV-1");

        // Single throws on zero or several document-type corrections, so a duplicated entry also
        // fails the test.
        var correction = Result(engine.Ask(new JsonObject { ["command"] = "list-operator-corrections", ["jobId"] = Job })).EnumerateArray()
            .Single(item => item.GetProperty("kind").GetString() == "document-type-correction");
        Assert.Equal("Invoice", correction.GetProperty("after").GetString());
    }

    [Fact]
    public void ALineItemRowIsConfirmedThenItsConfirmationWithdrawnOnce()
    {
        // Packs are laid into the data folder before the engine starts on it.
        FieldReadingTests.LayPacks(Path.Combine(_folder, "data"));
        // ToDictionary throws on a repeated key, so the two environments must not share a variable
        // name.
        using var engine = Start(StandIns.Ocr.Concat(StandIns.Readers).ToDictionary());
        // true adds the Line Items field of kind line-items, which the process request's
        // Types(true) mirrors.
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
        // Each item line's trailing numbers are split off, leaving only the words as the row's
        // description.
        Assert.Equal(["Copy paper A4", "Toner cartridge"], document["lineItems"]!.AsArray().Select(row => row!["description"]!.GetValue<string>()));
        // DeepClone is needed because a JsonNode can have only one parent; putting the same node
        // into two trees throws.
        var row = document["lineItems"]![1]!.DeepClone().AsObject();
        var confirmed = row.DeepClone().AsObject();
        confirmed["verified"] = true;
        // The clone leaves confirmed free to be placed in the afterJson object below.
        document["lineItems"]![1] = confirmed.DeepClone();
        // Rows are counted from 1 in targetId and rowNumber, so row 2 is lineItems[1].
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
        // Verified reads a row with no verified property as false, so only the confirmed second
        // row reads true.
        Assert.Equal([false, true], Verified(stored));

        // Carries the document exactly as the caller last saw it, with schema version 1 as Types
        // sends it; the engine refuses the withdrawal when the stored document no longer matches
        // that view.
        JsonObject Withdrawal(JsonElement expected) => Request("withdraw-row-confirmation", batch, null, new JsonObject
        {
            ["rowConfirmationWithdrawal"] = new JsonObject { ["expectedDocument"] = JsonNode.Parse(expected.GetRawText()), ["rowNumber"] = 2, ["expectedSchemaVersion"] = 1 },
        });
        // The withdrawal's answer is the updated document itself.
        Assert.Equal([false, false], Verified(Result(engine.Ask(Withdrawal(stored)))));
        Assert.Equal([false, false], Verified(Result(engine.Ask(Request("batch-document", batch, id)))));
        // The view it was withdrawn from is stale now: a second withdrawal is refused.
        var again = engine.Ask(Withdrawal(stored));
        Assert.False(again.GetProperty("ok").GetBoolean());
        Assert.Equal("That document changed. Its newer answers were preserved.", again.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void ARowWhoseAmountIsClearedIsSaved()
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
        var row = document["lineItems"]![1]!.DeepClone().AsObject();
        var cleared = row.DeepClone().AsObject();
        // Assigning null keeps the property as a JSON null rather than removing it.
        cleared["amount"] = null;
        document["lineItems"]![1] = cleared.DeepClone();
        Result(engine.Ask(Request("save-document-correction", batch, null, new JsonObject
        {
            ["document"] = document,
            ["correction"] = new JsonObject
            {
                ["kind"] = "line-item-correction", ["targetId"] = id + ":2",
                ["beforeJson"] = new JsonObject { ["id"] = id, ["row"] = row }.ToJsonString(),
                ["afterJson"] = new JsonObject { ["id"] = id, ["row"] = cleared }.ToJsonString(),
            },
        })));

        var stored = Result(engine.Ask(Request("batch-document", batch, id)));
        // GetProperty would throw if the engine dropped the property, so this checks the amount is
        // stored as an explicit null.
        Assert.Equal(JsonValueKind.Null, stored.GetProperty("lineItems")[1].GetProperty("amount").ValueKind);
    }

    [Fact]
    public void TheAiReviewersConfirmationsRecordTheFieldValuesItConfirmed()
    {
        FieldReadingTests.LayPacks(Path.Combine(_folder, "data"));
        using var engine = Start(StandIns.Ocr.Concat(StandIns.Readers).ToDictionary());
        // The ai-reviewed mode puts the job under the AI reviewer; there is no table.
        Result(engine.Ask(SaveJob(false, "ai-reviewed")));
        Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job, ["documentTypes"] = Types(false),
            ["files"] = new JsonArray(Page("invoice.png", "INVOICE", "Acme Supplies Ltd", "Invoice No: INV-7", "Total: 121.00")),
        }));

        // Only one document was processed, so one confirmation is expected.
        var review = Result(engine.Ask(new JsonObject { ["command"] = "ai-review-now", ["jobId"] = Job }));
        Assert.Equal(1, review.GetProperty("confirmed").GetInt32());

        // ToDictionary throws on a repeated field name, so each field must be recorded as verified
        // exactly once.
        var verified = Result(engine.Ask(new JsonObject { ["command"] = "list-operator-corrections", ["jobId"] = Job })).EnumerateArray()
            .Where(item => item.GetProperty("kind").GetString() == "field-value-verified")
            .ToDictionary(item => item.GetProperty("fieldName").GetString()!, item => item.GetProperty("after").GetString());
        Assert.Equal("INV-7", verified["Invoice No"]);
        Assert.Equal("121.00", verified["Total"]);
    }

    /// <summary>
    /// Every engine in this class keeps its store under this test's own folder.
    /// </summary>
    private EngineProcess.Session Start(IReadOnlyDictionary<string, string> environment) =>
        EngineProcess.Start(Path.Combine(_folder, "data"), environment);

    /// <summary>
    /// Fills in the class's job id.
    /// </summary>
    private static JsonObject Request(string command, string batch, string? document, JsonObject? more = null) =>
        InvoiceJob.Request(Job, command, batch, document, more);

    /// <summary>The job's Invoice type, with or without a table of line items; reviewed by the AI reviewer when a mode is given.</summary>
    private static JsonObject SaveJob(bool table, string? processingMode) => Save(Job,
        [Field("f-number", "Invoice No", "text", 0), Field("f-total", "Total", "amount", 1),
            .. table ? [Field("f-lines", "Line Items", "line-items", 2)] : Array.Empty<JsonObject>()], processingMode);

    /// <summary>The job's type as the desktop hands it to <c>process</c>.</summary>
    private static JsonArray Types(bool table) => [new JsonObject
    {
        // Schema version 1 is what the row-confirmation withdrawal later names as
        // expectedSchemaVersion.
        ["id"] = "dt-invoice", ["name"] = "Invoice", ["schemaVersion"] = 1,
        ["fields"] = new JsonArray([new JsonObject { ["id"] = "f-number", ["name"] = "Invoice No", ["kind"] = "text" },
            new JsonObject { ["id"] = "f-total", ["name"] = "Total", ["kind"] = "amount" },
            .. table ? [new JsonObject { ["id"] = "f-lines", ["name"] = "Line Items", ["kind"] = "line-items" }] : Array.Empty<JsonObject>()]),
    }];

    /// <summary>
    /// GetString returns null for a JSON null value and throws for a non-string one; a repeated
    /// field name throws in ToDictionary.
    /// </summary>
    private static Dictionary<string, string?> Fields(JsonElement document) => document.GetProperty("fields").EnumerateArray()
        .ToDictionary(field => field.GetProperty("name").GetString()!, field => field.GetProperty("value").GetString());

    /// <summary>
    /// A row without a verified property counts as not confirmed.
    /// </summary>
    private static bool[] Verified(JsonElement document) => [.. document.GetProperty("lineItems").EnumerateArray()
        .Select(row => row.TryGetProperty("verified", out var verified) && verified.GetBoolean())];

    /// <summary>
    /// Writes the drawn page into the test folder and returns its path for the files array.
    /// </summary>
    private string Page(string name, params string[] lines) => ScannedPages.Png(Path.Combine(_folder, name), lines);
}
