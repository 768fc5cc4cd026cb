/*
 * Immutable record grouping a delimited table's column names, per-row field arrays, delimiter
 * character and warning messages.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record DelimitedTable(
    IReadOnlyList<string> Columns,
    IReadOnlyList<string[]> Rows,
    char Delimiter,
    IReadOnlyList<string> Warnings);
