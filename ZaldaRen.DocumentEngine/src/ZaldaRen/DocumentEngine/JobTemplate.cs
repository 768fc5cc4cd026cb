/*
 * Defines two immutable records held by a job template: its review settings and the collections it
 * has learned.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Only the three numeric values are required, and every flag defaults to true. So a template built
/// from just those numbers holds for review with all four checks switched on. When ProcessingMode
/// is null, it is left out of serialized JSON.
/// </summary>
public sealed record JobTemplateReviewBars(
    double DocumentType,
    double Fields,
    double Boundary,
    bool HoldForReview = true,
    bool DocumentTypeEnabled = true,
    bool FieldsEnabled = true,
    bool BoundaryEnabled = true,
    bool LineItemArithmeticEnabled = true,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ProcessingMode = null);

/// <summary>
/// The first five lists are required, while the later lists and the single CaseRoute default to
/// null. Code reading them must therefore handle null separately from an empty list.
/// </summary>
public sealed record JobTemplateLearned(
    IReadOnlyList<JobTemplateLayout> Layouts,
    IReadOnlyList<JobTemplateFieldMap> FieldMaps,
    IReadOnlyList<JobTemplateTableMap> TableMaps,
    IReadOnlyList<JobTemplateBoundaryOpening> BoundaryOpenings,
    IReadOnlyList<JobTemplateBoundaryContinuation> BoundaryContinuations,
    IReadOnlyList<JobTemplateNumericTableMap>? NumericTableMaps = null,
    IReadOnlyList<JobTemplateFieldRules>? FieldRules = null,
    IReadOnlyList<JobTemplateTableRules>? TableRules = null,
    IReadOnlyList<JobTemplateLayoutReaderModel>? LayoutReaderModels = null,
    IReadOnlyList<JobTemplateFastReaderRecord>? FastReaderRecords = null,
    IReadOnlyList<JobTemplateConfirmedShapes>? ConfirmedShapes = null,
    IReadOnlyList<JobTemplateChoiceField>? ChoiceFields = null,
    IReadOnlyList<JobTemplateReaderComparison>? ReaderComparisons = null,
    IReadOnlyList<JobTemplateJunkShape>? JunkShapes = null,
    JobTemplateCaseRoute? CaseRoute = null,
    IReadOnlyList<JobTemplateLearnedRows>? LearnedRows = null);
