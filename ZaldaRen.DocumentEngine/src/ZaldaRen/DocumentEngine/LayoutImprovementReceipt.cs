namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A durable, append-only record that a learn-once run adopted a better-supported layout
/// assignment for its job's analyses (learning generation 1).
/// </summary>
/// <param name="JobId">The job whose analyses got the reassigned layout.</param>
/// <param name="AdoptedAt">When the adoption was recorded.</param>
/// <remarks>
/// Adoption rewrites a job's on-disk analysis to a different layout id (and re-stitches a
/// freshly mined training pool), which is mutation of an already-published artifact --
/// forbidden by AGENTS.md unless an operator explicitly asks, which for learning generation 1
/// is expressed by the caller passing an <c>adopt</c> mode rather than by anything this type
/// enforces. Once written, a receipt means the operator has opted in to that rewrite; the
/// rewrite's own stamped audit fields (see <see cref="AnalysisAuditEnvelope.LayoutAdoption"/>)
/// repeat the fact on the rewritten rows, so the receipt file exists only to say who adopted
/// and when -- and to make a repeat run on the same job an honest no-op instead of a second
/// rewrite, churn for no benefit. This is the one, narrow exception to the never-mutate-
/// unprompted rule: only the sentence learning generation 1 itself produces, never another
/// artifact.
/// </remarks>
internal sealed record LayoutImprovementReceipt(string JobId, string AdoptedAt);
