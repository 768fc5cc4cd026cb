/*
 * Starts one long-lived engine process per test in a temporary folder, passing it the entries of
 * StandIns.Ocr and StandIns.Readers merged into one dictionary. Each request goes through Ask, and
 * Result takes each answer's result. Every test saves the job from SaveJob, renders a page image
 * with ScannedPages, processes it and reads the stored document back with batch-document. The last
 * test also corrects and withdraws a row. It then closes the engine before opening its SQLite
 * store read-only to check the recorded event.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using static ZaldaRen.DocumentEngine.Tests.InvoiceJob;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>
/// A document type's line items read by the fast readers through the built engine: the table rows proposed by the
/// supplemental table worker's stand-in (stubs/TableEvidence, laid beside the engine by its build), the fields by the
/// fast field reader's stand-in, pages read by the OCR stand-in (StandIns).
/// </summary>
public sealed class TableReadingTests : IDisposable
{
    /// <summary>
    /// This is the job id that every request in this class names; SaveJob saves it before anything
    /// is processed.
    /// </summary>
    private const string Job = "job-lines";
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-tables-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ProcessReadsTheLineItemRowsThatBatchDocumentShows()
    {
        // ToDictionary throws if the two StandIns collections share a key. The engine lives for
        // the whole test and is disposed at its end.
        using var engine = EngineProcess.Start(Path.Combine(_folder, "data"), StandIns.Ocr.Concat(StandIns.Readers).ToDictionary());
        Result(engine.Ask(SaveJob()));
        // The page holds a header, three item lines and a total. Since 45.00 + 76.00 + 12.00 =
        // 133.00, the items make up the whole total, and the total line is not read as a row.
        var page = ScannedPages.Png(Path.Combine(_folder, "invoice.png"), "INVOICE", "Acme Supplies Ltd", "Invoice No: INV-7",
            "Description Qty Unit Price Amount", "Copy paper A4 10 4.50 45.00", "Toner cartridge 2 38.00 76.00",
            "Stapler 1 12.00 12.00", "Total: 133.00");
        // The document type is sent inline, with a text field and a line-items field whose ids
        // match those that SaveJob saved.
        var read = Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job, ["files"] = new JsonArray(page),
            ["documentTypes"] = new JsonArray(new JsonObject
            {
                ["id"] = "dt-invoice", ["name"] = "Invoice", ["schemaVersion"] = 1,
                ["fields"] = new JsonArray(new JsonObject { ["id"] = "f-number", ["name"] = "Invoice No", ["kind"] = "text" },
                    new JsonObject { ["id"] = "f-lines", ["name"] = "Line Items", ["kind"] = "line-items" }),
            }),
        }));

        // The first processed document is fetched by the batch and document ids that the process
        // answer returned.
        var shown = Result(engine.Ask(new JsonObject
        {
            ["command"] = "batch-document", ["jobId"] = Job, ["batchId"] = read.GetProperty("batchId").GetString(),
            ["documentId"] = read.GetProperty("documents")[0].GetProperty("id").GetString(),
        }));
        var rows = shown.GetProperty("lineItems").EnumerateArray().ToArray();
        Assert.Equal(["Copy paper A4", "Toner cartridge", "Stapler"], rows.Select(row => row.GetProperty("description").GetString()));
        // Values are compared as decimals, so 4.50 equals 4.50m without any floating-point
        // rounding.
        Assert.Equal([10m, 2m, 1m], rows.Select(row => row.GetProperty("quantity").GetDecimal()));
        Assert.Equal([4.50m, 38.00m, 12.00m], rows.Select(row => row.GetProperty("unitPrice").GetDecimal()));
        Assert.Equal([45.00m, 76.00m, 12.00m], rows.Select(row => row.GetProperty("amount").GetDecimal()));
    }

    [Fact]
    public void ProcessFillsTheQuantityAndUnitPricePrintedBesideARowOfAmountOnly()
    {
        using var engine = EngineProcess.Start(Path.Combine(_folder, "data"), StandIns.Ocr.Concat(StandIns.Readers).ToDictionary());
        Result(engine.Ask(SaveJob()));
        // The item line prints only the amount, 30.00, while 2 and 15.00 sit on lines of their own
        // below it; 2 × 15.00 = 30.00 matches that amount.
        var page = ScannedPages.Png(Path.Combine(_folder, "invoice.png"), "INVOICE", "Acme Supplies Ltd", "Invoice No: INV-8",
            "Description Amount", "Consulting hours 30.00", "2", "15.00", "Total: 30.00");
        var read = Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job, ["files"] = new JsonArray(page),
            ["documentTypes"] = new JsonArray(new JsonObject
            {
                ["id"] = "dt-invoice", ["name"] = "Invoice", ["schemaVersion"] = 1,
                ["fields"] = new JsonArray(new JsonObject { ["id"] = "f-number", ["name"] = "Invoice No", ["kind"] = "text" },
                    new JsonObject { ["id"] = "f-lines", ["name"] = "Line Items", ["kind"] = "line-items" }),
            }),
        }));

        var shown = Result(engine.Ask(new JsonObject
        {
            ["command"] = "batch-document", ["jobId"] = Job, ["batchId"] = read.GetProperty("batchId").GetString(),
            ["documentId"] = read.GetProperty("documents")[0].GetProperty("id").GetString(),
        }));
        // Assert.Single shows that the loose 2 and 15.00 lines become the one row's quantity and
        // unit price rather than rows of their own.
        var row = Assert.Single(shown.GetProperty("lineItems").EnumerateArray());
        Assert.Equal(2m, row.GetProperty("quantity").GetDecimal());
        Assert.Equal(15.00m, row.GetProperty("unitPrice").GetDecimal());
    }

    [Fact]
    public void WithdrawingARowConfirmationRecordsThatRowUnconfirmed()
    {
        var data = Path.Combine(_folder, "data");
        // The engine is disposed at the end of this block, before the store is opened below.
        using (var engine = EngineProcess.Start(data, StandIns.Ocr.Concat(StandIns.Readers).ToDictionary()))
        {
            Result(engine.Ask(SaveJob()));
            // With two item lines (45.00 + 76.00 = 121.00), the document has two rows to confirm
            // and then withdraw.
            var page = ScannedPages.Png(Path.Combine(_folder, "invoice.png"), "INVOICE", "Acme Supplies Ltd", "Invoice No: INV-7",
                "Description Qty Unit Price Amount", "Copy paper A4 10 4.50 45.00", "Toner cartridge 2 38.00 76.00", "Total: 121.00");
            // The saved document type is reparsed from its JSON text because a JsonNode that
            // already has a parent cannot be added to another array.
            var read = Result(engine.Ask(new JsonObject
            {
                ["command"] = "process", ["jobId"] = Job, ["files"] = new JsonArray(page),
                ["documentTypes"] = new JsonArray(JsonNode.Parse(SaveJob()["job"]!["documentTypes"]![0]!.ToJsonString())),
            }));
            var batch = read.GetProperty("batchId").GetString()!;
            var id = read.GetProperty("documents")[0].GetProperty("id").GetString()!;
            var shown = Result(engine.Ask(Request(Job, "batch-document", batch, id)));
            // The shown document is sent back whole as the document being corrected, with
            // Confirmation(id) as the correction.
            Result(engine.Ask(Request(Job, "save-document-correction", batch, null, new JsonObject
            {
                ["document"] = JsonNode.Parse(shown.GetRawText()), ["correction"] = Confirmation(id),
            })));
            // The document is read again after the correction so that the withdrawal can name the
            // confirmed state as its expected document.
            var confirmed = Result(engine.Ask(Request(Job, "batch-document", batch, id)));
            // Row numbers count from 1, so rowNumber 1 withdraws the first of the two rows.
            Result(engine.Ask(Request(Job, "withdraw-row-confirmation", batch, null, new JsonObject
            {
                ["rowConfirmationWithdrawal"] = new JsonObject
                {
                    ["expectedDocument"] = JsonNode.Parse(confirmed.GetRawText()), ["rowNumber"] = 1, ["expectedSchemaVersion"] = 1,
                },
            })));
        }

        // Pooling is off, so disposing the connection closes the file and Dispose can then delete
        // the folder.
        using var store = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(data, "zaldaren.db"), Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        }.ToString());
        store.Open();
        using var command = store.CreateCommand();
        // ExecuteScalar returns the first column of the first matching row, which is the document
        // after the withdrawal as JSON text. Its first row reads false, and the second still
        // carries the flag from the saved confirmation.
        command.CommandText = "SELECT after_json FROM correction_events WHERE kind = 'confirmation-withdrawn';";
        var after = JsonNode.Parse((string)command.ExecuteScalar()!)!;
        // An unconfirmed row is written without its Verified flag.
        Assert.Equal([false, true], after["LineItems"]!.AsArray().Select(row => row!["Verified"] is not null));
    }

    /// <summary>
    /// The Invoice No text field is saved at position 0 and the Line Items field at position 1,
    /// with the ids that the process requests use.
    /// </summary>
    private static JsonObject SaveJob() =>
        Save(Job, [Field("f-number", "Invoice No", "text", 0), Field("f-lines", "Line Items", "line-items", 1)]);
}
