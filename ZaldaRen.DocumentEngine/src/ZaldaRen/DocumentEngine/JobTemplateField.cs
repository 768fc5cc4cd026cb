/*
 * Immutable records describe a job template's fields, each field's lookup rules and an optional
 * table reading plan for JSON storage. The plan record copies its three settings to and from the
 * internal TableReadingPlan and validates them on the way back.
 */
namespace ZaldaRen.DocumentEngine;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record JobTemplateField(
    string Id,
    string Name,
    string SemanticId,
    string Kind,
    bool Required,
    bool ReadText,
    bool ReadBarcode,
    string Description,
    bool Multiple,
    int Position,
    string BarcodeSymbology,
    string BarcodeValuePrefix,
    string ValuePattern,
    string FormatExample,
    double? ReviewBelow,
    IReadOnlyList<JobTemplateFieldLookup> Lookups,
    string? ReadingInstruction = null,
    int LearnedFromCount = 0,
    bool ShiftLineItemColumns = false,
    bool RepairUnbalancedQuantity = false,
    string? ReviewBelowSource = null,
    string? DefaultValue = null,
    string? AskAi = null)
{
    /// <summary>
    /// Left out of written JSON when null, so fields without a plan carry no such property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JobTemplateTableReadingPlan? TableReadingPlan { get; init; }
}

public sealed record JobTemplateTableReadingPlan(
    string Source,
    bool SeparateItemCode,
    bool PreserveRowsAndNumbers = false)
{
    /// <summary>
    /// A null plan passes through as null.
    /// </summary>
    internal static JobTemplateTableReadingPlan? From(TableReadingPlan? plan)
        => plan is null
            ? null
            : new JobTemplateTableReadingPlan(plan.Source, plan.SeparateItemCode, plan.PreserveRowsAndNumbers);

    internal TableReadingPlan ToPlan()
    {
        var plan = new TableReadingPlan(Source, SeparateItemCode) { PreserveRowsAndNumbers = PreserveRowsAndNumbers };
        // Settings read back from a template are validated before the plan is returned, so ToPlan
        // surfaces whatever Validate does with bad settings.
        plan.Validate();
        return plan;
    }
}

public sealed record JobTemplateFieldLookup(
    string RuleId,
    string SourceFieldId,
    string NoMatchBehaviour);
