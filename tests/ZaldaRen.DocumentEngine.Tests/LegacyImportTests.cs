/*
 * Imports a job from an older installation's database through the built engine. The constructor
 * starts a Python database server script loaded with LegacySetup.sql, and reads the server name it
 * prints on its first line. It then writes ConnectionInfo.xml in an install folder, and a machine
 * record folder whose values.json points InstallPath at that install. ZALDAREN_MACHINE_RECORD
 * tells the engine where that record lives. Each test starts an engine session and imports a
 * source job under a fresh import id before asking for its status or analysis. Dispose stops the
 * server and deletes the folder.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>
/// An earlier installation's job brought over from its SQL Server: the stand-in (stubs/LegacySqlServer) on the setup
/// script LegacySetup.sql, found through the machine record's InstallPath and the ConnectionInfo.xml there.
/// </summary>
public sealed class LegacyImportTests : IDisposable
{
    /// <summary>
    /// Holds the install folder, the machine record and the engine data root, and is deleted as a
    /// whole in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-legacy-").FullName;
    private readonly Process _server;
    /// <summary>
    /// The StandIns OCR variables plus the machine record root, used by both tests' engine
    /// sessions.
    /// </summary>
    private readonly Dictionary<string, string> _environment;

    public LegacyImportTests()
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(EngineProcess.RepoRoot, "stubs", "LegacySqlServer", "sql-server.py"));
        // Port argument 0 lets the server take a free port; the line it prints is how the
        // connection string learns where it is.
        start.ArgumentList.Add("0");
        start.ArgumentList.Add(Path.Combine(EngineProcess.RepoRoot, "tests", "ZaldaRen.DocumentEngine.Tests", "LegacySetup.sql"));
        _server = Process.Start(start)!;
        // It answers on a free port and prints its server as a connection string names it.
        var server = _server.StandardOutput.ReadLine();
        // The engine finds this folder through InstallPath and reads the connection string from
        // the XML file in it.
        var install = Directory.CreateDirectory(Path.Combine(_folder, "ZaldaRen5")).FullName;
        File.WriteAllText(Path.Combine(install, "ConnectionInfo.xml"), "<ConnectionInfo><ConnectionString>" +
            $"Server={server};Database=ZaldaRen5;User ID=zaldaren;Password=stand-in</ConnectionString></ConnectionInfo>");
        // The folder path mirrors a registry key under the machine record root, with that key's
        // values kept in values.json.
        var key = Directory.CreateDirectory(Path.Combine(_folder, "machine", "SOFTWARE", "Dravobex", "ZaldaRen")).FullName;
        File.WriteAllText(Path.Combine(key, "values.json"), JsonSerializer.Serialize(new { InstallPath = install }));
        _environment = new(StandIns.Ocr) { ["ZALDAREN_MACHINE_RECORD"] = Path.Combine(_folder, "machine") };
    }

    public void Dispose()
    {
        // Closes the server's input, then waits up to ten seconds for it to exit before killing
        // it.
        _server.StandardInput.Close();
        if (!_server.WaitForExit(10_000)) _server.Kill();
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void ListedJobIsImportedWithItsTypesFieldsAndExamplePages()
    {
        using var engine = EngineProcess.Start(Path.Combine(_folder, "data"), _environment);

        var listed = Ok(engine.Ask(new JsonObject { ["command"] = "list-legacy-jobs" }));
        Assert.Equal("ZaldaRen5", listed.GetProperty("databaseName").GetString());
        // The setup script must hold exactly one job; Assert.Single fails otherwise.
        var job = Assert.Single(listed.GetProperty("jobs").EnumerateArray());
        Assert.Equal("Accounts Payable", job.GetProperty("name").GetString());
        // Each type is flattened to "Name: field, field", so type names, field names and their
        // order are all checked in one comparison.
        Assert.Equal(["Invoice: Invoice Number, Invoice Date, Total", "Receipt: Receipt Number, Amount Paid"],
            job.GetProperty("types").EnumerateArray().Select(type => type.GetProperty("name").GetString() + ": "
                + string.Join(", ", type.GetProperty("fields").EnumerateArray().Select(field => field.GetString()))));

        // The caller chooses the import id, and status queries use it as jobId.
        var importId = Guid.NewGuid().ToString();
        Ok(engine.Ask(new JsonObject
        {
            ["command"] = "import-legacy-job",
            ["legacyImport"] = new JsonObject { ["sourceJobId"] = job.GetProperty("id").GetString(), ["importId"] = importId },
        }));
        var status = Ok(engine.Ask(new JsonObject { ["command"] = "legacy-import-status", ["jobId"] = importId }));

        // Right after the import, the state is "copied" with two training images. Field kinds
        // arrive as text, date or currency.
        Assert.Equal("copied", status.GetProperty("state").GetString());
        Assert.Equal(2, status.GetProperty("trainingImages").GetInt32());
        Assert.Equal("Accounts Payable", status.GetProperty("job").GetProperty("name").GetString());
        Assert.Equal(["Invoice: Invoice Number text, Invoice Date date, Total currency", "Receipt: Receipt Number text, Amount Paid currency"],
            status.GetProperty("job").GetProperty("documentTypes").EnumerateArray().Select(type => type.GetProperty("name").GetString() + ": "
                + string.Join(", ", type.GetProperty("fields").EnumerateArray()
                    .Select(field => field.GetProperty("name").GetString() + " " + field.GetProperty("kind").GetString()))));
    }

    [Fact]
    public void AnalyzeReadsTheCopiedExamplePagesAndCompletesTheImport()
    {
        using var engine = EngineProcess.Start(Path.Combine(_folder, "data"), _environment);
        var importId = Guid.NewGuid().ToString();
        // Gives the source job id directly, as the setup script stores it, without listing jobs
        // first.
        Ok(engine.Ask(new JsonObject
        {
            ["command"] = "import-legacy-job",
            ["legacyImport"] = new JsonObject { ["sourceJobId"] = "6b1e0c52-3f0a-4d8e-9a47-2c5b7d81e403", ["importId"] = importId },
        }));

        // Analysis must read both copied images and bring the import to "complete".
        var analyzed = Ok(engine.Ask(new JsonObject { ["command"] = "analyze-legacy-import", ["jobId"] = importId }));

        Assert.Equal("complete", analyzed.GetProperty("state").GetString());
        Assert.Equal(2, analyzed.GetProperty("analyzedImages").GetInt32());
    }

    private static JsonElement Ok(JsonElement answer)
    {
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("result");
    }
}
