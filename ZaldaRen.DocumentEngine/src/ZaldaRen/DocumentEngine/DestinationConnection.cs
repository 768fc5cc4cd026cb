/*
 * Immutable record holding a remote destination connection's endpoint, protocol details,
 * credential reference, redacted key prefix, capabilities and last success or failure state.
 */
namespace ZaldaRen.DocumentEngine;
/// <summary>
/// Positional record with value equality; the trailing remote id and failure fields default to null
/// when omitted.
/// </summary>
public sealed record DestinationConnection(string ConnectionId, string Kind, string DisplayName, string BaseUrl, string ServerInstanceId, string ProtocolVersion, string CredentialReference, string RedactedKeyPrefix, IReadOnlyList<string> Capabilities, DateTimeOffset? LastSuccessAt, string? LastFailureCode, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,string? RemoteConnectionId=null,string? LastFailureCategory=null,string? LastFailureMessage=null,string? LastFailureDetail=null);
