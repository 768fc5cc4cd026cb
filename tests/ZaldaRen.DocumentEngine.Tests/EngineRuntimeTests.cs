using System.Text.Json;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>How the engine runs its workers: lane moves, the layout trainer, the parallelism profile and reader choice.</summary>
public sealed class EngineRuntimeTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-runtime-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void LaneCountsCarryTheNamesOfTheMovesTheyCount()
    {
        var at = DateTimeOffset.UtcNow;
        var counts = LaneCycling.Count([(at, true), (at, false), (at, true)]);

        Assert.Equal((2, 1, 1), (counts.LightTurns, counts.HeavyTurns, counts.Unpaired));
    }
}
