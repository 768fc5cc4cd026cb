/*
 * Immutable value records describing a page's table: per-column descriptors, a document-level
 * summary, and a grid of row text with optional init-only extras that default when not set.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record TableColumn
(
    string Heading,
    int Left,
    int Right,
    string Shape,
    int Filled,
    IReadOnlyList<string> Sample
);

public sealed record TableLayoutSummary
(
    string DocumentType,
    string Layout,
    int Pages,
    IReadOnlyList<string> Headings
);

public sealed record TableGrid
(
    int PageNumber,
    IReadOnlyList<TableColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string Layout
)
{
    /// <summary>
    /// Stays 1 unless an initializer sets it.
    /// </summary>
    public int NumericRendererVersion { get; init; } = 1;

    public string? PhysicalIdentity { get; init; }

    /// <summary>
    /// Nested three list levels deep; null unless set, so callers must check before indexing.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<IReadOnlyList<int>>>? PhysicalCellLineIndexes { get; init; }
}
