/*
 * Declares table reading: intake rules answer synchronously from a type, its pages and a layout
 * string, while the table reader reports availability and asynchronously analyzes a table or
 * proposes a full or thorough one.
 */
namespace ZaldaRen.DocumentEngine;

internal interface IIntakeTableRules
{
    IntakeTableAnswer Answer(DocumentTypeSchema type, IReadOnlyList<PageResult> pages, string layout);
}

internal interface ITableReader
{
    bool IsAvailable { get; }

    Task<SupplementalTableResult> AnalyzeTableAsync(IReadOnlyList<PageResult> pages, CancellationToken cancellationToken);

    Task<FastTableProposal> ProposeFullTableAsync(IReadOnlyList<PageResult> pages, CancellationToken cancellationToken, FastTableMapper.DesignedColumns? designed = null);

    Task<FastTableProposal> ProposeThoroughTableAsync(IReadOnlyList<PageResult> pages, CancellationToken cancellationToken);
}

internal enum InheritedFieldVerdict
{
    Own,
    Inherited,
    SetAside
}
