namespace ZaldaRen.DocumentEngine;

/// <summary>
/// O rendimento da Ronda 5 (Estacao-3, `DocumentBoundaryConfidence`): quanto fica
/// PARADO para revisar contra quanto sai sozinho. `WrongCauses` e o que o conjunto
/// revisado classifica como errado por causa: o que sai dele e, por definicao de
/// reticulo, o conservador.
/// </summary>
public sealed record OfflineRelease(
    double FieldBar,
    int Released,
    int ReleasedWrongDocuments,
    int ReleasedWrongFields)
{
    /// <summary>
    /// Causes are keyed with ordinal comparison, so case or culture variants count as separate
    /// causes. Defaults to an empty map, never null, when no wrong document was released.
    /// </summary>
    public IReadOnlyDictionary<string, int> WrongCauses { get; init; }
        = new Dictionary<string, int>(StringComparer.Ordinal);
}

public sealed record OfflineBand(
    double From,
    double To,
    int Values,
    int Right,
    double MeanConfidence,
    bool NoRecord = false);
