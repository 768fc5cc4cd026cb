namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Result of importing a shareable job template into the current job selection.
/// </summary>
public sealed record JobTemplateApplyResult(
    JobDefinition Job,
    string OriginJobName,
    int DocumentTypesAdded,
    int FieldsAdded,
    int FieldsUpdated,
    int LookupRuleCount,
    int DataTableCount,
    int DataTableRowCount,
    int LayoutCount,
    int FieldMapCount,
    int TableMapCount,
    int NumericMapCount,
    int BoundaryProfilesAdded,
    int FieldRuleSets,
    int TableRuleSets,
    int LayoutReaderModelCount,
    int PendingLayoutReaderModelCount,
    int FastReaderFields,
    int ChoiceFields,
    IReadOnlyList<string> Replaced,
    IReadOnlyList<string> Kept,
    IReadOnlyList<string> Notes,
    JobTrainingSetApplyResult? TrainingSet = null,
    JobTemplateOrigin? TemplateOrigin = null);
