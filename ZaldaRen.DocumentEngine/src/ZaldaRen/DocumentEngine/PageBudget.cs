namespace ZaldaRen.DocumentEngine;

/// <summary>
/// O orcamento do plano AO VIVO (MASTER.md#admissao-medicao-e-plano): `null` sai
/// como ausencia do campo nos bytes do ack. NUNCA estimativa local - so o que o
/// proprio ack anterior declarou, `ClockUtc` incluido.
/// </summary>
public sealed record PageBudget(
    bool Metered,
    int? BalancePages = null,
    string? CheckinByUtc = null,
    string? ClockUtc = null);
