/*
 * Immutable records that describe learned page layouts: a summary of counts and flags for each
 * layout, an optional example page, and the members assigned to each layout.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Only the first six values are required. Counts default to zero and the nullable values default
/// to null, so a null HasContrast or TableMapBuiltFrom means "not set" rather than false or zero.
/// </summary>
public sealed record LearnedLayoutSummary(
    string Id,
    string DocumentType,
    int Documents,
    double Share,
    bool CanAnswerType,
    IReadOnlyList<string> Marks,
    int ConfirmedDocuments = 0,
    int ConfirmedKinds = 0,
    bool? HasContrast = null,
    int FieldMapCount = 0,
    int FieldMapBuiltFrom = 0,
    int TableConfirmedDocuments = 0,
    int? TableMapBuiltFrom = null,
    int RecognisedFromLayout = 0,
    int? NumericTableMapBuiltFrom = null,
    int FullTableMapUsedDocuments = 0,
    int FullTableMapUsedRows = 0,
    int NumericTableMapUsedDocuments = 0,
    int NumericTableMapUsedRows = 0,
    int NumericDescriptionRouteUsedDocuments = 0,
    int NumericDescriptionRouteUsedRows = 0,
    string? Name = null,
    string? NameAnchor = null,
    string? NameSource = null,
    LayoutExamplePage? ExamplePage = null);
/// <summary>
/// The document and preview image that stand as a sample of one layout.
/// </summary>
public sealed record LayoutExamplePage(
    string DocumentId,
    string PreviewPath,
    int Width,
    int Height,
    bool Confirmed);
/// <summary>
/// A null Confirmed means it was not supplied, which differs from an empty list.
/// </summary>
public sealed record LayoutMembership(
    string LayoutId,
    IReadOnlyList<string> Members,
    IReadOnlyList<string>? Confirmed = null);
