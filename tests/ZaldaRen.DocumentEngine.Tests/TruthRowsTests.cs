/*
 * Saves a job with one text field and processes a page whose invoice number is 20417. It then
 * sends the same truth row twice through apply-truth-rows, first with training on and then off.
 * The row names the page by its file name and gives the value the page shows, so both applications
 * fall on the one processed document.
 */
using System.Text.Json.Nodes;
using static ZaldaRen.DocumentEngine.Tests.InvoiceJob;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>apply-truth-rows: a table of confirmed values applied to a job's read documents.</summary>
public sealed class TruthRowsTests : IDisposable
{
    private const string Job = "job-truth";
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-truth-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void RowsAppliedAgainWithTrainingOffMoveTheirDocumentOutWithoutCountingAMoveIntoTraining()
    {
        using var engine = EngineProcess.Start(Path.Combine(_folder, "data"), StandIns.Ocr);
        Result(engine.Ask(Save(Job, [Field("f-number", "Invoice No", "text", 0)])));
        Result(engine.Ask(new JsonObject
        {
            ["command"] = "process", ["jobId"] = Job,
            ["files"] = new JsonArray(ScannedPages.Png(Path.Combine(_folder, "invoice.png"), "INVOICE", "Invoice No: 20417")),
        }));
        // The request is built fresh on each call and differs only in the training flag.
        JsonObject Apply(bool training) => new()
        {
            ["command"] = "apply-truth-rows", ["jobId"] = Job, ["training"] = training,
            ["rows"] = new JsonArray(new JsonObject
            {
                ["sourceKey"] = "invoice.png", ["type"] = "Invoice", ["fields"] = new JsonObject { ["Invoice No"] = "20417" },
            }),
        };

        // The first application counts 1 for training; the second, with training off, refuses
        // nothing and reports 0 moved.
        Assert.Equal(1, Result(engine.Ask(Apply(true))).GetProperty("training").GetInt32());
        var again = Result(engine.Ask(Apply(false)));

        Assert.Equal(0, again.GetProperty("refused").GetArrayLength());
        Assert.Equal(0, again.GetProperty("moved").GetInt32());
    }
}
