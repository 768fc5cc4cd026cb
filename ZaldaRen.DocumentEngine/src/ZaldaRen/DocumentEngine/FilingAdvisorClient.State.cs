using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    /// <summary>Ends the child processes this client started (the lifetime exists only once one
    /// was started).</summary>
    public void Dispose() => _lifetime?.Dispose();

    /// <summary>One chat-completion body for the advisor's local model server: the prompt alone,
    /// answered deterministically in the given JSON schema, with thinking on only when asked.</summary>
    private static JsonNode GenerationRequest(string prompt, JsonObject schema, bool reasoning) => new JsonObject
    {
        ["model"] = "zaldaren-local",
        ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = prompt }),
        ["temperature"] = 0,
        ["seed"] = 1337,
        ["max_tokens"] = 65536,
        ["response_format"] = new JsonObject { ["type"] = "json_object", ["schema"] = schema.DeepClone() },
        ["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = reasoning },
        ["cache_prompt"] = true
    };

    /// <summary>The content of a finished chat completion; an answer the length limit cut, or an
    /// empty one, is refused.</summary>
    internal static string CompletedAnswer(string responseText)
    {
        using var response = JsonDocument.Parse(responseText);
        var choice = response.RootElement.GetProperty("choices")[0];
        if (choice.TryGetProperty("finish_reason", out var finish) && finish.ValueKind == JsonValueKind.String && finish.GetString() == "length")
            throw new InvalidDataException("The filing advisor's answer reached its length limit.");
        var content = choice.GetProperty("message").GetProperty("content");
        return content.ValueKind == JsonValueKind.String && content.GetString() is { Length: > 0 } text
            ? text : throw new InvalidDataException("The filing advisor returned no answer.");
    }

    /// <summary>The installed llama-server runtimes the advisor may start on, the card's first.</summary>
    internal static IReadOnlyList<RuntimeChoice> ResolveRuntimes() =>
        [.. new[] { (Path: ProvisionedPacks.LlamaCuda, Gpu: true), (Path: ProvisionedPacks.LlamaCpu, Gpu: false) }
            .Where(runtime => runtime.Path is not null && File.Exists(runtime.Path))
            .Select(runtime => new RuntimeChoice(runtime.Path!, runtime.Gpu))];

    /// <summary>Opens the Bonsai session; a Bonsai start that fails (not cancelled, not a failed
    /// shutdown) falls back to the standard advisor.</summary>
    private static async Task<T> StartWithStandardAdvisorFallbackAsync<T>(
        Func<CancellationToken, Task<T>> bonsai, Func<CancellationToken, Task<T>> standard, CancellationToken token)
    {
        try
        {
            return await bonsai(token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && ex is not AdvisorShutdownException)
        {
            EngineLog.Write($"Setup schema reasoner: Bonsai did not start ({EngineLogTerm.Kind(ex)}); the standard advisor opens.");
            return await standard(token);
        }
    }

    /// <summary>A refusal as the repair prompt quotes it: one line of at most 400 characters.</summary>
    private static string Bound(string message)
    {
        var line = string.Join(' ', message.Split((char[])['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        return line.Length <= 400 ? line : line[..397] + "...";
    }

    /// <summary>One llama-server runtime: its executable, whether it runs on a card, its backend
    /// library, and whether that card is another vendor's (Vulkan).</summary>
    internal sealed record RuntimeChoice(string Executable, bool UsesGpu, string? BackendLibrary = null, bool VendorCard = false);

    internal sealed partial class SetupSchemaSession : IAsyncDisposable
    {
        private readonly FilingAdvisorClient _owner;
        private readonly AdvisorSession? _session;
        private readonly Func<SetupStepRequest, CancellationToken, Task<string>>? _answer;
        private readonly Action<Exception>? _releaseFailure;
        private readonly SemaphoreSlim _reads;
        private readonly bool _ownsReads;
        private bool _disposed;
        private bool _designing;
    }
}
