/*
 * Runs the built engine on a job with one text field, reads a two-page scanned PDF into one
 * document, then splits it into two one-page documents, recording that the split was confirmed by
 * "ai-reviewer". The test then asks the "review-outcomes" command and expects both pieces counted
 * as recent documents but none as changed. Each Ask waits for its answer before the next request
 * goes out, so the batch and document ids taken from the process answer are ready for every later
 * request.
 */
using System.Text.Json.Nodes;
using static ZaldaRen.DocumentEngine.Tests.InvoiceJob;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>Review counts through the built engine: what the AI reviewer changed is not counted as a person's change.</summary>
public sealed class EngineReviewFindsTests : IDisposable
{
    private const string Job = "job-review-finds";
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-review-finds-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ASplitTheAiReviewerMadeDoesNotCountAsChangedByAPerson()
    {
        using var engine = EngineProcess.Start(Path.Combine(_folder, "data"), StandIns.Ocr);
        // Saves the job definition first, so the process request below has its fields to read
        // against.
        Result(engine.Ask(Save(Job, [Field("f-number", "Invoice No", "text", 0)])));
        var read = Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job,
            ["files"] = new JsonArray(ScannedPages.Pdf(Path.Combine(_folder, "two.pdf"),
                ["INVOICE", "Crane Tools GmbH", "Invoice No: 20417", "Page 1 of 2"], ["Crane Tools GmbH", "Page 2 of 2", "Total: 410.00"])),
        }));
        var batch = read.GetProperty("batchId").GetString()!;
        var id = read.GetProperty("documents")[0].GetProperty("id").GetString()!;
        // The answer is reparsed from its raw text because a JsonElement is read-only, while the
        // pieces below need an editable JsonObject to copy and change.
        var stored = JsonNode.Parse(Result(engine.Ask(Request(Job, "batch-document", batch, id))).GetRawText())!.AsObject();
        // Makes sure both PDF pages landed in one document, so the split below has two pages to
        // share out.
        Assert.Equal(2, stored["pages"]!.AsArray().Count);
        // Copies the whole stored document and keeps only the page at the given index: Piece(id +
        // "-2", 1) holds the second page. DeepClone is needed because a JsonNode can belong to
        // only one parent.
        JsonObject Piece(string pieceId, int page)
        {
            var piece = stored.DeepClone().AsObject();
            piece["id"] = pieceId;
            piece["pages"] = new JsonArray(stored["pages"]![page]!.DeepClone());
            return piece;
        }

        // The first piece keeps the original id and the second gets a "-2" suffix. The JSON
        // strings number pages from 1 ([1,2] becomes [1] and [2]), while Piece indexes them from
        // 0.
        Result(engine.Ask(Request(Job, "save-boundary-mutation", batch, null, new JsonObject
        {
            ["position"] = 0, ["removedDocumentIds"] = new JsonArray(id),
            ["documents"] = new JsonArray(Piece(id, 0), Piece(id + "-2", 1)),
            ["correction"] = new JsonObject
            {
                ["kind"] = "boundary-split", ["targetId"] = id,
                ["beforeJson"] = $"{{\"documents\":[{{\"id\":\"{id}\",\"pages\":[1,2]}}]}}",
                ["afterJson"] = $"{{\"documents\":[{{\"id\":\"{id}\",\"pages\":[1]}},{{\"id\":\"{id}-2\",\"pages\":[2]}}]}}",
                ["metadataJson"] = "{\"confirmedBy\":\"ai-reviewer\"}",
            },
        })));

        var outcomes = Result(engine.Ask(new JsonObject { ["command"] = "review-outcomes", ["jobId"] = Job }));
        Assert.Equal(2, outcomes.GetProperty("recentDocuments").GetInt32());
        // Zero changed because the split's metadata names "ai-reviewer" as the one who confirmed
        // it.
        Assert.Equal(0, outcomes.GetProperty("recentChanged").GetInt32());
    }
}
