/*
 * Positional records hold an export destination: its connection, server, catalog, document type
 * and filing details, plus a map of fields projected onto remote fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// When serialized with System.Text.Json, a null CloudDestinationId is omitted, while a null
/// RemoteConnectionId is still written.
/// </summary>
public sealed record ExportDestinationSnapshot(
    string Kind, string BindingId, int BindingRevision, string ConnectionId,
    string ServerInstanceId, string CatalogId, string DocumentTypeId,
    IReadOnlyDictionary<string, ExportFieldProjection> Fields,
    string DeliverySchemaRevision, string FilingRevisionObserved,
    string FilingAuthority, IReadOnlyList<string> DeliveryRoles,
    string RemoteConnectionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string CloudDestinationId = null);

public sealed record ExportFieldProjection(
    string RemoteFieldId, string ValueType, bool IsLineItem, int? LineItemOrder,
    bool Multiple = false);
