namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Os eventos pendentes no tenant (ordem de inbox) mais o orcamento do plano ao
/// vivo. Junto na mesma leitura: o contador e o orcamento nunca vem de dois
/// instantes.
/// </summary>
public sealed record PageLedgerPending(
    IReadOnlyList<PageLedgerEvent> Events,
    int PendingCount,
    PageBudget Budget);

/// <summary>
/// Carries only the number of events settled, not which ones.
/// </summary>
public sealed record PageLedgerSettled(int Settled);
