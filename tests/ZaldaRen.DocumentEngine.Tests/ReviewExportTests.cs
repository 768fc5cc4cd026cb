/*
 * Takes invoice pages through correction, confirmation, page and document edits, export to a
 * folder, and delivery to a cloud store, each test on its own engine session. ConfirmedInvoice
 * saves the job and uses InvoiceJob.ReadCorrectedAndConfirmed. ExportConfiguration sets up a
 * folder destination whose filing plan files each document under its type name, named by field
 * f-number with the fallback Unnumbered. The local Request wraps InvoiceJob.Request with the fixed
 * job id, and Result comes from InvoiceJob through the static import. _environment starts from the
 * StandIns OCR variables; the cloud test adds its server origin and client id before Start.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaRen.Stubs.CloudStorage;
using static ZaldaRen.DocumentEngine.Tests.InvoiceJob;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>Review, pages, export and cloud delivery of documents the engine read from pages, through the built engine.</summary>
public sealed class ReviewExportTests : IDisposable
{
    /// <summary>
    /// The job id used by every request here; the saved job and the export settings must agree on
    /// it.
    /// </summary>
    private const string Job = "job-inv";
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-review-").FullName;
    /// <summary>
    /// A copy of StandIns.Ocr, so the cloud test can add entries without changing the shared set.
    /// </summary>
    private readonly Dictionary<string, string> _environment = new(StandIns.Ocr);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ACorrectedFieldAndTheConfirmationShowInTheBatchDocument()
    {
        using var engine = Start();
        // Saves the job, reads a page, and corrects and confirms its number as INV-1001.
        var (batch, document) = ConfirmedInvoice(engine, "INV-1001");

        var stored = Result(engine.Ask(Request("batch-document", batch, document)));
        // The confirmation must show as confirmedAsWhole and clear needsReview.
        Assert.True(stored.GetProperty("confirmedAsWhole").GetBoolean());
        Assert.False(stored.GetProperty("needsReview").GetBoolean());
        Assert.Equal("Invoice", stored.GetProperty("documentType").GetString());
        var number = stored.GetProperty("fields").EnumerateArray().Single(field => field.GetProperty("name").GetString() == "Invoice No");
        Assert.Equal("INV-1001", number.GetProperty("value").GetString());

        // A copy of the stored document with an id the batch does not hold; saving a correction
        // for it must be refused with a message.
        var missing = JsonNode.Parse(stored.GetRawText())!.AsObject();
        missing["id"] = "no-such-document";
        var refused = engine.Ask(Request("save-document-correction", batch, null, new JsonObject
        {
            ["document"] = missing,
            ["correction"] = Confirmation("no-such-document"),
        }));
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("That document no longer exists in the batch.", refused.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void APageIsTurnedRemovedAndRestoredADocumentHeldAndReleasedAndTwoDeletedAndRestored()
    {
        using var engine = Start();
        engine.Ask(SaveJob());
        // Four sources: a two-page PDF and three one-page PNGs, expected to come back as four
        // documents.
        var read = Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job,
            ["files"] = new JsonArray(TwoPagePdf(), Page("a.png", "INVOICE", "Invoice No: INV-2"), Page("b.png", "INVOICE", "Invoice No: INV-3"),
                Page("c.png", "INVOICE", "Invoice No: INV-4")),
        }));
        var batch = read.GetProperty("batchId").GetString()!;
        var ids = read.GetProperty("documents").EnumerateArray().Select(item => item.GetProperty("id").GetString()!).ToArray();
        Assert.Equal(4, ids.Length);
        // Local helper that returns a document's page numbers as batch-document reports them.
        int[] Pages(string id) => [.. Result(engine.Ask(Request("batch-document", batch, id))).GetProperty("pages").EnumerateArray()
            .Select(page => page.GetProperty("number").GetInt32())];
        // Both PDF pages belong to the first document.
        Assert.Equal([1, 2], Pages(ids[0]));

        // Position 2 is the PDF's second page. One quarter turn shows up later as 90 degrees.
        Result(engine.Ask(Request("turn-page", batch, ids[0], new JsonObject { ["position"] = 2, ["quarterTurns"] = 1 })));
        Result(engine.Ask(Request("remove-page", batch, ids[0], new JsonObject
        {
            ["position"] = 2, ["correction"] = new JsonObject { ["kind"] = "page-removed", ["targetId"] = ids[0] + ":2" },
        })));
        Assert.Equal([1], Pages(ids[0]));
        // Restores page 2 by number.
        Result(engine.Ask(Request("restore-page", batch, ids[0], new JsonObject
        {
            ["pages"] = new JsonArray(new JsonObject { ["number"] = 2 }),
            ["correction"] = new JsonObject { ["kind"] = "page-restored", ["targetId"] = ids[0] + ":2" },
        })));
        var restored = Result(engine.Ask(Request("batch-document", batch, ids[0]))).GetProperty("pages")[1];
        // The restored page keeps number 2 and the 90-degree turn made before it was removed.
        Assert.Equal((2, 90), (restored.GetProperty("number").GetInt32(), restored.GetProperty("rotationDegrees").GetInt32()));

        // The hold is placed with a query value, and host-holds with the query "report" then lists
        // this document.
        Result(engine.Ask(Request("hold-document", batch, ids[1], new JsonObject { ["query"] = "report-export-dependency" })));
        var holds = new JsonObject { ["command"] = "host-holds", ["query"] = "report" };
        Assert.Equal(ids[1], Result(engine.Ask(holds)).EnumerateArray().Single().GetProperty("documentId").GetString());
        // After release the same host-holds query returns no holds; it is sent as a deep copy of
        // the first request.
        Result(engine.Ask(Request("release-document-hold", batch, ids[1])));
        Assert.Equal(0, Result(engine.Ask((JsonObject)holds.DeepClone())).GetArrayLength());

        var both = new JsonObject { ["documentIds"] = new JsonArray(ids[2], ids[3]) };
        // Both ids go in one request, and done lists each one that was deleted.
        Assert.Equal(2, Result(engine.Ask(Request("delete-documents", batch, null, both))).GetProperty("done").GetArrayLength());
        var deleted = Result(engine.Ask(new JsonObject { ["command"] = "deleted-documents", ["jobId"] = Job })).GetProperty("documents");
        // Ids are sorted on both sides because the order of deleted-documents is not checked.
        Assert.Equal(new[] { ids[2], ids[3] }.Order(), deleted.EnumerateArray().Select(item => item.GetProperty("documentId").GetString()!).Order());
        // Each deleted document shows its one page once.
        Assert.All(deleted.EnumerateArray(), item => Assert.Equal(1, item.GetProperty("pages").GetArrayLength()));
        // Restoring takes the same ids in a copy of the request body.
        Assert.Equal(2, Result(engine.Ask(Request("restore-documents", batch, null, (JsonObject)both.DeepClone()))).GetProperty("done").GetArrayLength());
        var active = Result(engine.Ask(new JsonObject { ["command"] = "latest-batch", ["jobId"] = Job })).GetProperty("documents");
        // After restore, all four ids are active again, in their original order.
        Assert.Equal(ids, active.EnumerateArray().Select(item => item.GetProperty("id").GetString()));
    }

    [Fact]
    public void RunExportFilesTheConfirmedDocumentAndItsDataInTheExportFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "export")).FullName;
        using var engine = Start();
        // The confirmed invoice is numbered INV-1001, which the filing plan uses as the file name.
        var (_, document) = ConfirmedInvoice(engine, "INV-1001");
        Result(engine.Ask(ExportConfiguration(folder)));

        // With a manual trigger, nothing is exported until run-export is asked.
        var run = Result(engine.Ask(new JsonObject { ["command"] = "run-export", ["jobId"] = Job }));
        var exported = run.GetProperty("documents").EnumerateArray().Single();
        Assert.Equal((document, "exported"), (exported.GetProperty("documentId").GetString(), exported.GetProperty("state").GetString()));
        // The plan puts the file in a folder named for the document type, named from f-number, so
        // number INV-1001 gives Invoice/INV-1001.pdf under the export folder.
        var pdf = Path.Combine(folder, "Invoice", "INV-1001.pdf");
        Assert.Equal(pdf, exported.GetProperty("destinationLocator").GetString());
        // The first eight characters of the file, read as text, must start with %PDF.
        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..8]);
        // A JSON data file beside the PDF carries the field value.
        Assert.Contains("\"INV-1001\"", File.ReadAllText(Path.Combine(folder, "Invoice", "INV-1001.json")));

        var listed = Result(engine.Ask(new JsonObject { ["command"] = "exported-documents", ["jobId"] = Job })).GetProperty("documents");
        var exportId = listed.EnumerateArray().Single().GetProperty("exportId").GetString();
        // The exported-documents list shows the same export id that run-export reported.
        Assert.Equal(exported.GetProperty("exportId").GetString(), exportId);
        // Only a failed export that sent nothing goes back to work; an exported one stays.
        Assert.False(Result(engine.Ask(new JsonObject { ["command"] = "return-export-to-work", ["exportId"] = exportId })).GetBoolean());
    }

    [Fact]
    public void AStraightThroughExportCarriesThePageTextOfADocumentNoPersonConfirmed()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "export")).FullName;
        using var engine = Start();
        // The job is saved with processing mode "straight-through".
        Result(engine.Ask(Save(Job, [Field("f-number", "Invoice No", "text", 0), Field("f-total", "Total", "amount", 1)], "straight-through")));
        var read = Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job,
            ["files"] = new JsonArray(Page("invoice.png", "INVOICE", "Acme Supplies Ltd", "Invoice No: INV-1001", "Total: 1,234.50")),
        }));
        var batch = read.GetProperty("batchId").GetString()!;
        // Only the document type is corrected; no field is given and nothing is confirmed, yet
        // run-export must still export one document.
        var document = JsonNode.Parse(read.GetProperty("documents")[0].GetRawText())!.AsObject();
        var before = document.ToJsonString();
        document["documentType"] = "Invoice";
        document["documentTypeId"] = "dt-invoice";
        document["documentTypeSchemaVersion"] = 1;
        Result(engine.Ask(Request("save-document-corrections", batch, null, new JsonObject
        {
            ["correctionEntries"] = new JsonArray(new JsonObject
            {
                ["document"] = document,
                ["corrections"] = new JsonArray(new JsonObject
                {
                    ["kind"] = "document-type-correction", ["targetId"] = document["id"]!.GetValue<string>(), ["beforeJson"] = before,
                    ["afterJson"] = "{\"type\":\"Invoice\"}",
                }),
            }),
        })));
        Result(engine.Ask(ExportConfiguration(folder)));

        // With no f-number value, the filing plan's fallback names the file Unnumbered; the text
        // file with that name is read below.
        Assert.Equal(1, Result(engine.Ask(new JsonObject { ["command"] = "run-export", ["jobId"] = Job })).GetProperty("exported").GetInt32());
        // The document has no line items to verify, so its page text is exported as read.
        Assert.Contains("Acme Supplies Ltd", File.ReadAllText(Path.Combine(folder, "Invoice", "Unnumbered.txt")));
    }

    [Fact]
    public async Task ASavedCloudDestinationReceivesTheExportedDocument()
    {
        // Starts a local cloud storage server; its origin is handed to the engine through the
        // environment.
        using var cloud = CloudStorageServer.Start();
        // Both variables are set before Start, so the engine session starts with them.
        _environment["ZALDAREN_CLOUD_EXPORT_TEST_ORIGIN"] = cloud.Origin;
        _environment["ZALDAREN_CLOUD_CLIENT_ID_DROPBOX"] = "zaldaren-test";
        using var browser = new HttpClient();
        using var engine = Start();
        // Sign-in answers with a URL; fetching it stands for the user signing in with a browser.
        var signIn = Result(engine.Ask(Cloud("cloud-export-sign-in", new JsonObject { ["kind"] = "dropbox" })));
        (await browser.GetAsync(signIn.GetProperty("url").GetString())).EnsureSuccessStatusCode();
        var status = signIn;
        // Polls up to 100 times, 100 ms apart (about ten seconds), and stops early once the state
        // is no longer "waiting".
        for (var i = 0; i < 100 && status.GetProperty("state").GetString() == "waiting"; i++)
        {
            await Task.Delay(100);
            status = Result(engine.Ask(Cloud("cloud-export-sign-in-status", new JsonObject { ["signInId"] = signIn.GetProperty("signInId").GetString() })));
        }
        var account = status.GetProperty("account").GetProperty("accountId").GetString();
        // The id of the first entry at the top of the account becomes the parent of the new
        // folder.
        var top = Result(engine.Ask(Cloud("cloud-export-browse", new JsonObject { ["accountId"] = account })))[0].GetProperty("id").GetString();
        var folder = Result(engine.Ask(Cloud("cloud-export-new-folder", new JsonObject { ["accountId"] = account, ["parentId"] = top, ["folderName"] = "Scans" })));
        // The invoice is confirmed after the folder exists, so the export below has one document
        // to send.
        ConfirmedInvoice(engine, "INV-1001");
        // Binds the job to the new folder at the path Scans.
        Result(engine.Ask(Cloud("cloud-export-save-destination", new JsonObject
        {
            ["destination"] = new JsonObject { ["jobId"] = Job, ["accountId"] = account, ["locationId"] = folder.GetProperty("id").GetString(), ["locationPath"] = "Scans" },
        })));
        // A local export configuration is still saved; run-export writes the PDF there too, and
        // that copy is compared with the uploaded file below.
        Result(engine.Ask(ExportConfiguration(Directory.CreateDirectory(Path.Combine(_folder, "export")).FullName)));
        Assert.Equal(1, Result(engine.Ask(new JsonObject { ["command"] = "run-export", ["jobId"] = Job })).GetProperty("exported").GetInt32());

        // The engine's cloud driver finds the export on its next pass.
        JsonElement sent = default;
        // Up to 90 checks half a second apart, about 45 seconds, until a recent entry reports
        // "sent". A default JsonElement is Undefined, so the loop runs at least once.
        for (var i = 0; i < 90 && sent.ValueKind != JsonValueKind.Object; i++)
        {
            await Task.Delay(500);
            var recent = Result(engine.Ask(Cloud("cloud-export-destination", null))).GetProperty("recent");
            sent = recent.EnumerateArray().FirstOrDefault(item => item.GetProperty("state").GetString() == "sent");
        }
        Assert.Equal("INV-1001.pdf", sent.GetProperty("fileName").GetString());
        // Fetches the stored file from the local server by its path, Scans/Invoice/INV-1001.pdf,
        // under the same type-folder and number layout.
        var filed = await browser.GetByteArrayAsync($"{cloud.Origin}/stand-in/file?space=dropbox&path={Uri.EscapeDataString("Scans/Invoice/INV-1001.pdf")}");
        var exported = File.ReadAllBytes(Path.Combine(_folder, "export", "Invoice", "INV-1001.pdf"));
        // Compares only the first exported-length bytes, so the downloaded file must begin with
        // the exported PDF.
        Assert.Equal(exported, filed[..exported.Length]);
    }

    /// <summary>
    /// Each call starts an engine session on the same data root with the current environment.
    /// </summary>
    private EngineProcess.Session Start() => EngineProcess.Start(Path.Combine(_folder, "data"), _environment);

    /// <summary>The job saved, and its invoice page read, given its number by correction and confirmed as a whole.</summary>
    private (string Batch, string Document) ConfirmedInvoice(EngineProcess.Session engine, string number)
    {
        // Saves the job before reading, since the corrections name dt-invoice and field f-number.
        Result(engine.Ask(SaveJob()));
        return ReadCorrectedAndConfirmed(engine, Job,
            Page("invoice.png", "INVOICE", "Acme Supplies Ltd", "Invoice No: " + number, "Total: 1,234.50"), number);
    }

    /// <summary>
    /// Fixes the job id to Job for the shared request builder.
    /// </summary>
    private static JsonObject Request(string command, string batch, string? document, JsonObject? more = null) =>
        InvoiceJob.Request(Job, command, batch, document, more);

    /// <summary>
    /// cloudExport may be null, for commands such as cloud-export-destination that take no options.
    /// </summary>
    private static JsonObject Cloud(string command, JsonObject? cloudExport) =>
        new() { ["command"] = command, ["jobId"] = Job, ["cloudExport"] = cloudExport };

    /// <summary>
    /// Field f-number is the one the filing plan and the confirmed correction both use.
    /// </summary>
    private static JsonObject SaveJob() => Save(Job, [Field("f-number", "Invoice No", "text", 0), Field("f-total", "Total", "amount", 1)]);

    /// <summary>A folder destination filing each invoice as Invoice/&lt;its number&gt;.</summary>
    private static JsonObject ExportConfiguration(string folder) => new()
    {
        ["command"] = "save-export-configuration",
        ["exportSettings"] = new JsonObject
        {
            ["jobId"] = Job, ["destinationRoot"] = folder, ["triggerMode"] = "manual", ["pdfProfile"] = "pdf", ["updatedAt"] = "2024-01-01T00:00:00Z",
            ["filingPlan"] = JsonNode.Parse("""
                {"schemaVersion":1,"version":1,"rules":[{"documentTypeId":"dt-invoice",
                 "folderSegments":[{"parts":[{"kind":"document-type"}]}],
                 "preferredBaseName":{"parts":[{"kind":"field","fieldId":"f-number","fallback":"Unnumbered"}]}}]}
                """),
        },
        ["destinationBinding"] = new JsonObject
        {
            ["bindingId"] = "", ["jobId"] = Job, ["destinationKind"] = "filesystem", ["schemaAuthority"] = "zaldaRen",
            ["filingAuthority"] = "zaldaRen", ["bindingRevision"] = 0, ["status"] = "connected", ["documentTypes"] = new JsonArray(),
            ["createdAt"] = "2024-01-01T00:00:00Z", ["updatedAt"] = "2024-01-01T00:00:00Z",
        },
    };

    /// <summary>
    /// Draws the given rows into a PNG in the test folder and returns its path.
    /// </summary>
    private string Page(string name, params string[] lines) => ScannedPages.Png(Path.Combine(_folder, name), lines);

    /// <summary>One source of two pages: a PDF whose pages are drawn images.</summary>
    private string TwoPagePdf() => ScannedPages.Pdf(Path.Combine(_folder, "two.pdf"),
        ["INVOICE", "Crane Tools GmbH", "Invoice No: INV-1", "Page 1 of 2"], ["Crane Tools GmbH", "Page 2 of 2", "Total: 410.00"]);
}
