/*
 * Immutable record pairing a filing plan with a job fingerprint string.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record ContentCentralProposalProof(FilingPlan SourceFilingPlan, string SourceJobFingerprint);
