// Escolha entre o leitor rápido TATR (`tatr-all-onnx`) e o gate stock
// TableFormer. Quando o leitor rápido não devolve proposta, a decisão cai no
// próprio gate e fica registada como fallback.
//
// A variável força a decisão nos dois sentidos; sem ela o leitor rápido fica
// ligado por defeito.
namespace ZaldaRen.DocumentEngine;

internal static class FastTableCascade
{
    internal const string EnabledVariable = "ZALDAREN_FAST_TABLE_READER";
    internal const bool EnabledByDefault = true;
    internal const string FastModel = "tatr";
    internal const string ReaderIdentity = "tatr-v1.1-all-onnx@7587a7ef-v2";

    /// <summary>
    /// The value is trimmed and lowercased, so " TATR " counts as the fast reader. An unset or
    /// unrecognised value falls back to EnabledByDefault.
    /// </summary>
    internal static bool IsEnabled => Environment.GetEnvironmentVariable(EnabledVariable)?
        .Trim().ToLowerInvariant() switch
    {
        FastModel or "1" => true,
        "tableformer" or "0" => false,
        _ => EnabledByDefault
    };

    internal sealed record Decision(
        FastTableProposal? Proposal, bool FellBack, string Reason, int FastRows);

    internal static async Task<Decision> ProposeAsync(
        IReadOnlyList<PageResult> pages,
        Func<IReadOnlyList<PageResult>, CancellationToken, Task<FastTableProposal?>> fast,
        Func<IReadOnlyList<PageResult>, CancellationToken, Task<FastTableProposal>> full,
        CancellationToken cancellationToken, FastTableMapper.DesignedColumns? designed = null)
    {
        // The full reader is awaited only when the fast reader returns null, and FastRows stays 0
        // in that case.
        var proposal = await fast(pages, cancellationToken);
        var decision = proposal is null
            ? new Decision(await full(pages, cancellationToken), true,
                "fast reader unavailable", 0)
            : new Decision(proposal, false, FastModel,
                FastTableMapper.Read(proposal, pages, designed).Rows.Count);
        if (decision.FellBack) FallbackRegister.Take(
            "tatr-tableformer", "table-reader", "no-proposal");
        EngineLog.Write($"Faster table reader: {EngineLogTerm.Word(decision.FellBack
            ? "tableformer-model-missing" : FastModel)}; rows {decision.FastRows}.");
        Console.Error.WriteLine($"@@TABLEREADER@@ fallback={(decision.FellBack ? 1 : 0)} "
            + $"fastRows={decision.FastRows} pages={pages.Count}");
        return decision;
    }

    /// Planeia o número de processos TATR a partir dos recursos efectivos.
    internal static class Plan
    {
        internal const int ThreadsPerLane = 1;
        internal const int MaximumLanes = 24;
        internal const long WorkerBytes = 1288490189L;         // ~1.2 GiB por processo
        private const long Gibibyte = 1024L * 1024 * 1024;

        internal static int Lanes(int logicalProcessors, long availableMemoryBytes,
            string? configured = null)
        {
            // A numeric setting bypasses the computed plan and is clamped to 1..32, so it can
            // exceed MaximumLanes; text that does not parse is ignored.
            if (int.TryParse(configured, out var explicitValue))
                return Math.Clamp(explicitValue, 1, 32);
            var byCpu = logicalProcessors * 3 / 4;             // ~1 de cada 4 processadores reservado
            // Eight GiB are held back before counting workers. For example, 16 processors and 32
            // GiB give byCpu 12 and byMemory 19, so 12 lanes.
            var byMemory = (int)Math.Max(0, (availableMemoryBytes - 8 * Gibibyte) / WorkerBytes);
            // The result is always at least 1, even on machines with less than 8 GiB or fewer than
            // 2 processors.
            return Math.Clamp(Math.Min(byCpu, byMemory), 1, MaximumLanes);
        }
    }
}
