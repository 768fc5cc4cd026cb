/*
 * Drives the built engine process end to end by sending it JSON requests, one per line, and checks
 * health, classification, field extraction, lab commands and filing-plan suggestions. Every test
 * lays the semantic runtime packs under its own temporary data root with LayPacks; the health test
 * first checks that the reader is not ready without them. Run serialises each request to one line
 * and merges the StandIns OCR and reader variables with any overrides. It starts one engine run
 * for all the requests, and Result then picks each answer out by id. Commands that name job-1 need
 * save-job to have run first, and Scan draws the constant texts into PNG files.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>
/// Documents classified and their fields read, through the engine as its host starts it: the semantic reader on the
/// llama-server stand-in laid as its provisioned pack (stubs/LlamaServer/lay-pack.py), the fast field reader on the
/// stand-in worker in stubs/FastScalar, pages read by the OCR stand-in (StandIns).
/// </summary>
public sealed class FieldReadingTests : IDisposable
{
    /// <summary>
    /// The extraction assertions expect the labelled number, date and total back exactly as printed
    /// here, including the dollar sign on the total. The text is split on '\n' into OCR lines or
    /// PNG text rows.
    /// </summary>
    private const string Invoice = "ACME Supplies Ltd.\n12 Harbour Road, Bristol\nINVOICE\nInvoice Number: INV-20417\n"
        + "Invoice Date: 03/14/2025\nBill To: Northwind Traders\nDescription  Qty  Unit Price  Amount\n"
        + "Copy paper A4  10  4.50  45.00\nToner cartridge  2  38.00  76.00\nSubtotal: 121.00\nVAT 20%: 24.20\nTotal Due: $145.20";

    /// <summary>
    /// Carries its own number and total, so classification must tell it apart from the invoice and
    /// read 'R-5531' and '5.30' into the Receipt fields.
    /// </summary>
    private const string Receipt = "CORNER CAFE\nRECEIPT\nReceipt No: R-5531\nDate: 04/02/2025\nLatte  3.20\nCroissant  2.10\n"
        + "Total: 5.30\nPaid by card";

    /// <summary>
    /// Names none of the types' fields; it is expected to come out as an unclassified document, or
    /// as a page with no extracted fields.
    /// </summary>
    private const string Letter = "Dear Customer,\nThank you for your visit last week.\nWe hope to see you again soon.\nKind regards";

    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own empty engine data
    /// root.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("zaldaren-fields-").FullName;

    /// <summary>
    /// Removes the data root recursively, including the laid packs, written inputs and scanned
    /// images.
    /// </summary>
    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public void HealthReportsTheReaderReadyOnlyWhileItsPackMatchesItsReceipt()
    {
        // With no pack laid, the engine must report the semantic reader as not ready.
        Assert.False(Health().GetProperty("semanticReady").GetBoolean());

        LayPacks(_data);
        Assert.True(Health().GetProperty("semanticReady").GetBoolean());

        var receipt = Path.Combine(_data, "runtime", "semantic-runtime", ".zaldaren-runtime-pack.json");
        // Rewriting a value in the pack's receipt so it no longer matches the laid pack makes the
        // reader unready again. The engine then reports the same detail it gives when nothing is
        // installed.
        File.WriteAllText(receipt, File.ReadAllText(receipt).Replace("stand-in-1", "stand-in-2"));
        var health = Health();
        Assert.False(health.GetProperty("semanticReady").GetBoolean());
        Assert.Equal("No document understanding runtime is installed.", health.GetProperty("semanticDetail").GetString());
    }

    [Fact]
    public void ProcessClassifiesEachDocumentAndFillsItsFieldsAsBatchDocumentShows()
    {
        LayPacks(_data);
        // The job must be saved first, because process refers to job-1 and its types by id.
        Result(Run(new { id = "1", command = "save-job", job = Job }), "1");
        // File names are numbered so that sorting by name later gives: invoice, receipt, an
        // invoice heading without labelled values, and letter.
        string[] files = [Scan("1-invoice.png", Invoice), Scan("2-receipt.png", Receipt), Scan("3-bare.png", BareInvoice), Scan("4-letter.png", Letter)];

        var batch = Result(Run(new { id = "2", command = "process", jobId = "job-1", files, documentTypes = JobTypes }), "2");

        // The test does not rely on the order of documents in the answer; sorting by source name
        // makes index 0 the invoice, 1 the receipt, 2 the bare invoice and 3 the letter.
        var documents = batch.GetProperty("documents").EnumerateArray().OrderBy(document => document.GetProperty("sourceName").GetString()).ToArray();
        Assert.Equal(["Invoice", "Receipt", "Invoice", "Unclassified document"], documents.Select(document => document.GetProperty("documentType").GetString()));
        Assert.Equal("R-5531", Fields(documents[1])["Receipt Number"]);
        Assert.Equal("5.30", Fields(documents[1])["Total"]);
        // The bare invoice is still typed Invoice, and each of its fields is present with an empty
        // string value; a missing name would make the dictionary lookup throw.
        Assert.All(new[] { "Invoice Number", "Invoice Date", "Total" }, name => Assert.Equal("", Fields(documents[2])[name]));
        // Reads the invoice back through batch-document by batch and document id, which checks
        // that what process reported was stored.
        var shown = Result(Run(new
        {
            id = "3", command = "batch-document", jobId = "job-1", batchId = batch.GetProperty("batchId").GetString(),
            documentId = documents[0].GetProperty("id").GetString()
        }), "3");
        Assert.Equal("Invoice", shown.GetProperty("documentType").GetString());
        Assert.Equal("INV-20417", Fields(shown)["Invoice Number"]);
        Assert.Equal("03/14/2025", Fields(shown)["Invoice Date"]);
        Assert.Equal("$145.20", Fields(shown)["Total"]);
    }

    [Fact]
    public void ClassifyPreparedDocumentGivesEachPageItsType()
    {
        LayPacks(_data);
        // Both requests go through one engine run, each with a single prepared page and both
        // types, and their answers are picked out by id.
        var output = Run(Request("1", "classify-prepared-document", [Page(1, Invoice)], Types),
            Request("2", "classify-prepared-document", [Page(1, Receipt)], Types));

        Assert.Equal("Invoice", Result(output, "1").GetProperty("extraction").GetProperty("documentType").GetProperty("value").GetString());
        Assert.Equal("Receipt", Result(output, "2").GetProperty("extraction").GetProperty("documentType").GetProperty("value").GetString());
    }

    [Fact]
    public void ExtractPreparedDocumentReadsTheInvoicesFieldsAndNoneFromAPageThatPrintsThem()
    {
        LayPacks(_data);
        // Types[..1] passes only the Invoice type, so the letter page has nothing to match and
        // must give an empty fields array.
        var output = Run(Request("1", "extract-prepared-document", [Page(1, Invoice)], Types[..1]),
            Request("2", "extract-prepared-document", [Page(1, Letter)], Types[..1]));

        var fields = Fields(Result(output, "1").GetProperty("extraction"));
        Assert.Equal("INV-20417", fields["Invoice Number"]);
        Assert.Equal("03/14/2025", fields["Invoice Date"]);
        Assert.Equal("$145.20", fields["Total"]);
        Assert.Empty(Result(output, "2").GetProperty("extraction").GetProperty("fields").EnumerateArray());
    }

    [Fact]
    public void LabCommandsAnswerFromTheDocumentsTheyAreGiven()
    {
        LayPacks(_data);
        // Lab commands take their query as the path of a JSON file written under the data root,
        // not as inline JSON.
        var list = Input("list.json", new[] { Invoice, Receipt });
        // Names one type, the fields to read and documents with ids, so the answer is an object
        // keyed first by document id and then by field name.
        var batched = Input("batched.json", new
        {
            documentType = "Invoice", fields = new[] { "Invoice Number", "Total" },
            documents = new[] { new { id = "inv", ocrText = Invoice }, new { id = "letter", ocrText = Letter } }
        });
        var output = Run(new { id = "1", command = "classify-lab-document-list", query = list },
            new { id = "2", command = "extract-lab-batched-scalars", query = batched },
            new { id = "3", command = "discover-lab-document-type-vocabulary", query = list });

        Assert.Equal(["Invoice", "Receipt"], Result(output, "1").EnumerateArray().Select(type => type.GetString()));
        var read = Result(output, "2");
        Assert.Equal("INV-20417", read.GetProperty("inv").GetProperty("Invoice Number").GetString());
        Assert.Equal("$145.20", read.GetProperty("inv").GetProperty("Total").GetString());
        // A document that lacks the field still gets its key, with an empty string value.
        Assert.Equal("", read.GetProperty("letter").GetProperty("Invoice Number").GetString());
        // Vocabulary discovery over the same two-document list gives the same two type names in
        // the same order.
        Assert.Equal(["Invoice", "Receipt"], Result(output, "3").EnumerateArray().Select(type => type.GetString()));
    }

    [Fact]
    public void LabCommandsRefuseWithoutTheirSwitch()
    {
        LayPacks(_data);
        // Setting this variable to "0" turns the lab switch off. The overload with an environment
        // overlays it on the StandIns variables by name.
        var output = Run(new Dictionary<string, string> { ["ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION"] = "0" },
            new { id = "1", command = "classify-lab-document-list", query = Input("list.json", new[] { Invoice }) });

        // Uses EngineProcess.Answer directly, because Result would fail the test on ok=false.
        var answer = EngineProcess.Answer(output, "1");
        Assert.False(answer.GetProperty("ok").GetBoolean());
        // The refusal comes as an error answer whose message contains "lab-only", not as a failed
        // exit; Run still requires exit code 0.
        Assert.Contains("lab-only", answer.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void SuggestFilingPlanFilesEachTypeByItsOwnFields()
    {
        LayPacks(_data);
        Result(Run(new { id = "1", command = "save-job", job = Job }), "1");

        var rules = Result(Run(new { id = "2", command = "suggest-filing-plan", jobId = "job-1" }), "2")
            .GetProperty("plan").GetProperty("rules").EnumerateArray().ToArray();

        // There is one rule per saved type, with the invoice's rule first.
        Assert.Equal(["t-invoice", "t-receipt"], rules.Select(rule => rule.GetProperty("documentTypeId").GetString()));
        // Field ids are "f" plus the JobType id, so "i1" and "i2" become "fi1" and "fi2". The
        // invoice's base name is therefore built from its number and date, not its total.
        var invoiceName = rules[0].GetProperty("preferredBaseName").GetProperty("parts").EnumerateArray()
            .Select(part => part.GetProperty("fieldId").GetString());
        Assert.Equal(["fi1", "fi2"], invoiceName);
    }

    [Fact]
    public void SuggestFilingPlanFilesATypeOfASingleFieldToo()
    {
        LayPacks(_data);
        // The letter type has a single field, yet it still gets a rule, second in the list.
        Result(Run(new { id = "1", command = "save-job", job = JobOf(
            JobType("t-invoice", "Invoice", 0, ("i1", "Invoice Number", "text"), ("i2", "Invoice Date", "date"), ("i3", "Total", "currency"), ("i4", "Supplier", "text")),
            JobType("t-letter", "Letter", 1, ("l1", "Signed By", "text"))) }), "1");

        var rules = Result(Run(new { id = "2", command = "suggest-filing-plan", jobId = "job-1" }), "2")
            .GetProperty("plan").GetProperty("rules").EnumerateArray().ToArray();

        Assert.Equal(["t-invoice", "t-letter"], rules.Select(rule => rule.GetProperty("documentTypeId").GetString()));
    }

    /// <summary>Lays the llama-server stand-in and its model as provisioned packs under the data root, with their
    /// receipts, and lists them in the runtime manifest beside the engine.</summary>
    internal static void LayPacks(string dataRoot)
    {
        // Runs lay-pack.py with the data root and the test binaries folder as arguments; only
        // standard error is redirected, so its text can explain a failure.
        var start = new ProcessStartInfo("python3") { RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(EngineProcess.RepoRoot, "stubs", "LlamaServer", "lay-pack.py"));
        start.ArgumentList.Add(dataRoot);
        start.ArgumentList.Add(AppContext.BaseDirectory);
        using var lay = Process.Start(start)!;
        // Reading standard error to its end before waiting means the script cannot block on a full
        // pipe while the test waits for it to exit.
        var error = lay.StandardError.ReadToEnd();
        lay.WaitForExit();
        Assert.True(lay.ExitCode == 0, error);
    }

    /// <summary>
    /// Types in the shape the prepared-document commands take: named by name only, without ids.
    /// Index 0 is the Invoice, so Types[..1] is that type alone.
    /// </summary>
    private static readonly object[] Types =
    [
        new { name = "Invoice", fields = new object[] { new { name = "Invoice Number", kind = "text" }, new { name = "Invoice Date", kind = "date" }, new { name = "Total", kind = "currency" } } },
        new { name = "Receipt", fields = new object[] { new { name = "Receipt Number", kind = "text" }, new { name = "Date", kind = "date" }, new { name = "Total", kind = "currency" } } },
    ];

    /// <summary>
    /// The saved job's two types, at positions 0 and 1, whose field ids come out as fi1..fi3 and
    /// fr1..fr3.
    /// </summary>
    private static readonly object Job = JobOf(
        JobType("t-invoice", "Invoice", 0, ("i1", "Invoice Number", "text"), ("i2", "Invoice Date", "date"), ("i3", "Total", "currency")),
        JobType("t-receipt", "Receipt", 1, ("r1", "Receipt Number", "text"), ("r2", "Date", "date"), ("r3", "Total", "currency")));

    /// <summary>
    /// Wraps the given types in a fixed shell with id job-1, so every job saved through it replaces
    /// or takes that same id.
    /// </summary>
    private static object JobOf(params object[] documentTypes) => new
    {
        id = "job-1", name = "Bookkeeping", description = "Invoices and receipts", accent = "blue", bootstrapMode = "manual",
        status = "active", schemaVersion = 1, createdAt = "2025-01-01T00:00:00Z", updatedAt = "2025-01-01T00:00:00Z",
        documentTypes
    };

    /// <summary>
    /// Semantic ids are lower-cased, and for fields spaces become underscores, so "Invoice Number"
    /// gives "invoice_number". Field ids are "f" plus the given id, and field positions follow
    /// argument order starting at 0.
    /// </summary>
    private static object JobType(string id, string name, int position, params (string Id, string Name, string Kind)[] fields) => new
    {
        id, name, semanticId = name.ToLowerInvariant(), description = "", status = "active", schemaVersion = 1, position,
        fields = fields.Select((field, index) => new
        {
            id = "f" + field.Id, name = field.Name, semanticId = field.Name.ToLowerInvariant().Replace(' ', '_'), kind = field.Kind,
            required = false, readText = true, readBarcode = false, description = "", multiple = false, position = index
        })
    };

    /// <summary>The job's types as the desktop hands them to <c>process</c>.</summary>
    private static readonly object[] JobTypes =
    [
        new { id = "t-invoice", name = "Invoice", schemaVersion = 1, fields = new object[] { new { id = "fi1", name = "Invoice Number", kind = "text" }, new { id = "fi2", name = "Invoice Date", kind = "date" }, new { id = "fi3", name = "Total", kind = "currency" } } },
        new { id = "t-receipt", name = "Receipt", schemaVersion = 1, fields = new object[] { new { id = "fr1", name = "Receipt Number", kind = "text" }, new { id = "fr2", name = "Date", kind = "date" }, new { id = "fr3", name = "Total", kind = "currency" } } },
    ];

    /// <summary>
    /// Has the invoice heading but no labelled number, date or total, so it should classify as
    /// Invoice with empty fields.
    /// </summary>
    private const string BareInvoice = "ACME Supplies Ltd.\nINVOICE\nThank you for your business.\nPlease keep this page for your records.";

    /// <summary>
    /// Draws each text line as a row of a PNG in the data root and returns the path that
    /// ScannedPages.Png gives back.
    /// </summary>
    private string Scan(string name, string text) => ScannedPages.Png(Path.Combine(_data, name), text.Split('\n'));

    /// <summary>
    /// Maps each field name to its value. ToDictionary throws on a duplicate name, and a lookup
    /// throws on an absent one, so the assertions also prove each field is present exactly once.
    /// </summary>
    private static Dictionary<string, string?> Fields(JsonElement document) => document.GetProperty("fields").EnumerateArray()
        .ToDictionary(field => field.GetProperty("name").GetString()!, field => field.GetProperty("value").GetString());

    private static object Page(int number, string text) => new
    {
        number, previewPath = "", text, ocrConfidence = 0.95, orientationDegrees = 0, ocrElapsedMilliseconds = 1,
        ocrEngine = new { provider = "test", detectionModel = "", recognitionModel = "", runtimeVersion = "", ocrVersion = "", device = "cpu", initialized = true },
        lines = text.Split('\n').Select((line, index) => new
        {
            text = line, confidence = 0.95,
            polygon = new[] { new { x = 10, y = 10 + 30 * index }, new { x = 400, y = 10 + 30 * index }, new { x = 400, y = 35 + 30 * index }, new { x = 10, y = 35 + 30 * index } }
        }),
        words = Array.Empty<object>(), barcodes = Array.Empty<object>(), pixelWidth = 2480, pixelHeight = 3508,
    };

    /// <summary>
    /// Builds a prepared-document request: the given pages and types under the given id and
    /// command.
    /// </summary>
    private static object Request(string id, string command, object[] pages, object[] types) =>
        new { id, command, pages, documentTypes = types };

    /// <summary>
    /// Writes the value as JSON into the data root and returns the path, which lab commands take as
    /// their query.
    /// </summary>
    private string Input(string name, object value)
    {
        var path = Path.Combine(_data, name);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
        return path;
    }

    private JsonElement Health()
    {
        // Runs the engine with --health and no input, and parses only the last line of the trimmed
        // output, so any earlier output lines are ignored.
        var (exit, output) = EngineProcess.Run(_data, ["--health"], "");
        Assert.Equal(0, exit);
        return JsonDocument.Parse(output.Trim().Split('\n')[^1]).RootElement;
    }

    private string Run(params object[] requests) => Run(new Dictionary<string, string>(), requests);

    private string Run(Dictionary<string, string> environment, params object[] requests)
    {
        // Starts from the OCR and reader variables; any name repeated between them would make
        // ToDictionary throw. The given environment then overrides entries by name.
        var all = StandIns.Ocr.Concat(StandIns.Readers).ToDictionary();
        foreach (var (name, value) in environment) all[name] = value;
        // All requests go to one engine run as newline-ended JSON lines. Exit code 0 is required
        // even when some answer reports an error.
        var (exit, output) = EngineProcess.Run(_data, [],
            string.Concat(requests.Select(request => JsonSerializer.Serialize(request) + "\n")), all);
        Assert.Equal(0, exit);
        return output;
    }

    private static JsonElement Result(string output, string id)
    {
        // Fails with the whole answer as the message when ok is false, so the engine's error text
        // shows in the test output.
        var answer = EngineProcess.Answer(output, id);
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("result");
    }
}
