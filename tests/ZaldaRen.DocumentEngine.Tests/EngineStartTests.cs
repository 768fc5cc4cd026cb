/*
 * Starts the built engine process on a new data folder per test and checks two things. The health
 * flag prints a JSON object as its last output line and exits with 0. A list-jobs request on
 * standard input is answered, and closing the input ends the engine.
 */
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
        // Empty input, so the engine gets nothing on standard input.
        var (exit, output) = Run(["--health"], "");

        Assert.Equal(0, exit);
        // Only the last output line is parsed, since earlier lines may come before the health
        // object.
        using var health = JsonDocument.Parse(output.Trim().Split('\n')[^1]);
        Assert.Equal(JsonValueKind.Object, health.RootElement.ValueKind);
    }

    [Fact]
    public void ListJobsOnStandardInputIsAnsweredAndInputEndingEndsTheEngine()
    {
        // The request ends with a newline, and Run closes the input after it, which should end the
        // engine with 0.
        var (exit, output) = Run([], "{\"id\":\"r1\",\"command\":\"list-jobs\"}\n");

        Assert.Equal(0, exit);
        var response = EngineProcess.Answer(output, "r1");
        Assert.True(response.GetProperty("ok").GetBoolean());
        // A fresh data folder has no jobs, so the list is empty.
        Assert.Equal(0, response.GetProperty("result").GetArrayLength());
    }

    private (int Exit, string Output) Run(string[] args, string input) => EngineProcess.Run(_data, args, input);
}
