/*
 * Immutable record holding a connection's provisioning plan, optional apply-state details and
 * source context; synthesized value equality compares every property, including the JSON-ignored
 * ones.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Every parameter after Plan defaults to null or false, so callers may supply only ConnectionId
/// and Plan.
/// </summary>
public sealed record PendingContentCentralProposal(
    string ConnectionId,
    ContentCentralProvisioningPlan Plan,
    string? ApplyOperationId = null,
    string? ApplyState = null,
    string? ApplyIdempotencyKey = null,
    bool ApplyOutcomeKnown = false,
    string? ApplyErrorCode = null,
    string? ApplyErrorMessage = null,
    FilingPlan? SourceFilingPlan = null,
    string? SourceJobFingerprint = null,
    IntegrationProvisioningRequest? SourceProvisioningRequest = null,
    JobDestinationBinding? SourceDestinationBinding = null,
    string? AcceptancePayloadFingerprint = null,
    ContentCentralProvisioningResult? ApplyResult = null)
{
    /// <summary>
    /// Redeclaring these parameters as explicit init properties lets JsonIgnore apply, so
    /// System.Text.Json omits the source context from serialized output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public FilingPlan? SourceFilingPlan { get; init; } = SourceFilingPlan;

    [System.Text.Json.Serialization.JsonIgnore]
    public string? SourceJobFingerprint { get; init; } = SourceJobFingerprint;

    [System.Text.Json.Serialization.JsonIgnore]
    public IntegrationProvisioningRequest? SourceProvisioningRequest { get; init; } = SourceProvisioningRequest;

    [System.Text.Json.Serialization.JsonIgnore]
    public JobDestinationBinding? SourceDestinationBinding { get; init; } = SourceDestinationBinding;

    [System.Text.Json.Serialization.JsonIgnore]
    public string? AcceptancePayloadFingerprint { get; init; } = AcceptancePayloadFingerprint;

    /// <summary>
    /// A serialized proposal keeps ApplyState and the error fields but omits this result.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ContentCentralProvisioningResult? ApplyResult { get; init; } = ApplyResult;
}
