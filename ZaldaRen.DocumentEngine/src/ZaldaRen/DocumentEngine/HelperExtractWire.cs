/*
 * Wire shapes for asking a helper to extract from pages and reading its answer, plus a mapping
 * from a peer's refusal code to a plain reason.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Turns a peer's refusal code into plain words and tells whether the code
/// is a known declination.
/// </summary>
internal static class PeerRefusal
{
    internal static string Describe(string code)
    {
        // Any code outside the four known ones falls to the generic phrase instead of failing.
        return code switch
        {
            "own-work" => "it is doing its own work at the moment",
            "no-token" or "no-cluster" or "not-a-member" => "it does not count this computer as a member",
            _ => "it did not say why",
        };
    }

    /// <summary>
    /// Accepts exactly the four codes Describe gives a reason for; null or any other code is not a
    /// declination.
    /// </summary>
    internal static bool IsDeclination(string? code) => code is "own-work" or "no-token" or "no-cluster" or "not-a-member";
}

/// <summary>
/// When ResidualDiscovery is null, System.Text.Json leaves the property out of the written JSON.
/// </summary>
internal sealed record HelperExtractRequest(
    string UnitId,
    IReadOnlyList<DocumentTypeSchema> DocumentTypes,
    IReadOnlyList<HelperExtractPage> Pages,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResidualDiscoveryFocus? ResidualDiscovery = null);

internal sealed record HelperExtractError(string Message, string? Code = null);

internal sealed record HelperExtractResponse(
    bool Ok,
    string? UnitId = null,
    SemanticExtractionResult? Result = null,
    HelperExtractError? Error = null,
    SemanticDiscoveryResult? Discovery = null,
    string? ReaderIdentity = null,
    long? TransportGeneration = null);
