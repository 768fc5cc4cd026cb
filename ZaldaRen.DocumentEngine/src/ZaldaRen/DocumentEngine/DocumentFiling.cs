/*
 * Immutable records describing how documents are filed: tokens combine into expressions, and each
 * per-type rule holds folder-segment expressions and a preferred base-name expression. A plan
 * carries the rules with schema and version numbers. A separate, flatter advisor shape lists
 * folder and file-name parts per type.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Kind is a free string and isn't checked here; the other members default to null, so one record
/// shape covers literal, field and formatted tokens.
/// </summary>
public sealed record FilingToken(
    string Kind,
    string? Literal = null,
    string? FieldId = null,
    string? Format = null,
    string? Fallback = null);

public sealed record FilingExpression(
    IReadOnlyList<FilingToken> Parts,
    string Separator = "");

public sealed record DocumentFilingRule(
    string DocumentTypeId,
    IReadOnlyList<FilingExpression> FolderSegments,
    FilingExpression PreferredBaseName);

public sealed record FilingPlan(
    int SchemaVersion,
    int Version,
    IReadOnlyList<DocumentFilingRule> Rules);

public sealed record FilingAdvisorSelection(
    int SchemaVersion,
    IReadOnlyList<FilingAdvisorTypeSelection> Rules);

public sealed record FilingAdvisorTypeSelection(
    string DocumentTypeId,
    IReadOnlyList<FilingAdvisorPart> FolderParts,
    IReadOnlyList<FilingAdvisorPart> FileNameParts);

/// <summary>
/// Unlike FilingToken, an advisor part has no Literal or Fallback, and its list has no Separator.
/// </summary>
public sealed record FilingAdvisorPart(
    string Kind,
    string? FieldId = null,
    string? Format = null);
