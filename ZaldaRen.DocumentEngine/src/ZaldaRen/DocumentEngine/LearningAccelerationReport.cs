/*
 * Immutable records for a learning-acceleration report: per-document-type example counts,
 * scalar-field evaluation counts, learned layouts, and optional capability and improvement-use
 * summaries. They hold data only.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The trailing parameters are optional. ExamplePage defaults to null despite its non-nullable
/// type, so readers cannot assume it is set.
/// </summary>
public sealed record LearningAccelerationType(
    string DocumentType,
    int Confirmed,
    int MinimumToTest,
    int Waiting,
    int RecognisedFromConfirmedExamples,
    int Documents = 0,
    int ReadWithoutReview = 0,
    LayoutExamplePage ExamplePage = null!);

public sealed record LearningAccelerationScalarFields(
    string EvaluationState,
    int BestEligibleExamples,
    int FieldsAtMinimum,
    int AvailableFieldRoutes,
    int ObservedMappedDocuments,
    int ObservedMappedValues);

/// <summary>
/// Capability and ImprovementUse likewise default to null when omitted.
/// </summary>
public sealed record LearningAccelerationReport(
    IReadOnlyList<LearningAccelerationType> DocumentTypes,
    LearnedLayouts Layouts,
    LearningAccelerationScalarFields ScalarFields,
    LearningCapabilityReport Capability = null!,
    LearningImprovementUse ImprovementUse = null!);

/// <summary>
/// Every count after TableRows defaults to zero, so a zero may mean it was never supplied.
/// </summary>
public sealed record LearningImprovementUse(
    int Version,
    int TableExperiments,
    int TableDocuments,
    int TableRows,
    int FieldExperiments = 0,
    int FieldDocuments = 0,
    int FieldValues = 0,
    int TypeImprovements = 0,
    int TypeDocuments = 0,
    int LayoutImprovements = 0,
    int LayoutDocuments = 0,
    int BoundaryImprovements = 0,
    int BoundaryPages = 0);
