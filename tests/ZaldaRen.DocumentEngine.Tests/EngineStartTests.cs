using System.Diagnostics;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>The engine program as its host starts it: the built ZaldaRen.DocumentEngine, on a fresh data folder.</summary>
public sealed class EngineStartTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("zaldaren-engine-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public void HealthAnswersWithTheHealthJsonAndExits()
    {
        var (exit, output) = Run(["--health"], "");

        Assert.Equal(0, exit);
        using var health = JsonDocument.Parse(output.Trim().Split('\n')[^1]);
        Assert.Equal(JsonValueKind.Object, health.RootElement.ValueKind);
    }

    [Fact]
    public void ListJobsOnStandardInputIsAnsweredAndInputEndingEndsTheEngine()
    {
        var (exit, output) = Run([], "{\"id\":\"r1\",\"command\":\"list-jobs\"}\n");

        Assert.Equal(0, exit);
        var answer = output.Split('\n').Select(line => line.Trim()).Single(line => line.Contains("\"r1\""));
        using var response = JsonDocument.Parse(answer);
        Assert.True(response.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(0, response.RootElement.GetProperty("result").GetArrayLength());
    }

    private (int Exit, string Output) Run(string[] args, string input)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZaldaRen.DocumentEngine.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["ZALDAREN_DATA_ROOT"] = _data;
        using var engine = Process.Start(start)!;
        var error = engine.StandardError.ReadToEndAsync();
        engine.StandardInput.Write(input);
        engine.StandardInput.Close();
        var output = engine.StandardOutput.ReadToEnd();
        Assert.True(engine.WaitForExit(120_000), "the engine did not end: " + error.Result);
        return (engine.ExitCode, output);
    }
}
