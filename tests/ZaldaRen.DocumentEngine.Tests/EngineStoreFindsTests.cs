/*
 * Runs the built engine with both the OCR and the field-reader settings. It saves an invoice job
 * with a text field and a line-items field, reads two PNG invoices, and for each document marks
 * its type as verified and then confirms it. After the engine has ended, the test opens the
 * engine's SQLite file directly. It expects two table examples, and expects the key built from
 * them to equal the table evidence key for the same job and document type.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static ZaldaRen.DocumentEngine.Tests.InvoiceJob;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>
/// What the store reads back of a job the built engine worked: invoices with line items read by the fast readers'
/// stand-ins, pages by the OCR stand-in (StandIns), then the store opened on the engine's data folder.
/// </summary>
public sealed class EngineStoreFindsTests : IDisposable
{
    private const string Job = "job-store-finds";
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-store-finds-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void TheTableEvidenceKeyOfTwoConfirmedTablesIsTheKeyTheirExamplesGive()
    {
        var data = Path.Combine(_folder, "data");
        // The using block ends the session, closing stdin and waiting for the engine to exit,
        // before the store opens the same database file.
        using (var engine = EngineProcess.Start(data, StandIns.Ocr.Concat(StandIns.Readers).ToDictionary()))
        {
            var save = Save(Job, [Field("f-number", "Invoice No", "text", 0), Field("f-lines", "Line Items", "line-items", 1)]);
            Result(engine.Ask(save));
            var read = Result(engine.Ask(new JsonObject
            {
                ["command"] = "process", ["jobId"] = Job,
                ["files"] = new JsonArray(Invoice("INV-7", "Copy paper A4 10 4.50 45.00"), Invoice("INV-8", "Toner cartridge 2 38.00 76.00")),
                ["documentTypes"] = new JsonArray(JsonNode.Parse(save["job"]!["documentTypes"]![0]!.ToJsonString())),
            }));
            var batch = read.GetProperty("batchId").GetString()!;
            foreach (var id in read.GetProperty("documents").EnumerateArray().Select(document => document.GetProperty("id").GetString()!))
            {
                // The person verifies the type the reader gave, then confirms the document with its rows.
                var shown = JsonNode.Parse(Result(engine.Ask(Request(Job, "batch-document", batch, id))).GetRawText())!;
                // The flag is set on a fresh copy that was read back from the engine.
                shown["documentTypeVerified"] = true;
                Result(engine.Ask(Request(Job, "save-document-correction", batch, null, new JsonObject
                {
                    ["document"] = shown,
                    ["correction"] = new JsonObject { ["kind"] = "document-type-verified", ["targetId"] = id, ["beforeJson"] = "{}", ["afterJson"] = "{}" },
                })));
                // Fetches the document again so the confirmation is saved on top of the stored
                // document that already carries the type verification.
                Result(engine.Ask(Request(Job, "save-document-correction", batch, null, new JsonObject
                {
                    ["document"] = JsonNode.Parse(Result(engine.Ask(Request(Job, "batch-document", batch, id))).GetRawText()),
                    ["correction"] = Confirmation(id),
                })));
            }
        }

        // Web defaults give camelCase property names and case-insensitive reading.
        using var store = new DocumentStore(new JsonSerializerOptions(JsonSerializerDefaults.Web), Path.Combine(data, "zaldaren.db"));
        var examples = store.ReadTableExamplesKeyForTests(Job, "dt-invoice");
        // With `?.`, a missing key gives null and fails this check instead of throwing.
        Assert.Equal(2, examples?.Examples);
        Assert.Equal(examples, store.TableEvidenceKey(Job, "dt-invoice"));
    }

    /// <summary>
    /// Each invoice has a header row and two item rows: the given row and a fixed stapler row.
    /// </summary>
    private string Invoice(string number, string row) => ScannedPages.Png(Path.Combine(_folder, number + ".png"),
        "INVOICE", "Acme Supplies Ltd", "Invoice No: " + number, "Description Qty Unit Price Amount", row, "Stapler 1 12.00 12.00");
}
