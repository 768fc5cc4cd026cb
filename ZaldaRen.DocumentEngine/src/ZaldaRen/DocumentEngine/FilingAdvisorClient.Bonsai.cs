using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    /// <summary>The Bonsai advisor pack: its model file and the llama-server that runs it on the
    /// graphics card.</summary>
    internal sealed record BonsaiConfiguration(string Model, string Runtime);

    /// <summary>
    /// The Bonsai advisor as installed: the model named outright, else the pack's model, run by the
    /// runtime named outright, else the card's llama-server of the runtime pack. Null (not
    /// installed) when no model or no runtime file is there.
    /// </summary>
    internal static BonsaiConfiguration? ResolveBonsaiConfiguration(string? model, string? runtime, string? packModel)
    {
        var modelPath = FirstExisting(model, packModel);
        var runtimePath = FirstExisting(runtime, ProvisionedPacks.LlamaCuda);
        return modelPath is null || runtimePath is null ? null : new BonsaiConfiguration(modelPath, runtimePath);
    }

    /// <summary>The multimodal projector shipped beside the Bonsai model (mmproj*.gguf in its
    /// folder), or null when none is there.</summary>
    internal static string? ResolveBonsaiProjector(string model)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(model));
        return folder is null || !Directory.Exists(folder)
            ? null
            : Directory.EnumerateFiles(folder, "mmproj*.gguf").Order(StringComparer.Ordinal).FirstOrDefault();
    }

    /// <summary>Opens the setup session on the Bonsai model, on the card; with visual evidence the
    /// session reads page images through the model's projector.</summary>
    private async Task<(AdvisorSession Session, string Identity)> OpenBonsaiSchemaAsync(
        BonsaiConfiguration configuration, ReasonerUse reasonerUse, bool visualEvidence, CancellationToken token)
    {
        var projector = visualEvidence ? ResolveBonsaiProjector(configuration.Model) : null;
        var session = await AdvisorSession.StartAsync(new RuntimeChoice(configuration.Runtime, true),
            configuration.Model, _processLifetime, token, projector: projector);
        return (session, $"Bonsai-2-27B-PQ2_0 · {Path.GetFileName(configuration.Model)}");
    }

    /// <summary>One advisor run at a time on this client.</summary>
    private async Task<T> RunAsync<T>(Func<Task<T>> run, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            return await run();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Proposes the filing selection on the Bonsai model: the model answers the prompt in the
    /// selection's schema; a selection the compiler refuses gets one repair turn naming the refusal.
    /// The model's child is stopped when the proposal is done.
    /// </summary>
    private async Task<FilingAdvisorResult> ProposeCoreAsync(JobDefinition job, BonsaiConfiguration configuration,
        string model, string? projector, string prompt, JsonObject schema, CancellationToken token)
    {
        await using var session = await AdvisorSession.StartAsync(new RuntimeChoice(configuration.Runtime, true),
            model, _processLifetime, token, projector: projector);
        var identity = $"Bonsai-2-27B-PQ2_0 · {Path.GetFileName(model)}";
        var selection = ParseSelection(await session.GenerateAsync(prompt, schema, token, maxTokens: 65536));
        try
        {
            return new FilingAdvisorResult(FilingAdvisorCompiler.Compile(selection, job), selection, identity, PromptContract, false);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            var repaired = ParseSelection(await session.GenerateAsync(RepairPrompt(prompt, ex), schema, token, maxTokens: 65536));
            return new FilingAdvisorResult(FilingAdvisorCompiler.Compile(repaired, job), repaired, identity, PromptContract, true);
        }
    }
}
