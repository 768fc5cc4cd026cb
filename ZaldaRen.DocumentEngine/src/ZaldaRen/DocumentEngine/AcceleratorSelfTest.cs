using System.Diagnostics;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The `--accelerator-self-test` diagnostic: reads the same pages on the processor and on each
/// graphics backend the page reader offers, and tells whether the card gives the same answers and
/// how fast each side reads. The last run is stored in the data folder; a later run answers from
/// it unless forced, and `--stored-only` never reads a page.
/// </summary>
internal static class AcceleratorSelfTest
{
    internal const string PagesVariable = "ZALDAREN_ACCELERATOR_TEST_PAGES";
    private static readonly string[] Backends = ["cuda", "directml"];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal sealed record Stage(
        string Backend, bool Passed, double? ProcessorRate, double? AcceleratorRate, string RateUnit, int Differences, int Compared);

    private static string StoredPath => Path.Combine(ZaldaRenPaths.DataRoot, "accelerator-self-test.json");

    /// <summary>
    /// The test pages: the files the variable lists (separated like PATH), else the images in the
    /// data folder's accelerator-test folder; missing files are left out.
    /// </summary>
    internal static IReadOnlyList<string> ReadInputs()
    {
        var listed = Environment.GetEnvironmentVariable(PagesVariable);
        if (!string.IsNullOrWhiteSpace(listed))
            return listed.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(File.Exists).ToArray();
        var folder = Path.Combine(ZaldaRenPaths.DataRoot, "accelerator-test");
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder)
                .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".tif" or ".tiff")
                .Order(StringComparer.Ordinal).ToArray()
            : [];
    }

    internal static async Task<IReadOnlyList<Stage>> RunAsync(
        IReadOnlyList<string> inputs, bool force, Action<string> log, CancellationToken cancellationToken, bool storedOnly = false)
    {
        var stored = ReadStored();
        if (storedOnly || (!force && stored is not null)) return stored ?? [];
        if (inputs.Count == 0)
        {
            log($"No test pages: list them in {PagesVariable} or put them in {Path.GetDirectoryName(StoredPath)}/accelerator-test.");
            return [];
        }
        var budget = ResourceBudget.Detect();
        using var processor = new PaddleOcrClient(budget, "cpu");
        var (processorTexts, processorRate) = await ReadAllAsync(processor, inputs, cancellationToken);
        var stages = new List<Stage>();
        foreach (var backend in Backends)
        {
            using var card = new PaddleOcrClient(budget, backend);
            try
            {
                var (cardTexts, cardRate) = await ReadAllAsync(card, inputs, cancellationToken);
                // Lanes that fell back to the processor read nothing on the card.
                if (card.AdmissionLaneDevices.All(device => device is null || device.Equals("cpu", StringComparison.OrdinalIgnoreCase)))
                    throw new NotSupportedException("Every lane read on the processor.");
                var differences = cardTexts.Where((text, index) => !string.Equals(text, processorTexts[index], StringComparison.Ordinal)).Count();
                stages.Add(new Stage(backend, differences == 0, processorRate, cardRate, "pages/min", differences, inputs.Count));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A backend this machine cannot start is not used: it reads nothing to compare.
                log($"{backend}: not used ({exception.GetType().Name}).");
                stages.Add(new Stage(backend, false, processorRate, null, "pages/min", 0, 0));
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(StoredPath)!);
        File.WriteAllText(StoredPath, ToJson(stages));
        return stages;
    }

    internal static string ToJson(IReadOnlyList<Stage> stages) => JsonSerializer.Serialize(stages, Json);

    private static IReadOnlyList<Stage>? ReadStored()
    {
        try { return File.Exists(StoredPath) ? JsonSerializer.Deserialize<Stage[]>(File.ReadAllText(StoredPath), Json) : null; }
        catch (JsonException) { return null; }
    }

    private static async Task<(string[] Texts, double Rate)> ReadAllAsync(
        IPageReader reader, IReadOnlyList<string> inputs, CancellationToken cancellationToken)
    {
        if (!reader.IsAvailable) throw new InvalidOperationException("The page reader is not installed.");
        await reader.Ready.WaitAsync(cancellationToken);
        var clock = Stopwatch.StartNew();
        var texts = new string[inputs.Count];
        for (var index = 0; index < inputs.Count; index++)
            texts[index] = (await reader.RecognizeAsync(inputs[index], cancellationToken)).Text;
        return (texts, inputs.Count / Math.Max(clock.Elapsed.TotalMinutes, 1e-9));
    }
}
