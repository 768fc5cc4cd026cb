/*
 * Immutable records for recovered line-item rows and the decision made about them.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record SupplementalTableRecovery(
    IReadOnlyList<LineItemRow> Rows,
    int ChangedRows);

/// <summary>
/// Pairs a nullable recovery and a nullable rejection reason with current, proposed, eligible and
/// refused row counts.
/// </summary>
internal sealed record SupplementalTableDecision(
    SupplementalTableRecovery? Recovery,
    string? RejectionReason,
    int? RejectedRowIndex,
    int CurrentRowCount,
    int ProposedRowCount,
    int EligibleRowCount,
    int RefusedRowCount);
