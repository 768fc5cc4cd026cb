/*
 * Immutable records carry data exchanged with a content service: server capabilities and limits,
 * pages of catalog summaries, and filing definitions that pair enable flags with lists of items.
 */
using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

public sealed record ContentCentralCapabilities(
    string ContractId,
    string ServerInstanceId,
    string ProtocolVersion,
    string ServerVersion,
    ContentCentralConnectionSummary Connection,
    IReadOnlyList<string> Capabilities,
    ContentCentralLimits Limits,
    DateTimeOffset ServerTimeUtc);

public sealed record ContentCentralCatalogSummary(
    string Id,
    string Name,
    string Description,
    int DocumentTypeCount,
    bool CanAddDocuments,
    string SchemaRevision,
    string FilingRevision);

/// <summary>
/// One page of a cursor-paged listing; NextCursor is nullable.
/// </summary>
public sealed record ContentCentralCatalogPage(
    IReadOnlyList<ContentCentralCatalogSummary> Items,
    string? NextCursor);

/// <summary>
/// Only Kind is required; every other member defaults to null, so callers set just those an item
/// uses.
/// </summary>
public sealed record ContentCentralFilingItem(
    string Kind,
    string? FieldId = null,
    string? Literal = null,
    string? DatePart = null,
    int? MaximumCharacters = null,
    string? GroupId = null);

/// <summary>
/// Folder and file items sit in separate read-only lists, each with its own enabled flag.
/// </summary>
public sealed record ContentCentralFilingDefinition(
    bool FolderBuildingEnabled,
    bool FileBuildingEnabled,
    string EmptyFieldText,
    string InvalidCharacterReplacement,
    IReadOnlyList<ContentCentralFilingItem> FolderItems,
    IReadOnlyList<ContentCentralFilingItem> FileItems);
