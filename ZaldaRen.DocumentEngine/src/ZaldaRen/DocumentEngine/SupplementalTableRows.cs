/*
 * Immutable records for an OCR-read supplemental table: each cell keeps its text, page, box and
 * retained word indexes, four cells make a row, and a result lists the rows with their source
 * pages.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record SupplementalTableCell(
    string Text,
    int PageNumber,
    OcrBox Box,
    IReadOnlyList<int> RetainedWordIndexes);

internal sealed record SupplementalTableRow(
    SupplementalTableCell Description,
    SupplementalTableCell Quantity,
    SupplementalTableCell UnitPrice,
    SupplementalTableCell Amount);

internal sealed record SupplementalTableResult(
    IReadOnlyList<int> SourcePageNumbers,
    IReadOnlyList<SupplementalTableRow> Rows);
