/*
 * Carries four nullable strings: an id, a command, a job id and a batch id.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record EngineRequestPeek(string? Id, string? Command, string? JobId, string? BatchId);
