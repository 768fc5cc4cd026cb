/*
 * Runs the engine against a temporary data folder and checks its answers by request id, with one
 * request per input line. The constructor saves a two-type job, and xUnit builds a new instance
 * for every test, so each test starts from that job in a new folder. Send calls EngineProcess.Run
 * once for everything it is given and fails unless the run exits with 0. Ok then picks one answer
 * out of the output and insists that it succeeded. Requests sent together share one run; state
 * between Sends lives only in the data folder.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>
/// The engine on a fresh data folder with one saved job: the requests whose statements name the
/// columns and tables the store's schema lacked, and set-helpers.
/// </summary>
public sealed class StoreSchemaTests : IDisposable
{
    /// <summary>
    /// The saved job has two document types, Invoice at position 0 and Receipt at position 1, each
    /// with one field and schemaVersion 1; the tests below refer to them by these ids and names.
    /// </summary>
    private const string Job = """
        {"id":"job-ap","name":"Accounts payable","description":"Supplier paperwork","accent":"blue","bootstrapMode":"manual",
         "status":"active","schemaVersion":1,"createdAt":"2025-01-01T00:00:00Z","updatedAt":"2025-01-01T00:00:00Z",
         "documentTypes":[
          {"id":"type-inv","name":"Invoice","semanticId":"invoice","description":"An invoice","status":"active","schemaVersion":1,"position":0,
           "fields":[{"id":"f-num","name":"Invoice number","semanticId":"invoice_number","kind":"text","required":true,"readText":true,
                      "readBarcode":false,"description":"The invoice number","multiple":false,"position":0}]},
          {"id":"type-rec","name":"Receipt","semanticId":"receipt","description":"A till receipt","status":"active","schemaVersion":1,"position":1,
           "fields":[{"id":"f-paid","name":"Amount paid","semanticId":"amount_paid","kind":"currency","required":false,"readText":true,
                      "readBarcode":false,"description":"What was paid","multiple":false,"position":0}]}]}
        """;

    /// <summary>
    /// Dispose removes this folder with everything the engine and the tests wrote into it.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("zaldaren-store-").FullName;

    /// <summary>
    /// The job literal spans several lines, so its line endings become spaces to keep the whole
    /// save-job request on the one input line that a request occupies.
    /// </summary>
    public StoreSchemaTests() =>
        Ok(Send("""{"id":"save","command":"save-job","job":""" + Job.ReplaceLineEndings(" ") + "}"), "save");

    public void Dispose() => Directory.Delete(_data, true);

    /// <summary>
    /// Each listed learning request must answer ok when it is sent alone for the saved job, in a
    /// folder that holds nothing but that job.
    /// </summary>
    [Theory]
    [InlineData("search-rules")]
    [InlineData("layout-scorecard")]
    [InlineData("tune-layout-reader")]
    [InlineData("layout-reader-models")]
    [InlineData("layout-reader-progress")]
    [InlineData("read-job-layouts")]
    [InlineData("rebuild-layout-index")]
    [InlineData("list-job-suggestions")]
    public void LearningRequestsAnswerOnASavedJob(string command) =>
        Ok(Send($$"""{"id":"r","command":"{{command}}","jobId":"job-ap"}"""), "r");

    [Fact]
    public void SetHelpersAnswersWithoutHelpersAndAdmitsOnlyAHelperOfTheSameBuildAndReader()
    {
        // The reader identity that health reports is copied into every helper below, so the
        // semantic model always matches the engine's own.
        var reader = Ok(Send("""{"id":"h","command":"health"}"""), "h").GetProperty("readerIdentity").GetString();
        var fingerprint = new string('A', 64);
        // Both requests go in one run, separated by a newline. Desk 2 matches owner version 7.1.0
        // over https, Desk 3 differs in appVersion 7.0.9, and Desk 4 differs in its http base URL.
        // Swapping the letter keeps the three fingerprints distinct.
        var output = Send(
            """{"id":"none","command":"set-helpers"}""" + "\n" +
            $$"""
            {"id":"some","command":"set-helpers","ownerAppVersion":"7.1.0","helpers":[
             {"name":"Desk 2","baseUrl":"https://127.0.0.1:7443","token":"t2","fingerprint":"{{fingerprint}}","appVersion":"7.1.0","semanticModel":"{{reader}}","capacity":2},
             {"name":"Desk 3","baseUrl":"https://127.0.0.1:7444","token":"t3","fingerprint":"{{fingerprint.Replace('A', 'B')}}","appVersion":"7.0.9","semanticModel":"{{reader}}","capacity":2},
             {"name":"Desk 4","baseUrl":"http://127.0.0.1:7445","token":"t4","fingerprint":"{{fingerprint.Replace('A', 'C')}}","appVersion":"7.1.0","semanticModel":"{{reader}}","capacity":2}]}
            """.ReplaceLineEndings(" "));

        // A request without any helpers field still answers, with nothing accepted and a capacity
        // of 0.
        var none = Ok(output, "none");
        Assert.Equal(0, none.GetProperty("accepted").GetArrayLength());
        Assert.Equal(0, none.GetProperty("capacity").GetInt32());
        var some = Ok(output, "some");
        // Only Desk 2 is accepted, so the capacity of 2 is Desk 2's alone; the refused helpers'
        // capacities are not added.
        Assert.Equal(["Desk 2"], some.GetProperty("accepted").EnumerateArray().Select(name => name.GetString()));
        Assert.Equal(["Desk 3", "Desk 4"], some.GetProperty("refused").EnumerateArray().Select(refusal => refusal.GetProperty("name").GetString()));
        Assert.Equal(2, some.GetProperty("capacity").GetInt32());
    }

    [Fact]
    public void RemoveDocumentTypeTakesTheTypeOutOfTheJob()
    {
        // expectedSchemaVersion 1 matches the Receipt type's saved schemaVersion, and the removal
        // is marked as confirmed; the answer carries the updated job.
        var job = Ok(Send("""
            {"id":"rm","command":"remove-document-type","jobId":"job-ap","documentTypeRemoval":{"typeId":"type-rec","expectedSchemaVersion":1,"confirmed":true}}
            """), "rm").GetProperty("job");

        Assert.Equal(["Invoice"], job.GetProperty("documentTypes").EnumerateArray().Select(type => type.GetProperty("name").GetString()));
    }

    [Fact]
    public void AnExportedTemplateIsImportedAsANewJobAndAppliedBack()
    {
        // The export target lies inside the data folder, so Dispose deletes it too. The path
        // travels in the query field and is serialized so that it is escaped as a JSON string.
        var file = Path.Combine(_data, "accounts-payable.zaldarenjob");
        Ok(Send($$"""{"id":"x","command":"export-job-template","jobId":"job-ap","query":{{JsonSerializer.Serialize(file)}} }"""), "x");
        Assert.True(File.Exists(file));

        var files = JsonSerializer.Serialize(new[] { file });
        // Import and apply share one run: import names the copy through importAs, and apply reads
        // the same file back onto the original job.
        var output = Send(
            $$"""{"id":"im","command":"import-job-template","files":{{files}},"importAs":{"name":"Accounts payable (copy)"} }""" + "\n" +
            $$"""{"id":"ap","command":"apply-job-template","jobId":"job-ap","files":{{files}} }""");

        var imported = Ok(output, "im").GetProperty("job");
        Assert.Equal("Accounts payable (copy)", imported.GetProperty("name").GetString());
        // The imported job gets an id of its own rather than job-ap, and it keeps both document
        // types in their saved order.
        Assert.NotEqual("job-ap", imported.GetProperty("id").GetString());
        Assert.Equal(["Invoice", "Receipt"], imported.GetProperty("documentTypes").EnumerateArray().Select(type => type.GetProperty("name").GetString()));
        Assert.Equal("Accounts payable", Ok(output, "ap").GetProperty("originJobName").GetString());
    }

    [Fact]
    public void ATemplateWhoseLessonLacksAKeyColumnIsAppliedBack()
    {
        var file = Path.Combine(_data, "accounts-payable.zaldarenjob");
        Ok(Send($$"""{"id":"x","command":"export-job-template","jobId":"job-ap","query":{{JsonSerializer.Serialize(file)}} }"""), "x");
        // The export is parsed as a JSON object so that its learned section can be replaced before
        // the file is written back.
        var template = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        // A source separation lesson written without its source_kind key column.
        template["learned"] = JsonNode.Parse("""
            {"learnedRows":[{"table":"job_source_separation_tuning","columns":["adopted_at","policy","summary"],
              "rows":[["2025-03-01T10:00:00.0000000+00:00","file-per-document","Files kept whole"]]}]}
            """);
        File.WriteAllText(file, template.ToJsonString());

        var files = JsonSerializer.Serialize(new[] { file });
        Assert.Equal("Accounts payable", Ok(Send($$"""{"id":"ap","command":"apply-job-template","jobId":"job-ap","files":{{files}} }"""), "ap")
            .GetProperty("originJobName").GetString());
    }

    [Fact]
    public void DeleteJobRefusesAnotherNameAndDeletesWithTheExactName()
    {
        // Ok is not used because this answer must fail: the query differs from the job's name only
        // in case.
        var refused = EngineProcess.Answer(Send("""{"id":"d","command":"delete-job","jobId":"job-ap","query":"accounts payable"}"""), "d");
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal(1, Ok(Send("""{"id":"l","command":"list-jobs"}"""), "l").GetArrayLength());

        // With the exact name the delete answers true, and a new run then lists no jobs.
        Assert.True(Ok(Send("""{"id":"d","command":"delete-job","jobId":"job-ap","query":"Accounts payable"}"""), "d").GetBoolean());
        Assert.Equal(0, Ok(Send("""{"id":"l","command":"list-jobs"}"""), "l").GetArrayLength());
    }

    private string Send(string lines)
    {
        // The input is trimmed and given one trailing newline so that the last request ends its
        // line; a non-zero exit fails the test before any answer is read.
        var (exit, output) = EngineProcess.Run(_data, [], lines.Trim() + "\n");
        Assert.Equal(0, exit);
        return output;
    }

    /// <summary>The result of a request that must have succeeded; the engine's error otherwise.</summary>
    private static JsonElement Ok(string output, string id)
    {
        var answer = EngineProcess.Answer(output, id);
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        // Only the result member is returned; JsonElement.GetProperty throws if the answer has no
        // ok or result property.
        return answer.GetProperty("result");
    }
}
