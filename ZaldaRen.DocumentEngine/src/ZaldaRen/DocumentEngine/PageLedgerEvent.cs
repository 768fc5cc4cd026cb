namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Um evento da fila de confirmacao da contagem de paginas.
/// `SourceOccurrenceId + SourcePageNumber` e a identidade CONTRATADA de uma pagina
/// (Ronda 22, `docs/page_occurrence_ledger_contract.md`): o mesmo par num segundo
/// relato e um re-delivery do mesmo bundle (INGESTION.md#idempotency), nao uma
/// segunda pagina.
/// </summary>
public sealed record PageLedgerEvent(
    string SourceOccurrenceId,
    int SourcePageNumber,
    string CountedUtc);
