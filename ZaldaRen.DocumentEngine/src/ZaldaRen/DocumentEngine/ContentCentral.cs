/*
 * Immutable records describe a catalog as nested definitions: a catalog holds document types, and
 * each type holds its field definitions, a filing definition and its own warnings.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Record equality compares the Choices and Warnings lists by reference, not by their contents; the
/// three nullable ints may be absent.
/// </summary>
public sealed record ContentCentralFieldDefinition(
    string Id,
    string Name,
    string ValueType,
    bool Required,
    bool Multiple,
    string ValueOwner,
    int? MaximumLength,
    int? DecimalPlaces,
    IReadOnlyList<string> Choices,
    string LineItemGroupId,
    int? LineItemOrder,
    bool Hidden,
    bool Extractable,
    IReadOnlyList<string> Warnings);

public sealed record ContentCentralDocumentTypeDefinition(
    string Id,
    string Name,
    bool CanAddDocuments,
    IReadOnlyList<ContentCentralFieldDefinition> Fields,
    ContentCentralFilingDefinition Filing,
    IReadOnlyList<string> Warnings);

public sealed record ContentCentralCatalogDefinition(
    ContentCentralCatalogSummary Catalog,
    IReadOnlyList<ContentCentralDocumentTypeDefinition> DocumentTypes);

/// <summary>
/// Holds only a job's id and name.
/// </summary>
public sealed record CatalogBackedJobSummary(
    string JobId,
    string JobName);
