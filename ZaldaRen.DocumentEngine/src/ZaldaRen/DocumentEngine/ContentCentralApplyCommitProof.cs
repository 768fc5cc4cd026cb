/*
 * Immutable record grouping job, connection, plan, apply, binding and catalog identifiers plus an
 * integer binding revision.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record ContentCentralApplyCommitProof(
    string JobId,
    string ConnectionId,
    string PlanId,
    string PlanFingerprint,
    string ApplyIdempotencyKey,
    string ApplyOperationId,
    string BindingId,
    int BindingRevision,
    string CatalogId);
