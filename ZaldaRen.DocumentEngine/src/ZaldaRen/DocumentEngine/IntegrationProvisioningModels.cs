/*
 * Immutable records describing a proposed integration catalog: a provisioning request holds
 * document types, and each type holds its fields, a filing definition and example values.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// MaximumLength, LineItemGroupId and LineItemOrder are nullable, while Choices is a non-nullable
/// list.
/// </summary>
public sealed record IntegrationProposedField(string ExternalId, string RemoteId, string Name, string ValueType,
    bool Required, bool Multiple, int? MaximumLength, IReadOnlyList<string> Choices, string? LineItemGroupId,
    int? LineItemOrder, bool Hidden);

public sealed record IntegrationProposedDocumentType(string ExternalId, string RemoteId, string Name,
    IReadOnlyList<IntegrationProposedField> Fields, ContentCentralFilingDefinition Filing,
    IReadOnlyDictionary<string, string> ExampleValues);

/// <summary>
/// CatalogId, CatalogDescription and ExpectedSchemaRevision may be null; CatalogName may not.
/// </summary>
public sealed record IntegrationProvisioningRequest(string InstallationId, string JobId, string Mode,
    string? CatalogId, string CatalogName, string? CatalogDescription, string? ExpectedSchemaRevision,
    IReadOnlyList<IntegrationProposedDocumentType> DocumentTypes);

/// <summary>
/// RemoteId may be null, and Details values may be null.
/// </summary>
public sealed record ContentCentralPlanChange(string ObjectKind, string Action, string ExternalId, string? RemoteId,
    string DisplayName, IReadOnlyDictionary<string, object?> Details);
