using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a template export produced. <see cref="LayoutCount"/> (+ its mixed subset), the field/table
/// maps, the boundary profiles, NumericMapCount, <c>LayoutReaderModelCount</c> (how many reader
/// models the export wrote), CaseRouteBytes (the embedded Case Route's size — 0 when the Case has none)
/// and LearnedRowCount (its <c>learned</c> row count) are part of the result.
/// <see cref="JobTrainingSetExportResult"/> is reported in <see cref="TrainingSet"/>.
/// </summary>
public sealed record JobTemplateExportResult(
    string FilePath, string JobName, string AppVersion, DateTimeOffset ExportedAt,
    int TemplateSchemaVersion, int DocumentTypeCount, int FieldCount, int LookupRuleCount,
    int DataTableCount, int DataTableRowCount,
    IReadOnlyList<string> Includes, IReadOnlyList<string> Excludes,
    int LayoutCount = 0, int MixedLayoutCount = 0, int FieldMapCount = 0, int TableMapCount = 0,
    // Detection boundary profiles — its own group, beside the other <c>*MapCount</c>s.
    int BoundaryProfileCount = 0,
    // Assistant-specific export notes. These are not schema validation errors.
    IReadOnlyList<string>? Warnings = null,
    // Numeric map rule clauses.
    int NumericMapCount = 0,
    // Reader models written into the assistant.
    int LayoutReaderModelCount = 0,
    // The embedded Case Route's serialized size (0 when the Case has none).
    int CaseRouteBytes = 0,
    // Row count of the embedded Case route.
    int LearnedRowCount = 0,
    JobTrainingSetExportResult? TrainingSet = null,
    bool CaseRouteStale = false) {
    /// <summary>Embedded bundle size; zero when the Case has none.</summary>
    public int CaseRouteBytes { get; init; } = CaseRouteBytes;
    /// <summary>Learned-row count of the embedded Case route; 0 when there is no Case route.</summary>
    public int LearnedRowCount { get; init; } = LearnedRowCount;
}
