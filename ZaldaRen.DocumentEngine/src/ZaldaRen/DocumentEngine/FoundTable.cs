namespace ZaldaRen.DocumentEngine;

/// <summary>The rows found by <see cref="FindTableCommand"/> and its re-read notes.</summary>
/// <param name="Rows">The rows added to the document, in page and line order.</param>
/// <param name="Findings">Fresh findings from the document's arithmetic check.</param>
/// <param name="Route">The route that produced the rows; used only as a log label.</param>
internal sealed record FoundTable(
    IReadOnlyList<LineItemRow> Rows,
    IReadOnlyList<ValidationFinding> Findings,
    string Route);
