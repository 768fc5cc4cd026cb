/*
 * Declares immutable records that carry, per document type, a reader model with before and after
 * counts, field and table rules held as raw JSON text, and a layout description; they hold data
 * only and run no logic.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Pack and FineTuneId default to null, so callers may leave them out.
/// </summary>
public sealed record JobTemplateLayoutReaderModel(
    string DocumentType,
    string ModelSha256,
    string File,
    int TrainingDocuments,
    int HeldBackDocuments,
    int BeforeRight,
    int BeforeWrong,
    int BeforeDeclined,
    int AfterRight,
    int AfterWrong,
    int AfterDeclined,
    string AdoptedAt,
    string? Pack = null,
    string? FineTuneId = null);

public sealed record JobTemplateFieldRules(
    string DocumentType,
    string Field,
    string RulesJson);

public sealed record JobTemplateTableRules(
    string DocumentType,
    string RulesJson);

/// <summary>
/// Record equality compares the list members by reference, so two layouts whose lists hold equal
/// contents in different list instances are not equal.
/// </summary>
public sealed record JobTemplateLayout(
    string Id,
    string DocumentType,
    IReadOnlyList<string> MemberTypes,
    IReadOnlyList<IReadOnlyList<string>> Marks,
    string Family,
    IReadOnlyList<string> Separating,
    IReadOnlyList<string> Distinguishing,
    bool? HasContrast,
    IReadOnlyList<IReadOnlyList<float>> Ink);
