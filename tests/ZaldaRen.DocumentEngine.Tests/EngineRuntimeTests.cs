/*
 * Tests four parts of how the engine runs its workers. Lane counting, the trainer's resume
 * handshake and reader choice are called in-process. The parallelism profile check runs the built
 * engine on a data folder that already holds a profile file. Every test works in its own temp
 * folder, which Dispose deletes.
 */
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
        // All three moves share one time. The flags true, false, true are expected to come out as
        // 2 light turns, 1 heavy turn and 1 unpaired move.
        var counts = LaneCycling.Count([(at, true), (at, false), (at, true)]);

        Assert.Equal((2, 1, 1), (counts.LightTurns, counts.HeavyTurns, counts.Unpaired));
    }

    [Fact]
    public async Task AReplayedEvaluationIsAnsweredSoTheResumedTrainerGoesOn()
    {
        // Sends engine log lines to a sink that drops them, so the training run writes no log
        // output.
        EngineLog.UseSink(_ => { });
        var worker = Path.Combine(_folder, "trainer.py");
        // The worker reads the folder after --out and prints an eval line marked as a replay. It
        // then blocks on one JSON line from stdin and echoes that line's "cmd" in the receipt of
        // its done line, along with the SHA-256 of the weights it wrote. flush=True pushes each
        // line out while the worker waits on stdin; without it, both sides would wait forever.
        File.WriteAllText(worker, """
            import hashlib, json, os, sys
            out = sys.argv[sys.argv.index("--out") + 1]
            print("@@ZALDAREN@@" + json.dumps({"kind": "eval", "step": 10, "replay": True, "types": {"invoice": {"right": 3, "answers": 4}}}), flush=True)
            command = json.loads(sys.stdin.readline())["cmd"]
            os.makedirs(out)
            open(os.path.join(out, "model.int8.onnx"), "wb").write(b"weights")
            print("@@ZALDAREN@@" + json.dumps({"kind": "done", "receipt": {"cmd": command, "modelSha256": hashlib.sha256(b"weights").hexdigest()}}), flush=True)
            """);
        // Bounds the run at 30 seconds in case the trainer never answers the replayed evaluation.
        using var stall = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // Passing a checkpoints folder makes this a resumed run. The worker runs on the python3
        // found for the OCR settings.
        var trained = await new LayoutReaderTuner(null!, null!, () => false).TrainAsync("job-resumed",
            (StandIns.Ocr["ZALDAREN_PADDLE_PYTHON"], worker, "base", "tokenizer"), "train.jsonl", "validate.jsonl",
            Path.Combine(_folder, "out"), 1, TimeSpan.FromHours(1), stall.Token, checkpoints: Path.Combine(_folder, "resume"));

        Assert.Equal("continue", trained!.Value.Receipt.GetProperty("cmd").GetString());
    }

    [Fact]
    public void AProfileTunedUnderAnotherRuntimeBuildIsNotReused()
    {
        var data = Path.Combine(_folder, "data");
        Directory.CreateDirectory(data);
        // A measured profile for this machine that differs from a fresh one only in its runtime
        // string, "an-earlier-build".
        var tuned = ParallelismProfile.Defaults(MachineFingerprint.Detect(), SystemMemory.Read().Total, "an-earlier-build",
            DateTimeOffset.UtcNow) with { Source = ParallelismProfile.MeasuredSource, MeasuredAt = DateTimeOffset.UtcNow };
        File.WriteAllText(Path.Combine(data, ParallelismProfileStore.FileName), JsonSerializer.Serialize(tuned, ParallelismProfileStore.Json));

        // Sends a single request with id p1. Run closes stdin after it, so the engine ends once it
        // has answered.
        var (_, output) = EngineProcess.Run(data, [], "{\"id\":\"p1\",\"command\":\"parallelism-profile\"}\n");

        var profile = EngineProcess.Answer(output, "p1").GetProperty("result");
        // The engine drops the stored profile and answers with defaults built for its own runtime.
        Assert.NotEqual("an-earlier-build", profile.GetProperty("runtime").GetString());
        Assert.Equal(ParallelismProfile.DefaultsSource, profile.GetProperty("source").GetString());
    }

    [Fact]
    public void AnAskGoesToAReaderWithAnOpenSlotRatherThanAFullOne()
    {
        // Index 1 is expected both times: the second reader shows 2 or 4 in its first value, while
        // the first reader shows 0.
        Assert.Equal(1, SemanticExtractionClient.ChooseReader([(0, 4, true), (2, 4, true)]));
        Assert.Equal(1, SemanticExtractionClient.ChooseReader([(0, 4, true), (4, 4, true)]));
    }
}
