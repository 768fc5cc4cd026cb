/*
 * Exercises page reading with a new engine run for each request. Every run uses the same data
 * folder and the StandIns OCR variables, sends one line and returns the answer with the given id.
 * The constructor saves job-paper first, so later runs find that job already stored. Line builds
 * each request with that job id, and ScannedPages writes the scans into a separate folder as PNGs
 * or image-only PDFs.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>Scanned pages read by the engine as its host starts it, with the OCR stand-in as its page reader.</summary>
public sealed class PagesTests : IDisposable
{
    /// <summary>
    /// job-paper has two types, Invoice and Purchase Order, each with required text or currency
    /// fields.
    /// </summary>
    private const string SaveJob = """
        {"id":"job","command":"save-job","job":{"id":"job-paper","name":"Paper","description":"","accent":"blue","bootstrapMode":"manual","status":"active","schemaVersion":1,"createdAt":"2024-01-01T00:00:00Z","updatedAt":"2024-01-01T00:00:00Z","documentTypes":[
         {"id":"type-invoice","name":"Invoice","semanticId":"invoice","description":"A supplier invoice","status":"active","schemaVersion":1,"position":0,"fields":[
          {"id":"f-number","name":"Invoice Number","semanticId":"invoice_number","kind":"text","required":true,"readText":true,"readBarcode":false,"description":"","multiple":false,"position":0},
          {"id":"f-total","name":"Total Due","semanticId":"total","kind":"currency","required":true,"readText":true,"readBarcode":false,"description":"","multiple":false,"position":1}]},
         {"id":"type-order","name":"Purchase Order","semanticId":"purchase_order","description":"A purchase order","status":"active","schemaVersion":1,"position":1,"fields":[
          {"id":"f-order","name":"Order Number","semanticId":"order_number","kind":"text","required":true,"readText":true,"readBarcode":false,"description":"","multiple":false,"position":0}]}]}}
        """;

    /// <summary>
    /// Rows for one drawn page; Northwind Traders is the text later searched for on the invoice
    /// page.
    /// </summary>
    private static readonly string[] Invoice = ["INVOICE", "Invoice Number: 20417", "Bill To: Northwind Traders", "Total Due: 1250.00"];
    /// <summary>
    /// Rows for a second page with no heading, checked by "thirty days".
    /// </summary>
    private static readonly string[] Terms = ["Payment terms: thirty days", "Please quote the invoice number."];
    /// <summary>
    /// Rows for an order page, checked by "Contoso Paper".
    /// </summary>
    private static readonly string[] Order = ["PURCHASE ORDER", "Order Number: 88123", "Supplier: Contoso Paper"];

    /// <summary>
    /// Engine data root, shared by every run within one test.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("zaldaren-pages-").FullName;
    /// <summary>
    /// Scan files are kept outside the data root so the engine reads them only through the paths it
    /// is given.
    /// </summary>
    private readonly string _files = Directory.CreateTempSubdirectory("zaldaren-scans-").FullName;

    /// <summary>
    /// ReplaceLineEndings("") joins the multi-line literal into the single line the engine reads as
    /// one request.
    /// </summary>
    public PagesTests() => Assert.True(Request(SaveJob.ReplaceLineEndings("") + "\n", "job").GetProperty("ok").GetBoolean());

    public void Dispose()
    {
        Directory.Delete(_data, true);
        Directory.Delete(_files, true);
    }

    [Fact]
    public void ProcessReadsAnImageOnlyPdfIntoTheBatchDocumentsWithTheTextOnTheirPages()
    {
        var pdf = ScannedPages.Pdf(File("scan.pdf"), Invoice, Terms);

        // The path goes into the JSON unescaped, inside a raw fragment that Line adds after jobId.
        var processed = Request(Line("p", "process", $"\"files\":[\"{pdf}\"]"), "p");
        Assert.True(processed.GetProperty("ok").GetBoolean(), processed.ToString());

        // latest-batch is asked in a new engine run, so the answer must come from what the earlier
        // run stored in the data folder.
        var latest = Request(Line("l", "latest-batch", ""), "l").GetProperty("result");
        var pages = Pages(latest);
        // The PDF's two drawn pages come back as pages 1 and 2, in order.
        Assert.Equal([1, 2], pages.Select(page => page.GetProperty("number").GetInt32()));
        Assert.Contains("Northwind Traders", pages[0].GetProperty("text").GetString());
        Assert.Contains("thirty days", pages[1].GetProperty("text").GetString());
        // The OCR result for a page carries word entries as well as its text.
        Assert.NotEmpty(pages[0].GetProperty("words").EnumerateArray());

        var first = latest.GetProperty("documents")[0];
        var document = Request(Line("d", "batch-document",
            $"\"batchId\":\"{latest.GetProperty("batchId").GetString()}\",\"documentId\":\"{first.GetProperty("id").GetString()}\""), "d");
        Assert.Contains("Northwind Traders", document.GetProperty("result").GetProperty("pages")[0].GetProperty("text").GetString());
    }

    [Fact]
    public void ABrokenOrEmptyImageIsLeftOutWithItsWarningWhileTheOtherPagesAreRead()
    {
        var broken = File("broken.png");
        // Writes bytes the engine cannot open as an image; the assertion below expects a warning
        // naming the file.
        System.IO.File.WriteAllBytes(broken, [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3]);
        var empty = File("empty.png");
        // A zero-length file is the second case that must be left out with the same warning.
        System.IO.File.WriteAllBytes(empty, []);
        var order = ScannedPages.Png(File("order.png"), Order);

        // Neither unreadable file fails the request: process still answers ok.
        var processed = Request(Line("p", "process", $"\"files\":[\"{broken}\",\"{empty}\",\"{order}\"]"), "p");

        Assert.True(processed.GetProperty("ok").GetBoolean(), processed.ToString());
        var batch = processed.GetProperty("result");
        // Warnings are sorted before the comparison because their order is not checked; each
        // warning names its file.
        Assert.Equal(["broken.png could not be opened, so its pages were left out of this batch.",
                "empty.png could not be opened, so its pages were left out of this batch."],
            batch.GetProperty("warnings").EnumerateArray().Select(warning => warning.GetString()).Order());
        // Only the order page is read, so there is exactly one page across all documents.
        Assert.Contains("Contoso Paper", Assert.Single(Pages(batch)).GetProperty("text").GetString());
    }

    [Fact]
    public void AppendToBatchReadsTheAddedPageIntoTheSameBatch()
    {
        // A first batch holding only the order page.
        var first = Request(Line("p", "process", $"\"files\":[\"{ScannedPages.Png(File("order.png"), Order)}\"]"), "p");
        var batchId = first.GetProperty("result").GetProperty("batchId").GetString();

        var appended = Request(Line("a", "append-to-batch",
            $"\"batchId\":\"{batchId}\",\"files\":[\"{ScannedPages.Png(File("invoice.png"), Invoice)}\"]"), "a");

        Assert.True(appended.GetProperty("ok").GetBoolean(), appended.ToString());
        // append-to-batch answers with the same batch id, not a new batch.
        Assert.Equal(batchId, appended.GetProperty("result").GetProperty("batchId").GetString());
        var texts = Pages(appended.GetProperty("result")).Select(page => page.GetProperty("text").GetString()).ToArray();
        Assert.Equal(2, texts.Length);
        // Existing pages come first and the appended invoice page follows it.
        Assert.Contains("Contoso Paper", texts[0]);
        Assert.Contains("Northwind Traders", texts[1]);
    }

    [Fact]
    public void RasterizePageDrawsEachPdfPageAndRecognizePageReadsOne()
    {
        var pdf = ScannedPages.Pdf(File("scan.pdf"), Invoice, Terms);
        // query is the folder where the drawn page images go; the result is the list of their
        // paths, one per PDF page.
        var drawn = Request(Line("r", "rasterize-page", $"\"files\":[\"{pdf}\"],\"query\":\"{File("pages")}\""), "r");
        var images = drawn.GetProperty("result").EnumerateArray().Select(path => path.GetString()!).ToArray();
        Assert.Equal(2, images.Length);

        // The image is read alone, and pageNumber sets the number the answer reports.
        var read = Request(Line("o", "recognize-page", $"\"files\":[\"{images[1]}\"],\"pageNumber\":2"), "o").GetProperty("result");

        Assert.Equal(2, read.GetProperty("number").GetInt32());
        Assert.Contains("thirty days", read.GetProperty("text").GetString());
        // The page answer names the provider of the OCR engine that read it.
        Assert.Equal("Tesseract", read.GetProperty("ocrEngine").GetProperty("provider").GetString());
    }

    private string File(string name) => Path.Combine(_files, name);

    /// <summary>
    /// Builds one request line for job-paper. The comma before arguments is added only when
    /// arguments are non-empty, so "" gives just id, command and jobId.
    /// </summary>
    private static string Line(string id, string command, string arguments) =>
        $"{{\"id\":\"{id}\",\"command\":\"{command}\",\"jobId\":\"job-paper\"{(arguments.Length > 0 ? "," : "")}{arguments}}}\n";

    private JsonElement Request(string line, string id)
    {
        // Each call is a separate engine run that must exit with code 0; the answer with this id
        // is returned whether ok is true or false.
        var (exit, output) = EngineProcess.Run(_data, [], line, StandIns.Ocr);
        Assert.Equal(0, exit);
        return EngineProcess.Answer(output, id);
    }

    /// <summary>
    /// Flattens every document's pages into one array, in the documents' answer order.
    /// </summary>
    private static JsonElement[] Pages(JsonElement batch) =>
        batch.GetProperty("documents").EnumerateArray().SelectMany(document => document.GetProperty("pages").EnumerateArray()).ToArray();
}
