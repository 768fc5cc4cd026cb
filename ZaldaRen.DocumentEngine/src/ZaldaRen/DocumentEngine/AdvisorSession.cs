using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One line of questions to the filing advisor's model: the host's reasoner when one is bound, else
/// a llama-server child started on this machine (127.0.0.1) with the advisor's model. Disposing the
/// session stops the child; a child that does not stop is an <see cref="AdvisorShutdownException"/>.
/// </summary>
internal sealed class AdvisorSession : IAsyncDisposable
{
    private static readonly TimeSpan StartLimit = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan StopLimit = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan AskLimit = TimeSpan.FromMinutes(10);
    private const int DefaultAnswerTokens = 4096;
    private readonly IReasonerConnection? _host;
    private readonly ReasonerUse _use;
    private readonly bool _reasoning;
    private readonly Process? _process;
    private readonly HttpClient? _http;
    private readonly int? _contextLimit;
    private int _disposed;

    private AdvisorSession(IReasonerConnection? host, ReasonerUse use, bool reasoning, Process? process,
        HttpClient? http, bool supportsImages, FilingAdvisorClient.RuntimeChoice? runtime, int? contextLimit = null)
    {
        _host = host;
        _use = use;
        _reasoning = reasoning;
        _process = process;
        _http = http;
        _contextLimit = contextLimit;
        SupportsImages = supportsImages;
        OnProcessor = runtime is { UsesGpu: false };
        OnVendorCard = runtime is { VendorCard: true };
    }

    internal bool SupportsImages { get; }
    internal bool OnHost => _host is not null;
    internal bool OnProcessor { get; }
    internal bool OnVendorCard { get; }
    /// <summary>The processor recipe: the advisor's own model on this machine's processor.</summary>
    internal bool ProcessorRecipe => OnProcessor;
    /// <summary>Steps on the processor recipe get the processor's longer limits.</summary>
    internal bool ProcessorLimits => OnProcessor;
    /// <summary>How much a step's time limit stretches on this session; nothing here stretches it.</summary>
    internal double TimeScale => 1;

    /// <summary>The prompt tokens left after the system text and answer format, from this runtime's
    /// context (the host's: the default reasoning context) less the answer allowance and reserve.</summary>
    internal int PromptTokenBudget(string system, JsonObject format) =>
        (_contextLimit is { } context ? context - 8192 - 2048 : LearningRuleReasoning.DefaultPromptTokens)
        - LearningRuleReasoning.EstimateTokens(system) - LearningRuleReasoning.EstimateTokens(format.ToJsonString());

    /// <summary>A session on the host's reasoner. Its connection carries text, so page images are
    /// offered only when asked for and the host's model reads them.</summary>
    internal static Task<AdvisorSession> OpenAsync(IReasonerConnection reasoner, ReasonerUse use,
        bool imagesRequested, bool reasoning, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!reasoner.Available)
            throw new InvalidOperationException("The host's reasoner is not available.");
        return Task.FromResult(new AdvisorSession(reasoner, use, reasoning, null, null,
            imagesRequested && reasoner.ReadsPageImages, null));
    }

    /// <summary>Starts the runtime's llama-server with the model on a free local port and waits until it
    /// answers its health check; the child is tracked by the owner's lifetime. With a projector the
    /// model reads page images.</summary>
    internal static async Task<AdvisorSession> StartAsync(FilingAdvisorClient.RuntimeChoice runtime, string model,
        ChildProcessLifetime lifetime, CancellationToken token, bool reasoning = false, int contextLimit = 16384,
        string? projector = null)
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var apiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var start = new ProcessStartInfo(runtime.Executable)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        foreach (var argument in (string[])[
            "-m", model, "--host", "127.0.0.1", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--ctx-size", contextLimit.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--n-gpu-layers", runtime.UsesGpu ? "999" : "0", "--jinja", "--api-key", apiKey])
            start.ArgumentList.Add(argument);
        if (projector is not null)
        {
            start.ArgumentList.Add("--mmproj");
            start.ArgumentList.Add(projector);
        }
        var process = Process.Start(start) ?? throw new InvalidOperationException("The filing advisor's runtime did not start.");
        lifetime.TryTrack(process);
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        var session = new AdvisorSession(null, ReasonerUse.FilingSelection, reasoning, process, http, projector is not null, runtime, contextLimit);
        try
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (process.HasExited)
                    throw new InvalidOperationException($"The filing advisor's runtime exited while it loaded (exit code {process.ExitCode}).");
                if (clock.Elapsed > StartLimit)
                    throw new TimeoutException($"The filing advisor's runtime did not answer within {StartLimit}.");
                try
                {
                    using var health = await http.GetAsync("health", token);
                    if (health.IsSuccessStatusCode) break;
                }
                catch (HttpRequestException)
                {
                    // Not listening yet.
                }
                await Task.Delay(250, token);
            }
            EngineLog.Write($"Filing advisor runtime is serving after {clock.Elapsed} (card={runtime.UsesGpu}).");
            return session;
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Asks one question and returns the answer's text. The instruction (with any guide) is the system
    /// message; evidence goes before the prompt; images ride along as the PNG data URLs they are given. A grammar, when given,
    /// shapes the answer in place of the JSON format; a lean ask places its own page content and reads
    /// an answer cut by the length limit. No answer cap given means the session's default.
    /// </summary>
    internal async Task<string> GenerateAsync(string prompt, JsonObject? format, CancellationToken token,
        string? system = null, string? image = null, IReadOnlyList<string>? images = null,
        TimeSpan? timeout = null, int? maxTokens = null, string? guide = null,
        string? headerReserve = null, FilingAdvisorClient.LeanAsk? lean = null, string? evidence = null)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var pictures = (image is null ? [] : (string[])[image]).Concat(images ?? []).ToArray();
        var instruction = string.Join("\n\n", new[] { system, guide }.Where(text => !string.IsNullOrEmpty(text)));
        var question = string.IsNullOrEmpty(evidence) ? prompt : evidence + "\n\n" + prompt;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout ?? AskLimit);
        if (_host is not null)
        {
            if (pictures.Length > 0)
                throw new InvalidOperationException("The host's reasoner connection carries no page images.");
            var text = string.IsNullOrEmpty(instruction) ? question : instruction + "\n\n" + question;
            var choice = await _host.CompleteHostAsync(_use, text, format?.ToJsonString(), maxTokens ?? DefaultAnswerTokens, -1, _reasoning, deadline.Token);
            return choice.Content;
        }
        var content = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = question });
        foreach (var picture in pictures)
            content.Add(new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = picture } });
        var messages = new JsonArray(
            new JsonObject { ["role"] = "system", ["content"] = instruction },
            new JsonObject { ["role"] = "user", ["content"] = content });
        lean?.Place(messages);
        var body = new JsonObject
        {
            ["model"] = "zaldaren-local",
            ["messages"] = messages,
            ["temperature"] = 0,
            ["seed"] = 1337,
            ["max_tokens"] = maxTokens ?? DefaultAnswerTokens,
            ["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = _reasoning },
            ["cache_prompt"] = true,
        };
        if (headerReserve is not null) body["grammar"] = headerReserve;
        else if (format is not null) body["response_format"] = new JsonObject { ["type"] = "json_object", ["schema"] = format.DeepClone() };
        using var response = await _http!.PostAsync("v1/chat/completions",
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), deadline.Token);
        var reply = await response.Content.ReadAsStringAsync(deadline.Token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The filing advisor's runtime returned {(int)response.StatusCode}.", null, response.StatusCode);
        return lean is not null ? lean.Complete(reply) : FilingAdvisorClient.CompletedAnswer(reply);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _http?.Dispose();
        if (_process is null) return;
        using (_process)
        {
            if (_process.HasExited) return;
            _process.Kill(entireProcessTree: true);
            using var wait = new CancellationTokenSource(StopLimit);
            try
            {
                await _process.WaitForExitAsync(wait.Token);
            }
            catch (OperationCanceledException exception)
            {
                throw new AdvisorShutdownException($"The filing advisor's runtime (process {_process.Id}) did not stop within {StopLimit}.", exception);
            }
        }
    }
}
