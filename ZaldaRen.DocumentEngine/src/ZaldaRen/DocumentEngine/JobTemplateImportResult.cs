/*
 * Declares an immutable record that pairs a JobDefinition with its original name, a flag for a
 * name change, per-kind counts and a list of notes.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The last seven counts default to zero, so callers may leave them out.
/// </summary>
public sealed record JobTemplateImportResult(
    JobDefinition Job,
    string OriginJobName,
    bool NameChanged,
    int DocumentTypeCount,
    int FieldCount,
    int LookupRuleCount,
    int DataTableCount,
    int DataTableRowCount,
    System.Collections.Generic.IReadOnlyList<string> Notes,
    int LayoutCount = 0,
    int FieldMapCount = 0,
    int TableMapCount = 0,
    int BoundaryProfileCount = 0,
    int NumericMapCount = 0,
    int LayoutReaderModelCount = 0,
    int PendingLayoutReaderModelCount = 0);
