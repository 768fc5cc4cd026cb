using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

/// <summary>Identifies the binding and saved connection of a Content Central destination.</summary>
internal sealed record ContentCentralBindingObservationToken(
    string JobId,
    string BindingId,
    int BindingRevision,
    string ConnectionId,
    string CredentialReference,
    string CatalogId,
    string ServerInstanceId,
    string RemoteConnectionId)
{
    /// <summary>Creates the exact binding and connection identity that an
    /// unresolved Content Central observation must later present.</summary>
    public static ContentCentralBindingObservationToken Create(
        JobDestinationBinding binding,
        DestinationConnection connection)
    {
        // Any mismatch rejects the token. Destination kind and connection id must match exactly,
        // case included, while the server instance id ignores case, so "SRV-A" and "srv-a" count
        // as the same server.
        if (binding.DestinationKind != "content-central" ||
            string.IsNullOrWhiteSpace(binding.ConnectionId) ||
            string.IsNullOrWhiteSpace(binding.RemoteCatalogId) ||
            string.IsNullOrWhiteSpace(binding.ServerInstanceId) ||
            !binding.ConnectionId.Equals(connection.ConnectionId, StringComparison.Ordinal) ||
            !binding.ServerInstanceId.Equals(connection.ServerInstanceId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The Content Central destination binding no longer matches its saved connection.");
        }
        // Job, binding and catalog come from the binding, and credential and remote connection
        // come from the connection. Both sides already agree on connection and server, so either
        // source gives the same value.
        return new ContentCentralBindingObservationToken(
            binding.JobId,
            binding.BindingId,
            binding.BindingRevision,
            connection.ConnectionId,
            connection.CredentialReference,
            binding.RemoteCatalogId,
            connection.ServerInstanceId,
            connection.RemoteConnectionId);
    }
}

/// <summary>
/// The owner is identified by process id plus start ticks, so a reused process id with a different
/// start time is a different owner.
/// </summary>
internal sealed record CredentialCleanupClaim(
    string CredentialReference,
    int OwnerProcessId,
    long OwnerProcessStartedUtcTicks,
    string ClaimToken);

/// <summary>
/// Carries the whole claim, so a failure report names the exact owner and claim token that
/// attempted cleanup.
/// </summary>
internal sealed record CredentialCleanupFailure(
    CredentialCleanupClaim Claim,
    string ErrorCode);

/// <summary>Request to remove facts for one or more documents.</summary>
public sealed record DocumentTruthRetirementRequest(
    IReadOnlyList<string> DocumentIds,
    bool Force = false,
    IReadOnlyList<string>? Fields = null);

/// <summary>States which field value was retired and which was restored after an answer is un-done.</summary>
public sealed record RevertedFieldAnswer(
    string Field,
    string Retired,
    string Restored);
