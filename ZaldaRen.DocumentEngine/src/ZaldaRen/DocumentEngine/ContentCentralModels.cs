namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Content Central public provisioning receipt.
/// </summary>
public sealed record ContentCentralProvisioningResult(
    string CatalogId,
    string SchemaRevision,
    string FilingRevision,
    IReadOnlyDictionary<string, string> Bindings);

/// <summary>
/// Durable progress of a catalog provisioning operation.
/// </summary>
public sealed record ContentCentralOperation(
    string OperationId,
    string Kind,
    string State,
    bool OutcomeKnown,
    ContentCentralProvisioningResult? Result,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Strongly typed value carried in a recognized line-item cell.
/// </summary>
public sealed record ContentCentralTypedValue(string FieldId, string ValueType, object? Value);

/// <summary>
/// Immutable typed values emitted by DocumentEngine for one line-item row.
/// </summary>
public sealed record ContentCentralLineItemRow(IReadOnlyList<ContentCentralTypedValue> Cells);
