/*
 * Immutable record that ties a SenderColumnMap to four integer counts.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record SenderRuleReport(
    SenderColumnMap Map,
    int Judged,
    int StoredRight,
    int MappedRight,
    int Underivable);
