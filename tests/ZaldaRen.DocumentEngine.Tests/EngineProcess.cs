using System.Diagnostics;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>Starts the built ZaldaRen.DocumentEngine as its host does: on a data folder, one request a line on standard input.</summary>
internal static class EngineProcess
{
    /// <summary>The repository's root folder, where ZaldaRen.sln and stubs/ stand.</summary>
    public static string RepoRoot { get; } = FindRoot();

    public static (int Exit, string Output) Run(string dataRoot, string[] args, string input,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        using var engine = Process.Start(StartInfo(dataRoot, args, environment))!;
        var error = engine.StandardError.ReadToEndAsync();
        engine.StandardInput.Write(input);
        engine.StandardInput.Close();
        var output = engine.StandardOutput.ReadToEnd();
        Assert.True(engine.WaitForExit(300_000), "the engine did not end: " + error.Result);
        return (engine.ExitCode, output);
    }

    /// <summary>The answer line (not a progress line) to the request with this id.</summary>
    public static JsonElement Answer(string output, string id) =>
        output.Split('\n').Select(line => line.Trim())
            .Where(line => line.StartsWith('{'))
            .Select(line => JsonDocument.Parse(line).RootElement)
            .Single(answer => answer.TryGetProperty("id", out var key) && key.GetString() == id
                && answer.TryGetProperty("ok", out _));

    /// <summary>A running engine on <paramref name="dataRoot"/> that is asked one request at a time.</summary>
    public static Session Start(string dataRoot, IReadOnlyDictionary<string, string>? environment = null)
    {
        var engine = Process.Start(StartInfo(dataRoot, [], environment))!;
        engine.ErrorDataReceived += (_, _) => { };
        engine.BeginErrorReadLine();
        return new Session(engine);
    }

    /// <summary>An engine that answers each request before the next is sent; it ends when disposed.</summary>
    public sealed class Session(Process engine) : IDisposable
    {
        private int _next;

        /// <summary>Sends one request (its id is set here) and waits for its answer line.</summary>
        public JsonElement Ask(System.Text.Json.Nodes.JsonObject request)
        {
            var id = "s" + ++_next;
            request["id"] = id;
            engine.StandardInput.WriteLine(request.ToJsonString());
            engine.StandardInput.Flush();
            while (engine.StandardOutput.ReadLine() is { } line)
            {
                if (!line.TrimStart().StartsWith('{')) continue;
                var answer = JsonDocument.Parse(line).RootElement;
                if (answer.TryGetProperty("id", out var key) && key.GetString() == id && answer.TryGetProperty("ok", out _))
                    return answer;
            }
            throw new InvalidOperationException("The engine ended before answering " + request["command"]);
        }

        public void Dispose()
        {
            engine.StandardInput.Close();
            if (!engine.WaitForExit(120_000)) engine.Kill(true);
            engine.Dispose();
        }
    }

    private static ProcessStartInfo StartInfo(string dataRoot, string[] args, IReadOnlyDictionary<string, string>? environment)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZaldaRen.DocumentEngine.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["ZALDAREN_DATA_ROOT"] = dataRoot;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        return start;
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "ZaldaRen.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
