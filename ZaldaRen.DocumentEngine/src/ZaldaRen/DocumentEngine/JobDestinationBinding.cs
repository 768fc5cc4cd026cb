using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Explicit record of how a job maps onto a remote document catalog.
/// </summary>
public sealed record JobDestinationBinding(
    string BindingId,
    string JobId,
    string DestinationKind,
    string ConnectionId,
    string RemoteCatalogId,
    string RemoteCatalogName,
    string? ServerInstanceId,
    string? SchemaAuthority,
    string? FilingAuthority,
    string? RemoteDeliverySchemaRevision,
    string? RemoteFilingRevisionObserved,
    int BindingRevision,
    string Status,
    IReadOnlyList<DestinationTypeBinding> DocumentTypes,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
